/*
 * Loads device drivers into a table indexed by slot number and, for each live driver, maps every
 * avatar key to the driver object, its slot and its avatar name. The drivers come either as ready
 * instances or by loading DLLs through reflection from DllPath. GetAvators and GetDevices turn
 * those tables into entry lists. Deriving from MarshalByRefObject lets the proxy be called across
 * AppDomain boundaries. SetDllPath has to run before the DLL-loading overload for its path to take
 * effect.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

using ScDriver;

namespace ScApplicationBus
{
    public class ScProdDriverProxy : MarshalByRefObject
    {

        private AppDomain appDomain;

        /// <summary>
        /// Defaults to the folder of the assembly that called the constructor.
        /// </summary>
        private string DllPath = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);

        public Dictionary<int, dynamic> Devices = new Dictionary<int, dynamic>();

        public Dictionary<int, dynamic> Avator2Device { get; } = new Dictionary<int, dynamic>();
        public Dictionary<int, int> Avator2DeviceIndex { get; } = new Dictionary<int, int>();
        public Dictionary<int, string> Avators { get; } = new Dictionary<int, string>();

        public ScProdDriverProxy()
        {
            Devices.Clear();
            Avator2Device.Clear();
            Avator2DeviceIndex.Clear();
            Avators.Clear();

        }
        public void SetAppDomain(AppDomain appdomain)
        {
            this.appDomain = appdomain;
        }
        public void SetDllPath(string dllpath)
        {
            this.DllPath = dllpath;

        }

        /// <summary>
        /// The slot number follows list position for every driver, dead or alive. For example, [A
        /// alive with keys 1 and 2, B dead, C alive with key 5] gives slots 0, 1 and 2, and
        /// Avator2DeviceIndex becomes {1:0, 2:0, 5:2}.
        /// </summary>
        public void ScDrvLoader(List<ScBaseDriver> devs)
        {

            int cid = 0;
            foreach (ScBaseDriver dev in devs)
            {
                Devices[cid] = dev;
                if (Devices[cid].IsAlive)
                {
                    foreach (var avator in Devices[cid].AvatorList)
                    {

                        // Add throws on a duplicate avatar key, which ends the whole load without
                        // a catch.
                        Avator2Device.Add(avator.Key, Devices[cid]);
                        Avator2DeviceIndex.Add(avator.Key, cid);
                        Avators.Add(avator.Key, avator.Value);

                    }

                }

                cid += 1;

            }

        }
        /// <summary>
        /// Only entries with IsBoot set are loaded, and slots are numbered among those alone.
        /// </summary>
        public void ScDrvLoader(Dictionary<EnumScDriver, DeviceEntry> devList)
        {
            int i = 0;
            foreach (KeyValuePair<EnumScDriver, DeviceEntry> dev in devList)
            {
                if (dev.Value.IsBoot)
                {

                    try
                    {
                        var path = $"{this.DllPath}\\{dev.Value.PhDriverName}.dll";
                        var assembly = Assembly.LoadFrom(path);

                        // The type is found from the entry's DriverName before the next block
                        // overwrites it with the name the driver reports.
                        Devices[i] = Activator.CreateInstance(assembly.GetType($"ScDriver.{dev.Value.DriverName}.ScDeviceDriver"));
                        if (Devices[i].IsAlive)
                        {
                            // Writes the driver's own details back into the caller's DeviceEntry.
                            dev.Value.DriverName = Devices[i].ScDriverName;
                            dev.Value.DriverVersion = Devices[i].ScDriverVersion;
                            dev.Value.Platform = Environment.Is64BitProcess ? 64 : 32;

                            foreach (var avator in Devices[i].AvatorList)
                            {

                                // Keys added before a duplicate-key exception stay in all three
                                // maps, pointing at this driver's slot.
                                Avator2Device.Add(avator.Key, Devices[i]);
                                Avator2DeviceIndex.Add(avator.Key, i);
                                Avators.Add(avator.Key, avator.Value);


                            }

                        }

                        // The index advances here when nothing threw, and in the catch once the
                        // slot is filled, so the next driver never overwrites a loaded one.
                        i++;

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("loader fail: {0},{1}", dev.Value.PhDriverName, ex.Message);
                        // A failure before a driver is stored leaves the slot free, so the next
                        // driver reuses the same number.
                        if (Devices.ContainsKey(i))
                        {
                            i++;
                        }

                    }


                }

            }

        }

        /// <summary>
        /// Each avatar's driver details come through Avator2Device, and Platform reports the
        /// bitness of this process, not of the DLL.
        /// </summary>
        public List<AvatorEntry> GetAvators()
        {
            List<AvatorEntry> avators = new List<AvatorEntry>();


            foreach (var ava in Avators)
            {
                AvatorEntry entry = new AvatorEntry();
                avators.Add(entry);

                entry.cid = ava.Key;
                entry.AvatorName = ava.Value;
                entry.DrvVersion = Avator2Device[ava.Key].ScDriverVersion;
                entry.DrvName = Avator2Device[ava.Key].ScDriverName;
                entry.ProdName = Avator2Device[ava.Key].ScDriverProdName;
                entry.Platform = Environment.Is64BitProcess ? 64 : 32;
                entry.IsOutsideList = Avator2Device[ava.Key].IsOutsideList;


            }
            return avators;

        }

        /// <summary>
        /// Lists every stored slot, including dead drivers kept by the list overload. Each entry is
        /// named after the driver's assembly.
        /// </summary>
        public List<DeviceEntry> GetDevices()
        {
            List<DeviceEntry> devices = new List<DeviceEntry>();

            foreach (var dev in Devices)
            {
                // The drivers are held as dynamic; each is described as ScDrvLoader records it.
                DeviceEntry entry = new DeviceEntry(true, dev.Value.GetType().Assembly.GetName().Name, dev.Value.ScDriverName);
                entry.DriverVersion = dev.Value.ScDriverVersion;
                devices.Add(entry);

            }

            return devices;

        }

        /// <summary>
        /// A null lease makes the remoting object live indefinitely rather than being collected
        /// after idle time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            //App Domain 起動後から動作継続時間のタイムアウトを設定

            return null;
        }
    }





}
