/*
 * Runs launcher and licensing tests against a local Python licence server and a fresh profile
 * directory for each test. LicenseServerFixture picks a free port, launches the server script with
 * it, exports its URL through an environment variable and polls until the port accepts
 * connections. xUnit builds the fixture once and shares it with every class in the "launcher"
 * collection, and tests in one collection run one after another, so the process-wide environment
 * variables are not changed concurrently. Each LauncherTests instance points HOME and the XDG data
 * and config variables at a new temp directory, and its helpers write quota and encrypted files
 * where LicenseManager is constructed to look.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LorsaTro;
using Xunit;

namespace LorsaTro.Tests
{
    /// <summary>Starts the licence server stand-in once and points the program at it.</summary>
    public class LicenseServerFixture : IDisposable
    {
        /// <summary>
        /// Computed once, when the type is first used, by walking up from the test binary
        /// directory.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        private readonly Process server;

        public LicenseServerFixture()
        {
            int port = LauncherTests.FreePort();
            // The script path is quoted so spaces survive, and the port is its only other
            // argument.
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, "stubs", "license_server.py") + "\" " + port) { UseShellExecute = false });
            // Set before any test creates a LicenseManager; the URL ends with a slash.
            Environment.SetEnvironmentVariable("NORVALIO_LICENSE_API", "http://127.0.0.1:" + port + "/");
            // Waits at most about 5 seconds (50 × 100 ms). If the server never listens, the loop
            // simply ends and the tests still run.
            for (int i = 0; i < 50 && !Connects(port); i++) Thread.Sleep(100);
        }

        private static bool Connects(int port)
        {
            // A successful connect is closed at once. A refused connect throws SocketException,
            // which counts as "not ready yet".
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        private static string FindRepoRoot()
        {
            // The base directory usually ends in a slash, which the loop trims so GetDirectoryName
            // reaches the real parent. For example, /r/bin/ becomes /r/bin and then /r, stopping
            // at the first folder that contains stubs.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public void Dispose()
        {
            // Ends the server process when the whole collection has finished.
            server.Kill();
            server.Dispose();
        }
    }

    /// <summary>
    /// The name here must match the [Collection] attribute on the test class.
    /// </summary>
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<LicenseServerFixture> { }

    /// <summary>Each test gets its own temporary profile: HOME, XDG_DATA_HOME and XDG_CONFIG_HOME.</summary>
    [Collection("launcher")]
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
        /// directory.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "solvinix-test-" + Guid.NewGuid().ToString("N"));
        private readonly string dataHome;
        private readonly string appDir;

        public LauncherTests()
        {
            dataHome = Path.Combine(temp, "data");
            appDir = Path.Combine(dataHome, "SolviNix");
            // Creating the state subfolder here also creates data and the app folder, ready for
            // the files tests write.
            Directory.CreateDirectory(Path.Combine(appDir, "state"));
            // These variables are process-wide, so each constructor overwrites the previous test's
            // values.
            Environment.SetEnvironmentVariable("HOME", temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
        }

        public void Dispose()
        {
            // The delete is recursive. An IOException, such as a file still held open, is ignored
            // so cleanup cannot fail a test.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        /// <summary>
        /// Port 0 makes the OS choose a free port. After Stop the port is released, so it is only
        /// likely to be free when used.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void WriteQuota(string file, int used)
        {
            File.WriteAllText(file, "{\"downloads_used\": " + used + "}");
        }

        private void WriteProtected(string name, string text)
        {
            // Stores UTF-8 text encrypted by ProtectedData under CurrentUser scope with no extra
            // entropy.
            File.WriteAllBytes(Path.Combine(appDir, name), ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        private static T Field<T>(Form form, string name)
        {
            // Reads a private instance field by name. If a control is renamed, GetField returns
            // null and the test throws.
            return (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void StartRunsEngineOnNextPortAndOpensBrowserThere()
        {
            File.WriteAllText(Path.Combine(appDir, "state", "welcomed.flag"), "1");
            string exeDir = Path.Combine(temp, "exe");
            Directory.CreateDirectory(exeDir);
            string exe = Path.Combine(exeDir, "SolviNix.exe");
            // Copies the assembly that holds LicenseManager under the executable's name, so the
            // script gets a real binary path.
            File.Copy(typeof(LicenseManager).Assembly.Location, exe);
            string log = Path.Combine(temp, "start.log");
            string start = Path.Combine(LicenseServerFixture.RepoRoot, "stubs", "start.sh");

            // Keeps 8081 busy for the whole test, so the test expects the engine and browser URL
            // on 8082.
            var holder = new TcpListener(IPAddress.Loopback, 8081);
            holder.Start();
            // exec keeps the shell's pid and setsid makes it a new process group leader, so the
            // finally block can signal the whole group by that id. All output goes to the log.
            var psi = new ProcessStartInfo("/bin/sh", "-c \"exec setsid '" + start + "' '" + exe + "' > '" + log + "' 2>&1\"") { UseShellExecute = false };
            psi.EnvironmentVariables["LICENSE_PORT"] = FreePort().ToString();
            Process run = Process.Start(psi);
            try
            {
                // The script itself must exit with code 0 within 60 seconds, while the engine it
                // started keeps running.
                Assert.True(run.WaitForExit(60000));
                Assert.Equal(0, run.ExitCode);
                // Polls up to about 10 seconds (100 × 100 ms) for the engine's startup line in the
                // log.
                for (int i = 0; i < 100 && !File.ReadAllText(log).Contains("engine stand-in"); i++) Thread.Sleep(100);
                Assert.Contains("opening http://localhost:8082", File.ReadAllText(log));
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8082/");
                using (var res = (HttpWebResponse)req.GetResponse())
                    Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            }
            finally
            {
                // The negative id after -- sends TERM to every process in the group, not just the
                // script.
                Process.Start("kill", "-TERM -- -" + run.Id).WaitForExit();
                holder.Stop();
            }
        }

        [Fact]
        public void TrialGoesByTheLargerOfBothQuotaFiles()
        {
            // The two files disagree. With the limit of three seen in the next test, the larger
            // count 2 leaves 3 − 2 = 1 download.
            WriteQuota(Path.Combine(appDir, "state", "norvalio_quota.json"), 1);
            WriteQuota(Path.Combine(appDir, "norvalio_quota.dat"), 2);

            LicenseStatus s = new LicenseManager(appDir).CheckLicense();

            Assert.True(s.IsTrialActive);
            Assert.Equal(1, s.DownloadsLeft);
        }

        [Fact]
        public void TrialEndsAfterThreeDownloads()
        {
            // Three used downloads reach the limit: nothing left, and the profile is neither in
            // trial nor licensed.
            WriteQuota(Path.Combine(appDir, "state", "norvalio_quota.json"), 3);

            LicenseStatus s = new LicenseManager(appDir).CheckLicense();

            Assert.False(s.IsTrialActive);
            Assert.False(s.IsLicensed);
            Assert.Equal(0, s.DownloadsLeft);
        }

        [Fact]
        public void ActivationDialogShowsMissingFieldsAndServerRefusal()
        {
            var lic = new LicenseManager(appDir);
            // The third argument is false here and true in the welcome test, which uses
            // btnContinue.
            using (var form = new ActivationForm(lic, lic.CheckLicense(), false))
            {
                form.Show();
                var button = Field<Button>(form, "btnActivate");
                var message = Field<Label>(form, "lblMsg");

                // With both fields empty, clicking shows the required-fields message.
                button.PerformClick();
                Assert.Equal("Informe seu e-mail de compra e a chave de licença.", message.Text);

                Field<TextBox>(form, "txtEmail").Text = "cliente@exemplo.com";
                // The key is lowercase, but the expected message holds it upper-cased. After the
                // server refuses it, the button is enabled again with its caption, and the dialog
                // stays open.
                Field<TextBox>(form, "txtKey").Text = "norvalio-1111-2222-3333-4444";
                button.PerformClick();
                Assert.Contains("NORVALIO-1111-2222-3333-4444", message.Text);
                Assert.True(button.Enabled);
                Assert.Equal("Ativar Licença Anual", button.Text);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
            }
        }

        [Fact]
        public void RevocationDeletesTheLicenceFile()
        {
            string licenseFile = Path.Combine(appDir, "norvalio_license.vdat");
            // The file holds only the word LICENSED. The test checks that an online revocation
            // answer makes the file get removed.
            WriteProtected("norvalio_license.vdat", "LICENSED");

            new LicenseManager(appDir).CheckOnlineRevocation("cliente@exemplo.com", "NORVALIO-1111-2222-3333-4444");

            Assert.False(File.Exists(licenseFile));
        }

        [Fact]
        public void WelcomeContinueClosesWithOk()
        {
            var lic = new LicenseManager(appDir);
            using (var form = new ActivationForm(lic, lic.CheckLicense(), true))
            {
                form.Show();
                Field<Button>(form, "btnContinue").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        [Fact]
        public void ClockSetBackMoreThanTwoHoursBlocks()
        {
            // The stored time, written as a decimal tick count, is three hours ahead of now,
            // beyond the two-hour tolerance.
            WriteProtected("norvalio_time.vdat", DateTime.UtcNow.AddHours(3).Ticks.ToString());

            LicenseStatus s = new LicenseManager(appDir).CheckLicense();

            Assert.False(s.IsLicensed);
            Assert.False(s.IsTrialActive);
            Assert.Contains("Adulteração de relógio", s.Message);
        }

        [Fact]
        public void LicenceWithBadSignatureFallsThroughToTrial()
        {
            var lic = new LicenseManager(appDir);
            // The payload fields are pipe-separated and the signature is on the next line. A
            // signature of 256 zero bytes must not verify, and with no quota files the status
            // falls back to trial.
            WriteProtected("norvalio_license.vdat", "LICENSED|" + lic.GetHWID() + "|cliente@exemplo.com|NORVALIO-1111|2099-12-31|Anual\n" + Convert.ToBase64String(new byte[256]));

            LicenseStatus s = lic.CheckLicense();

            Assert.False(s.IsLicensed);
            Assert.True(s.IsTrialActive);
        }

        [Fact]
        public void SignatureCheckRefusesBadInput()
        {
            string payload = "LICENSED|hwid|cliente@exemplo.com|NORVALIO-1111|2099-12-31|Anual";
            // Each bad input must return false rather than throw. Random(1) has a fixed seed, so
            // the random signature is the same on every run.
            Assert.False(LicenseManager.VerifyRsaSignature("", "AAAA"));
            Assert.False(LicenseManager.VerifyRsaSignature(payload, ""));
            Assert.False(LicenseManager.VerifyRsaSignature(payload, "not base64!"));
            var signature = new byte[256];
            new Random(1).NextBytes(signature);
            Assert.False(LicenseManager.VerifyRsaSignature(payload, Convert.ToBase64String(signature)));
        }
    }
}
