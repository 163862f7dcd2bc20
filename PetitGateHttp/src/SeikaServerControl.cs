/*
 * Reads connection settings from a JSON file next to the running assembly and forwards avatar
 * queries and speech requests to an HTTP voice server. The public outer class builds its inner
 * RemoteSeikaServerControl once in its constructor, and each public member hands off to it, so the
 * file must load before any call can work. Each inner call gets a request from SetupWebReq, which
 * joins the configured base URL with a path and attaches credentials. It then reads the JSON
 * answer with DataContractJsonSerializer. Talk requests POST a JSON body: a WAV reply is written
 * to the named file, or to a temporary file that is played synchronously and deleted, and the
 * server's wav-time header value is returned.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Net;
using System.Media;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PetitGateHttp
{
    public class SeikaServerControl
    {
        /// <summary>
        ///  Avator Parameter 
        /// </summary>
        [Serializable]
        public class AvatorParms
        {
            /// <summary>
            ///  Current value
            /// </summary>
            public Decimal Value { get; set; }
            /// <summary>
            ///  Minimum value
            /// </summary>
            public Decimal MinValue { get; set; }
            /// <summary>
            /// Maximum value
            /// </summary>
            public Decimal MaxValue { get; set; }
            /// <summary>
            /// Step value
            /// </summary>
            public Decimal StepValue { get; set; }
            /// <summary>
            ///  Set the current value and its range
            /// </summary>
            public AvatorParms(Decimal val, Decimal min, Decimal max, Decimal step)
            {
                // Values are stored exactly as given; nothing here checks that min is at most max,
                // that val lies between them, or that step is positive.
                Value = val;
                MinValue = min;
                MaxValue = max;
                StepValue = step;
            }
        }
        /// <summary> 
        ///  Remote Control Settings
        /// </summary> 
        [DataContract]
        class RemoteSeikaServerConfig
        {
            /// <summary>
            ///  URL
            /// </summary>
            [DataMember]
            public string Url { get; private set; }
            /// <summary>
            ///  Sample rate
            /// </summary>
            [DataMember]
            public Int32? SampleRate { get; private set; }
            /// <summary>
            /// BASIC certification/ Id
            /// </summary>
            [DataMember]
            public string User { get; private set; }
            /// <summary>
            /// BASIC certification/ Password
            /// </summary>
            [DataMember]
            public string Password { get; private set; }
            /// <summary>
            /// DataContractJsonSerializer creates objects without running constructors, so the
            /// defaults are also set before an object is read from JSON.
            /// </summary>
            public RemoteSeikaServerConfig()
            {
                SetDefaults(default(StreamingContext));
            }
            /// <summary>
            /// Runs before any member is read from JSON, so any key left out of the file keeps the
            /// value set here; the constructor calls it too, so objects built in code get the same
            /// values.
            /// </summary>
            [OnDeserializing]
            private void SetDefaults(StreamingContext context)
            {
                Url = "http://localhost:7180";
                SampleRate = 22050;
            }
        }
        /// <summary>
        /// Set only in the constructor; every property and method of the outer class forwards to
        /// this one instance, and each of those calls makes a fresh HTTP request.
        /// </summary>
        private RemoteSeikaServerControl api;
        /// <summary>
        /// Looked up in the folder that holds the executing assembly, not in the current working
        /// directory.
        /// </summary>
        private readonly string confname = "PetitGateHttp.json";
        /// <summary>
        ///  Constructor
        /// </summary>
        public SeikaServerControl()
        {
            string dir = Directory.GetParent(Assembly.GetExecutingAssembly().Location).ToString();
            // The folder and file name are joined with a backslash, so an assembly in dir gives
            // dir\PetitGateHttp.json.
            string cf = dir + @"\" + confname;
            if (File.Exists(cf))
            {
                RemoteSeikaServerConfig remoteconf = null;
                using (Stream stream = new FileStream(cf, FileMode.Open))
                {
                    DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
                    settings.UseSimpleDictionaryFormat = true;
                    // JSON keys must match the property names Url, SampleRate, User and Password.
                    // Keys that are left out keep the defaults set by SetDefaults.
                    remoteconf = new DataContractJsonSerializer(typeof(RemoteSeikaServerConfig), settings).ReadObject(stream) as RemoteSeikaServerConfig;
                    // When ReadObject gives null, api stays unset and the check after the using
                    // block throws the invalid-format exception.
                    if (remoteconf != null)
                    {
                        // api is created before the User and Password checks; if either check
                        // throws, the constructor fails and the half-built object is never
                        // returned.
                        api = new RemoteSeikaServerControl(remoteconf);
                    }
                }
                if (remoteconf == null)
                {
                    throw new Exception(string.Format("{0} is invalid format", confname));
                }
                else
                {
                    // An absent, null or empty User or Password is rejected.
                    if (string.IsNullOrEmpty(remoteconf.User))
                    {
                        throw new Exception("User definition not found.");
                    }
                    if (string.IsNullOrEmpty(remoteconf.Password))
                    {
                        throw new Exception("Password definition not found.");
                    }
                }
            }
            else
            {
                throw new Exception(string.Format("{0} not found", confname));
            }
        }
        /// <summary>
        /// Version
        /// </summary>
        public string Version
        {
            // Each read issues a GET to /VERSION; nothing is cached between reads.
            get { return api.Version2; }
        }
        public Dictionary<int, Dictionary<string, string>> AvatorList
        {
            get { return api.AvatorList; }
        }
        /// <summary>
        /// The three-level map is passed back as the server sent it; its keys come from the
        /// server's JSON and are not checked here.
        /// </summary>
        public Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>> GetAvatorDefaultParams2(int cid)
        {
            return api.GetAvatorDefaultParams2(cid);
        }
        public Dictionary<int, Dictionary<string, string>> AvatorList2x
        {
            get { return api.AvatorList2x; }
        }

        public Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>> GetAvatorCurrentParams2(int cid)
        {
            return api.GetAvatorCurrentParams2(cid);
        }

        /// <summary>
        /// The single-text form sends the text as talktext; null effects or emotions are replaced
        /// by empty maps before sending.
        /// </summary>
        public double Talk(int cid, string talkTxt, string saveFilename
            , Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            return api.Talk(cid, talkTxt, saveFilename, effects, emotions);
        }
        /// <summary>
        /// The array form goes to Talk2, which sends the texts as talktexts and an empty talktext.
        /// </summary>
        public double Talk(int cid, string[] talkTxts, string saveFilename
            , Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            return api.Talk2(cid, talkTxts, saveFilename, effects, emotions);
        }


        /// <summary>
        /// Check avator id
        /// </summary>
        public int CheckCid(int cid)
        {
            // Returns the cid found in the server's answer, not the value passed in.
            return api.CheckCid(cid);
        }

        /// <summary>
        /// Initialize avator Parameters
        /// </summary>
        public void ResetParams2(int cid)
        {
             // Sends a GET to /RESETPARM2/{cid} and ignores the body; a failing status comes back
             // as the exception thrown by GetResponse.
             api.ResetParams2(cid);
        }

        /// <summary> 
        ///  Remote control interface
        /// </summary> 
        class RemoteSeikaServerControl
        {
            /// <summary>
            /// Shared by SetupWebReq for the base URL and credentials and by the talk methods for
            /// the sample rate in the request path.
            /// </summary>
            RemoteSeikaServerConfig cfg;
            public RemoteSeikaServerControl(RemoteSeikaServerConfig config)
            {
                try
                {
                    cfg = config;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("{0}:{1}", ex.Message, ex.StackTrace));
                }
            }

            /// <summary>
            /// Shape of the /VERSION answer, a JSON object with a single "version" string.
            /// </summary>
            [DataContract]
            class Version
            {
                [DataMember]
                public string version { get; set; }
            }

            /// <summary>
            /// One entry of the /AVATOR2 array; the lowercase property names are the JSON keys.
            /// </summary>
            [DataContract]
            class Avator
            {

                [DataMember]
                public int cid { get; set; }
                [DataMember]
                public string name { get; set; }
                [DataMember]
                public string prod { get; set; }
                [DataMember]
                public string platform { get; set; }
            }
            [DataContract]
            class AvatorParam
            {
                [DataMember]
                public Decimal Value { get; set; }
                [DataMember]
                public Decimal MinValue { get; set; }
                [DataMember]
                public Decimal MaxValue { get; set; }
                [DataMember]
                public Decimal StepValue { get; set; }
            }

            [DataContract]
            class Parameter
            {
                [DataMember]
                public string parameter { get; set; }
                [DataMember]
                public Decimal value { get; set; }
            }

            /// <summary>
            /// Entries of the JSON array the server sends with error statuses or message answers;
            /// RemoteTalk reads the first entry's message for its exception text.
            /// </summary>
            [DataContract]
            class Message
            {
                [DataMember]
                public string key { get; set; }
                [DataMember]
                public string message { get; set; }
            }

            /// <summary>
            /// The POST body for talk requests. With UseSimpleDictionaryFormat set in RemoteTalk,
            /// Effects is written as a plain object such as {"volume":1.0,"speed":1.0} rather than
            /// a key/value array.
            /// </summary>
            [DataContract]
            public class RequestParam
            {
                [DataMember(Name = "talktext")]
                public string TalkText { get; set; }
                [DataMember(Name = "talktexts")]
                public string[] TalkTexts { get; set; }
                [DataMember(Name = "effects")]
                public Dictionary<string, Decimal> Effects { get; set; }
                [DataMember(Name = "emotions")]
                public Dictionary<string, Decimal> Emotions { get; set; }
            }

            /// <summary>
            /// Shape of the /CID answer, for example {"cid":2000}.
            /// </summary>
            [DataContract]
            public class CidParam
            {
                [DataMember]
                public int cid { get; set; }
            }
            



            public string Version2
            {
                get
                {
                    WebRequest req = SetupWebReq("/VERSION");
                    req.Method = "GET";
                    req.ContentType = "application/json";
                    Version v = null;
                    DataContractJsonSerializer rdjs = new DataContractJsonSerializer(typeof(Version));
                    using (System.Net.WebResponse res = req.GetResponse())
                    {
                        using (Stream stream = res.GetResponseStream())
                        {
                            v = rdjs.ReadObject(stream) as Version;
                        }
                    }
                    return v.version;
                }
            }
            public Dictionary<int, Dictionary<string, string>> AvatorList
            {
                get
                {
                    // The response must be a JSON array of avatar objects; each one becomes an
                    // entry keyed by cid.
                    WebRequest req = SetupWebReq("/AVATOR2");
                    req.Method = "GET";
                    req.ContentType = "application/json";
                    Avator[] avators = null;
                    DataContractJsonSerializer rdjs = new DataContractJsonSerializer(typeof(Avator[]));
                    using (System.Net.WebResponse res = req.GetResponse())
                    {
                        using (Stream stream = res.GetResponseStream())
                        {
                            // ToDictionary maps an answer such as
                            // [{"cid":2000,"name":"A","prod":"P","platform":"X"}] to {2000: {name:
                            // A, prod: P, platform: X}}; two entries with the same cid make
                            // ToDictionary throw an ArgumentException.
                            avators = rdjs.ReadObject(stream) as Avator[];
                        }
                    }
                    // avatorsコピー
                    return avators.ToDictionary(
                     k => k.cid, v => new Dictionary<string, string>
                     {
                        { "name", v.name },
                        { "prod", v.prod },
                        { "platform", v.platform }
                     }
                    );
                }
            }
            public Dictionary<int, Dictionary<string, string>> AvatorList2x
            {
                get
                {
                    // Sends the same /AVATOR2 request and builds the same cid-keyed map as
                    // AvatorList.
                    WebRequest req = SetupWebReq("/AVATOR2");
                    req.Method = "GET";
                    req.ContentType = "application/json";
                    Avator[] avators = null;
                    DataContractJsonSerializer rdjs = new DataContractJsonSerializer(typeof(Avator[]));
                    using (System.Net.WebResponse res = req.GetResponse())
                    {
                        using (Stream stream = res.GetResponseStream())
                        {
                            avators = rdjs.ReadObject(stream) as Avator[];
                        }
                    }
                    // avatorsコピー
                    return avators.ToDictionary(
                     k => k.cid, v => new Dictionary<string, string>
                     {
                        { "name", v.name },
                        { "prod", v.prod },
                        { "platform", v.platform }
                     }
                    );
                }
            }

            public void ResetParams2(int cid)
            {
                WebRequest req = SetupWebReq(string.Format("/RESETPARM2/{0}", cid));
                req.Method = "GET";
                req.ContentType = "application/json";
                // Disposing the response releases the connection; nothing is read from it.
                using (System.Net.WebResponse res = req.GetResponse())
                {
                }
            }
            public Dictionary<String,Dictionary<String,Dictionary<string,Decimal>>> GetAvatorDefaultParams2(int cid)
            {

                // Asks for the defaults at /AVATOR2/{cid}, while GetAvatorCurrentParams2 asks
                // /AVATOR2/{cid}/current for the values now in use.
                WebRequest req = SetupWebReq(string.Format("/AVATOR2/{0}", cid));
                req.Method = "GET";
                req.ContentType = "application/json";
                Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>> param = null;
                {
                    DataContractJsonSerializerSettings s = new DataContractJsonSerializerSettings();
                    // Without the simple dictionary format the serializer would expect each
                    // dictionary as an array of Key/Value pairs, and nested JSON objects would not
                    // map onto these Dictionary types.
                    s.UseSimpleDictionaryFormat = true;
                    DataContractJsonSerializer rdjs = new DataContractJsonSerializer(typeof(Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>>), s);
                    using (System.Net.WebResponse res = req.GetResponse())
                    {
                        using (Stream stream = res.GetResponseStream())
                        {
                            param = rdjs.ReadObject(stream) as Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>>;
                        }
                    }

                }
                return param;
            }
            public Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>> GetAvatorCurrentParams2(int cid)
            {

                // The same three-level map as the defaults, read from the current-values path.
                WebRequest req = SetupWebReq(string.Format("/AVATOR2/{0}/current", cid));
                req.Method = "GET";
                req.ContentType = "application/json";
                Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>> param = null;
                {
                    DataContractJsonSerializerSettings s = new DataContractJsonSerializerSettings();
                    s.UseSimpleDictionaryFormat = true;
                    DataContractJsonSerializer rdjs = new DataContractJsonSerializer(typeof(Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>>), s);
                    using (System.Net.WebResponse res = req.GetResponse())
                    {
                        using (Stream stream = res.GetResponseStream())
                        {
                            param = rdjs.ReadObject(stream) as Dictionary<String, Dictionary<String, Dictionary<string, Decimal>>>;
                        }
                    }

                }
                return param;
            }
            public double Talk(int cid, string talkTxt, string saveFilename
                , decimal volume, decimal speed, decimal pitch, decimal alpha, decimal intonation
                , Dictionary<string, decimal> emotions
                )
            {
                // The five numbers are sent under the fixed effect keys volume, speed, pitch,
                // alpha and intonation.
                RequestParam rp = new RequestParam();
                rp.TalkText = talkTxt;
                rp.TalkTexts = null;
                rp.Effects = new Dictionary<string, decimal>
                {
                    { "volume", volume },
                    { "speed", speed },
                    { "pitch", pitch },
                    { "alpha", alpha },
                    { "intonation", intonation }
                };
                // A null emotions map is sent as an empty JSON object rather than null.
                rp.Emotions = (emotions == null) ? new Dictionary<string, decimal>() : emotions;

                // With cid 2000 and the default sample rate this posts to /SAVE2/2000/22050.
                return RemoteTalk(string.Format("/SAVE2/{0}/{1}", cid, cfg.SampleRate), rp, saveFilename);
            }

            public double Talk2(int cid, string[] talkTxts, string saveFilename
                , decimal volume, decimal speed, decimal pitch, decimal alpha, decimal intonation
                , Dictionary<string, decimal> emotions
                )
            {
                RequestParam rp = new RequestParam();
                // The array forms send an empty string, not null, in talktext, with the texts in
                // talktexts.
                rp.TalkText = "";
                rp.TalkTexts = talkTxts;
                rp.Effects = new Dictionary<string, decimal>
                {
                    { "volume", volume },
                    { "speed", speed },
                    { "pitch", pitch },
                    { "alpha", alpha },
                    { "intonation", intonation }
                };
                rp.Emotions = (emotions == null) ? new Dictionary<string, decimal>() : emotions;

                return RemoteTalk(string.Format("/SAVE2/{0}/{1}", cid, cfg.SampleRate), rp, saveFilename);
            }

            public double Talk(int cid, string talkTxt, string saveFilename
                , decimal volume, decimal speed, decimal pitch, decimal alpha, decimal intonation
                )
            {
                RequestParam rp = new RequestParam();
                rp.TalkText = talkTxt;
                rp.TalkTexts = null;
                rp.Effects = new Dictionary<string, decimal>
                {
                    { "volume", volume },
                    { "speed", speed },
                    { "pitch", pitch },
                    { "alpha", alpha },
                    { "intonation", intonation }
                };
                // These overloads take no emotions and always send an empty map.
                rp.Emotions = new Dictionary<string, decimal>();
                return RemoteTalk(string.Format("/SAVE2/{0}/{1}", cid, cfg.SampleRate), rp, saveFilename);
            }
            public double Talk2(int cid, string[] talkTxts, string saveFilename
                , decimal volume, decimal speed, decimal pitch, decimal alpha, decimal intonation
                )
            {
                RequestParam rp = new RequestParam();
                rp.TalkText = "";
                rp.TalkTexts = talkTxts;
                rp.Effects = new Dictionary<string, decimal>
                {
                    { "volume", volume },
                    { "speed", speed },
                    { "pitch", pitch },
                    { "alpha", alpha },
                    { "intonation", intonation }
                };
                rp.Emotions = new Dictionary<string, decimal>();
                return RemoteTalk(string.Format("/SAVE2/{0}/{1}", cid, cfg.SampleRate), rp, saveFilename);
            }
            public double Talk(int cid, string talkTxt, string saveFilename
                , Dictionary<string, Decimal> effects, Dictionary<string, Decimal> emotions
                )
            {
                RequestParam rp = new RequestParam();
                rp.TalkText = talkTxt;
                rp.TalkTexts = null;
                // Caller-supplied maps are sent as they are, so their keys must be names the
                // server accepts; null becomes an empty map.
                rp.Effects = (effects == null) ? new Dictionary<string, decimal>() : effects;
                rp.Emotions = (emotions == null) ? new Dictionary<string, decimal>() : emotions;
                return RemoteTalk(string.Format("/SAVE2/{0}/{1}", cid, cfg.SampleRate), rp, saveFilename);
            }
            public double Talk2(int cid, string[] talkTxts, string saveFilename
                , Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions
                )
            {
                RequestParam rp = new RequestParam();
                rp.TalkText = "";
                rp.TalkTexts = talkTxts;
                rp.Effects = (effects == null) ? new Dictionary<string, decimal>() : effects;
                rp.Emotions = (emotions == null) ? new Dictionary<string, decimal>() : emotions;
                return RemoteTalk(string.Format("/SAVE2/{0}/{1}", cid, cfg.SampleRate), rp, saveFilename);
            }
            public int CheckCid(int cid)
            {

                // The server answers with a CidParam object, whose cid is returned to the caller.
                WebRequest req = SetupWebReq(string.Format("/CID/{0}", cid));
                req.Method = "GET";
                req.ContentType = "application/json";
                int ret_cid;
                {
                    DataContractJsonSerializerSettings s = new DataContractJsonSerializerSettings();
                    s.UseSimpleDictionaryFormat = true;
                    DataContractJsonSerializer rdjs = new DataContractJsonSerializer(typeof(CidParam), s);
                    using (System.Net.WebResponse res = req.GetResponse())
                    {
                        using (Stream stream = res.GetResponseStream())
                        {
                            CidParam param = rdjs.ReadObject(stream) as CidParam;
                            ret_cid = param.cid;
                        }
                    }
                }
                return ret_cid;
            }
            private WebRequest SetupWebReq(string path)
            {
                // Url and path are joined by plain string concatenation, so the configured Url is
                // expected without a trailing slash.
                WebRequest wrObject = WebRequest.Create(new Uri(cfg.Url + path));
                // Credentials are attached only when both values differ from the empty string; the
                // outer constructor has already refused a file whose User or Password is null or
                // empty.
                if (cfg.User != "" && cfg.Password != "")
                {
                    wrObject.Credentials = new NetworkCredential(cfg.User, cfg.Password);
                }
                return wrObject;
            }
            private double RemoteTalk(string urlStr, RequestParam rp, string saveFilename)
            {
                DataContractJsonSerializerSettings s = new DataContractJsonSerializerSettings();
                s.UseSimpleDictionaryFormat = true;
                // Starting value, replaced from the response header when the status is 200.
                double wav_time = -0.1;
                DataContractJsonSerializer rqjs = new DataContractJsonSerializer(typeof(RequestParam), s);
                // Error and message answers are read as a JSON array of Message objects.
                DataContractJsonSerializer rsjs = new DataContractJsonSerializer(typeof(Message[]));
                WebRequest req = SetupWebReq(urlStr);
                req.Method = "POST";
                req.ContentType = "application/json";
                // The request body must be written, and its stream closed, before GetResponse.
                using (Stream rqstream = req.GetRequestStream())
                {
                    // WriteObject sends the body as JSON using the talktext, talktexts, effects
                    // and emotions names given on RequestParam.
                    rqjs.WriteObject(rqstream, rp);
                }
                using (HttpWebResponse res = req.GetResponse() as HttpWebResponse)
                {
                    // On status 200 the X-Seikaservercompact-Wavtime header is parsed with the
                    // invariant culture, so "1.25" reads as 1.25 in every locale; a missing header
                    // makes double.Parse throw.
                    if (res.StatusCode == HttpStatusCode.OK)
                    {
                        // Get timeframes
                        wav_time = double.Parse(res.Headers["X-Seikaservercompact-Wavtime"], System.Globalization.CultureInfo.InvariantCulture);
                        // A JSON answer, with or without a charset suffix such as
                        // "application/json; charset=utf-8", carries messages.
                        if (res.ContentType.StartsWith("application/json"))
                        { // DictionaryData
                            // A JSON answer yields messages only: nothing is written to disk or
                            // played, and the header value read above is still returned.
                            Message[] m = rsjs.ReadObject(res.GetResponseStream()) as Message[];
                        }
                        else
                        { // WAVData
                            // An empty saveFilename selects a new temporary file; any other name
                            // is turned into a full path, relative to the current directory, and
                            // the file there is overwritten.
                            string savepath = (saveFilename == "") ? Path.GetTempFileName() : Path.GetFullPath(saveFilename); //temporary file
                            using (MemoryStream memory = new MemoryStream())
                            {
                                // The whole WAV body is copied into memory in 32 KB chunks until
                                // Read returns 0, then written to the file in one step.
                                byte[] buffer = new byte[32768];
                                int readBytes;
                                using (Stream strm = res.GetResponseStream())
                                {
                                    while (0 < (readBytes = strm.Read(buffer, 0, buffer.Length)))
                                    {
                                        memory.Write(buffer, 0, readBytes);
                                    }
                                }
                                // Write to a file
                                using (FileStream fs = new FileStream(savepath, FileMode.Create))
                                {
                                    // FileMode.Create truncates an existing file, so no stale
                                    // bytes remain after the new data.
                                    byte[] b = memory.ToArray();
                                    fs.Write(b, 0, b.Length);
                                }
                            }
                            // Only the temporary file is played and removed; a file the caller
                            // named is kept and never played.
                            if (saveFilename == "")
                            {
                                // Sound player
                                SoundPlayer player = new SoundPlayer(savepath);
                                // Synchronous playback
                                player.PlaySync();
                                // The player is disposed before the delete, and PlaySync has
                                // returned by then, so playback has finished before the file goes.
                                player.Dispose();
                                File.Delete(savepath);

                            }

                        }
                    }
                    else
                    {
                        // Reached for a success code other than 200; the body is read as messages
                        // and the first entry's text becomes the exception message, for example
                        // "Created: text".
                        Message[] m = rsjs.ReadObject(res.GetResponseStream()) as Message[];
                        throw new Exception(string.Format("{0}: {1}", res.StatusCode, m[0].message));
                    }
                }

                // The header value in the WAV or message case; it is returned whether or not the
                // audio was played.
                return wav_time;
            }
        }
    }
}
