/*
 * Integration tests for the HTTP path. A WebProxy is opened on a free loopback port, and a
 * PetitGateHttp.json next to the SeikaServerControl assembly points a SeikaServerControl at it.
 * The first test then drives version, voice list, parameter, talk and cid calls through that gate.
 * The config file is shared state, so every test that writes or deletes it lives in this class.
 * Another test checks the config's default Url and its required credentials, and a third checks
 * that a non-numeric port is reported through OnMessage. The config must be written before the
 * control is constructed, because the constructor fails when the file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PetitGateHttp;
using ScFunctions;
using WebProxy = ScFunctions.WebProxy;
using Xunit;

namespace ScBridge.Tests
{
    /// <summary>
    /// One class, so that the tests that write PetitGateHttp.json run one after another.
    /// </summary>
    public class HttpGateTests
    {
        /// <summary>
        /// No test puts this file back afterwards, so each test writes the contents it needs before
        /// it constructs a control.
        /// </summary>
        private static readonly string Config = Path.Combine(Path.GetDirectoryName(typeof(SeikaServerControl).Assembly.Location), "PetitGateHttp.json");

        private static string FreePort()
        {
            // Binding to port 0 makes the OS choose an unused port. The listener is stopped at
            // once so that the gate can bind that number itself, and the number is returned as a
            // string because WebProxy takes its settings as strings.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        private static WebProxy OpenGate(string port, List<string> messages)
        {
            // Host, port, user and password in the first four slots match the Url, User and
            // Password that the first test writes to the config; the remaining slots are passed as
            // they stand.
            WebProxy web = new WebProxy(new[] { "127.0.0.1", port, "user", "secret", "", "", "", "", "0" });
            // The handler is attached before Open, so messages raised while opening, such as the
            // bad-port report, are collected too.
            web.OnMessage += e => messages.Add(e.message);
            web.Open();
            return web;
        }

        [Fact]
        public void SeikaServerControlTalksThroughTheGateThatWebProxyStarts()
        {
            string port = FreePort();
            File.WriteAllText(Config, "{\"Url\":\"http://127.0.0.1:" + port + "\",\"User\":\"user\",\"Password\":\"secret\"}");
            WebProxy web = OpenGate(port, new List<string>());
            try
            {
                SeikaServerControl control = new SeikaServerControl();
                string version = null;
                // The gate may not be listening yet when Open returns, so Version is retried while
                // it throws WebException: up to 100 tries, 200 ms apart, which is about 20
                // seconds.
                for (int i = 0; version == null && i < 100; i++)
                {
                    try { version = control.Version; } catch (WebException) { Thread.Sleep(200); }
                }
                Assert.Equal("1.0.0.0", version);
                Assert.Equal("Mika", control.AvatorList[60000]["name"]);
                Assert.Equal(new[] { "happy", "sad", "angry" }, control.GetAvatorDefaultParams2(60000)["emotion"].Keys);

                string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
                Assert.Equal(200, control.Talk(60000, "hello", wav, new Dictionary<string, decimal> { { "speed", 2 } }, new Dictionary<string, decimal> { { "happy", 0.5m } }));
                Assert.True(File.Exists(wav));
                Assert.Equal(800, control.Talk(60000, new[] { "hello", "world" }, wav, null, null));
                // Talk was given speed 2 above, yet current speed must equal the default, so
                // effects passed to Talk must not stay set on the voice.
                Assert.Equal(control.GetAvatorDefaultParams2(60000)["effect"]["speed"], control.GetAvatorCurrentParams2(60000)["effect"]["speed"]);

                // A JSON answer (with a charset) is read as messages, not saved as a WAV.
                string none = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
                // The return value is 0 in this case.
                Assert.Equal(0, control.Talk(60000, "", none, null, null));
                Assert.False(File.Exists(none));

                // A known cid is echoed back, while an unknown one fails as a WebException, so the
                // error arrives as an HTTP failure and not as a return value.
                Assert.Equal(60000, control.CheckCid(60000));
                Assert.Throws<WebException>(() => control.CheckCid(1));
                control.ResetParams2(60000);

                // After the gate is closed, the same control must fail on its next call; the 500
                // ms pause gives the listener time to stop.
                web.Close();
                Thread.Sleep(500);
                Assert.Throws<WebException>(() => control.Version);
            }
            finally
            {
                // When the test body runs to its end, Close has already been called, so this
                // second call has to tolerate a closed gate.
                web.Close();
            }
        }

        [Fact]
        public async Task TheConfigKeepsItsDefaultsAndNeedsItsCredentials()
        {
            // With no config file, the constructor throws a plain Exception.
            File.Delete(Config);
            Assert.Throws<Exception>(() => new SeikaServerControl());

            // With no Url, the request goes to the default, http://localhost:7180.
            File.WriteAllText(Config, "{\"User\":\"user\",\"Password\":\"secret\"}");
            SeikaServerControl control = new SeikaServerControl();
            // A bare listener on port 7180 only has to accept one connection within 10 seconds;
            // the Version call runs in the background and is never awaited.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 7180);
            listener.Start();
            Task.Run(() => control.Version);
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
            listener.Stop();

            // This Url is never contacted: with User but no Password, the constructor fails with
            // the exact message asserted below.
            File.WriteAllText(Config, "{\"Url\":\"http://127.0.0.1:1\",\"User\":\"user\"}");
            Assert.Equal("Password definition not found.", Assert.Throws<Exception>(() => new SeikaServerControl()).Message);
        }

        [Fact]
        public void WebProxyReportsAPortThatIsNotANumber()
        {
            List<string> messages = new List<string>();
            // "http" is no number, so Open reports the port through OnMessage instead of throwing.
            // Exactly two messages are expected, in this order.
            WebProxy web = OpenGate("http", messages);
            web.Close();

            Assert.Equal(new[] { "HTTP機能で指定のポートがおかしい", "PetitGateHttp起動実施。" }, messages);
        }
    }
}
