/*
 * Starts a Python HTTP server over a fresh temporary folder on a loopback port and points the
 * program at it for as long as the instance lives. Tests place files under the folder's downloads
 * tree with Put, and the program fetches them through its AlternateIP setting. Dispose resets that
 * setting, stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HydraFlash.Tests.Online
{
    /// <summary>
    /// Runs stubs/vendor_server.py on a free loopback port over a fresh folder, and points the
    /// program's AlternateIP setting at it (not saved) for as long as it lives.
    /// </summary>
    sealed class VendorServer : IDisposable
    {
        /// <summary>
        /// The GUID gives every instance its own folder, so the files of one test never reach
        /// another.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "hydra-vendor-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public VendorServer()
        {
            // Binding port 0 lets the system choose a free port; the listener is stopped so the
            // script can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The script is found four directories above the test binaries.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/vendor_server.py"));
            // exec makes Python replace the shell, so Kill in Dispose stops the server itself; its
            // stderr is discarded.
            process = Process.Start(new ProcessStartInfo("sh", string.Format("-c 'exec python3 \"{0}\" \"{1}\" {2} 2>/dev/null'", script, Folder, port)) { UseShellExecute = false });
            // The loop polls up to 100 times, 50 ms apart (about 5 seconds), until the server
            // accepts a connection; if it never does, the loop simply ends.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            // The setting changes only in memory; it is never saved.
            HydraFlash.Properties.Settings.Default.AlternateIP = "127.0.0.1:" + port;
        }

        /// <summary>The file at a path of the server's downloads.</summary>
        public string Download(string path)
        {
            // Relative download paths resolve under hydra/downloads in the folder, which matches
            // the download URLs the licence tests expect.
            return Path.Combine(Folder, "hydra/downloads", path);
        }

        public void Put(string path, byte[] data)
        {
            // Missing parent directories are created first, so nested paths such as
            // _injectorfiles/INJ1.lst can be written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(Download(path)));
            File.WriteAllBytes(Download(path), data);
        }

        public void Put(string path, string text)
        {
            // Text is written as ASCII bytes, so the CRLF line ends in licence strings reach the
            // server as given.
            Put(path, System.Text.Encoding.ASCII.GetBytes(text));
        }

        public void Dispose()
        {
            // The address is reset before the server stops, so no later code is pointed at a dead
            // port.
            HydraFlash.Properties.Settings.Default.AlternateIP = "0.0.0.0";
            process.Kill();
            process.WaitForExit();
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
