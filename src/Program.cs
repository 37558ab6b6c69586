/*
 * Runs the startup path for the game launcher: it obtains an RSA-signed configuration, lets the
 * player pick a zone, rewrites the launcher and client settings from it, then starts launcher.exe.
 * Main calls these steps in a fixed order. ResolveConfig tries remote endpoints, then the local
 * cache, then the bundled copy, and each candidate must pass ValidateSignedConfig, which also
 * fills SignedConfig.Config for the later steps. BaseDirectory and LogPath are set first in Main
 * and are used by most file paths and every log call. Any exception that reaches Main aborts the
 * launch with exit code 1.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace NorteTra {
    internal static class Program {
        /// <summary>
        /// RSA public key in .NET XML form; it is the only key that ValidateSignedConfig accepts
        /// signatures from.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>8ECXbWBAM49dMJMoIyewA7q8/OOVhd6g0MF/I8yeV/njbKnh4nIGOMErnQ5WpTFPhV0uzPpsnN7fHiFlU0/hGcjR/WHiGpn/jsO2XIklSYTIkv0gaENzFSyKkItVhwlx5jbDxtt2uUp+I52OiXwsgX0b6oxUkjT9aSO4vcxxlrD27RQUG3/SmM8bkA6JUT8cCxuWAJQ3htUwexHS2Mjl/xuiAVFBKb8+HfKPDEcUV3oCxL79pIHIfKfawDiJrwi/ZBLLxS4qIA0n46iFB9h1H2ZaUGyh2kQpy7jc/JEJen7buly/FUNmkXFuJMDENRNPXE8rSfwzHKyd0Hv4AJekw/2jQHxBVyXIM/sCpygSU7Gpv9oDrAsgQgT0TLyvAUnK3fWLdkXddFzrHZMd+QikBt0B+KPJBQ62Miq1m81Qf7eAqGEyV0PBWo2YhOWYkeBHzwPJCErxc0SSdRapqMniA2+SIJKOQD/aFNYP3z+UV9nxuyGy3MOSxkbMVCubocXV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private static string BaseDirectory;
        private static string LogPath;

        [STAThread]
        private static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The trailing separator is removed so that Path.Combine yields plain paths built on
            // this value.
            BaseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            LogPath = Path.Combine(BaseDirectory, "Support", "bootstrap.log");
            // --check runs the steps without starting launcher.exe and suppresses the error
            // dialog.
            bool check = args != null && Array.Exists(args, delegate(string a) { return String.Equals(a, "--check", StringComparison.OrdinalIgnoreCase); });
            try {
                // Log needs this folder; until this line succeeds, Log silently drops its
                // messages.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                Log("启动配置检查开始。版本 1.1.0（原版大区选区）");
                bool localConfig = args != null && Array.Exists(args, delegate(string a) { return String.Equals(a, "--local-config", StringComparison.OrdinalIgnoreCase); });
                // --local-config skips the network and the cache entirely; otherwise the remote,
                // cache, bundled fallback chain applies.
                SignedConfig signed = localConfig ? ResolveLocalOnly() : ResolveConfig();
                // The zone is chosen before launcher.ini is written, because its ServerList value
                // depends on it.
                int zone = ChooseZone(signed.Config, args);
                // Returns a local file URI when the notice page could be cached, and that value is
                // written as NewsURL.
                string cachedNews = CacheNewsPage(signed.Config.news_url);
                ApplyLauncherConfig(signed.Config, cachedNews, zone);
                ApplyZoneResources(signed.Config, zone);
                // The cache and the learned endpoints are saved only after both settings files
                // were rewritten, so a config that fails to apply is never cached for the next
                // run's rollback check.
                SaveCache(signed);
                SaveLearnedEndpoints(signed.Config.bootstrap_urls);
                Log("配置验证成功，来源：" + signed.Source);
                if (check) {
                    Log("--check 完成，未启动原版登录器。");
                    return 0;
                }
                string launcherDirectory = Path.Combine(BaseDirectory, "Launcher");
                string launcherPath = Path.Combine(launcherDirectory, "launcher.exe");
                if (!File.Exists(launcherPath)) {
                    throw new FileNotFoundException("找不到原版登录器。", launcherPath);
                }
                // UseShellExecute starts it as a separate process, and this program returns right
                // after without waiting.
                Process.Start(new ProcessStartInfo { FileName = launcherPath, WorkingDirectory = launcherDirectory, UseShellExecute = true });
                Log("已启动原版登录器。");
                return 0;
            } catch (Exception ex) {
                Log("失败：" + ex);
                // Under --check the failure is only logged.
                if (!check) {
                    MessageBox.Show("启动配置验证失败，已阻止使用未验证的地址。\r\n\r\n" + ex.Message + "\r\n\r\n详细记录：Support\\bootstrap.log", "SW 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }

        /// <summary>
        /// Returns the first remote config that downloads, verifies and is not older than the
        /// cache. Each failure is collected and logged, and the loop moves on to the next endpoint.
        /// The cached and bundled fallbacks are checked for signature and expiry, but not for
        /// rollback. If all of them fail, one exception lists every collected error line.
        /// </summary>
        private static SignedConfig ResolveConfig() {
            List<string> errors = new List<string>();
            List<string> endpoints = LoadEndpoints();
            foreach (string endpoint in endpoints) {
                try {
                    SignedConfig signed = DownloadSigned(endpoint);
                    ValidateSignedConfig(signed);
                    RejectRollback(signed);
                    return signed;
                } catch (Exception ex) {
                    errors.Add(endpoint + " -> " + ex.Message);
                    Log("远程入口失败：" + endpoint + " -> " + ex.Message);
                }
            }
            string cacheDir = Path.Combine(BaseDirectory, "BootstrapCache");
            SignedConfig cached;
            if (TryLoadFiles(Path.Combine(cacheDir, "bootstrap.json"), Path.Combine(cacheDir, "bootstrap.json.sig"), "本机签名缓存", out cached, errors)) {
                return cached;
            }
            SignedConfig bundled;
            if (TryLoadFiles(Path.Combine(BaseDirectory, "bootstrap.json"), Path.Combine(BaseDirectory, "bootstrap.json.sig"), "随包签名配置", out bundled, errors)) {
                return bundled;
            }
            throw new InvalidOperationException("没有可用的已签名配置。" + Environment.NewLine + String.Join(Environment.NewLine, errors.ToArray()));
        }

        /// <summary>
        /// The order is the priority: the bundled bootstrap.urls, then the list
        /// SaveLearnedEndpoints wrote on an earlier successful run, then the built-in default last.
        /// </summary>
        private static List<string> LoadEndpoints() {
            List<string> result = new List<string>();
            AddEndpointFile(result, Path.Combine(BaseDirectory, "bootstrap.urls"));
            AddEndpointFile(result, Path.Combine(BaseDirectory, "BootstrapCache", "bootstrap.urls"));
            AddEndpoint(result, "https://config-mirror.example/sw/bootstrap.json");
            return result;
        }
        private static void AddEndpointFile(List<string> target, string path) {
            if (!File.Exists(path)) { return; }
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                string value = raw.Trim();
                // Blank lines and lines starting with # are skipped as comments.
                if (value.Length == 0 || value.StartsWith("#")) { continue; }
                AddEndpoint(target, value);
            }
        }
        /// <summary>
        /// Silently drops values that are not absolute https URIs. It also drops duplicates,
        /// compared case-insensitively on the normalized AbsoluteUri, so the first occurrence keeps
        /// its place in the order.
        /// </summary>
        private static void AddEndpoint(List<string> target, string value) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) { return; }
            if (!String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) { return; }
            foreach (string existing in target) {
                if (String.Equals(existing, uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)) { return; }
            }
            target.Add(uri.AbsoluteUri);
        }

        /// <summary>
        /// Fetches the JSON and a detached signature from the same URL plus .sig, e.g.
        /// .../bootstrap.json.sig. Nothing is verified here; Config stays null until
        /// ValidateSignedConfig runs.
        /// </summary>
        private static SignedConfig DownloadSigned(string jsonUrl) {
            using (TimeoutWebClient client = new TimeoutWebClient()) {
                byte[] json = client.DownloadData(jsonUrl);
                byte[] sigBytes = client.DownloadData(jsonUrl + ".sig");
                string signature = Encoding.ASCII.GetString(sigBytes).Trim();
                return new SignedConfig { JsonBytes = json, SignatureText = signature, Source = jsonUrl };
            }
        }

        /// <summary>
        /// Returns false without recording an error when either file is missing. A pair that is
        /// present but invalid adds one error line and leaves result null.
        /// </summary>
        private static bool TryLoadFiles(string jsonPath, string signaturePath, string source, out SignedConfig result, List<string> errors) {
            result = null;
            if (!File.Exists(jsonPath) || !File.Exists(signaturePath)) { return false; }
            try {
                result = new SignedConfig {
                    JsonBytes = File.ReadAllBytes(jsonPath),
                    SignatureText = File.ReadAllText(signaturePath, Encoding.ASCII).Trim(),
                    Source = source
                };
                ValidateSignedConfig(result);
                return true;
            } catch (Exception ex) {
                errors.Add(source + " -> " + ex.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Throws on the first failed check and sets signed.Config only when every check passes, so
        /// a non-null Config means the bytes were verified.
        /// </summary>
        private static void ValidateSignedConfig(SignedConfig signed) {
            byte[] signature;
            // Malformed base64 is turned into a CryptographicException with a readable message.
            try { signature = Convert.FromBase64String(signed.SignatureText); }
            catch { throw new CryptographicException("签名不是有效的 Base64 数据。"); }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider()) {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    // The signature covers the exact downloaded bytes and is checked as PKCS#1
                    // v1.5 over SHA-256, before any parsing takes place.
                    if (!rsa.VerifyData(signed.JsonBytes, sha, signature)) {
                        throw new CryptographicException("数字签名校验失败。");
                    }
                }
            }
            // A strict UTF-8 decoder: invalid byte sequences throw instead of being replaced.
            string json = new UTF8Encoding(false, true).GetString(signed.JsonBytes);
            BootstrapConfig config = new JavaScriptSerializer().Deserialize<BootstrapConfig>(json);
            if (config == null || config.schema != 1) {
                throw new InvalidDataException("配置格式或 schema 不受支持。");
            }
            DateTimeOffset issued;
            DateTimeOffset expires;
            if (!DateTimeOffset.TryParse(config.issued_at, out issued) || !DateTimeOffset.TryParse(config.expires_at, out expires)) {
                throw new InvalidDataException("配置时间格式无效。");
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Up to 24 hours of clock skew is tolerated: a config issued 30 hours in the future
            // fails, while one issued 2 hours ahead passes.
            if (issued > now.AddHours(24)) { throw new InvalidDataException("配置签发时间异常。"); }
            // An expires_at equal to now already counts as expired.
            if (expires <= now) { throw new InvalidDataException("配置已过期。"); }
            RequireHttps(config.patch_base_url, "patch_base_url");
            RequireHttps(config.server_list_url, "server_list_url");
            RequireHttps(config.news_url, "news_url");
            RequireHttps(config.register_url, "register_url");
            RequireHttps(config.activity_url, "activity_url");
            RequireHttps(config.recharge_url, "recharge_url");
            // The zone 2 fields are checked only when a server list and at least one pak are both
            // present; otherwise they are ignored.
            if (HasZone2(config)) {
                RequireHttps(config.zone2_server_list_url, "zone2_server_list_url");
                foreach (PakSpec p in config.zone2_paks) {
                    // Names must start with z2 and end in .pak, e.g. z2_ui.pak. ApplyZoneResources
                    // uses the same pattern to find and remove old zone 2 lines.
                    if (p == null || p.name == null || !Regex.IsMatch(p.name, @"^z2[a-z0-9_]*\.pak$")) { throw new InvalidDataException("zone2_paks 文件名无效。"); }
                    // Only these three groups are allowed, and ApplyZoneResources requires a
                    // matching [group] section in EEResources.cfg.
                    if (p.group != "TableFile" && p.group != "UI" && p.group != "LuaScript") { throw new InvalidDataException("zone2_paks 组名无效：" + p.name); }
                    // Lowercase only, matching the format that Sha256File produces.
                    if (p.sha256 == null || !Regex.IsMatch(p.sha256, "^[0-9a-f]{64}$")) { throw new InvalidDataException("zone2_paks 校验值无效：" + p.name); }
                    RequireHttps(p.url, "zone2_paks.url");
                }
            }
            if (config.bootstrap_urls != null) {
                foreach (string endpoint in config.bootstrap_urls) { RequireHttps(endpoint, "bootstrap_urls"); }
            }
            signed.Config = config;
        }

        /// <summary>
        /// Only a cached config that still passes signature and expiry checks can block a
        /// candidate. The rollback rejection is rethrown so the endpoint is skipped; a cache that
        /// fails its checks, or any other failure (unreadable file, unparsable date), is logged
        /// and the cache is ignored.
        /// </summary>
        private static void RejectRollback(SignedConfig candidate) {
            string cacheDir = Path.Combine(BaseDirectory, "BootstrapCache");
            string cachedJson = Path.Combine(cacheDir, "bootstrap.json");
            string cachedSig = Path.Combine(cacheDir, "bootstrap.json.sig");
            if (!File.Exists(cachedJson) || !File.Exists(cachedSig)) { return; }
            try {
                SignedConfig old = new SignedConfig { JsonBytes = File.ReadAllBytes(cachedJson), SignatureText = File.ReadAllText(cachedSig, Encoding.ASCII).Trim(), Source = "本机签名缓存" };
                try { ValidateSignedConfig(old); } catch (Exception ex) { Log("读取回滚保护状态失败，忽略无效缓存：" + ex.Message); return; }
                // Config is non-null here because both the candidate and the cache passed
                // ValidateSignedConfig. Only a strictly earlier issued_at counts as a rollback, so
                // an equal time is accepted.
                DateTimeOffset candidateTime = DateTimeOffset.Parse(candidate.Config.issued_at);
                DateTimeOffset oldTime = DateTimeOffset.Parse(old.Config.issued_at);
                if (candidateTime < oldTime) {
                    throw new InvalidDataException("远程配置早于本机已验证配置，已阻止回滚。");
                }
            } catch (InvalidDataException) {
                throw;
            } catch (CryptographicException) {
                throw;
            } catch (Exception ex) {
                Log("读取回滚保护状态失败，忽略无效缓存：" + ex.Message);
            }
        }

        /// <summary>
        /// Null, blank, relative or non-https values all throw, with the field name in the message.
        /// </summary>
        private static void RequireHttps(string value, string name) {
            Uri uri;
            if (String.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out uri) || !String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException(name + " 必须是有效的 HTTPS 地址。");
            }
        }

        /// <summary>
        /// The download goes to a .tmp file that then replaces notice.html, so a failed write
        /// leaves the earlier copy intact. Returns a file URI for the cached copy; on any failure
        /// it returns the earlier cached copy if one exists, otherwise the remote URL unchanged.
        /// </summary>
        private static string CacheNewsPage(string sourceUrl) {
            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelnoBexLauncher");
            string localPath = Path.Combine(cacheDir, "notice.html");
            Directory.CreateDirectory(cacheDir);
            try {
                byte[] html;
                using (TimeoutWebClient client = new TimeoutWebClient()) {
                    html = client.DownloadData(sourceUrl);
                }
                // Empty pages and pages over 1 MiB (1048576 bytes) are rejected, which leads to
                // the fallback path.
                if (html == null || html.Length == 0 || html.Length > 1048576) {
                    throw new InvalidDataException("公告页面大小无效。");
                }
                string temp = localPath + ".tmp";
                File.WriteAllBytes(temp, html);
                if (File.Exists(localPath)) {
                    // File.Replace needs an existing target, hence the Move branch on the first
                    // download.
                    File.Replace(temp, localPath, null, true);
                } else {
                    File.Move(temp, localPath);
                }
                Log("公告页面已通过 HTTPS 下载并缓存到本机。");
                return new Uri(localPath).AbsoluteUri;
            } catch (Exception ex) {
                Log("下载公告页面失败：" + ex.Message);
                if (File.Exists(localPath)) {
                    return new Uri(localPath).AbsoluteUri;
                }
                return sourceUrl;
            }
        }

        /// <summary>
        /// All three conditions are required; an empty pak array means zone 2 is not offered.
        /// </summary>
        private static bool HasZone2(BootstrapConfig c) {
            return c != null && !String.IsNullOrEmpty(c.zone2_server_list_url) && c.zone2_paks != null && c.zone2_paks.Length > 0;
        }

        // --local-config uses only the signature-verified bootstrap.json(.sig)
        // shipped beside the program -- no remote download, no cache fallback.
        private static SignedConfig ResolveLocalOnly() {
            List<string> errors = new List<string>();
            SignedConfig local;
            if (TryLoadFiles(Path.Combine(BaseDirectory, "bootstrap.json"), Path.Combine(BaseDirectory, "bootstrap.json.sig"), "随包签名配置（--local-config）", out local, errors)) {
                return local;
            }
            throw new InvalidOperationException("没有可用的本机签名配置。" + Environment.NewLine + String.Join(Environment.NewLine, errors.ToArray()));
        }

        // Selects the game zone for this launch.  An explicit command-line
        // flag (--zone1 / --zone2) wins; otherwise a dialog asks, with the
        // last chosen zone (Support\zone.txt) as the default button.
        // Configs without a zone2 block always use zone 1.
        private static int ChooseZone(BootstrapConfig config, string[] args) {
            if (!HasZone2(config)) { return 1; }
            if (args != null) {
                // If both flags are given, --zone1 is checked first and wins.
                if (Array.Exists(args, delegate(string a) { return String.Equals(a, "--zone1", StringComparison.OrdinalIgnoreCase); })) { return 1; }
                if (Array.Exists(args, delegate(string a) { return String.Equals(a, "--zone2", StringComparison.OrdinalIgnoreCase); })) { return 2; }
            }
            string zonePath = Path.Combine(BaseDirectory, "Support", "zone.txt");
            int last = 1;   // zone entered last time; zone 1 on first run
            try {
                // Only the exact text 2 selects zone 2; a missing or unreadable file, or any other
                // content, falls back to zone 1.
                if (File.Exists(zonePath) && File.ReadAllText(zonePath).Trim() == "2") { last = 2; }
            } catch { }
            // --check shows no dialog: it takes the default the dialog offers, the last choice.
            if (args != null && Array.Exists(args, delegate(string a) { return String.Equals(a, "--check", StringComparison.OrdinalIgnoreCase); })) { return last; }
            // 0 means no button was clicked. Closing the dialog with its close box leaves it at 0,
            // and the launch is cancelled.
            int chosen = 0;
            // A real form (not MessageBox.Show), so the initial focus can be
            // parked on the zone the player entered last time.
            using (Form dlg = new Form()) {
                dlg.Text = "SW · 选择大区";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.ClientSize = new Size(420, 150);
                try { dlg.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                Label prompt = new Label();
                prompt.Text = "请选择要进入的大区（下次默认上次的选择，换区请重新打开启动器）";
                prompt.SetBounds(20, 15, 380, 36);
                dlg.Controls.Add(prompt);
                Button zone1 = new Button(); zone1.Text = "特色大区"; zone1.SetBounds(30, 60, 170, 70);
                Button zone2 = new Button(); zone2.Text = String.IsNullOrEmpty(config.zone2_name) ? "原版大区" : config.zone2_name; zone2.SetBounds(220, 60, 170, 70);
                zone1.Font = new Font(zone1.Font.FontFamily, 12); zone2.Font = zone1.Font;
                zone1.Click += delegate { chosen = 1; dlg.Close(); };
                zone2.Click += delegate { chosen = 2; dlg.Close(); };
                dlg.Controls.Add(zone1);
                dlg.Controls.Add(zone2);
                // Enter presses the button for the last chosen zone.
                dlg.AcceptButton = last == 2 ? zone2 : zone1;
                dlg.Shown += delegate { (last == 2 ? zone2 : zone1).Focus(); };
                dlg.ShowDialog();
            }
            if (chosen == 0) {
                throw new OperationCanceledException("未选择大区，已取消启动。");
            }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(zonePath));
                // Saving the choice is best effort; a write failure only loses the default for the
                // next run.
                File.WriteAllText(zonePath, chosen.ToString());
            } catch { }
            Log("选择大区：" + chosen);
            return chosen;
        }

        // For zone 2 the client's EEResources.cfg is switched to load the
        // zone2 paks; for zone 1 any zone2 pak lines are removed.
        private static void ApplyZoneResources(BootstrapConfig config, int zone) {
            string path = Path.Combine(BaseDirectory, "Client", "EEResources.cfg");
            if (!File.Exists(path)) { throw new FileNotFoundException("找不到 Client\\EEResources.cfg。", path); }
            Dictionary<string, List<string>> additions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Every pak is verified or downloaded before the config is touched, so a pak failure
            // leaves EEResources.cfg unchanged. Lines are grouped by pak group and keep their
            // config order within it.
            if (zone == 2) {
                foreach (PakSpec p in config.zone2_paks) {
                    EnsurePak(p);
                    if (!additions.ContainsKey(p.group)) { additions[p.group] = new List<string>(); }
                    additions[p.group].Add("Pak = ../Data/" + p.name);
                }
            }
            byte[] raw = File.ReadAllBytes(path);
            // On .NET Framework, Encoding.Default is the system ANSI code page, and the same
            // encoding writes the file back.
            string text = Encoding.Default.GetString(raw);
            List<string> lines = new List<string>();
            List<string> eols = new List<string>();
            foreach (Match match in Regex.Matches(text, @"([^\r\n]*)(\r\n|\n|\r|$)")) {   // keeps each line's own line ending
                // The final $ alternative yields an empty match at the end of the text, which is
                // skipped. A last line without a newline keeps an empty eol.
                if (match.Length == 0) { continue; }
                lines.Add(match.Groups[1].Value);
                eols.Add(match.Groups[2].Value);
            }
            List<string> newLines = new List<string>();
            List<string> newEols = new List<string>();
            for (int k = 0; k < lines.Count; k++) {
                // Existing zone 2 lines are removed in both zones, so zone 1 drops them and zone 2
                // starts clean before re-adding them.
                if (Regex.IsMatch(lines[k], @"^\s*Pak\s*=\s*\.\./Data/z2[a-z0-9_]*\.pak\s*$", RegexOptions.IgnoreCase)) { continue; }
                newLines.Add(lines[k]);
                newEols.Add(eols[k]);
            }
            foreach (KeyValuePair<string, List<string>> kv in additions) {
                string group = kv.Key;
                int groupIndex = newLines.FindIndex(delegate(string t) { return Regex.IsMatch(t, @"^\s*\[" + Regex.Escape(group) + @"\]\s*$", RegexOptions.IgnoreCase); });
                if (groupIndex < 0) { throw new InvalidDataException("EEResources.cfg 缺少 [" + group + "] 组。"); }
                int insert = groupIndex;
                // Scans up to the next [section] header and remembers the last non-blank line.
                // Example: header at 5, content at 6 and 7, blank at 8, header at 9; insert
                // becomes 7 and the new lines go in at 8, before the blank line. An empty section
                // inserts right after its header.
                for (int i = groupIndex + 1; i < newLines.Count && !Regex.IsMatch(newLines[i], @"^\s*\["); i++) {
                    if (newLines[i].Trim().Length > 0) { insert = i; }
                }
                // A last line without a newline gets CRLF, so the inserted lines do not join it.
                if (newEols[insert].Length == 0) { newEols[insert] = "\r\n"; }
                string eol = newEols[insert];
                newLines.InsertRange(insert + 1, kv.Value);
                // Each inserted line reuses that line ending; inserting repeatedly at the same
                // index still gives one ending per line because all of them are identical.
                for (int k = 0; k < kv.Value.Count; k++) { newEols.Insert(insert + 1, eol); }
            }
            StringBuilder sb = new StringBuilder();
            for (int k = 0; k < newLines.Count; k++) { sb.Append(newLines[k]).Append(newEols[k]); }
            byte[] result = Encoding.Default.GetBytes(sb.ToString());
            // Written only when the bytes differ, with the previous file kept as .zone.bak.
            // Repeated runs with the same zone leave the file untouched.
            if (!BytesEqual(result, raw)) {
                File.Copy(path, path + ".zone.bak", true);
                File.WriteAllBytes(path, result);
            }
            Log("EEResources.cfg 已按大区 " + zone + " 设置。");
        }

        /// <summary>
        /// A length check, then a byte-by-byte comparison; both arrays must be non-null.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b) {
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        // A missing or hash-mismatched pak is (re)downloaded; an already-correct
        // one is left untouched so it is never re-fetched.
        private static void EnsurePak(PakSpec pak) {
            string localPath = Path.Combine(BaseDirectory, "Data", pak.name);
            // The hash check is exact string equality against the lowercase hex from the config.
            if (File.Exists(localPath) && Sha256File(localPath) == pak.sha256) { return; }
            // Downloads to a .download sibling, so a bad or partial file never replaces the
            // existing one.
            string tempPath = localPath + ".download";
            Log("下载原版大区数据：" + pak.name);
            using (TimeoutWebClient client = new TimeoutWebClient()) {
                client.DownloadFile(pak.url, tempPath);
            }
            if (Sha256File(tempPath) != pak.sha256) {
                File.Delete(tempPath);
                throw new InvalidDataException("原版大区数据校验失败：" + pak.name);
            }
            // File.Move fails when the target exists, so a stale copy is deleted first.
            if (File.Exists(localPath)) { File.Delete(localPath); }
            File.Move(tempPath, localPath);
        }

        /// <summary>
        /// Produces lowercase hex with no dashes, 64 characters, which is the form the config's
        /// sha256 must use.
        /// </summary>
        private static string Sha256File(string path) {
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider()) {
                using (FileStream stream = File.OpenRead(path)) {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Rewrites known keys in launcher.ini line by line and keeps every other line, the
        /// detected encoding and the newline style. Keys are matched case-insensitively at the
        /// start of a line. common is replaced only inside the three URL sections and left alone
        /// elsewhere.
        /// </summary>
        private static void ApplyLauncherConfig(BootstrapConfig config, string newsUrl, int zone) {
            string path = Path.Combine(BaseDirectory, "Launcher", "launcher.ini");
            if (!File.Exists(path)) { throw new FileNotFoundException("找不到 Launcher\\launcher.ini。", path); }
            byte[] raw = File.ReadAllBytes(path);
            Encoding encoding = DetectEncoding(raw);
            string text = encoding.GetString(RemoveBom(raw));
            // A single CRLF anywhere makes CRLF the separator for every line when the file is
            // rejoined.
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            // Splitting on \r?\n and rejoining keeps a trailing newline as a final empty element.
            string[] lines = Regex.Split(text, "\r?\n");
            string section = String.Empty;
            for (int i = 0; i < lines.Length; i++) {
                Match sectionMatch = Regex.Match(lines[i], @"^\s*\[([^]]+)\]\s*$");
                // Lines before the first header belong to an empty section name.
                if (sectionMatch.Success) { section = sectionMatch.Groups[1].Value; continue; }
                if (Regex.IsMatch(lines[i], @"^\s*PatchInfoURL\s*=", RegexOptions.IgnoreCase)) {
                    lines[i] = "PatchInfoURL = " + EnsureSlash(config.patch_base_url);
                } else if (Regex.IsMatch(lines[i], @"^\s*ServerList\s*=", RegexOptions.IgnoreCase)) {
                    // Zone 2 takes zone2_server_list_url, which is validated as https only when
                    // zone 2 is offered; zone 1 always uses server_list_url.
                    lines[i] = "ServerList = " + (zone == 2 ? config.zone2_server_list_url : config.server_list_url);
                } else if (Regex.IsMatch(lines[i], @"^\s*NewsURL\s*=", RegexOptions.IgnoreCase)) {
                    lines[i] = "NewsURL = " + newsUrl;
                } else if (Regex.IsMatch(lines[i], @"^\s*common\s*=", RegexOptions.IgnoreCase)) {
                    if (section.Equals("AccountRegisterURL", StringComparison.OrdinalIgnoreCase)) {
                        lines[i] = "common = " + config.register_url;
                    } else if (section.Equals("GameActivityURL", StringComparison.OrdinalIgnoreCase)) {
                        lines[i] = "common = " + config.activity_url;
                    } else if (section.Equals("AccountChargeURL", StringComparison.OrdinalIgnoreCase)) {
                        lines[i] = "common = " + config.recharge_url;
                    }
                }
            }
            string updated = String.Join(newline, lines);
            string temp = path + ".bootstrap.tmp";
            string backup = path + ".bootstrap.bak";
            File.WriteAllBytes(temp, AddBomIfNeeded(encoding, encoding.GetBytes(updated)));
            try {
                // The atomic replace keeps launcher.ini.bootstrap.bak. If it throws, the copy
                // sequence produces the same backup and result, though not atomically.
                File.Replace(temp, path, backup, true);
            } catch {
                File.Copy(path, backup, true);
                File.Copy(temp, path, true);
                File.Delete(temp);
            }
            Log("已更新 Launcher\\launcher.ini，旧文件备份为 launcher.ini.bootstrap.bak。");
        }

        private static string EnsureSlash(string value) {
            return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
        }
        /// <summary>
        /// Only a UTF-8 or UTF-16 LE byte order mark is recognised; without one the file is read as
        /// code page 936.
        /// </summary>
        private static Encoding DetectEncoding(byte[] data) {
            // UTF8Encoding(true) reports the BOM as its preamble, so AddBomIfNeeded writes it
            // back.
            if (data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf) { return new UTF8Encoding(true); }
            if (data.Length >= 2 && data[0] == 0xff && data[1] == 0xfe) { return Encoding.Unicode; }
            return Encoding.GetEncoding(936);
        }
        /// <summary>
        /// Strips exactly the mark that DetectEncoding matched, so GetString does not read it as
        /// text.
        /// </summary>
        private static byte[] RemoveBom(byte[] data) {
            if (data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf) {
                byte[] result = new byte[data.Length - 3]; Buffer.BlockCopy(data, 3, result, 0, result.Length); return result;
            }
            if (data.Length >= 2 && data[0] == 0xff && data[1] == 0xfe) {
                byte[] result = new byte[data.Length - 2]; Buffer.BlockCopy(data, 2, result, 0, result.Length); return result;
            }
            return data;
        }
        /// <summary>
        /// Encoding.Unicode also has an FF FE preamble. Code page 936 has none, so such files stay
        /// without a mark.
        /// </summary>
        private static byte[] AddBomIfNeeded(Encoding encoding, byte[] data) {
            byte[] preamble = encoding.GetPreamble();
            if (preamble == null || preamble.Length == 0) { return data; }
            byte[] result = new byte[preamble.Length + data.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(data, 0, result, preamble.Length, data.Length);
            return result;
        }

        /// <summary>
        /// Stores the raw signed bytes unchanged, so the next run can verify them against the same
        /// signature; RejectRollback and the cache fallback read this pair.
        /// </summary>
        private static void SaveCache(SignedConfig signed) {
            string cacheDir = Path.Combine(BaseDirectory, "BootstrapCache");
            Directory.CreateDirectory(cacheDir);
            File.WriteAllBytes(Path.Combine(cacheDir, "bootstrap.json"), signed.JsonBytes);
            File.WriteAllText(Path.Combine(cacheDir, "bootstrap.json.sig"), signed.SignatureText, new UTF8Encoding(false));
        }

        /// <summary>
        /// Replaces the learned endpoint list with the config's https entries. When none are
        /// accepted, the previous file stays. LoadEndpoints reads this file on the next run, after
        /// the bundled list.
        /// </summary>
        private static void SaveLearnedEndpoints(string[] endpoints) {
            if (endpoints == null || endpoints.Length == 0) { return; }
            List<string> accepted = new List<string>();
            foreach (string endpoint in endpoints) {
                Uri uri;
                if (Uri.TryCreate(endpoint, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps) {
                    accepted.Add(uri.AbsoluteUri);
                }
            }
            if (accepted.Count > 0) {
                File.WriteAllLines(Path.Combine(BaseDirectory, "BootstrapCache", "bootstrap.urls"), accepted.ToArray(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Timestamps use local time, and any write error is swallowed, so logging never aborts
        /// startup.
        /// </summary>
        private static void Log(string message) {
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, new UTF8Encoding(false)); } catch { }
        }
    }
}
