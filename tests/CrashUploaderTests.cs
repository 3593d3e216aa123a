using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Puffin.Tests
{
    /// <summary>
    /// Runs CrashUploader.exe under Mono, as the shell starts it, against the stand-in crash-report
    /// server on 127.0.0.1, each with a data folder and a home of its own.
    /// </summary>
    public class CrashUploaderTests : IDisposable
    {
        static readonly string s_outputFolder = AppDomain.CurrentDomain.BaseDirectory;
        readonly string m_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string m_dumps;
        readonly string m_received;
        readonly Process m_server;
        /// <summary>
        /// Filled by the server's output handler on another thread; TryTake with a timeout lets a
        /// test wait for a line without polling.
        /// </summary>
        readonly BlockingCollection<string> m_serverLines = new BlockingCollection<string>();

        public CrashUploaderTests()
        {
            m_dumps = Path.Combine(m_root, "data", "CrashDumps");
            m_received = Path.Combine(m_root, "received");
            Directory.CreateDirectory(Path.Combine(m_root, "uploader"));

            // Binding port 0 makes the system pick a free port, which is read back and released
            // for the server to take.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            // The shipped setting, pointed at the stand-in server.
            File.Copy(Path.Combine(s_outputFolder, "CrashUploader.exe"), Path.Combine(m_root, "uploader", "CrashUploader.exe"));
            // Only the report address in the shipped config is swapped, so every other setting the
            // uploader reads stays as shipped.
            File.WriteAllText(Path.Combine(m_root, "uploader", "CrashUploader.exe.config"),
                File.ReadAllText(Path.Combine(s_outputFolder, "CrashUploader.exe.config"))
                    .Replace("https://crashreports.example/", String.Format("http://127.0.0.1:{0}/", port)));

            m_server = Mono(Path.Combine(s_outputFolder, "CrashReportServer.exe"), port + " " + m_received);
            m_server.OutputDataReceived += (sender, e) => { if (e.Data != null) m_serverLines.Add(e.Data); };
            m_server.Start();
            m_server.BeginOutputReadLine();
            string line;
            // The server's first line is its "Listening on" line; taking it here means the tests
            // find only report lines in the queue.
            Assert.True(m_serverLines.TryTake(out line, 20000), "the crash-report server did not start");
        }

        public void Dispose()
        {
            m_server.Kill();
            Directory.Delete(m_root, true);
        }

        static Process Mono(string program, string arguments)
        {
            return new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                },
            };
        }

        int RunUploader(string arguments)
        {
            Process uploader = Mono(Path.Combine(m_root, "uploader", "CrashUploader.exe"), arguments);
            // The uploader is expected to look for dumps under this data folder's CrashDumps, and
            // the registry Mono keeps for the current user lies under this home.
            uploader.StartInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(m_root, "data");
            uploader.StartInfo.EnvironmentVariables["HOME"] = Path.Combine(m_root, "home");
            uploader.Start();
            Assert.True(uploader.WaitForExit(60000), "CrashUploader did not end");
            return uploader.ExitCode;
        }

        string WriteDump(string name, int length, DateTime lastWriteTime)
        {
            var bytes = new byte[length];
            // Seeding with the length makes each dump's bytes repeat from run to run.
            new Random(length).NextBytes(bytes);
            string path = Path.Combine(m_dumps, name);
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTime(path, lastWriteTime);
            return path;
        }

        [Fact]
        public void UploadsOnlyTheRecentPuffinDumpGzipped()
        {
            Directory.CreateDirectory(m_dumps);
            // Mono keeps the current user's registry as folders under ~/.mono/registry with
            // lowercased key names; this values.xml gives the uploader a deviceId of device-7.
            string userKey = Path.Combine(m_root, "home", ".mono", "registry", "CurrentUser", "software", "zenratro", "puffin");
            Directory.CreateDirectory(userKey);
            File.WriteAllText(Path.Combine(userKey, "values.xml"), "<values><value name=\"deviceId\" type=\"string\">device-7</value></values>");
            // Of the four dumps only this one is expected to be sent: the next is eight days old,
            // the third is already a .gz and the last belongs to another program.
            string recent = WriteDump("Puffin.exe.1234.dmp", 50000, DateTime.Now.AddHours(-1));
            WriteDump("Puffin.exe.99.dmp", 3000, DateTime.Now.AddDays(-8));
            WriteDump("Puffin.exe.77.dmp.gz", 100, DateTime.Now);
            WriteDump("Other.exe.5.dmp", 2000, DateTime.Now);

            Assert.Equal(0, RunUploader(Int32.MaxValue.ToString()));

            string line;
            Assert.True(m_serverLines.TryTake(out line, 20000), "no upload arrived");
            JObject report = JObject.Parse(line);
            var received = new MemoryStream();
            // The file the server saved is gzip data; decompressing it must give back the recent
            // dump byte for byte.
            using (var gzip = new GZipStream(File.OpenRead((string)report["file"]), CompressionMode.Decompress))
            {
                gzip.CopyTo(received);
            }
            Assert.Equal(File.ReadAllBytes(recent), received.ToArray());
            Assert.Single(Directory.GetFiles(m_received));

            DateTime epoch = new DateTime(1970, 1, 1);
            DateTime utcNow = DateTime.UtcNow;
            int time = (int)File.GetLastWriteTimeUtc(recent).Subtract(epoch).TotalSeconds;
            // For example, a saved file of 50040 bytes with a time of 1000000 gives 1050040 % 2015
            // = 225, plus 601 = 826, plus the seconds from 1970 to the start of this UTC month.
            int key = (int)(new FileInfo((string)report["file"]).Length + time) % 2015 + 601 +
                      (int)new DateTime(utcNow.Year, utcNow.Month, 1).Subtract(epoch).TotalSeconds;
            Assert.Equal(Environment.OSVersion.ToString(), (string)report["os"]);
            Assert.Equal(time.ToString(), (string)report["time"]);
            Assert.Equal("device-7", (string)report["user"]);
            Assert.Equal(key.ToString(), (string)report["key"]);

            // No .gz file may stay behind, neither the one that was already there nor one made for
            // the upload.
            Assert.Empty(Directory.GetFiles(m_dumps, "*.gz"));
            Assert.True(File.Exists(Path.Combine(m_dumps, "PuffinLastCrashCheck")));
        }

        [Fact]
        public void SendsNothingWithoutAnArgumentOrADumpFolder()
        {
            // With no dump folder the run still ends with 0 and does not create the folder.
            Assert.Equal(0, RunUploader(Int32.MaxValue.ToString()));
            Assert.False(Directory.Exists(m_dumps));

            Directory.CreateDirectory(m_dumps);
            WriteDump("Puffin.exe.1234.dmp", 5000, DateTime.Now);
            // With an empty argument nothing reaches the server and the check marker is not
            // written, even though a fresh dump is waiting.
            Assert.Equal(0, RunUploader(""));
            Assert.False(Directory.Exists(m_received) && Directory.GetFiles(m_received).Length > 0);
            Assert.False(File.Exists(Path.Combine(m_dumps, "PuffinLastCrashCheck")));
        }
    }
}
