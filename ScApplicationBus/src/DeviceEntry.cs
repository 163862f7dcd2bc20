/*
 * Serializable record of a driver entry whose constructors fill in the names and boot flag and
 * stamp the bitness of the current process.
 */
using System;
using System.Runtime.Serialization;

namespace ScApplicationBus
{
    [DataContract]
    public class DeviceEntry
    {
        [DataMember] public bool IsBoot = false;
        [DataMember] public string PhDriverName = null;
        [DataMember] public string DriverName = null;
        /// <summary>
        /// Neither constructor sets DriverVersion, so it stays null until it is assigned.
        /// </summary>
        [DataMember] public string DriverVersion = null;
        [DataMember] public int Platform = 0;


        public DeviceEntry(bool boot, string drvName , string className)
        {
            PhDriverName = drvName;
            DriverName = className;
            IsBoot = boot;
            // Platform reflects the running process, not the OS: a 32-bit process on 64-bit
            // Windows gets 32.
            Platform = (System.Environment.Is64BitProcess == true)? 64: 32;
        }

        public DeviceEntry(string drvName, string className)
        {
            PhDriverName = drvName;
            DriverName = className;
            IsBoot = false;
            Platform = (System.Environment.Is64BitProcess == true) ? 64 : 32;
        }
    }
}
