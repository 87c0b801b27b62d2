/*
 * Starts local FTP server processes for the tests and shuts them down again. FtpServer gives each
 * instance its own temporary root folder and a free loopback port, runs stubs/ftp_server.py with
 * python3, and returns from its constructor only once that port accepts a connection. FtpServers
 * holds two such servers, one started with --unix, so a test class can share both across all its
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace egFtp.Tests {
    /// <summary>
    /// Runs the FTP server stand-in (stubs/ftp_server.py) on a loopback port with a temporary root.
    /// </summary>
    public class FtpServer : IDisposable {
        public readonly string Root;
        public readonly int Port;
        private Process _process;

        public FtpServer(bool unixListing) {
            Root = Path.Combine(Path.GetTempPath(), "egFtpServer_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // the script can bind it.
            TcpListener lListener = new TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            Port = ((IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();
            string lDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string lScript;
            // Walks up from the test binaries' folder one parent at a time until a folder
            // containing stubs/ftp_server.py is found.
            while (!File.Exists(lScript = Path.Combine(lDirectory, "stubs", "ftp_server.py")))
                lDirectory = Path.GetDirectoryName(lDirectory.TrimEnd('/'));
            ProcessStartInfo lStartInfo = new ProcessStartInfo("/usr/bin/python3",
                string.Format("\"{0}\" \"{1}\" {2}{3}", lScript, Root, Port, unixListing ? " --unix" : ""));
            lStartInfo.UseShellExecute = false;
            lStartInfo.RedirectStandardError = true;
            _process = Process.Start(lStartInfo);
            _process.BeginErrorReadLine();
            // Polls until the server accepts a TCP connection: up to 101 tries 100 ms apart, about
            // ten seconds, after which the last SocketException propagates.
            for (int i = 0; ; i++) {
                try {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                } catch (SocketException) {
                    if (i == 100)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }
        public string Host {
            get {
                return "127.0.0.1:" + Port;
            }
        }
        public void Dispose() {
            _process.Kill();
            // The process is waited on before its root folder is deleted recursively.
            _process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class FtpServers : IDisposable {
        public readonly FtpServer Iis = new FtpServer(false);
        public readonly FtpServer Unix = new FtpServer(true);
        public void Dispose() {
            Iis.Dispose();
            Unix.Dispose();
        }
    }
}
