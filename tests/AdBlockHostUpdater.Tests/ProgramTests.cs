/*
 * Runs the built AdBlockHostUpdater.exe under mono as a child process, with a per-test temp folder
 * as working directory and http_proxy pointing at a ListServer, a raw socket stub or nothing. It
 * then checks the exit code, the console output and the hosts file the program writes. Start
 * launches the process and Run drives it to the end; xUnit makes a new instance per test, so the
 * constructor and Dispose give each test its own empty folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace AdBlockHostUpdater.Tests
{
    public class ProgramTests : IDisposable
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AdBlockHostUpdater.exe");

        /// <summary>
        /// Default host lines the written file must hold, ending in two blank lines; in a merged
        /// file they follow the source comments, and on revert they come first after the two
        /// skipped header lines.
        /// </summary>
        private static readonly string[] DefaultEntries =
        {
            "127.0.0.1 localhost",
            "127.0.0.1 localhost.localdomain",
            "127.0.0.1 local",
            "255.255.255.255 broadcasthost",
            "::1 localhost",
            "fe80::1%lo0 localhost",
            "",
            ""
        };

        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private Process Start(string proxy, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", String.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // ProcessStartInfo starts from the test runner's environment, so a null proxy sets
            // http_proxy to empty rather than inheriting a value.
            psi.EnvironmentVariables["http_proxy"] = proxy ?? "";
            return Process.Start(psi);
        }

        private int Run(string proxy, out string output, params string[] args)
        {
            using (Process process = Start(proxy, args))
            {
                // Closing stdin lets a run that prompts for RETURN, as in RejectsOptions, finish
                // without input; stdout is read to the end before WaitForExit so a full pipe
                // cannot deadlock the child.
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void BuildsMergedHostsFile()
        {
            string output;
            string hostsFile = Path.Combine(dir, "new", "hosts");
            int exitCode;

            using (ListServer server = new ListServer())
            {
                server.Write("http://adaway.org/hosts.txt", "# comment line\n127.0.0.1 localhost\n127.0.0.1\tzeta.example.com\n");
                server.Write("http://someonewhocares.org/hosts/hosts", "0.0.0.0 alpha.example.com\r\n127.0.0.1 shared.example.com # trailing\n");
                server.Write("http://www.malwaredomainlist.com/hostslist/hosts.txt", "127.0.0.1 three fields.example.com\n127.0.0.1 mid.example.com\n");
                server.Write("http://pgl.yoyo.org/adservers/serverlist.php", "127.0.0.1 shared.example.com\n127.0.0.1 broadcasthost\n");
                server.Write("http://hosts-file.net/ad_servers.txt", "127.0.0.1 ats.example.com\n");

                exitCode = Run(server.Proxy, out output, "--output", hostsFile, "--level", "1", "--noninteractive");
            }

            Assert.Equal(0, exitCode);
            Assert.Contains("Source [2/6]: mvps.org", output);
            Assert.Contains("Failed", output);
            Assert.Contains("Source [3/6]: someonewhocares.org", output);
            Assert.Contains("Total hosts: 5", output);
            Assert.Contains("Hosts file updated", output);
            Assert.DoesNotContain("Press RETURN", output);

            string[] expected = new[]
            {
                "# Sources: ",
                "# http://adaway.org/hosts.txt",
                "# http://winhelp2002.mvps.org/hosts.txt",
                "# http://someonewhocares.org/hosts/hosts",
                "# http://www.malwaredomainlist.com/hostslist/hosts.txt",
                "# http://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&mimetype=plaintext",
                "# http://hosts-file.net/ad_servers.txt"
            }.Concat(DefaultEntries).Concat(new[]
            {
                "127.0.0.1 alpha.example.com",
                "127.0.0.1 ats.example.com",
                "127.0.0.1 mid.example.com",
                "127.0.0.1 shared.example.com",
                "127.0.0.1 zeta.example.com"
            }).ToArray();
            // Skip(2) ignores the two header lines; the rest must match exactly, with hosts sorted
            // and every source listed, including the failed one and the pgl query string.
            Assert.Equal(expected, File.ReadAllLines(hostsFile).Skip(2));
        }

        [Fact]
        public void FailsWhenNoSourceDownloadsWhole()
        {
            // every source is cut off by a reset after the first line of its list
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Stands in for the proxy: it reads request headers up to the blank line, promises
            // 1000 bytes but sends one line, then after 500 ms closes with zero linger, which
            // resets the connection instead of ending it cleanly.
            Task.Run(() =>
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    StreamReader reader = new StreamReader(new NetworkStream(client));
                    while (!String.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n127.0.0.1 partial.example.com\n"));
                    Thread.Sleep(500);
                    client.LingerState = new LingerOption(true, 0);
                    client.Close();
                }
            });

            string output;
            string hostsFile = Path.Combine(dir, "hosts");
            int exitCode = Run(String.Format("http://127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port), out output, "--output", hostsFile, "--noninteractive");
            listener.Stop();

            // With every list cut short the run exits 255 after reaching the fifth and last
            // source, and no hosts file is written.
            Assert.Equal(255, exitCode);
            Assert.Contains("Source [5/5]: pgl.yoyo.org", output);
            Assert.DoesNotContain("Hosts file updated", output);
            Assert.False(File.Exists(hostsFile));
        }

        [Fact]
        public void WaitsForReturnWhenInteractive()
        {
            using (ListServer server = new ListServer())
            {
                server.Write("http://adaway.org/hosts.txt", "127.0.0.1 ad.example.com\n");
                using (Process process = Start(server.Proxy, "--output", Path.Combine(dir, "hosts")))
                {
                    string line;
                    // A null line means stdout closed before the prompt appeared, which fails the
                    // test instead of looping forever.
                    while ((line = process.StandardOutput.ReadLine()) != "Press RETURN to exit")
                    {
                        Assert.NotNull(line);
                    }

                    // Still running after 500 ms shows the program is waiting on stdin; one
                    // newline then lets it exit with 0.
                    Assert.False(process.WaitForExit(500));
                    process.StandardInput.WriteLine();
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
            }
        }

        /// <summary>
        /// Each case exits 255 and still prints the prompt, which Run's closed stdin lets pass;
        /// --help also exits 255.
        /// </summary>
        [Theory]
        [InlineData("--output [filename]  Set the hosts file output name", "--help")]
        [InlineData("Unknown option --bogus", "--bogus")]
        [InlineData("Missing argument for --output", "--output")]
        [InlineData("Invalid value for --level", "--level", "x")]
        public void RejectsOptions(string message, params string[] args)
        {
            string output;

            Assert.Equal(255, Run(null, out output, args));
            Assert.Contains(message, output);
            Assert.Contains("Press RETURN to exit", output);
        }

        [Fact]
        public void RevertWithoutBackupWritesDefaultHostsFile()
        {
            string output;

            Assert.Equal(0, Run(null, out output, "--revert", "--noninteractive"));
            Assert.Contains("Backup file not found, setting default hosts file", output);

            // On Unix this Windows path is not rooted, so Path.Combine keeps it as a single file
            // name inside dir; on Windows it is rooted and dir is dropped.
            string hostsFile = Path.GetFullPath(Path.Combine(dir, @"C:\Windows\System32\drivers\etc\hosts"));
            Assert.Equal(DefaultEntries, File.ReadAllLines(hostsFile).Skip(2));
        }
    }
}
