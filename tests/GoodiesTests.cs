/*
 * Tests the settings, dialling, number-parsing, mutex, IP, MAC and licence helpers of Goodies
 * against real files under HOME and a local HTTP listener. The constructor deletes the settings
 * folder, so each test writes with WriteVal the settings it needs before calling the code under
 * test. The nested Server listens on a free loopback port, queues each request it receives as
 * "path user password", and Next takes them off that queue in arrival order, so a call that sent
 * nothing shows up as the next expected request failing to match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Utility.Tests
{
    // All tests share the one settings folder under HOME: one class, so they never run in parallel,
    // and xunit makes a new instance for each, which starts it with no settings folder.
    public class GoodiesTests
    {
        static readonly string SettingsDir = Goodies.GetJoinDocumentsPath(Goodies.FCONFIGSUBDIR);

        public GoodiesTests()
        {
            // Directory.Delete throws when the folder is missing, hence the check; true removes
            // the files inside too.
            if (Directory.Exists(SettingsDir))
                Directory.Delete(SettingsDir, true);
        }

        [Fact]
        public void MainTryCallSendsTheModelsUrlToThePhone()
        {
            using (var phone = new Server(""))
            {
                // ip carries the listener's port, so each dial below reaches this Server; these
                // values hold for every model case.
                Goodies.WriteVal("ip", phone.Host);
                Goodies.WriteVal("username", "admin");
                Goodies.WriteVal("password", "secret");
                Goodies.WriteVal("ext", "201");
                Goodies.WriteVal("ip-pbx", "pbx");
                Goodies.WriteVal("pref", "+39");

                Goodies.WriteVal("model", "Yealink");
                Goodies.MainTryCall("+39 02 1234 567");
                // "+39 02 1234 567" loses its spaces and the own prefix +39, giving 021234567, and
                // ext@ip-pbx becomes 201@pbx.
                Assert.Equal("/servlet?number=021234567&outgoing_uri=201@pbx admin secret", phone.Next());

                Goodies.WriteVal("model", "Fanvil");
                // vivavoce "True" selects SPEAKER and "False" selects HEADSET.
                Goodies.WriteVal("vivavoce", "True");
                Goodies.MainTryCall("021234567");
                Assert.Equal("/cgi-bin/ConfigManApp.com?key=SPEAKER;021234567;ENTER admin secret", phone.Next());
                Goodies.WriteVal("vivavoce", "False");
                Goodies.MainTryCall("021234567");
                Assert.Equal("/cgi-bin/ConfigManApp.com?key=HEADSET;021234567;ENTER admin secret", phone.Next());

                Goodies.WriteVal("model", "Snom");
                // Neither this text nor the 16-digit number may send a request, or Next would
                // return it instead of the 021234567 one.
                Goodies.MainTryCall("no number");
                Goodies.MainTryCall("1234567890123456");
                Goodies.MainTryCall("021234567");
                Assert.Equal("/command.htm?number=021234567 admin secret", phone.Next());

                Goodies.WriteVal("model", "Other");
                // Model "Other" sends nothing, and a 15-digit number is still dialled, unlike the
                // 16-digit one above.
                Goodies.MainTryCall("021234567");
                Goodies.WriteVal("model", "Snom");
                Goodies.MainTryCall("123456789012345");
                Assert.Equal("/command.htm?number=123456789012345 admin secret", phone.Next());
            }
        }

        [Fact]
        public void RetrNumberKeepsTheDigitsAndDropsTheOwnCountryPrefix()
        {
            Goodies.WriteVal("pref", "+39");
            Assert.Equal("021234567", Goodies.RetrNumber("+39 02 1234 567"));
            // The own prefix is dropped whether written +39 or 0039; another prefix such as +44
            // keeps its digits, without the plus.
            Assert.Equal("3331234567", Goodies.RetrNumber("0039 333 123 4567"));
            Assert.Equal("021234567", Goodies.RetrNumber("Tel. 02/1234-567"));
            Assert.Equal("442079460000", Goodies.RetrNumber("+44 20 7946 0000"));
            Assert.Equal("", Goodies.RetrNumber("no digit here"));
        }

        [Fact]
        public void WriteValKeepsTheOtherValuesInOptNamesOrder()
        {
            Goodies.WriteVal("model", "Snom");
            Goodies.WriteVal("ip", "127.0.0.1:8080");
            Assert.Equal("Snom", Goodies.GetValConfig("model"));
            Assert.Equal("127.0.0.1:8080", Goodies.GetValConfig("ip"));
            // A known key never set and an unknown key both read back as a single space.
            Assert.Equal(" ", Goodies.GetValConfig("ext"));
            Assert.Equal(" ", Goodies.GetValConfig("unknown"));

            var keys = File.ReadAllLines(Goodies.GetJoinDocumentsPath(Goodies.FCONFIGSUBPATH))
                           .Where(l => l != "").Select(l => l.Split('=')[0]);
            // Every option is written, in OptName order, not just the two set above.
            Assert.Equal(Goodies.OptName.Keys, keys);
        }

        [Fact]
        public void ReplaceTxtWithIniMovesTheOldSettings()
        {
            string old = Goodies.GetJoinDocumentsPath(Goodies.FCONFIGSUBDIR + "\\" + Goodies.FCONFIGNAME_OLD);
            // With the folder present but no old file, the call must report false.
            Directory.CreateDirectory(SettingsDir);
            Assert.False(Goodies.ReplaceTxtWithIni());

            File.WriteAllLines(old, new[] { "model=Yealink", "ip=127.0.0.1" });
            Assert.True(Goodies.ReplaceTxtWithIni());
            Assert.False(File.Exists(old));
            Assert.Equal("Yealink", Goodies.GetValConfig("model"));
            Assert.Equal("127.0.0.1", Goodies.GetValConfig("ip"));
        }

        [Fact]
        public void AppFirstStartIsTrueUntilTheMarkIsThere()
        {
            // This call reports a first start without creating the settings folder.
            Assert.True(Goodies.AppFirstStart(false, false));
            Assert.False(Directory.Exists(SettingsDir));

            Assert.True(Goodies.AppFirstStart());
            // The plain call leaves Init.ini behind, so the next call sees it and returns false.
            Assert.True(File.Exists(Path.Combine(SettingsDir, "Init.ini")));
            Assert.False(Goodies.AppFirstStart());
        }

        // Another instance is another thread here: Mono keeps named mutexes inside one process.
        static bool OtherInstanceRuns()
        {
            // got is read only after Join returns, once the thread has finished writing it.
            bool got = false;
            var other = new Thread(() =>
            {
                // The thread takes, checks and releases the mutex on its own, as a separate
                // instance would.
                Goodies.SetMyMutex();
                got = Goodies.CheckMutex();
                Goodies.ReleaseMutex();
            });
            other.Start();
            other.Join();
            return got;
        }

        [Fact]
        public void MutexLetsOneInstanceRun()
        {
            // The flag ReleaseMutex reads is one per process: the release case comes first.
            Assert.True(Goodies.SetMyMutex());
            Assert.True(Goodies.CheckMutex());
            Goodies.ReleaseMutex();
            // After the release above, another instance can take the mutex.
            Assert.True(OtherInstanceRuns());

            Goodies.SetMyMutex();
            Assert.True(Goodies.CheckMutex());
            // This time the mutex stays held here, so the other thread's check fails.
            Assert.False(OtherInstanceRuns());
        }

        [Fact]
        public void IsValidIPTakesFourOctets()
        {
            Assert.True(Goodies.IsValidIP("192.168.1.10"));
            Assert.False(Goodies.IsValidIP("256.1.1.1"));
            Assert.False(Goodies.IsValidIP("abc"));
            Assert.False(Goodies.IsValidIP(""));
        }

        [Fact]
        public void MacsAreWrittenWithColons()
        {
            Assert.Equal("00:1A:2B:3C:4D:5E", Goodies.subsMac("001A2B3C4D5E"));
            // Only the length of this machine's MACs is checked: six pairs and five colons make 17
            // characters.
            Assert.All(Goodies.GetMacs(), mac => Assert.True(mac.Length <= 17));
        }

        [Fact]
        public void CheckLicenseSendsLicenceAndMacsAndTakesTheServersNo()
        {
            using (var server = new Server("false\n"))
            {
                var macs = new List<string> { "00:1A:2B:3C:4D:5E", "", "11:22:33:44:55:66" };
                // The server's "false" body makes CheckLicense return false.
                Assert.False(Goodies.CheckLicense("http://" + server.Host + "/check", "LIC-1", macs, "user", "pw"));
                // Each non-empty MAC is followed by "$", the empty entry is skipped, and user and
                // pw arrive as Basic credentials.
                Assert.Equal("/check?licenza=LIC-1&mac_address=00:1A:2B:3C:4D:5E$11:22:33:44:55:66$ user pw", server.Next());
            }
        }

        // The phone, or a licence server that refuses every licence, on 127.0.0.1:
        // logs each request that carries Basic credentials as "path user password", and answers it.
        sealed class Server : IDisposable
        {
            /// <summary>
            /// With Basic only, the listener answers requests without credentials itself, so each
            /// context handled below has a Basic identity.
            /// </summary>
            readonly HttpListener listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
            readonly BlockingCollection<string> got = new BlockingCollection<string>();
            public readonly string Host;

            public Server(string answer)
            {
                // Port 0 makes the system choose a free port; the probe is stopped so HttpListener
                // can bind that number.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Host = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://" + Host + "/");
                listener.Start();
                // Every request gets the same answer bytes.
                var body = Encoding.ASCII.GetBytes(answer);
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext throws once Dispose closes the listener, which ends this
                            // loop.
                            var context = listener.GetContext();
                            var user = (HttpListenerBasicIdentity)context.User.Identity;
                            got.Add(context.Request.RawUrl + " " + user.Name + " " + user.Password);
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { } // the listener was closed
                }) { IsBackground = true }.Start();
            }

            public string Next()
            {
                string request;
                // Waits at most 10 seconds; "nothing" turns a missing request into an assertion
                // mismatch instead of a hang.
                return got.TryTake(out request, 10000) ? request : "nothing";
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
