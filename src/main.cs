/*
 * Launches a local Python web server and opens it in a browser window, but first decides the
 * license state. Main exits at once if a debugger is detected. It then creates the per-user data
 * folders and asks LicenseManager.CheckLicense for a status. That status comes from a
 * DPAPI-protected, RSA-signed license token bound to a hash of machine identifiers, or failing
 * that from a trial count of downloads read from quota files. Depending on the status, Main shows
 * an activation form, shows a one-time welcome, or queues an online revocation check. It then
 * picks a port, starts the Python process with its settings passed in environment variables, polls
 * until the server answers, and opens the URL.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace LorsaTro
{
    /// <summary>
    /// Result of CheckLicense: Main reads IsLicensed and IsTrialActive to choose its startup path,
    /// and passes the rest to the activation form and the child process.
    /// </summary>
    public class LicenseStatus
    {
        public bool IsLicensed { get; set; }
        public bool IsTrialActive { get; set; }
        /// <summary>
        /// In trial mode this is set equal to DownloadsLeft rather than to a day count; it is zero
        /// when the trial is over or the clock check fails.
        /// </summary>
        public int DaysLeft { get; set; }
        public int DownloadsLeft { get; set; }
        public int DownloadsUsed { get; set; }
        public string CustomerEmail { get; set; }
        public string LicenseKey { get; set; }
        /// <summary>
        /// Set only for a licensed status, from the expiry field of the signed payload.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
        public string Message { get; set; }
    }

    public class LicenseManager
    {
        /// <summary>
        /// Public key only, in the XML layout FromXmlString accepts, so this code can check
        /// signatures but cannot produce them.
        /// </summary>
        private static readonly string RsaPublicKeyXml = "<RSAKeyValue><Modulus>syir83hrvzp2z/cnRlwMKoiXX2r83bkqhWl5y7Th0H2z+MYQN8AT69v2wpOt2ahY0bFm2IGDHotT6ejgm9iWeRdhqk6AILO9DE9poeCAuogi03LusrCXnZY8nWwpXAWtMRgH3JAH21a2t9HR3VsoC6zSlJQvt9J8BHGD7RiffKkH9Lyx0vX4JGDuhRLpziCYH0fqcYXkH9QhyAwh1dLtm1WkZLBzdA08bEZ+Z7R2nNTJFPSXsAVCTWfZ2juh4ef4+RNswg9do9sXRxNmJ9Ic8nvzjf7LiadiB8BZ4ZZ+Y/YKFNsnlhpnaTgwR4o4hfJngqw9/6oVeBU6nmSGL/mogw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Base folder, also used by GetDownloadsUsed to locate the state subfolder's quota file.
        /// </summary>
        private readonly string dataDir;
        private readonly string licenseFile;
        private readonly string trialMetaFile;
        private readonly string timeStampFile;

        /// <summary>
        /// Only builds paths under baseDir; the files appear later, when CheckClockTampering or
        /// SaveTokenFile writes them.
        /// </summary>
        public LicenseManager(string baseDir)
        {
            dataDir = baseDir;
            licenseFile = Path.Combine(baseDir, "norvalio_license.vdat");
            trialMetaFile = Path.Combine(baseDir, "norvalio_trial.vdat");
            timeStampFile = Path.Combine(baseDir, "norvalio_time.vdat");
        }

        // ── RSA asymmetric signature verification ──
        public static bool VerifyRsaSignature(string payload, string signatureBase64)
        {
            // Null or empty inputs are rejected before any key is loaded.
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signatureBase64)) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(RsaPublicKeyXml);
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    byte[] sig = Convert.FromBase64String(signatureBase64);
                    // VerifyData hashes the UTF-8 bytes with SHA-256 and checks the PKCS#1 v1.5
                    // signature. Malformed Base64 or a bad key throws into the catch and is
                    // reported as an invalid signature.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The token is the same all UTC day on one machine and changes at UTC midnight, because
        /// only the date part of UtcNow enters the hash.
        /// </summary>
        public static string ComputeSessionToken(string hwid)
        {
            try
            {
                string raw = hwid + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "|SESSION_SECRET_PLACEHOLDER";
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    StringBuilder sb = new StringBuilder();
                    // "x2" writes each byte as two lowercase hex digits, so the 32-byte SHA-256
                    // result becomes 64 characters.
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "AUTH-TOKEN-FALLBACK"; }
        }

        /// <summary>
        /// Concatenates whatever machine identifiers can be read and hashes them, so the result has
        /// the same 64-character form however many sources succeeded. Each source failing on its
        /// own is skipped silently, and a change in any one source changes the whole hash.
        /// </summary>
        public string GetHWID()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                try
                {
                    // Opens the 64-bit registry view explicitly so a 32-bit process reads the same
                    // key a 64-bit one would, instead of a redirected one.
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    { if (c != null) sb.Append(c.GetValue("MachineGuid", "")); }
                }
                catch { }
                
                try
                {
                    // Only the first processor entry is read.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    {
                        if (k != null)
                        {
                            sb.Append(k.GetValue("ProcessorNameString", ""));
                            sb.Append(k.GetValue("Identifier", ""));
                        }
                    }
                }
                catch { }
                
                try
                {
                    UInt32 serial = 0, maxComp = 0, flags = 0;
                    // The return value is ignored, so a failed call leaves serial at 0 and "0" is
                    // appended.
                    GetVolumeInformation(@"C:\", null, 0, out serial, out maxComp, out flags, null, 0);
                    sb.Append(serial.ToString("X"));
                }
                catch { }
                
                // Reached with an empty builder only when every source above added no text.
                if (sb.Length == 0) sb.Append(Environment.MachineName);
                
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    StringBuilder hx = new StringBuilder();
                    foreach (byte b in hash) hx.Append(b.ToString("x2"));
                    return hx.ToString();
                }
            }
            catch
            {
                // This fallback is not hashed, so it differs in form from the normal value and
                // will not equal an hwid stored in a license payload.
                return "HWID-FALLBACK-" + Environment.MachineName;
            }
        }

        /// <summary>
        /// Win32 volume query; of its outputs only the serial number is used.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        // ── Secure timestamp anti-tamper protection ──
        private bool CheckClockTampering(DateTime nowUtc)
        {
            // Keeps the latest run time as DPAPI-protected UTC ticks. Example: stored 12:00, now
            // 09:59 gives true (tampered); now 10:30 gives false and overwrites the file with
            // 10:30.
            try
            {
                if (File.Exists(timeStampFile))
                {
                    byte[] encBytes = File.ReadAllBytes(timeStampFile);
                    // CurrentUser scope means only this Windows user on this machine can decrypt;
                    // a copied or corrupted file throws and ends in the catch.
                    byte[] decBytes = ProtectedData.Unprotect(encBytes, null, DataProtectionScope.CurrentUser);
                    string str = Encoding.UTF8.GetString(decBytes);
                    long lastTicks = long.Parse(str);
                    DateTime lastTime = new DateTime(lastTicks, DateTimeKind.Utc);
                    
                    // If current system time is more than 2 hours behind the last recorded system time, clock tampering is detected
                    if (nowUtc < lastTime.AddHours(-2))
                    {
                        // Returns before the rewrite below, so the stored time stays at the later
                        // value and the next run is still compared against it.
                        return true;
                    }
                }
                
                // Update latest timestamp
                byte[] rawTicks = Encoding.UTF8.GetBytes(nowUtc.Ticks.ToString());
                // Rewritten on every call that is not flagged, including the first run when no
                // file exists yet.
                byte[] protected_ = ProtectedData.Protect(rawTicks, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(timeStampFile, protected_);
                return false;
            }
            catch
            {
                // Any read, decrypt or parse failure counts as no tampering.
                return false;
            }
        }

        // ── Enforce 3-video lifetime download baseline across sessions (independently of folder clearing/reinstallation) ──
        private int GetDownloadsUsed(string hwid)
        {
            // Takes the larger of two stored counts, so resetting one file does not lower the
            // result. A missing, unreadable or unmatched file counts as zero. Example: local 1 and
            // persistent 3 give 3.
            int maxUsed = 0;
            
            // 1. Read quota from local active folder
            int serverUsed = 0;
            string serverStateFile = Path.Combine(dataDir, "state", "norvalio_quota.json");
            if (File.Exists(serverStateFile))
            {
                try
                {
                    string json = File.ReadAllText(serverStateFile);
                    var match = Regex.Match(json, @"""downloads_used""\s*:\s*(\d+)");
                    // The regex only accepts digits, so negatives never match. A digit run too
                    // large for int makes TryParse fail, which sets the value to 0.
                    if (match.Success) Int32.TryParse(match.Groups[1].Value, out serverUsed);
                }
                catch { }
            }
            maxUsed = Math.Max(maxUsed, serverUsed);
            
            // 2. Read quota from persistent system backup folder
            int persistentUsed = 0;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Main passes this same per-user folder as dataDir, so this file sits in the folder
            // root under a different name and extension from the state-folder file read above.
            string persistentFile = Path.Combine(appData, "SolviNix", "norvalio_quota.dat");
            if (File.Exists(persistentFile))
            {
                try
                {
                    string json = File.ReadAllText(persistentFile);
                    var match = Regex.Match(json, @"""downloads_used""\s*:\s*(\d+)");
                    if (match.Success) Int32.TryParse(match.Groups[1].Value, out persistentUsed);
                }
                catch { }
            }
            maxUsed = Math.Max(maxUsed, persistentUsed);
            
            return maxUsed;
        }

        // ── Comprehensive license verification ──
        public LicenseStatus CheckLicense()
        {
            // Checks run in a fixed order: clock, license file, trial count. The first that
            // decides returns, so a clock failure blocks even a valid license.
            LicenseStatus s = new LicenseStatus();
            DateTime now = DateTime.UtcNow;
            // Computed once here; the license payload's hwid field must equal it exactly.
            string hwid = GetHWID();

            // 1. Check clock tampering
            if (CheckClockTampering(now))
            {
                // Both flags false, so Main treats this like an expired trial and shows the
                // activation form.
                s.IsLicensed = false;
                s.IsTrialActive = false;
                s.DaysLeft = 0;
                s.Message = "Adulteração de relógio do sistema detectada. Acesso bloqueado.";
                return s;
            }

            // 2. Check annual license file
            if (File.Exists(licenseFile))
            {
                try
                {
                    byte[] encBytes = File.ReadAllBytes(licenseFile);
                    // Any failure from here on, whether decryption, bad format or a bad signature,
                    // falls through to trial counting rather than producing an error message.
                    byte[] decBytes = ProtectedData.Unprotect(encBytes, null, DataProtectionScope.CurrentUser);
                    string str = Encoding.UTF8.GetString(decBytes);
                    // Splitting on both CR and LF with empty entries removed accepts either
                    // newline style; SaveTokenFile writes the payload, a "\n", then the signature.
                    string[] lines = str.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length >= 2)
                    {
                        string tokenPayload = lines[0].Trim();
                        string signatureBase64 = lines[1].Trim();

                        // The signature covers the whole payload line, so editing any field, such
                        // as the expiry or hwid, makes verification fail.
                        if (VerifyRsaSignature(tokenPayload, signatureBase64))
                        {
                            string[] parts = tokenPayload.Split('|');
                            // LICENSED|hwid|email|key|expiresAt|planName
                            if (parts.Length >= 6 && parts[0] == "LICENSED")
                            {
                                string savedHwid = parts[1];
                                string savedEmail = parts[2];
                                string savedKey = parts[3];
                                string expiryStr = parts[4];
                                
                                DateTime expiry;
                                // Parsed with the current culture's date rules.
                                if (DateTime.TryParse(expiryStr, out expiry))
                                {
                                    // Both conditions are required. A license from another
                                    // machine, or one that has expired, falls through to the trial
                                    // path instead of being reported as invalid.
                                    if (savedHwid == hwid && expiry > DateTime.Now)
                                    {
                                        s.IsLicensed = true;
                                        s.LicenseKey = savedKey;
                                        s.CustomerEmail = savedEmail;
                                        s.ExpiresAt = expiry;
                                        // The sixth field is shown as the plan name; any fields
                                        // beyond six are ignored.
                                        s.Message = "Licença Anual Ativa (" + parts[5] + ")";
                                        return s;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // 3. Trial operation (3 downloads gratuitos)
            int used = GetDownloadsUsed(hwid);
            // Three downloads are allowed. Example: used 1 gives DownloadsLeft 2 and an active
            // trial; used 3 or more ends the trial.
            s.DownloadsUsed = used;

            if (used < 3)
            {
                s.IsTrialActive = true;
                s.DownloadsLeft = 3 - used;
                s.DaysLeft = s.DownloadsLeft;
                s.Message = string.Format("Modo Demonstração: Restam {0} downloads gratuitos", s.DownloadsLeft);
                return s;
            }
            else
            {
                s.IsTrialActive = false;
                s.DownloadsLeft = 0;
                s.DaysLeft = 0;
                s.Message = "Você concluiu seus 3 downloads gratuitos de teste.";
                return s;
            }
        }

        // ── Silently checks revocation on Norvalio server in background ──
        public void CheckOnlineRevocation(string email, string key)
        {
            // Runs on a pool thread started by Main. Every exception, including network failure,
            // is swallowed, so when the server cannot be reached the license stays in place.
            try
            {
                // Sets a process-wide setting that also applies to later requests, including
                // ActivateOnline.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    // Values are URL-escaped so characters such as & or + in the email or key
                    // cannot break the form body.
                    string args = string.Format("action=verify&email={0}&key={1}&hwid={2}", 
                        Uri.EscapeDataString(email ?? ""), Uri.EscapeDataString(key ?? ""), Uri.EscapeDataString(GetHWID()));
                    string response = client.UploadString(Program.LicenseApiUrl, args);
                    
                    // Plain case-insensitive substring tests; they match only the compact JSON
                    // form with no space around the colon.
                    if (response.IndexOf("\"status\":\"revoked\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        response.IndexOf("\"status\":\"blocked\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        response.IndexOf("\"status\":\"refunded\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Remotely revoked! Delete all active licenses and tokens instantly
                        try { if (File.Exists(licenseFile)) File.Delete(licenseFile); } catch {}
                        // When built from Main, this path is the same file as licenseFile.
                        // Deletion only takes effect when CheckLicense next runs; the current
                        // session carries on.
                        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        string pubDir = Path.Combine(appData, "SolviNix");
                        string pubLicense = Path.Combine(pubDir, "norvalio_license.vdat");
                        try { if (File.Exists(pubLicense)) File.Delete(pubLicense); } catch {}
                    }
                }
            }
            catch { }
        }

        // ── Real remote activation with PHP API & RSA validation ──
        public bool ActivateOnline(string email, string key, out string message)
        {
            // Normalised so that differences in case or surrounding whitespace send identical
            // values to the server.
            email = (email ?? "").Trim().ToLower();
            key = (key ?? "").Trim().ToUpper();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key))
            {
                message = "Informe seu e-mail de compra e a chave de licença.";
                return false;
            }

            string hwid = GetHWID();
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    string args = string.Format("action=activate&email={0}&key={1}&hwid={2}",
                        Uri.EscapeDataString(email), Uri.EscapeDataString(key), Uri.EscapeDataString(hwid));
                        
                    string response = client.UploadString(Program.LicenseApiUrl, args);
                    
                    // The status text alone saves nothing; the signed token below must also
                    // verify.
                    if (response.IndexOf("\"status\":\"active\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Cryptographically sound validation: parse signed token
                        Match payloadMatch = Regex.Match(response, @"""token_payload"":""([^""]+)""");
                        Match sigMatch = Regex.Match(response, @"""signature"":""([^""]+)""");

                        // Either field missing means there is nothing to verify, so activation
                        // fails and no file is written.
                        if (!payloadMatch.Success || !sigMatch.Success)
                        {
                            message = "Erro de integridade: Certificado de ativação incompleto do servidor.";
                            return false;
                        }

                        // Only the JSON escape for a slash is undone, as Base64 signatures may
                        // contain "/". The capture stops at the first quote character.
                        string payload = payloadMatch.Groups[1].Value.Replace("\\/", "/");
                        string signature = sigMatch.Groups[1].Value.Replace("\\/", "/");

                        // The payload is saved only after it verifies against the embedded public
                        // key; CheckLicense verifies it again on every start.
                        if (!VerifyRsaSignature(payload, signature))
                        {
                            message = "Aviso de Segurança: A assinatura digital do servidor é inválida. Possível manipulação de rede detectada.";
                            return false;
                        }

                        // Save in main library directory
                        SaveTokenFile(licenseFile, payload, signature);

                        message = "Licença Anual Ativada com Sucesso com Criptografia RSA-2048! Bem-vindo ao SolviNix.";
                        return true;
                    }
                    else
                    {
                        // The server's own message is shown when present, otherwise a generic one.
                        Match m = Regex.Match(response, @"""message"":""([^""]+)""");
                        message = m.Success ? m.Groups[1].Value : "Chave de licença inválida ou não correspondente ao e-mail informado.";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised in the try, including a failure while saving the token
                // file, is reported with this connection message.
                message = "Falha de conexão com o servidor de validação da Norvalio: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes exactly the layout CheckLicense reads back: payload, "\n", signature, encrypted
        /// with DPAPI for the current user. It overwrites any existing file, and exceptions reach
        /// the caller.
        /// </summary>
        private void SaveTokenFile(string filePath, string tokenPayload, string signature)
        {
            string combined = tokenPayload + "\n" + signature;
            byte[] clearBytes = Encoding.UTF8.GetBytes(combined);
            byte[] protBytes = ProtectedData.Protect(clearBytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(filePath, protBytes);
        }
    }

    internal static class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsDebuggerPresent();

        /// <summary>
        /// Ends the process with exit code 0 if a debugger is attached in managed code, natively,
        /// or from another process. If any of these checks throws, it is ignored and startup
        /// continues.
        /// </summary>
        private static void EnforceAntiDebugging()
        {
            try
            {
                if (Debugger.IsAttached || IsDebuggerPresent())
                {
                    Environment.Exit(0);
                }

                bool isRemote = false;
                // Asks Windows whether another process is debugging this one; the answer is
                // written into isRemote.
                CheckRemoteDebuggerPresent(System.Diagnostics.Process.GetCurrentProcess().Handle, ref isRemote);
                if (isRemote)
                {
                    Environment.Exit(0);
                }
            }
            catch
            {
            }
        }

        public static readonly string AppName = "SolviNix";
        public static readonly string AppVersion = "2026.2 (RSA-2048 Secure Edition)";
        /// <summary>
        /// An environment variable overrides the built-in endpoint; it is read once, when the class
        /// is first used.
        /// </summary>
        public static readonly string LicenseApiUrl = Environment.GetEnvironmentVariable("NORVALIO_LICENSE_API") ?? "https://licensing.example/api/license.php";
        public static readonly string CheckoutUrl = "https://pay.kiwify.com.br/CHECKOUT_ID_PLACEHOLDER";

        [STAThread]
        static void Main()
        {
            // Runs before any UI or license work, so the process ends before anything is shown.
            EnforceAntiDebugging();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appDir = Path.Combine(appData, "SolviNix");
            string stateDir = Path.Combine(appDir, "state");
            string profileDir = Path.Combine(appDir, "Profile");
            string tempDir = Path.Combine(appDir, "temp");

            // CreateDirectory does nothing for folders that already exist, so this is safe on
            // every start.
            Directory.CreateDirectory(appDir);
            Directory.CreateDirectory(stateDir);
            Directory.CreateDirectory(profileDir);
            Directory.CreateDirectory(tempDir);

            // Verify License
            LicenseManager lic = new LicenseManager(appDir);
            // The status chooses one of three paths: blocked, trial, or licensed.
            var status = lic.CheckLicense();

            // Display activation form after trial end, or a welcome on the first trial run
            if (!status.IsLicensed && !status.IsTrialActive)
            {
                using (var frm = new ActivationForm(lic, status, false))
                {
                    DialogResult res = frm.ShowDialog();
                    // Any result other than OK returns from Main, so no server or browser is
                    // started.
                    if (res != DialogResult.OK) return;
                }
            }
            else if (!status.IsLicensed && status.IsTrialActive)
            {
                string welcomedFlag = Path.Combine(stateDir, "welcomed.flag");
                if (!File.Exists(welcomedFlag))
                {
                    // The flag is written before the form opens, so the welcome appears at most
                    // once per state folder even if the form fails.
                    try { File.WriteAllText(welcomedFlag, "1"); } catch { }
                    using (var frm = new ActivationForm(lic, status, true))
                    {
                        frm.ShowDialog();
                    }
                }
            }
            else if (status.IsLicensed && !string.IsNullOrEmpty(status.LicenseKey))
            {
                // Silently check revocation in the background (non-blocking)
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    // Main does not wait for this call; a revocation it finds only affects the
                    // next start.
                    lic.CheckOnlineRevocation(status.CustomerEmail, status.LicenseKey);
                });
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string pythonExe = Path.Combine(baseDir, "python", "python.exe");
            string appRoot = Path.Combine(baseDir, "app");
            string mainPyc = Path.Combine(appRoot, "app", "main.pyc");
            // The compiled .pyc is preferred when present; otherwise the .py path is used, whether
            // or not it exists.
            string mainPy = File.Exists(mainPyc) ? mainPyc : Path.Combine(appRoot, "app", "main.py");
            string binDir = Path.Combine(baseDir, "bin");

            string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string customDownloads = Path.Combine(userProfileDir, "meus_downloads");
            // A "meus_downloads" folder in the user profile wins if it exists; otherwise the
            // standard Downloads folder is used and created if needed.
            string downloadDir = Directory.Exists(customDownloads) ? customDownloads : Path.Combine(userProfileDir, "Downloads");
            Directory.CreateDirectory(downloadDir);

            // Port 8081 is reused if a server there already answers. If something else holds it,
            // ports 8082 to 8095 are scanned and the first one that answers (reused) or is free
            // (used for a new server) is taken. If none qualifies, the port stays 8081.
            int port = 8081;
            bool isAlreadyRunning = IsServerResponding(port);
            if (!isAlreadyRunning && IsPortInUse(port))
            {
                for (int p = 8082; p <= 8095; p++)
                {
                    if (IsServerResponding(p))
                    {
                        port = p;
                        isAlreadyRunning = true;
                        break;
                    }
                    if (!IsPortInUse(p))
                    {
                        port = p;
                        break;
                    }
                }
            }

            if (!isAlreadyRunning)
            {
                // UseShellExecute must be false for the EnvironmentVariables set below to reach
                // the child.
                ProcessStartInfo psi = new ProcessStartInfo(pythonExe)
                {
                    Arguments = "\"" + mainPy + "\"",
                    WorkingDirectory = appRoot,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                psi.EnvironmentVariables["PORT"] = port.ToString();
                // Binds the Python server to loopback only.
                psi.EnvironmentVariables["HOST"] = "127.0.0.1";
                psi.EnvironmentVariables["DOWNLOAD_DIR"] = downloadDir;
                psi.EnvironmentVariables["STATE_DIR"] = stateDir;
                psi.EnvironmentVariables["TEMP_DIR"] = tempDir;
                psi.EnvironmentVariables["BASE_DIR"] = appRoot;
                // Semicolons are the Windows path-list separator.
                psi.EnvironmentVariables["PYTHONPATH"] = appRoot + ";" + Path.Combine(appRoot, "app");

                psi.EnvironmentVariables["MULTI_AUDIO"] = "true";
                psi.EnvironmentVariables["PREFER_AUDIO_LANG"] = "pt";
                psi.EnvironmentVariables["EMBED_SUBTITLES"] = "true";
                psi.EnvironmentVariables["WRITE_SUBTITLES"] = "true";
                psi.EnvironmentVariables["WRITE_TXT_TRANSCRIPT"] = "true";
                psi.EnvironmentVariables["SUBTITLE_LANGS"] = "pt,pt-BR,pt-PT,en";
                psi.EnvironmentVariables["DEFAULT_SUBTITLE_LANG"] = "pt";
                psi.EnvironmentVariables["FORCE_AUTO_START"] = "true";
                psi.EnvironmentVariables["IGNORE_URL_TIMESTAMP"] = "true";
                psi.EnvironmentVariables["ENABLE_WHISPER"] = "true";
                psi.EnvironmentVariables["WHISPER_MODEL"] = "base";
                psi.EnvironmentVariables["WHISPER_LANG"] = "pt";
                psi.EnvironmentVariables["METUBE_BRAND"] = "SolviNix";
                psi.EnvironmentVariables["YTDL_OPTIONS"] = "{}";

                // Session security authentication token
                string sessionToken = LicenseManager.ComputeSessionToken(lic.GetHWID());
                // Gives the child today's UTC-date token; it is recomputed on each launch.
                psi.EnvironmentVariables["NORVALIO_AUTH_TOKEN"] = sessionToken;
                psi.EnvironmentVariables["NORVALIO_HWID"] = lic.GetHWID();
                psi.EnvironmentVariables["NORVALIO_IS_LICENSED"] = status.IsLicensed ? "true" : "false";
                psi.EnvironmentVariables["NORVALIO_LICENSE_KEY"] = status.LicenseKey ?? "";

                string existingPath = Environment.GetEnvironmentVariable("PATH");
                // The bundled bin and Python folders come before the inherited PATH, so their
                // executables are found first.
                psi.EnvironmentVariables["PATH"] = binDir + ";" + Path.Combine(baseDir, "python") + ";" + existingPath;

                try
                {
                    // The child is neither tracked nor awaited, so it keeps running after this
                    // launcher exits.
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erro ao iniciar motor do SolviNix: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Polls up to 30 times at 500 ms intervals, roughly 15 seconds plus request
                // timeouts. The browser opens afterwards even if the server never answered.
                for (int i = 0; i < 30; i++)
                {
                    Thread.Sleep(500);
                    if (IsServerResponding(port))
                    {
                        break;
                    }
                }
            }

            string targetUrl = "http://localhost:" + port;
            // Checked in order; the first one that exists is used.
            string[] browserCandidates = new string[]
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Path.Combine(appData, @"Google\Chrome\Application\chrome.exe"),
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };

            string browserPath = null;
            foreach (string p in browserCandidates)
            {
                if (File.Exists(p))
                {
                    browserPath = p;
                    break;
                }
            }

            try
            {
                bool opened = false;
                if (browserPath != null)
                {
                    try
                    {
                        // "--app=" asks a Chromium-based browser to open the URL in a window
                        // without browser controls.
                        Process.Start(new ProcessStartInfo(browserPath, "--app=" + targetUrl) { UseShellExecute = false });
                        opened = true;
                    }
                    catch { }
                }

                if (!opened)
                {
                    // With the shell, the URL opens in the system's default handler.
                    Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir a interface: " + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Counts a server as running only if it answers HEAD with 200 within 700 ms; error
        /// statuses throw and return false.
        /// </summary>
        private static bool IsServerResponding(int port)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port);
                req.Timeout = 700;
                req.Method = "HEAD";
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    return res.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports the port as in use only if a TCP connection is accepted within 400 ms; a refusal
        /// or timeout returns false.
        /// </summary>
        private static bool IsPortInUse(int port)
        {
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", port, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(400);
                    if (success && client.Connected) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
