/*
 * Starts the built module with dotnet from a temporary copy of its build folder, so each test gets
 * its own config, and optionally starts a stub projector on a free loopback port named in that
 * config. Both processes' output is captured line by line into StringBuilders under a lock.
 * WaitFor polls these logs for a marker line, which is how Send knows the module listens and
 * StartProjector knows the stub is ready. Send opens one TCP connection on first use and reuses
 * it, and Dispose closes it, kills the processes and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ProjectorModule.Tests
{
    // The module started as its own process from its build output with a config of its own, the projector
    // stand-in listening where that config points, and a connection on portThis in Central's place.
    public sealed class Running : IDisposable
    {
        private static readonly string m_testDir = Path.Combine("tests", "ProjectorModule.Tests");
        /// <summary>
        /// Both paths replace tests/ProjectorModule.Tests in the test's output folder with the
        /// project's own folder, so a
        /// …/tests/ProjectorModule.Tests/bin/&lt;config&gt;/&lt;framework&gt;/ base maps to the
        /// same bin subfolder under src/Projector_Module/ProjectorModule and stubs/Projector.
        /// </summary>
        public static readonly string ModuleDir = AppContext.BaseDirectory.Replace(m_testDir, Path.Combine("src", "Projector_Module", "ProjectorModule"));
        public static readonly string ProjectorDll = Path.Combine(AppContext.BaseDirectory.Replace(m_testDir, Path.Combine("stubs", "Projector")), "Projector.dll");

        /// <summary>
        /// A new temporary folder per instance keeps copies and configs of concurrent runs apart.
        /// </summary>
        private readonly string m_dir = Directory.CreateTempSubdirectory("ProjectorModule").FullName;
        private readonly int m_portThis = FreePort();
        private readonly Process m_projector;
        private TcpClient m_central;

        private readonly StringBuilder m_log = new StringBuilder();

        public readonly Process Module;

        public Running(string type, string ipAddressProjector = "127.0.0.1", bool projectorListening = true)
        {
            int portProjector = FreePort();
            if (projectorListening)
            {
                // The stub's output is collected into a StringBuilder that is not kept, so only
                // the module's output reaches Output.
                m_projector = StartProjector(type, portProjector, new StringBuilder());
            }
            foreach (string file in Directory.GetFiles(ModuleDir))
            {
                File.Copy(file, Path.Combine(m_dir, Path.GetFileName(file)));
            }
            // The file sits next to the copied ProjectorModule.dll under the name .NET looks for
            // as that assembly's config.
            File.WriteAllText(Path.Combine(m_dir, "ProjectorModule.dll.config"), string.Format(
                "<configuration><appSettings><add key=\"projectorConnectionType\" value=\"{0}\" /><add key=\"ipAddressProjector\" value=\"{1}\" />" +
                "<add key=\"portProjector\" value=\"{2}\" /><add key=\"ipAddressThis\" value=\"127.0.0.1\" /><add key=\"portThis\" value=\"{3}\" />" +
                "<add key=\"timeout\" value=\"2\" /></appSettings></configuration>", type, ipAddressProjector, portProjector, m_portThis));
            Module = Start(Path.Combine(m_dir, "ProjectorModule.dll"), m_log);
        }

        public static Process StartProjector(string type, int port, StringBuilder log)
        {
            Process projector = Start(ProjectorDll, log, type, port.ToString());
            try
            {
                WaitFor(log, "listening");
            }
            catch
            {
                Stop(projector);
                throw;
            }
            return projector;
        }

        // Sends one command as Central does and returns the module's reply
        public string Send(string command)
        {
            if (m_central == null)
            {
                // The first call waits until the module prints that it listens, up to about 10
                // seconds, then connects to portThis.
                WaitFor(m_log, "Server | Start listening");
                m_central = new TcpClient("127.0.0.1", m_portThis);
                // A read gives up after 15 seconds instead of blocking the test when the module
                // never replies.
                m_central.ReceiveTimeout = 15000;
            }
            NetworkStream stream = m_central.GetStream();
            stream.Write(Encoding.ASCII.GetBytes(command));
            byte[] reply = new byte[1024];
            // A single Read of up to 1024 bytes is taken as the whole reply; a closed connection
            // gives 0 bytes and so an empty string.
            return Encoding.ASCII.GetString(reply, 0, stream.Read(reply, 0, reply.Length));
        }

        // What the module printed so far
        public string Output
        {
            get { lock (m_log) return m_log.ToString(); }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener stops right away so the
            // module or stub can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(string dll, StringBuilder log, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            Process process = new Process { StartInfo = start };
            // At the end of the stream Data is null and is appended as an empty line.
            process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void WaitFor(StringBuilder log, string text)
        {
            string seen = "";
            // 200 polls of 50 ms give about 10 seconds, after which Assert.Contains fails and
            // shows the log seen so far.
            for (int i = 0; i < 200 && !seen.Contains(text); i++)
            {
                Thread.Sleep(50);
                lock (log) seen = log.ToString();
            }
            Assert.Contains(text, seen);
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                // Passing true also kills the process's descendants.
                process.Kill(true);
            }
            process.WaitForExit(10000);
        }

        public void Dispose()
        {
            m_central?.Dispose();
            Stop(Module);
            if (m_projector != null)
            {
                Stop(m_projector);
            }
            // Both processes are stopped first, so none of the copied files is still open when the
            // folder is deleted.
            Directory.Delete(m_dir, true);
        }
    }
}
