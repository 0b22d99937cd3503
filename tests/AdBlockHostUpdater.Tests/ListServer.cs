/*
 * Runs list_proxy.py with python3 over a fresh temp folder on a free loopback port, blocks until
 * that port accepts connections, and exposes it as a proxy URL. Write stores a list under the host
 * and path of its URL, and Dispose kills the script before deleting the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AdBlockHostUpdater.Tests
{
    // Starts the list servers' stand-in (stubs/list_proxy.py) on a free loopback port over a temp folder.
    internal class ListServer : IDisposable
    {
        private readonly Process process;

        public ListServer()
        {
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);

            // Port 0 makes the OS pick a free port, and the listener stops at once so the script
            // can bind that same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "list_proxy.py");
            process = Process.Start(new ProcessStartInfo("python3", String.Format("\"{0}\" \"{1}\" {2}", script, Folder, port))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Draining stderr keeps the redirected pipe from filling and stalling the script.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            Proxy = String.Format("http://127.0.0.1:{0}", port);

            // Makes 101 attempts 100 ms apart, about 10 seconds in all, then rethrows the last
            // connection error.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (i == 100)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public string Folder { get; private set; }

        public string Proxy { get; private set; }

        public void Write(string url, string content)
        {
            Uri uri = new Uri(url);
            string path = Path.Combine(Folder, uri.Host, uri.AbsolutePath.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
