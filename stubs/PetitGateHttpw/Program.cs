// Stand-in for PetitGateHttpw, the HTTP gate that WebProxy starts with nine arguments. It reads
// the first four: address, port, and the user and password that Basic authentication requires;
// the other five are unused. It serves what SeikaServerControl calls, over its own ScProdDrivers
// with every engine selected and an empty lookup; the sample rate in /SAVE2 is not used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ScApplicationBus;
using ScDriver;

namespace PetitGateHttpw
{
    public static class Program
    {
        [DataContract]
        private class Avator
        {
            [DataMember] public int cid { get; set; }
            [DataMember] public string name { get; set; }
            [DataMember] public string prod { get; set; }
            [DataMember] public string platform { get; set; }
        }

        [DataContract]
        private class Message
        {
            [DataMember] public string key { get; set; }
            [DataMember] public string message { get; set; }
        }

        [DataContract]
        private class RequestParam
        {
            [DataMember] public string talktext { get; set; }
            [DataMember] public string[] talktexts { get; set; }
            [DataMember] public Dictionary<string, decimal> effects { get; set; }
            [DataMember] public Dictionary<string, decimal> emotions { get; set; }
        }

        private static readonly ScProdDrivers Drivers = new ScProdDrivers();

        public static void Main(string[] args)
        {
            Drivers.BootDrivers(Enum.GetValues(typeof(EnumScDriver)).Cast<EnumScDriver>().Distinct().ToDictionary(k => k, v => true), new Dictionary<string, ScProdAvator2Driver[]>());

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", args[0], args[1]));
            listener.Start();
            string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    // Basic authentication is checked here, after the body is read, so that the
                    // client's retry with credentials finds the connection in order.
                    if (context.Request.Headers["Authorization"] != basic)
                    {
                        context.Request.InputStream.CopyTo(Stream.Null);
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"PetitGateHttp\"");
                        Reply(context, 401, new Message[] { new Message { key = "user", message = "unauthorized" } });
                    }
                    else
                    {
                        Serve(context);
                    }
                }
                catch (KeyNotFoundException ex)
                {
                    Reply(context, 404, new Message[] { new Message { key = "cid", message = ex.Message } });
                }
                catch (Exception ex)
                {
                    Reply(context, 500, new Message[] { new Message { key = "error", message = ex.Message } });
                }
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            int cid = path.Length > 1 ? int.Parse(path[1]) : 0;
            switch (path[0].ToUpperInvariant())
            {
                case "VERSION":
                    Reply(context, 200, new Dictionary<string, string> { { "version", typeof(Program).Assembly.GetName().Version.ToString() } });
                    break;
                case "AVATOR2":
                    if (path.Length == 1)
                    {
                        Reply(context, 200, Drivers.AvatorListEntity().Values.Select(v => new Avator { cid = v.cid, name = v.AvatorName, prod = v.ProdName, platform = v.Platform.ToString() }).ToArray());
                    }
                    else
                    {
                        Reply(context, 200, path.Length > 2 ? Drivers.TakeCurrentParam(cid) : Drivers.TakeDefaultParam(cid));
                    }
                    break;
                case "RESETPARM2":
                    Drivers.ResetEffect(cid);
                    Drivers.ResetEmotion(cid);
                    Reply(context, 200, new Message[] { });
                    break;
                case "CID":
                    Drivers.SetAvator(cid);
                    Reply(context, 200, new Dictionary<string, int> { { "cid", cid } });
                    break;
                case "SAVE2":
                    Save(context, cid);
                    break;
                default:
                    Reply(context, 404, new Message[] { new Message { key = "path", message = context.Request.Url.AbsolutePath } });
                    break;
            }
        }

        /// <summary>
        /// Speaks the request's text into a WAV with its effects and emotions, then resets them.
        /// A request with no text is answered with a message.
        /// </summary>
        private static void Save(HttpListenerContext context, int cid)
        {
            RequestParam rp = (RequestParam)Serializer(typeof(RequestParam)).ReadObject(context.Request.InputStream);
            Drivers.SetAvator(cid);
            string[] texts = rp.talktexts != null && rp.talktexts.Length > 0 ? rp.talktexts : new[] { rp.talktext };
            if (texts.All(string.IsNullOrEmpty))
            {
                context.Response.Headers["X-Seikaservercompact-Wavtime"] = "0";
                Reply(context, 200, new Message[] { new Message { key = "talktext", message = "no text" } });
                return;
            }

            foreach (KeyValuePair<string, decimal> kvp in rp.effects ?? new Dictionary<string, decimal>())
            {
                Drivers.SetEffect(cid, (EnumVoiceEffect)Enum.Parse(typeof(EnumVoiceEffect), kvp.Key), kvp.Value);
            }
            foreach (KeyValuePair<string, decimal> kvp in rp.emotions ?? new Dictionary<string, decimal>())
            {
                Drivers.SetEmotion(cid, kvp.Key, kvp.Value);
            }
            string temp = Path.GetTempFileName();
            Drivers.Save(cid, texts, temp);
            Drivers.ResetEffect(cid);
            Drivers.ResetEmotion(cid);
            byte[] wav = File.ReadAllBytes(temp);
            File.Delete(temp);

            // Length in milliseconds: data bytes over the byte rate in the WAV header.
            double ms = (wav.Length - 44) * 1000.0 / BitConverter.ToInt32(wav, 28);
            context.Response.Headers["X-Seikaservercompact-Wavtime"] = ms.ToString(CultureInfo.InvariantCulture);
            Reply(context, 200, "audio/wav", wav);
        }

        private static DataContractJsonSerializer Serializer(Type type)
        {
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                Serializer(body.GetType()).WriteObject(memory, body);
                Reply(context, status, "application/json; charset=utf-8", memory.ToArray());
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
