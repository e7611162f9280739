/*
 * Decides whether the app may run by keeping a server-signed ticket on disk, checking it locally
 * against a fixed ECDSA P-256 public key, and going back to the licensing server only when the
 * ticket's timestamps call for it. Activate posts the login, password and a hashed machine id, and
 * stores the token that comes back. Current serves a cached valid State for up to ten minutes and
 * otherwise runs Check. Check verifies offline first, then applies the relogin deadline, the
 * revalidation time and a 14-day offline grace window. Decide turns a server reply into a State
 * and deletes the stored ticket when the reply carries a recognized verdict. Network and file
 * errors are swallowed and show up as a null reply or an invalid State with a reason text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace JieHu
{
    /// <summary>授权：登录联网校验 + 设备绑定。</summary>
    public static class Lic
    {
        /// <summary>
        /// Base address for every POST and for the two account links below, which append their own
        /// paths to it.
        /// </summary>
        public const string Server = "https://licensing.example";
        public const string Product = "huguantong";
        /// <summary>
        /// 65 bytes when parsed: Verify skips the first byte and takes X from bytes 1–32 and Y from
        /// bytes 33–64.
        /// </summary>
        private const string PublicKeyHex = "043666ced4949b1899ceeb491882360589b7b42aa0d901c0a2a06f63c6b0c9dd5368646114467336aca53116a56a450445a711bef974f54a59c6b2d30d069172dd";

        public class State
        {
            /// <summary>
            /// Valid is set to true only by FromPayload. Code is filled only with a recognized
            /// server verdict and stays empty otherwise.
            /// </summary>
            public bool Valid; public long? ExpiresAt; public bool InGrace;
            /// <summary>
            /// A null ExpiresAt is shown as permanent. Otherwise the millisecond Unix time is shown
            /// as a local date.
            /// </summary>
            public string ExpiresText => ExpiresAt == null ? "永久" : DateTimeOffset.FromUnixTimeMilliseconds(ExpiresAt.Value).LocalDateTime.ToString("yyyy-MM-dd");
            public string Reason = ""; public string Code = ""; public string Account = ""; public string Name = "";
        }

        public const int OfflineGraceDays = 14;
        private const long Day = 86400000L;
        /// <summary>
        /// _cachedAt holds the Now value from when _cached was set. Current compares against it.
        /// </summary>
        private static State _cached; private static long _cachedAt;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly System.Net.Http.HttpClient Http = MakeHttp();
        private static System.Net.Http.HttpClient MakeHttp()
        {
            // Adds TLS 1.2 to the process-wide protocol flags before the client is built. A
            // failure is ignored and the client is still created.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            return new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }
        /// <summary>
        /// Codes the server uses as definitive answers. FromError sets State.Code only for these,
        /// and Decide deletes the stored ticket whenever Code is non-empty.
        /// </summary>
        private static readonly HashSet<string> Verdicts = new HashSet<string>
            { "bad_login", "admin_account", "no_grant", "pending", "rejected", "revoked", "expired",
              "seat_limit", "deactivated", "bad_token", "relogin_required" };
        public static string ApplyUrl => Server + "/account?apply=" + Product;
        public static string AccountUrl => Server + "/account";
        private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HuGuanTong");
        private static string TokenPath => Path.Combine(Dir, "license.txt");
        private static string LoginPath => Path.Combine(Dir, "login.txt");
        /// <summary>
        /// Returns the login last written by Activate, or an empty string if the file is missing or
        /// unreadable.
        /// </summary>
        public static string LastLogin { get { try { return File.Exists(LoginPath) ? File.ReadAllText(LoginPath).Trim() : ""; } catch { return ""; } } }
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private static string _mid;
        public static string MachineId
        {
            get
            {
                // Computed once per process and reused by every ticket check.
                if (_mid != null) return _mid;
                string raw = "";
                try
                {
                    using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        raw = k?.GetValue("MachineGuid")?.ToString() ?? "";
                }
                catch { }
                // Fallback when the registry MachineGuid can't be read. The id then depends on the
                // Windows user as well as the machine.
                if (raw == "") raw = Environment.MachineName + "|" + Environment.UserName;
                using (var sha = SHA256.Create())
                    _mid = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant().Substring(0, 32);
                return _mid;
            }
        }
        private static string AppVersion => typeof(Lic).Assembly.GetName().Version.ToString(3);

        public static State Current(bool refresh = false)
        {
            // Only a valid state is reused, and only while younger than 600000 ms. Example: cached
            // at T, a call at T+9 min returns the cache, and a call at T+11 min runs Check again.
            // Invalid states are always rechecked.
            if (!refresh && _cached != null && _cached.Valid && Now - _cachedAt < 10 * 60000) return _cached;
            _cached = Check(Now); _cachedAt = Now;
            return _cached;
        }

        public static State Activate(string login, string password)
        {
            login = (login ?? "").Trim();
            // The login is saved before the request, so it is remembered even when activation
            // fails or the server is unreachable.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(LoginPath, login); } catch { }
            var r = Post("/api/license/activate", new Dictionary<string, object>
            {
                ["product"] = Product, ["login"] = login, ["password"] = password ?? "",
                ["machine_id"] = MachineId, ["machine_name"] = Environment.MachineName,
                ["app_version"] = AppVersion,
            });
            State st;
            // A null reply from Post means the request or the JSON parse failed, not that the
            // server refused.
            if (r == null) st = new State { Reason = "连不上授权服务器（" + Server + "），请检查网络" };
            else if (Ok(r, out var token)) st = Accept(token, Now);
            else st = FromError(r, "激活失败");
            // Cached even when invalid. Current still rechecks invalid states, so this only feeds
            // a later Current call that passes refresh=false.
            _cached = st; _cachedAt = Now;
            return st;
        }

        public static void Deactivate()
        {
            var tok = Load();
            // The server is told only when a ticket exists, and its reply is ignored. The local
            // ticket and the cache are cleared either way.
            if (!string.IsNullOrEmpty(tok)) Post("/api/license/deactivate", new Dictionary<string, object> { ["token"] = tok });
            Save(null); _cached = null;
        }

        // ---------- 核心 ----------
        private static State Check(long now)
        {
            var tok = Load();
            if (string.IsNullOrEmpty(tok)) return new State { Reason = "未登录" };
            // A non-null result is a rejection reason. Only expiry leads to an online attempt. A
            // bad signature, product or machine id is final without any network call.
            var offline = Verify(tok, now, out var p, out var expired);
            if (offline != null)
            {
                if (!expired) return new State { Reason = offline };
                var live = Validate(tok);
                // For an expired ticket, the server may return a fresh one through Decide. If the
                // server is unreachable, the expiry message stands.
                return live == null ? new State { Reason = offline } : Decide(live, now, offline);
            }
            var st = FromPayload(p);
            // relogin_after forces a new Activate even when the server is reachable. It is checked
            // before any revalidation.
            var relogin = Num(p, "relogin_after");
            if (relogin != null && now >= relogin) return new State { Reason = "需要重新登录账号", Code = "relogin_required", Account = st.Account };
            var revalidate = Num(p, "revalidate_after") ?? 0;
            // A missing revalidate_after counts as 0, so the server is asked on every Check.
            // Before that time, the local ticket alone is enough.
            if (now < revalidate) return st;
            var r = Validate(tok);
            if (r == null)
            {
                // Grace period: with revalidate_after at day 0 and the server unreachable, Check
                // stays valid with InGrace set until 14 × 86400000 ms later, and becomes invalid
                // from then on.
                if (now < revalidate + OfflineGraceDays * Day) { st.InGrace = true; return st; }
                return new State { Reason = $"已超过 {OfflineGraceDays} 天没联网复核，请连上网络后重新登录", Account = st.Account };
            }
            var live2 = Decide(r, now, null);
            // A reply that is neither ok nor a recognized verdict (for example a transient server
            // error) is treated like being offline and falls into the same grace rule.
            if (live2.Valid || live2.Code != "") return live2;
            if (now < revalidate + OfflineGraceDays * Day) { st.InGrace = true; return st; }
            return new State { Reason = $"已超过 {OfflineGraceDays} 天没联网复核，请连上网络后重新登录", Account = st.Account };
        }

        private static Dictionary<string, object> Validate(string token)
        {
            return Post("/api/license/validate", new Dictionary<string, object> { ["token"] = token });
        }

        // Decide turns one *online, authoritative* answer from the server into a State. offlineReason is
        // the expiry message to show when we only found out the ticket ran out because this call failed.
        private static State Decide(Dictionary<string, object> r, long now, string offlineReason)
        {
            // A fresh token is verified locally before it is saved. A token that fails leaves the
            // existing ticket file untouched.
            if (Ok(r, out var fresh)) return Accept(fresh, now);
            var st = FromError(r, offlineReason ?? "授权服务器暂时不可用");
            if (st.Code != "") Save(null);                  // the server gave a real verdict → stop lying
            return st;
        }

        private static State Accept(string token, long now)
        {
            // The expired flag is ignored here. An already-expired fresh token is rejected with
            // the expiry reason and not saved.
            var ok = Verify(token, now, out var p, out _);
            if (ok != null) return new State { Reason = ok };
            Save(token);
            return FromPayload(p);
        }

        private static State FromPayload(Dictionary<string, object> p) => new State
        {
            Valid = true, Reason = "ok",
            Account = p.TryGetValue("account", out var a) ? a?.ToString() ?? "" : "",
            ExpiresAt = Num(p, "expires_at"),
        };

        private static State FromError(Dictionary<string, object> r, string fallback)
        {
            // The error text has the form code:message. For "rejected:missing info", code is
            // rejected and msg is missing info. With no colon, or a colon at index 0, code and msg
            // are both the whole string.
            var err = r.TryGetValue("error", out var e) ? e?.ToString() ?? "" : "";
            var colon = err.IndexOf(':');
            var code = colon > 0 ? err.Substring(0, colon) : err;
            var msg = colon > 0 ? err.Substring(colon + 1) : err;
            // For an unrecognized code, the fallback text is shown with the message in
            // parentheses. Code stays empty, so Decide keeps the stored ticket.
            if (!Verdicts.Contains(code)) return new State { Reason = string.IsNullOrEmpty(msg) ? fallback : fallback + "（" + msg + "）" };
            return new State { Code = code, Reason = Explain(code, msg) };
        }

        /// <summary>
        /// Maps verdict codes to fixed user texts. For rejected, the server message is appended.
        /// Other codes show the server message, or the bare code when the message is empty.
        /// </summary>
        public static string Explain(string code, string msg)
        {
            switch (code)
            {
                case "no_grant": return "这个账号还没申请使用户管通。请点「去网站申请」提交申请，审批通过后再登录。";
                case "pending": return "已提交申请，正在等待审批。审批通过后再登录即可。";
                case "rejected": return "申请没有通过" + (string.IsNullOrEmpty(msg) ? "" : "：" + msg);
                case "seat_limit": return "这个账号可用的电脑数已满。请到网站「我的账号」里移除不用的电脑，再登录。";
                case "bad_login": return "账号或密码不对。";
                case "admin_account": return "管理员账号只用于后台，请用个人账号登录。";
                case "relogin_required": return "需要重新登录账号。";
                default: return string.IsNullOrEmpty(msg) ? code : msg;
            }
        }

        /// <summary>在本机验签 + 绑到本机。</summary>
        private static string Verify(string token, long now, out Dictionary<string, object> p, out bool expired)
        {
            p = null; expired = false;
            string err;
            try
            {
                // Expected form: base64url(JSON payload) "." base64url(64-byte raw signature). A
                // dot at index 0 or no dot at all is rejected as malformed.
                token = token.Trim();
                var dot = token.IndexOf('.');
                if (dot <= 0) return "票据格式错误";
                var body = B64(token.Substring(0, dot));
                var sig = B64(token.Substring(dot + 1));
                var pub = Hex(PublicKeyHex);
                using (var dsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = Sub(pub, 1, 32), Y = Sub(pub, 33, 32) },
                }))
                    if (sig.Length != 64 || !dsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
                        return "票据签名无效";
                p = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                // A missing or null product or machine_id never equals the expected value, so the
                // ticket is rejected.
                if ((p.TryGetValue("product", out var pr) ? pr?.ToString() : "") != Product) return "票据不属于户管通";
                if ((p.TryGetValue("machine_id", out var ml) ? ml?.ToString() : "") != MachineId) return "票据不属于这台电脑";
                var exp = Num(p, "expires_at");
                // A missing expires_at means no expiry. When expired, p stays filled and the
                // caller gets the expiry reason along with the flag.
                if (exp != null && now > exp.Value) { expired = true; err = "授权已到期"; }
                else err = null;
            }
            catch { err = "票据格式错误"; }
            return err;
        }

        /// <summary>只有后端明确答复 ok=true 且带着票据，才算同意。格式不对就当作不同意。</summary>
        private static bool Ok(Dictionary<string, object> r, out string token)
        {
            token = null;
            // Strict check: ok must be the boolean true and token must be a string. The string
            // "true", or ok without a token, counts as refusal.
            if (r.TryGetValue("ok", out var o) && o is bool b && b && r.TryGetValue("token", out var t) && t is string s)
            { token = s; return true; }
            return false;
        }

        private static long? Num(Dictionary<string, object> p, string k)
        {
            if (p == null || !p.TryGetValue(k, out var v) || v == null) return null;
            // Accepts any numeric value the serializer produced, and numeric strings. Anything
            // else that fails to convert gives null, the same as a missing key.
            try { return Convert.ToInt64(v); } catch { return null; }
        }

        private static Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            try
            {
                var req = new System.Net.Http.StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                // Blocks synchronously on the async call. The HTTP status isn't checked, so an
                // error response with a JSON body is still returned and parsed. A timeout after 10
                // s, or a non-JSON body, gives null.
                var res = Http.PostAsync(Server + path, req).GetAwaiter().GetResult();
                var txt = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return Json.Deserialize<Dictionary<string, object>>(txt);
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns null when the file is absent or unreadable. Check treats that as not logged in.
        /// </summary>
        private static string Load() { try { return File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null; } catch { return null; } }
        /// <summary>
        /// Passing null deletes the ticket file, and passing a token overwrites it. Write errors
        /// are ignored.
        /// </summary>
        private static void Save(string t) { try { Directory.CreateDirectory(Dir); if (t == null) { if (File.Exists(TokenPath)) File.Delete(TokenPath); } else File.WriteAllText(TokenPath, t); } catch { } }
        private static byte[] Hex(string h)
        {
            var o = new byte[h.Length / 2];
            // Two hex characters per byte. An odd trailing character is ignored.
            for (int i = 0; i < o.Length; i++) o[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return o;
        }
        private static byte[] Sub(byte[] a, int off, int len) { var o = new byte[len]; Array.Copy(a, off, o, 0, len); return o; }
        private static byte[] B64(string s)
        {
            // Converts base64url to standard base64 and restores padding. For example, "abc"
            // becomes "abc=".
            s = s.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }
        /// <summary>自检：向服务器发一个假票据，返回服务器给出的错误码；连不上返回 offline。</summary>
        public static string ProbeServer()
        {
            // "x.y" is a ticket the server is expected to refuse. The code part of its error shows
            // that the server is reachable and answering.
            var r = Validate("x.y");
            if (r == null) return "offline";
            var err = r.TryGetValue("error", out var e) ? e?.ToString() ?? "" : "";
            int c = err.IndexOf(':');
            return c > 0 ? err.Substring(0, c) : err;
        }

        // 测试/审计入口：不写状态文件，只返回签名与身份错误
        public static string VerifyForTest(string token, out bool expired)
            => Verify(token, Now, out _, out expired);
    }
}
