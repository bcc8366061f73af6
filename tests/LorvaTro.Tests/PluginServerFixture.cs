/*
 * Builds the plugin server stub with dotnet build into a unique temp folder, runs the built dll on
 * a free loopback port and waits until it accepts TCP connections. Url is usable only after the
 * constructor returns, and Dispose kills the server and deletes the build folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LorvaTro.Tests
{
    /// <summary>Поднимает стенд сервера плагинов (stubs/PluginServer) на свободном порту и гасит его после проверок.</summary>
    public class PluginServerFixture : IDisposable
    {
        public readonly string Url;
        private readonly Process _server;
        private readonly string _output = Path.Combine(Path.GetTempPath(), "lorvatro-server-" + Guid.NewGuid().ToString("N"));

        public PluginServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "LorvaTro.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));

            Process build = Start("build \"" + Path.Combine(root, "stubs", "PluginServer") + "\" -o \"" + _output + "\"");
            build.WaitForExit();
            if (build.ExitCode != 0) throw new InvalidOperationException("Стенд сервера не собрался.");

            // Port 0 makes the OS choose a free port, which is read back and released so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Url = "http://127.0.0.1:" + port;
            _server = Start("\"" + Path.Combine(_output, "PluginServer.dll") + "\" --urls " + Url);

            // Polls every 200 ms: it throws at once if the server process has exited or a minute
            // has passed, and it returns on the first accepted connection.
            for (DateTime until = DateTime.Now.AddMinutes(1); ; Thread.Sleep(200))
            {
                if (_server.HasExited || DateTime.Now > until) throw new InvalidOperationException("Стенд сервера не запустился.");
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                }
            }
        }

        private static Process Start(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("dotnet", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Both redirected streams are read asynchronously with no handler, so the child never
            // stalls on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_output, true);
        }
    }
}
