using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TaltaNo.Tests
{
    /// <summary>
    /// DownloadAndVerifyInstallerAsync against an HTTPS server on loopback with a certificate that
    /// openssl makes for the test and that only this test class trusts.
    /// </summary>
    public class InstallerDownloadTests : IDisposable
    {
        private readonly X509Certificate2 certificate;
        private readonly TcpListener listener;
        private readonly ManualResetEventSlim releaseStalled = new ManualResetEventSlim();
        private readonly byte[] installer = new byte[200000];
        private bool stallHalfway;

        public InstallerDownloadTests()
        {
            new Random(7).NextBytes(installer);
            certificate = MakeCertificate();
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
                cert != null && cert.GetCertHashString() == certificate.Thumbprint;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() => Serve());
        }

        public void Dispose()
        {
            releaseStalled.Set();
            listener.Stop();
            ServicePointManager.ServerCertificateValidationCallback = null;
        }

        [Fact]
        public async Task Download_with_matching_hash_returns_the_installer()
        {
            int lastPercent = -2;
            string path = await AutoUpdater.DownloadAndVerifyInstallerAsync(
                Manifest("9.0.1", AutoUpdater.ComputeSha256Hex(new MemoryStream(installer))),
                (pct, received, total, text) => lastPercent = pct, CancellationToken.None);

            Assert.Equal(Path.Combine(Path.GetTempPath(), "SoldaRenAir-Update-9.0.1.exe"), path);
            Assert.Equal(installer, File.ReadAllBytes(path));
            Assert.Equal(100, lastPercent);
            File.Delete(path);
        }

        [Fact]
        public async Task Download_with_wrong_hash_is_rejected_and_deleted()
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => AutoUpdater.DownloadAndVerifyInstallerAsync(
                Manifest("9.0.2", new string('0', 64)), null, CancellationToken.None));

            Assert.Contains("SHA-256", error.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SoldaRenAir-Update-9.0.2.exe")));
        }

        [Fact]
        public async Task Cancelled_download_ends_as_cancelled_and_leaves_no_file()
        {
            stallHalfway = true;
            using (var cts = new CancellationTokenSource())
            {
                Task<string> download = AutoUpdater.DownloadAndVerifyInstallerAsync(
                    Manifest("9.0.3", new string('0', 64)),
                    (pct, received, total, text) => { if (received > 0) cts.Cancel(); }, cts.Token);

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
            }
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SoldaRenAir-Update-9.0.3.exe")));
        }

        [Fact]
        public void Upgrade_button_of_the_update_dialog_hands_over_the_verified_installer()
        {
            string readyPath = null;
            UpdateManifest manifest = Manifest("9.0.4", AutoUpdater.ComputeSha256Hex(new MemoryStream(installer)));
            using (var dialog = new CinemaUpdateDialog(null, manifest, path => readyPath = path))
            {
                dialog.Show();
                dialog.Controls.OfType<Button>().Single(b => b.Text == "立即一键升级").PerformClick();
                var wait = System.Diagnostics.Stopwatch.StartNew();
                while (readyPath == null && wait.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }

            Assert.Equal(Path.Combine(Path.GetTempPath(), "SoldaRenAir-Update-9.0.4.exe"), readyPath);
            Assert.Equal(installer, File.ReadAllBytes(readyPath));
            File.Delete(readyPath);
        }

        private UpdateManifest Manifest(string version, string sha256)
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return new UpdateManifest { Version = version, Url = "https://localhost:" + port + "/setup.exe", Sha256 = sha256 };
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                Task.Run(() =>
                {
                    using (client)
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        var reader = new StreamReader(ssl, Encoding.ASCII);
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + installer.Length + "\r\nConnection: close\r\n\r\n");
                        ssl.Write(head, 0, head.Length);
                        ssl.Write(installer, 0, stallHalfway ? installer.Length / 2 : installer.Length);
                        ssl.Flush();
                        if (stallHalfway) releaseStalled.Wait(TimeSpan.FromSeconds(30));
                    }
                });
            }
        }

        private static X509Certificate2 MakeCertificate()
        {
            string dir = TestSupport.NewTempDir();
            string key = Path.Combine(dir, "key.pem"), cert = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "cert.pfx");
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout " + key + " -out " + cert + " -days 2 -subj /CN=localhost");
            OpenSsl("pkcs12 -export -out " + pfx + " -inkey " + key + " -in " + cert + " -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            return new X509Certificate2(pfx, "test");
        }

        private static void OpenSsl(string arguments)
        {
            string stdout;
            if (TestSupport.Run("openssl", arguments, null, out stdout) != 0) throw new InvalidOperationException("openssl " + arguments + " failed");
        }
    }
}
