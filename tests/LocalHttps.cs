/*
 * Starts an openssl HTTPS file server on a free loopback port and stops it on Dispose. The
 * constructor writes a key and certificate into the served folder, points the process-wide
 * certificate check at that certificate, then starts the server and blocks until it reports it is
 * accepting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace NorteTra.Tests {
    // Serves a folder over loopback HTTPS with Debian's `openssl s_server -WWW` and a throwaway
    // self-signed certificate that only this test process accepts; stopped by its process id.
    internal sealed class LocalHttps : IDisposable {
        private readonly Process server;
        public readonly string BaseUrl;

        public LocalHttps(string folder) {
            Openssl(folder, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -outform DER -out cert.der -days 1 -subj /CN=localhost").WaitForExit();
            byte[] cert = File.ReadAllBytes(Path.Combine(folder, "cert.der"));
            // This is process-wide and each new instance replaces it: a server certificate passes
            // only if its raw bytes equal the one just written.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c.GetRawCertData().SequenceEqual(cert);
            int port = FreePort();
            server = Openssl(folder, "s_server -WWW -accept 127.0.0.1:" + port + " -cert cert.der -certform DER -key key.pem");
            BaseUrl = "https://127.0.0.1:" + port + "/";
            // Waits for the ACCEPT line; a null line means the server's output ended, and the
            // constructor returns anyway.
            for (string line = ""; line != null && line != "ACCEPT"; line = server.StandardOutput.ReadLine()) { }
        }

        public static int FreePort() {
            // Binding port 0 lets the OS pick an unused port, which is released before returning.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Openssl(string folder, string args) {
            return Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
        }

        public void Dispose() {
            server.Kill();
            server.WaitForExit();
        }
    }
}
