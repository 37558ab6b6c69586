/*
 * Tests NorteTra.Program in two ways. End to end, it runs a copy of Program.exe under mono in a
 * fresh temp folder and reads its log. In process, it calls Program's private static methods
 * through reflection. The constructor points Program's BaseDirectory and LogPath statics at the
 * test's folder, so in-process calls read and write there. Config builds BootstrapConfig objects
 * for those calls, and LocalHttps serves files when a method must download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace NorteTra.Tests {
    // Runs from the start end at the signature check, which no config made here passes; the tests
    // behind it call the private static methods that Main calls next.
    public class ProgramTests {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        private static readonly Assembly App = Assembly.Load("Program");
        private static readonly Type Program = App.GetType("NorteTra.Program");
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = NewFolder();

        public ProgramTests() {
            // Statics outlive the instance, so this reset must happen before any Call in the test.
            Program.GetField("BaseDirectory", Private).SetValue(null, dir);
            Program.GetField("LogPath", Private).SetValue(null, At("bootstrap.log"));
        }

        private static string NewFolder() {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private string At(string name) {
            // Creating the parent folders lets nested names such as Launcher/launcher.ini be
            // written directly.
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        private void Write(string name, string text) {
            File.WriteAllText(At(name), text);
        }

        private int Run(string args, out string log) {
            // Overwrites any earlier copy. The log is read from Support/bootstrap.log, so a run
            // that writes no log makes ReadAllText throw here.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"), At("Program.exe"), true);
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + At("Program.exe") + "\" " + args) { UseShellExecute = false })) {
                p.WaitForExit();
                log = File.ReadAllText(At("Support/bootstrap.log"));
                return p.ExitCode;
            }
        }

        private static object Call(string name, params object[] args) {
            try { return Program.GetMethod(name, Private).Invoke(null, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        // Builds a BootstrapConfig as ValidateSignedConfig does; ' stands for ".
        private static object Config(string json) {
            // Every apostrophe becomes a quote, so test JSON cannot hold a literal apostrophe.
            return new JavaScriptSerializer().Deserialize(json.Replace('\'', '"'), App.GetType("NorteTra.BootstrapConfig"));
        }

        [Fact]
        public void CheckTriesEachHttpsEndpointOnceThenTheBundledConfigAndRefuses() {
            // Nothing listens on this port, so the endpoint fails; it is listed twice to check
            // that it is tried only once.
            string https = "https://127.0.0.1:" + LocalHttps.FreePort() + "/sw/bootstrap.json", log;
            // A comment, a blank line and a plain-http URL come first; the http entry must never
            // appear in the log.
            Write("bootstrap.urls", "# mirrors\r\n\r\nhttp://127.0.0.1/plain.json\r\n" + https + "\r\n" + https + "\r\n");
            Write("bootstrap.json", "{}");
            // This is valid Base64 of 384 bytes, so the bundled pair gets as far as the signature
            // check, which the test expects to fail.
            Write("bootstrap.json.sig", Convert.ToBase64String(new byte[384]));
            Write("Launcher/launcher.ini", "NewsURL = http://old\r\n");
            Assert.Equal(1, Run("--check", out log));
            int tried = log.IndexOf("远程入口失败：" + https);
            // When the first and last occurrence coincide, the duplicate endpoint was logged once.
            Assert.True(tried >= 0 && tried == log.LastIndexOf("远程入口失败：" + https));
            // A missing mirror line gives -1 and fails this comparison, so this also requires the
            // built-in mirror to be tried, after the listed endpoint.
            Assert.True(tried < log.IndexOf("远程入口失败：https://config-mirror.example/"));
            Assert.DoesNotContain("plain.json", log);
            Assert.Contains("随包签名配置 -> 数字签名校验失败", log);
            Assert.Equal("NewsURL = http://old\r\n", File.ReadAllText(At("Launcher/launcher.ini")));
        }

        [Fact]
        public void LocalConfigUsesOnlyTheBundledPairAndABrokenCacheIsNoRollbackBaseline() {
            string log;
            // With no bootstrap files at all, --local-config must fail without any remote attempt.
            Assert.Equal(1, Run("--check --local-config", out log));
            Assert.Contains("没有可用的本机签名配置", log);
            Assert.DoesNotContain("远程入口失败", log);
            Write("bootstrap.json", "{}");
            Write("bootstrap.json.sig", "not base64!");
            Assert.Equal(1, Run("--check --local-config", out log));
            Assert.Contains("签名不是有效的 Base64 数据", log);
            // A cache pair with the same unreadable signature, used for the in-process rollback
            // check.
            Write("BootstrapCache/bootstrap.json", "{}");
            Write("BootstrapCache/bootstrap.json.sig", "not base64!");
            Type type = App.GetType("NorteTra.SignedConfig");
            object candidate = Activator.CreateInstance(type);
            type.GetField("Config").SetValue(candidate, Config("{'issued_at':'2026-01-01T00:00:00Z'}"));
            // The call is not wrapped in Assert.Throws, so RejectRollback must return normally and
            // log that it ignores the broken cache.
            Call("RejectRollback", candidate);
            // In-process calls log to the root bootstrap.log set by the constructor, not to
            // Support/bootstrap.log.
            Assert.Contains("忽略无效缓存", File.ReadAllText(At("bootstrap.log")));
        }

        [Fact]
        public void ChooseZoneTakesTheSwitchOnlyWithACompleteZone2Block() {
            object zone2 = Config("{'zone2_server_list_url':'https://h/2','zone2_paks':[{'name':'z2a.pak'}]}");
            // This block has both zone2_server_list_url and zone2_paks, so an explicit switch
            // decides the zone.
            Assert.Equal(2, Call("ChooseZone", zone2, new[] { "--zone2" }));
            Assert.Equal(1, Call("ChooseZone", zone2, new[] { "--zone1" }));
            Write("Support/zone.txt", "2");
            object unattended = null;
            // A background thread with a 30-second join makes the test fail, rather than hang, if
            // ChooseZone waits for input.
            Thread check = new Thread(() => unattended = Call("ChooseZone", zone2, new[] { "--check" })) { IsBackground = true };
            check.Start();
            Assert.True(check.Join(30000));
            Assert.Equal(2, unattended);
            // Without zone2_paks, even --zone2 yields zone 1.
            Assert.Equal(1, Call("ChooseZone", Config("{'zone2_server_list_url':'https://h/2'}"), new[] { "--zone2" }));
        }

        [Fact]
        public void CacheNewsPageKeepsTheServedPageElseHandsOnTheUrl() {
            Write("news.html", "<p>news</p>");
            // The cached page lives in the machine-wide application data folder, outside the test
            // folder, so it is deleted afterwards.
            string cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelnoBexLauncher", "notice.html");
            using (LocalHttps https = new LocalHttps(dir)) {
                Assert.Equal(new Uri(cached).AbsoluteUri, Call("CacheNewsPage", https.BaseUrl + "news.html"));
            }
            Assert.Equal("<p>news</p>", File.ReadAllText(cached));
            File.Delete(cached);
            string unreachable = "https://127.0.0.1:" + LocalHttps.FreePort() + "/news.html";
            Assert.Equal(unreachable, Call("CacheNewsPage", unreachable));
        }

        [Fact]
        public void ApplyLauncherConfigRewritesItsLinesAndKeepsEncodingAndLineEndings() {
            // Code page 936 bytes are written and compared raw, so any re-encoding would fail the
            // assertion.
            Encoding gbk = Encoding.GetEncoding(936);
            string ini = At("Launcher/launcher.ini");
            // The placeholders {0} to {5} fill PatchInfoURL, ServerList, NewsURL and the common
            // keys of three sections; the last section's common line must stay unchanged.
            const string lines = "PatchInfoURL = {0}\r\nServerList = {1}\r\nNewsURL = {2}\r\n[AccountRegisterURL]\r\ncommon = {3}\r\n[GameActivityURL]\r\ncommon = {4}\r\n[AccountChargeURL]\r\ncommon = {5}\r\n[论坛]\r\ncommon = 旧\r\n";
            byte[] old = gbk.GetBytes(String.Format(lines, "旧", "旧", "旧", "旧", "旧", "旧"));
            File.WriteAllBytes(ini, old);
            object config = Config("{'patch_base_url':'https://p/a','server_list_url':'https://p/1','zone2_server_list_url':'https://p/2','register_url':'https://p/r','activity_url':'https://p/g','recharge_url':'https://p/c'}");
            Call("ApplyLauncherConfig", config, "file:///n", 2);
            Assert.Equal(gbk.GetBytes(String.Format(lines, "https://p/a/", "https://p/2", "file:///n", "https://p/r", "https://p/g", "https://p/c")), File.ReadAllBytes(ini));
            Assert.Equal(old, File.ReadAllBytes(ini + ".bootstrap.bak"));
            // A UTF-8 file with a BOM and an LF ending; after the zone 1 rewrite, both must
            // survive.
            File.WriteAllText(ini, "ServerList = 旧\n", new UTF8Encoding(true));
            Call("ApplyLauncherConfig", config, "file:///n", 1);
            Assert.Equal(new byte[] { 0xef, 0xbb, 0xbf }.Concat(Encoding.UTF8.GetBytes("ServerList = https://p/1\n")), File.ReadAllBytes(ini));
        }

        [Fact]
        public void ApplyZoneResourcesAddsCheckedPaksForZone2AndDropsThemForZone1() {
            // The cfg sits in Client, so ../Data in its Pak lines resolves to the Data folder made
            // here.
            string www = NewFolder(), cfg = At("Client/EEResources.cfg"), data = Directory.CreateDirectory(Path.Combine(dir, "Data")).FullName;
            foreach (string name in new[] { "z2t.pak", "z2u.pak" }) { File.WriteAllText(Path.Combine(www, name), name); }
            // Its hash is computed from the name, not from this content, so it fails verification.
            File.WriteAllText(Path.Combine(www, "z2x.pak"), "tampered");
            const string before = "[TableFile]\r\nPak = ../Data/t.pak\r\n\r\n[UI]\r\nPak = ../Data/u.pak\r\n[LuaScript]\r\n";
            File.WriteAllText(cfg, before);
            using (LocalHttps https = new LocalHttps(www))
            using (SHA256 sha = SHA256.Create()) {
                // Each served pak's content is its own name, so the lowercase hex SHA-256 of the
                // name is its correct hash.
                Func<string, string, string> pak = (name, group) => "{'name':'" + name + "','group':'" + group + "','url':'" + https.BaseUrl + name
                    + "','sha256':'" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(name))).Replace("-", "").ToLowerInvariant() + "'}";
                object zone2 = Config("{'zone2_paks':[" + pak("z2t.pak", "TableFile") + "," + pak("z2u.pak", "UI") + "]}");
                Call("ApplyZoneResources", zone2, 2);
                Assert.Equal("z2t.pakz2u.pak", File.ReadAllText(data + "/z2t.pak") + File.ReadAllText(data + "/z2u.pak"));
                // Each new Pak line goes after the last Pak line of the section its group names.
                Assert.Equal("[TableFile]\r\nPak = ../Data/t.pak\r\nPak = ../Data/z2t.pak\r\n\r\n[UI]\r\nPak = ../Data/u.pak\r\nPak = ../Data/z2u.pak\r\n[LuaScript]\r\n", File.ReadAllText(cfg));
                Assert.Equal(before, File.ReadAllText(cfg + ".zone.bak"));
                Call("ApplyZoneResources", zone2, 1);
                Assert.Equal(before, File.ReadAllText(cfg));
                Assert.Throws<InvalidDataException>(() => Call("ApplyZoneResources", Config("{'zone2_paks':[" + pak("z2x.pak", "UI") + "]}"), 2));
                // Still two files, so the rejected pak added nothing to Data.
                Assert.Equal(2, Directory.GetFiles(data).Length);
                File.WriteAllText(cfg, "[TableFile]\r\n");
                // A cfg without the UI section that a pak's group names is rejected too.
                Assert.Throws<InvalidDataException>(() => Call("ApplyZoneResources", zone2, 2));
            }
        }

        [Fact]
        public void SaveCacheAndLearnedEndpointsKeepOnlyHttps() {
            Type type = App.GetType("NorteTra.SignedConfig");
            object signed = Activator.CreateInstance(type);
            type.GetField("JsonBytes").SetValue(signed, new byte[] { 0x7b, 0x7d });
            type.GetField("SignatureText").SetValue(signed, "c2ln");
            Call("SaveCache", signed);
            Assert.Equal("{}c2ln", File.ReadAllText(At("BootstrapCache/bootstrap.json")) + File.ReadAllText(At("BootstrapCache/bootstrap.json.sig")));
            // The cast to object passes the array as one argument instead of spreading it as the
            // params list.
            Call("SaveLearnedEndpoints", (object)new[] { "http://a/x", "https://b/x", "ftp://c/x" });
            Assert.Equal(new[] { "https://b/x" }, File.ReadAllLines(At("BootstrapCache/bootstrap.urls")));
            // A list with no HTTPS entry leaves the saved endpoints as they were.
            Call("SaveLearnedEndpoints", (object)new[] { "http://a/x" });
            Assert.Equal(new[] { "https://b/x" }, File.ReadAllLines(At("BootstrapCache/bootstrap.urls")));
        }
    }
}
