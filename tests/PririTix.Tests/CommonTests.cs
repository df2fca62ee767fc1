/*
 * Checks three pieces of the common code, each against real files or a real socket. The profile
 * test saves a setting under a fresh name and reads it back. The AES test encrypts and decrypts
 * one payload and checks that empty or null input is refused. The update test runs a small HTTP
 * server on loopback, points the wizard at it with an older and then a newer version, and checks
 * that only the newer one is downloaded. Each test removes the files it creates.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using PririTix.Common;
using Xunit;

namespace PririTix.Tests
{
    public class CommonTests
    {
        [Fact]
        public void SavedProfileReadsBackWithTheSameValues()
        {
            ConnectionSetting saved = new ConnectionSetting()
            {
                Host = "",
                Port = "5600",
                AESKey = "0123456789abcdef",
                UseAESKey = true,
                MavlinkHost = "192.0.2.7",
                MavlinkPort = "14551",
                MavlinkListenPort = "",
                MavlinkAESKey = "fedcba9876543210",
                UseMavlinkAESKey = true,
                MavlinkSystemID = 7,
                DrawOverlay = true,
                DrawHUD = true,
                PilotAngle = 12.5f,
                PresetName = "Field"
            };
            // A GUID in the name keeps runs from overwriting each other or a real profile. The
            // finally block deletes the file from GetDocumentsPath, which is where the test
            // expects SaveProfile to put it.
            string name = "test_profile_" + Guid.NewGuid().ToString("N") + ".xml";
            try
            {
                ConnectionManager.SaveProfile(name, saved);
                // xUnit compares these with Equals, so this passes only if ConnectionSetting
                // compares field by field; with reference equality it would fail even on a perfect
                // round trip.
                Assert.Equal(saved, ConnectionManager.ReadProfile(name));
            }
            finally
            {
                File.Delete(Path.Combine(ConnectionManager.GetDocumentsPath, name));
            }
        }

        [Fact]
        public void AesRoundTripGivesTheDataBackAndEmptyDataIsRefused()
        {
            Cryptography aes = new Cryptography();
            aes.Initialize(Encoding.ASCII.GetBytes("0123456789abcdef"));
            byte[] data = Encoding.UTF8.GetBytes("telemetry frame 42");

            byte[] encrypted = aes.AesEncrypt(data);

            // This proves the output is not just the input passed through.
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, aes.AesDecrypt(encrypted));
            // Both an empty array and null are expected to give ArgumentNullException, not only
            // null.
            Assert.Throws<ArgumentNullException>(() => aes.AesEncrypt(new byte[0]));
            Assert.Throws<ArgumentNullException>(() => aes.AesDecrypt(null));
        }

        // a static update server on 127.0.0.1: vp_version.txt and the installer it names
        static string Serve(string version)
        {
            HttpListener listener = new HttpListener();
            // A random port in 20000..39999 gives each call its own listener, so the two servers
            // started below do not clash.
            string url = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    // Version requests get the version plus a newline. Every other path gets
                    // "installer " plus the path, with status 200 only for the installer of that
                    // version and 404 otherwise.
                    byte[] body = Encoding.ASCII.GetBytes(path == "/vp_version.txt" ? version + "\n" : "installer " + path);
                    context.Response.StatusCode = path == "/vp_version.txt" || path == "/vp_" + version + ".msi" ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void UpdateIsFoundAndDownloadedOnlyWhenNewer()
        {
            // The file is deleted first so a leftover from an earlier run cannot pass the content
            // check.
            string msi = Path.Combine(Path.GetTempPath(), "vp_1.0.0.1.msi");
            File.Delete(msi);
            using (UpdateWizard wizard = new UpdateWizard())
            {
                // With no updateURL set yet, the check is expected to throw ArgumentException.
                Assert.Throws<ArgumentException>(() => wizard.CheckForUpdate());

                wizard.updateURL = Serve("0.9.0.0");
                Assert.False(wizard.CheckForUpdate());

                wizard.updateURL = Serve("1.0.0.1");
                Assert.True(wizard.CheckForUpdate());
                wizard.doUpdate();

                Assert.False(wizard.updateFailed);
                // The body the server sends for that path proves the file came from this server.
                Assert.Equal("installer /vp_1.0.0.1.msi", File.ReadAllText(msi));
            }
            File.Delete(msi);
        }
    }
}
