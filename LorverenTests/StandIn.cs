using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lorveren.Importer.Tests
{
    /// <summary>
    /// Starts the stand-in certificate service or squid on a free port, keeps what it prints, and
    /// ends it by process id.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The service is built once per process, on the first Service call.
        /// </summary>
        static readonly Lazy<string> ServiceDll = new Lazy<string>(BuildService);

        readonly Process process;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// The field initializer sets this before the constructor body runs, so arguments(Port)
        /// already sees it.
        /// </summary>
        public readonly int Port = FreePort();

        StandIn(string file, Func<int, string> arguments)
        {
            // Redirecting output requires UseShellExecute false.
            process = new Process { StartInfo = new ProcessStartInfo(file, arguments(Port)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            process.OutputDataReceived += Keep;
            process.ErrorDataReceived += Keep;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Connects every 100 ms for 200 tries, about 20 seconds. A process that exits first
            // fails at once with what it printed.
            for (var tries = 0; !Listening(); tries++)
            {
                Assert(tries < 200 && !process.HasExited, file + " did not start: " + Output);
                Thread.Sleep(100);
            }
        }

        /// <summary>The stand-in service, with its options such as "--auth-code 1234" or "--busy 2".</summary>
        public static StandIn Service(string options = "")
        {
            return new StandIn("dotnet", port => string.Format("{0} --port {1} {2}", ServiceDll.Value, port, options));
        }

        /// <summary>squid with stubs/squid.conf, moved to a free port, its password file beside it.</summary>
        public static StandIn Proxy()
        {
            return new StandIn("squid", port =>
            {
                // The config is named by port, so two proxies never share one.
                var conf = Path.Combine(Path.GetTempPath(), "squid-" + port + ".conf");
                var passwords = Path.ChangeExtension(conf, "passwd");
                File.Copy(Path.Combine(Root, "stubs", "squid.passwd"), passwords, true);
                var text = File.ReadAllText(Path.Combine(Root, "stubs", "squid.conf")).Replace("stubs/squid.passwd", passwords);
                File.WriteAllText(conf, Regex.Replace(text, @"(?m)^http_port 127\.0\.0\.1:\d+", "http_port 127.0.0.1:" + port));
                // -N keeps squid in the foreground, so the started process is the one Dispose
                // ends.
                return "-N -f " + conf;
            });
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        /// <summary>Waits for the process to print a line holding the text.</summary>
        public bool Printed(string text)
        {
            // Waits about five seconds, since output arrives on another thread.
            for (var tries = 0; tries < 50 && !Output.Contains(text); tries++)
                Thread.Sleep(100);
            return Output.Contains(text);
        }

        public void Dispose()
        {
            if (!process.HasExited)
                Process.GetProcessById(process.Id).Kill();
            // Kill returns before the process is gone; waiting up to five seconds keeps the next
            // test from starting beside it.
            process.WaitForExit(5000);
        }

        void Keep(object sender, DataReceivedEventArgs e)
        {
            // A null line marks the end of the stream.
            if (e.Data != null)
                lock (lines) lines.Add(e.Data);
        }

        bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string BuildService()
        {
            var project = Path.Combine(Root, "stubs", "LorverenServer");
            var build = Process.Start(new ProcessStartInfo("dotnet", "build -nologo -v q -o " + Path.Combine(project, "bin", "tests") + " " + project) { UseShellExecute = false });
            build.WaitForExit();
            Assert(build.ExitCode == 0, "the stand-in service did not build");
            return Path.Combine(project, "bin", "tests", "LorverenServer.dll");
        }

        static string FindRoot(string folder)
        {
            // GetDirectoryName drops the last part only when there is no trailing slash: "/a/b/"
            // would give "/a/b" again. If no folder above holds Lorveren.slnx, the walk ends in an
            // exception.
            while (!File.Exists(Path.Combine(folder, "Lorveren.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}
