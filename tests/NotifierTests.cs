/*
 * Tests run the built notifier end to end under Mono, each from its own empty temp folder. They
 * rely on the notifier putting its settings file, download folder and log under the TMPDIR it is
 * given. A test writes a settings file or leaves it out, and may start the server stub on a free
 * port serving stubs/served. Run then starts the notifier and polls its standard output and log
 * until an expected string appears. Dispose stops the server and deletes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Lorvinex.Ebdys.Client.Notifier.Tests
{
    // Each test starts the built notifier under Mono with its own TMPDIR, as the README does, and reads its log.
    public class NotifierTests : IDisposable
    {
        private const string WorkerName = "Lorvinex.Ebdys.Client.Notifier.Worker.dll";
        private const string WorkerLine = "https://ebys.customer.example/EbysExternalServices/NotificationService.svc TestDomain";
        private static readonly string BinDirectory = AppDomain.CurrentDomain.BaseDirectory; // tests/bin/<config>/net48/
        /// <summary>
        /// Four levels up from tests/bin/&lt;config&gt;/net48/ is the repository root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(BinDirectory, "../../../.."));
        private static readonly string Served = Path.Combine(Root, "stubs", "served");
        /// <summary>
        /// The build subfolder, reused to find the notifier and server stub of the same
        /// configuration: with root /r and BinDirectory /r/tests/bin/Debug/net48/, cutting the
        /// length of "/r/tests" plus one leaves "bin/Debug/net48/".
        /// </summary>
        private static readonly string OutputPath = BinDirectory.Substring(Path.Combine(Root, "tests").Length + 1);
        /// <summary>
        /// A new Guid per test instance keeps tests from sharing settings, downloads or logs.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "notifier-test-" + Guid.NewGuid().ToString("N"));
        private readonly string localDlls;
        private readonly string log;
        private readonly string settingsFile;
        private Process server;

        public NotifierTests()
        {
            localDlls = Path.Combine(temp, "EbysNotifier");
            log = Path.Combine(temp, "EbysNotifier.log");
            settingsFile = Path.Combine(temp, "Ebdys", "NotifierSettings.dat");
            // The Ebdys folder is created so writing settings cannot fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
        }

        public void Dispose()
        {
            // Only tests that called StartServer have a server to stop.
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            // Removes the log, settings and downloaded files together.
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// The settings file holds a URL line, an unused line and a domain line: a missing file
        /// gives Main01, two lines give Main03, and a blank third line gives Main18.
        /// </summary>
        [Theory]
        [InlineData(null, "Main01")]
        [InlineData("http://localhost/\nunused", "Main03")]
        [InlineData("http://localhost/\nunused\n ", "Main18")]
        public void StopsAtTheSettingsCheck(string settings, string code)
        {
            if (settings != null)
            {
                File.WriteAllText(settingsFile, settings);
            }

            Assert.Contains("ERROR " + code, Run(code));
        }

        [Fact]
        public void FirstStartDownloadsTheComponentsAndStartsTheWorker()
        {
            WriteSettings(StartServer());

            // This line is printed by the served worker's Init, so finding it shows the worker was
            // downloaded, loaded and called.
            Assert.Contains(WorkerLine, Run(WorkerLine));
            Assert.True(File.Exists(Path.Combine(localDlls, WorkerName)));
            Assert.True(File.Exists(Path.Combine(localDlls, "Lorvinex.Ebdys.Client.Types.dll")));
        }

        [Fact]
        public void ReplacesAWorkerOfAnotherVersionAndKeepsTheCurrentOne()
        {
            WriteSettings(StartServer());
            Directory.CreateDirectory(localDlls);
            var localWorker = Path.Combine(localDlls, WorkerName);
            // A file of another version under the worker's name stands in for an outdated local
            // worker.
            File.Copy(Path.Combine(Served, "Lorvinex.Ebdys.Client.Types.zip"), localWorker); // file version 1.0.0.0

            Assert.Contains("version old", Run(WorkerLine));
            // The first run must replace it byte for byte with the served worker.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Served, WorkerName)), File.ReadAllBytes(localWorker));

            // A set write time shows whether the second run rewrote the file.
            var written = new DateTime(2020, 1, 1);
            File.SetLastWriteTimeUtc(localWorker, written);
            var output = Run(WorkerLine);
            Assert.Contains("versions ok", output);
            Assert.DoesNotContain("dll downloaded", output);
            Assert.Equal(written, File.GetLastWriteTimeUtc(localWorker));
        }

        [Fact]
        public void ReportsAServerThatCannotBeReached()
        {
            // Nothing listens on a just-freed port, so the notifier cannot reach the server.
            WriteSettings(FreePort());

            Assert.Contains("ERROR Main06", Run("Main06"));
        }

        private void WriteSettings(int port)
        {
            File.WriteAllText(settingsFile, "http://127.0.0.1:" + port + "/\nunused\nTestDomain\n");
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private int StartServer()
        {
            var port = FreePort();
            server = Start(Path.Combine(Root, "stubs", "Server", OutputPath, "EbysServerStub.exe"),
                port + " \"" + Served + "\"");
            // Reading the first output line waits until the listener is running, before the
            // notifier starts.
            Assert.StartsWith("Listening on", server.StandardOutput.ReadLine());
            return port;
        }

        private Process Start(string exe, string arguments)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // TMPDIR points Mono's temp path at this test's folder.
            startInfo.EnvironmentVariables["TMPDIR"] = temp;
            return Process.Start(startInfo);
        }

        // Runs the notifier until its new log or its standard output holds `expected`, ends it and returns both.
        private string Run(string expected)
        {
            // Deleting the previous log keeps an earlier run's text from matching.
            File.Delete(log);
            var output = new StringBuilder();
            var notifier = Start(Path.Combine(Root, "src", OutputPath,
                "Lorvinex.Ebdys.Client.Notifier.exe"), "");
            // Output events come on another thread, so the buffer is locked both here and when
            // read.
            notifier.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            notifier.BeginOutputReadLine();
            var text = "";
            // Polls every 200 ms for at most 60 s; on timeout the text is returned anyway, and the
            // caller's assertion fails.
            for (var waited = 0; waited < 60000 && !text.Contains(expected); waited += 200)
            {
                Thread.Sleep(200);
                lock (output) text = output + ReadLog();
            }
            // The notifier is ended here, whether or not it would exit on its own.
            if (!notifier.HasExited) notifier.Kill();
            notifier.WaitForExit();
            return text;
        }

        private string ReadLog()
        {
            if (!File.Exists(log)) return "";
            // Shared access lets the log be read while the notifier still has it open.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
