// Part of the cloud API stand-in: the HTTP endpoints. Requests and answers use the v2 envelope:
// {"data": [...]} in, {"meta": {"status"}, "data": [...], "fail": [{"key", "errors": [...]}]} out.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudApi
{
    internal class CloudServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string prefix;
        private readonly Dictionary<string, object> tenant;
        private readonly string received;
        private readonly CertificateAuthority authority;
        private readonly object writeLock = new object();

        /// <summary>Bindings issued by sign-in: access key to (email, secret key, first step).</summary>
        private readonly ConcurrentDictionary<string, Binding> bindings = new ConcurrentDictionary<string, Binding>();

        private class Binding
        {
            public string Email;
            public string SecretKey;
            public bool FirstStep;
        }

        /// <summary>The users each device (by name) has listed in its status reports.</summary>
        private readonly ConcurrentDictionary<string, HashSet<string>> deviceUsers = new ConcurrentDictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public CloudServer(string prefix, string tenantFile, string receivedFolder)
        {
            this.prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            tenant = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(tenantFile));
            received = receivedFolder;
            Directory.CreateDirectory(received);
            authority = new CertificateAuthority(received);
            listener.Prefixes.Add(this.prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            try
            {
                byte[] body;
                using (var content = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(content);
                    body = content.ToArray();
                }

                if (path.StartsWith("/update/"))
                    Update(context, path);
                else if (path.StartsWith("/api/login/"))
                    Login(context, path.Substring("/api/login/".Length), body);
                else if (path.StartsWith("/api/swg/"))
                    Swg(context, path.Substring("/api/swg/".Length), body);
                else
                    Fail(context, HttpStatusCode.NotFound, null, "err_not_found", $"No such resource: {path}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{path}: {ex}");
                Fail(context, HttpStatusCode.InternalServerError, null, "err_internal", ex.Message, true);
            }
        }

        #region Login

        private void Login(HttpListenerContext context, string operation, byte[] body)
        {
            switch (operation)
            {
                case "discover-authentication":
                    Discover(context, First(body));
                    break;
                case "login":
                    SignIn(context, First(body));
                    break;
                case "get-sso-data":
                    SsoData(context, First(body));
                    break;
                case "logout":
                    SignOut(context);
                    break;
                default:
                    Fail(context, HttpStatusCode.NotFound, null, "err_not_found", operation);
                    break;
            }
        }

        /// <summary>By customer token: the tenant's region. By email address: the user's sign-in methods.</summary>
        private void Discover(HttpListenerContext context, Dictionary<string, object> request)
        {
            var region = (Dictionary<string, object>)tenant["region"];
            var regionData = new Dictionary<string, object>
            {
                ["name"] = region["name"],
                ["code"] = region["code"],
                ["api"] = prefix.TrimEnd('/'),
                ["adminConsole"] = prefix + "console",
                ["mpp"] = prefix + "portal"
            };

            if (request.TryGetValue("swgToken", out var token) && token != null)
            {
                if ((string)token != (string)tenant["token"])
                {
                    Fail(context, HttpStatusCode.Unauthorized, request, "err_invalid_customer_token", "The customer token is unknown.");
                    return;
                }

                Ok(context, new Dictionary<string, object> { ["region"] = regionData });
                return;
            }

            var user = FindUser(request.TryGetValue("emailAddress", out var email) ? (string)email : null);
            if (user == null)
            {
                Fail(context, HttpStatusCode.NotFound, request, "err_user_not_found", $"No user {email} in this tenant.");
                return;
            }

            Ok(context, new Dictionary<string, object> { ["region"] = regionData, ["emailAddress"] = user["email"], ["authenticate"] = user["authenticate"] });
        }

        /// <summary>
        /// Checks the credentials of the method asked for. A user with a verification code first
        /// gets a first-step binding and 401 "0016"; the code, with that binding's access key,
        /// then gets the real binding.
        /// </summary>
        private void SignIn(HttpListenerContext context, Dictionary<string, object> request)
        {
            var user = FindUser(Value(request, "emailAddress"));
            var authType = Value(request, "authType");

            if (Value(request, "customerToken") != (string)tenant["token"] || user == null || !((IEnumerable)user["authenticate"]).Cast<string>().Contains(authType))
            {
                Refuse(context, HttpStatusCode.Unauthorized, "0003 Invalid credentials");
                return;
            }

            var valid = authType == "SAML"
                ? Value(request, "samlKey") != null && Value(request, "samlKey") == Value(user, "samlKey")
                : Value(request, "password") != null && Value(request, "password") == Value(user, "password");
            if (!valid)
            {
                Refuse(context, HttpStatusCode.Unauthorized, "0003 Invalid credentials");
                return;
            }

            var expectedCode = Value(user, "verificationCode");
            var email = (string)user["email"];
            if (expectedCode == null)
            {
                Ok(context, IssueBinding(email, 1));
                return;
            }

            var code = Value(request, "verificationCode");
            if (code == null)
            {
                var firstStep = Guid.NewGuid().ToString("N");
                bindings[firstStep] = new Binding { Email = email, FirstStep = true };
                Refuse(context, HttpStatusCode.Unauthorized, "0016 Verification code required", new Dictionary<string, object>
                {
                    ["accessKey"] = firstStep,
                    ["bindingType"] = 2,
                    ["verificationCodeDeliveryMethod"] = 0,
                    ["verificationCodeDeliveryAddress"] = email.Substring(0, 1) + "***" + email.Substring(email.IndexOf('@'))
                });
                return;
            }

            var accessKey = Value(request, "accessKey");
            if (accessKey == null || !bindings.TryGetValue(accessKey, out var pending) || !pending.FirstStep || pending.Email != email)
            {
                Refuse(context, HttpStatusCode.Unauthorized, "0013 Verification code expired");
                return;
            }

            if (code != expectedCode)
            {
                Refuse(context, HttpStatusCode.Unauthorized, "0020 Invalid verification code", new Dictionary<string, object> { ["accessKey"] = accessKey, ["bindingType"] = 2 });
                return;
            }

            bindings.TryRemove(accessKey, out _);
            Ok(context, IssueBinding(email, 3));
        }

        private Dictionary<string, object> IssueBinding(string email, int bindingType)
        {
            var secret = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(secret);

            var accessKey = Guid.NewGuid().ToString("N");
            var secretKey = Convert.ToBase64String(secret);
            bindings[accessKey] = new Binding { Email = email, SecretKey = secretKey };
            return new Dictionary<string, object> { ["accessKey"] = accessKey, ["secretKey"] = secretKey, ["bindingType"] = bindingType };
        }

        private void SsoData(HttpListenerContext context, Dictionary<string, object> request)
        {
            var user = FindUser(Value(request, "emailAddress"));
            if (user == null || !((IEnumerable)user["authenticate"]).Cast<string>().Contains("SAML"))
            {
                Refuse(context, HttpStatusCode.NotFound, "0003 Domain not managed for single sign-on");
                return;
            }

            Ok(context, new Dictionary<string, object>
            {
                ["idpUrl"] = $"{prefix}sso/idp?login_hint={Uri.EscapeDataString((string)user["email"])}",
                ["samlPostTarget"] = $"{prefix}sso/acs"
            });
        }

        /// <summary>Ends the binding whose signature ("MC accessKey:HMAC-SHA1(date:request id:path)") checks out.</summary>
        private void SignOut(HttpListenerContext context)
        {
            var authorization = context.Request.Headers["Authorization"] ?? string.Empty;
            var parts = authorization.StartsWith("MC ") ? authorization.Substring(3).Split(':') : new string[0];
            if (parts.Length != 2 || !bindings.TryGetValue(parts[0], out var binding) || binding.FirstStep)
            {
                Refuse(context, HttpStatusCode.Unauthorized, "0004 Invalid signature");
                return;
            }

            var signed = $"{context.Request.Headers["x-mc-date"]}:{context.Request.Headers["x-mc-req-id"]}:{context.Request.Url.AbsolutePath}{context.Request.Url.Query}";
            using (var hmac = new HMACSHA1(Convert.FromBase64String(binding.SecretKey)))
            {
                if (Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))) != parts[1])
                {
                    Refuse(context, HttpStatusCode.Unauthorized, "0004 Invalid signature");
                    return;
                }
            }

            bindings.TryRemove(parts[0], out _);
            Ok(context, new Dictionary<string, object> { ["success"] = true });
        }

        #endregion

        #region Endpoint (swg)

        private void Swg(HttpListenerContext context, string operation, byte[] body)
        {
            if (context.Request.Headers["x-mc-auth-token"] != (string)tenant["token"])
            {
                Fail(context, HttpStatusCode.Unauthorized, null, "err_auth_token_invalid", "The customer token is missing or unknown.");
                return;
            }

            var requests = Data(operation == "log-upload" ? Encoding.UTF8.GetBytes(context.Request.Headers["x-mc-arg"] ?? "{}") : body);
            var request = requests.FirstOrDefault() ?? new Dictionary<string, object>();

            switch (operation)
            {
                case "get-dns-servers":
                    Ok(context, new Dictionary<string, object> { ["clientIpAddress"] = context.Request.RemoteEndPoint?.Address.ToString(), ["servers"] = tenant["servers"] });
                    break;
                case "get-endpoint-policies":
                    var policies = (Dictionary<string, object>)tenant["policies"];
                    Ok(context, new Dictionary<string, object>
                    {
                        ["bypass"] = request.TryGetValue("bypass", out var bypass) && bypass is bool wanted && wanted ? policies["bypass"] : new object[0],
                        ["evraniaIps"] = policies["evraniaIps"]
                    });
                    break;
                case "get-endpoint-settings":
                    var settings = new Dictionary<string, object>((Dictionary<string, object>)tenant["settings"]);
                    var password = Value(settings, "antiTamperPassword");
                    settings.Remove("antiTamperPassword");
                    settings["antiTamperHash"] = password == null ? null : Sha256Hex(Encoding.UTF8.GetBytes(password));
                    Ok(context, settings);
                    break;
                case "set-status":
                    Keep("status.json", body);
                    var named = NamedUsers(Value(request, "deviceName"));
                    lock (named)
                        named.UnionWith(Items(request, "userDetails").Select(u => Value(u, "username")));
                    Ok(context, new Dictionary<string, object> { ["success"] = true, ["id"] = Value(request, "deviceId") });
                    break;
                case "get-endpoint-certificate":
                    Certificate(context, request);
                    break;
                case "log-upload":
                    var name = Path.GetFileName(Value(request, "fileName") ?? "upload.bin");
                    Keep(Path.Combine("uploads", name), body);
                    Ok(context, new Dictionary<string, object> { ["success"] = Value(request, "sha256") == null || Value(request, "sha256") == Sha256Hex(body) });
                    break;
                case "resolve-user":
                    var user = FindUser(Value(request, "emailAddress"));
                    Ok(context, new Dictionary<string, object> { ["emailAddress"] = user?["email"] ?? Value(request, "emailAddress"), ["status"] = user != null ? "resolved_ad" : "not_found" });
                    break;
                case "get-user-cookie":
                    Ok(context, requests.Select(r => FindUser(Value(r, "emailAddress"))).Where(u => u != null && u.TryGetValue("enrolled", out var enrolled) && enrolled is bool yes && yes)
                        .Select(u => (object)new Dictionary<string, object> { ["emailAddress"] = u["email"], ["cookie"] = EnrolmentCookie((string)u["email"]) }).ToArray());
                    break;
                case "get-remediation-hashes":
                    RemediationHashes(context, request);
                    break;
                case "report-remediation-results":
                    RemediationResults(context, body, request);
                    break;
                default:
                    Fail(context, HttpStatusCode.NotFound, null, "err_not_found", operation);
                    break;
            }
        }

        private void Certificate(HttpListenerContext context, Dictionary<string, object> request)
        {
            var expiry = Math.Max(301, Convert.ToInt32(request.TryGetValue("preferredExpiry", out var preferred) ? preferred : 172800));
            var notAfter = DateTime.UtcNow.AddSeconds(expiry);
            var leaf = authority.Issue(Value(request, "publicKey"), (string)((Dictionary<string, object>)tenant["region"])["code"], Value(request, "deviceId"),
                Convert.ToInt32(request.TryGetValue("version", out var version) ? version : 2), notAfter);

            Ok(context, new Dictionary<string, object>
            {
                ["certificate"] = CertificateAuthority.ToPem(leaf) + authority.IssuerPem,
                ["expiry"] = notAfter.ToString("yyyy-MM-ddTHH:mm:ssZ")
            });
        }

        private void RemediationHashes(HttpListenerContext context, Dictionary<string, object> request)
        {
            var hashes = (Dictionary<string, object>)tenant["hashes"];
            var users = (Dictionary<string, object>)hashes["users"];
            var asked = request.TryGetValue("users", out var list) && list is IEnumerable names ? names.Cast<string>() : Enumerable.Empty<string>();

            Ok(context, new Dictionary<string, object>
            {
                ["userHashes"] = asked.Where(users.ContainsKey).Select(u => (object)new Dictionary<string, object> { ["user"] = u, ["hashes"] = users[u] }).ToArray(),
                ["hashesForAll"] = request.TryGetValue("includeAll", out var all) && all is bool include && include ? hashes["all"] : new object[0]
            });
        }

        /// <summary>Keeps the results; those of a device user that is neither a tenant user nor named in the device's status reports are refused.</summary>
        private void RemediationResults(HttpListenerContext context, byte[] body, Dictionary<string, object> request)
        {
            Keep("remediation-results.json", body);
            var named = NamedUsers(Value(request, "machineName"));
            List<string> unknown;
            lock (named)
                unknown = Items(request, "userResults").Select(r => Value(r, "deviceUser")).Where(u => FindUser(u) == null && !named.Contains(u)).ToList();

            if (unknown.Count > 0)
                Fail(context, HttpStatusCode.BadRequest, request, "err_unknown_user", $"Unknown device users: {string.Join(", ", unknown)}");
            else
                Ok(context, new Dictionary<string, object> { ["success"] = true });
        }

        #endregion

        #region Update

        /// <summary>The update descriptor (XML) and the update file it names.</summary>
        private void Update(HttpListenerContext context, string path)
        {
            var update = (Dictionary<string, object>)tenant["update"];
            var file = Encoding.UTF8.GetBytes((string)update["content"]);
            var fileName = (string)update["fileName"];

            if (path == "/update/descriptor/MRCW/latest")
            {
                var xml = $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<evrania-update><updates><update notes=\"{prefix}update/notes\" date=\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}\">" +
                          $"<download url=\"{prefix}update/files/{fileName}\" />" +
                          $"<product-key product-code=\"MRCW\" version=\"{update["version"]}\" bitness=\"{(Environment.Is64BitOperatingSystem ? "X64" : "X32")}\" language=\"en\" />" +
                          $"<product-file file-name=\"{fileName}\" file-size=\"{file.Length}\" file-hash=\"{Hex(MD5.Create().ComputeHash(file))}\" file-hash256=\"{Sha256Hex(file)}\" />" +
                          "</update></updates></evrania-update>";
                Send(context, HttpStatusCode.OK, null, "application/xml", Encoding.UTF8.GetBytes(xml));
            }
            else if (path == $"/update/files/{fileName}")
            {
                Send(context, HttpStatusCode.OK, null, "application/octet-stream", file);
            }
            else
            {
                Send(context, HttpStatusCode.NotFound, null, "text/plain", new byte[0]);
            }
        }

        #endregion

        #region Helpers

        private Dictionary<string, object> FindUser(string email)
        {
            return email == null ? null : ((IEnumerable)tenant["users"]).Cast<Dictionary<string, object>>()
                .FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"name=value; HttpOnly; path=/; domain=...; expires=..." with a value only this tenant and user give.</summary>
        private string EnrolmentCookie(string email)
        {
            var value = Sha256Hex(Encoding.UTF8.GetBytes((string)tenant["token"] + "|" + email.ToLowerInvariant()));
            return $"EvraniaEnrolment={value}; HttpOnly; path=/; domain=.evrania.com; expires={DateTime.UtcNow.AddDays(60):R}";
        }

        private static string Value(Dictionary<string, object> values, string key)
        {
            return values != null && values.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        /// <summary>The users a device has named in its status reports; lock it to read or add.</summary>
        private HashSet<string> NamedUsers(string device)
        {
            return deviceUsers.GetOrAdd(device ?? string.Empty, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> values, string key)
        {
            return values.TryGetValue(key, out var list) && list is IEnumerable items ? items.OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        private List<Dictionary<string, object>> Data(byte[] body)
        {
            if (body.Length == 0) return new List<Dictionary<string, object>>();
            var envelope = json.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
            return envelope != null ? Items(envelope, "data").ToList() : new List<Dictionary<string, object>>();
        }

        private Dictionary<string, object> First(byte[] body) => Data(body).FirstOrDefault() ?? new Dictionary<string, object>();

        private void Keep(string name, byte[] content)
        {
            var file = Path.Combine(received, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            lock (writeLock)
                File.WriteAllBytes(file, content);
        }

        private void Ok(HttpListenerContext context, object data)
        {
            var items = data as object[] ?? new[] { data };
            Envelope(context, HttpStatusCode.OK, null, items, new object[0]);
        }

        private void Fail(HttpListenerContext context, HttpStatusCode status, object key, string code, string message, bool retryable = false)
        {
            Envelope(context, status, null, new object[0], new object[]
            {
                new Dictionary<string, object>
                {
                    ["key"] = key,
                    ["errors"] = new object[] { new Dictionary<string, object> { ["field"] = null, ["code"] = code, ["message"] = message, ["retryable"] = retryable } }
                }
            });
        }

        /// <summary>A refusal in the sign-in convention: the subcode rides in the reason phrase "NNNN text".</summary>
        private void Refuse(HttpListenerContext context, HttpStatusCode status, string reason, Dictionary<string, object> binding = null)
        {
            Envelope(context, status, reason, binding == null ? new object[0] : new object[] { binding }, new object[0]);
        }

        private void Envelope(HttpListenerContext context, HttpStatusCode status, string reason, object[] data, object[] fail)
        {
            var text = json.Serialize(new Dictionary<string, object> { ["meta"] = new Dictionary<string, object> { ["status"] = (int)status }, ["data"] = data, ["fail"] = fail });
            Send(context, status, reason, "application/json", Encoding.UTF8.GetBytes(text));
        }

        private static void Send(HttpListenerContext context, HttpStatusCode status, string reason, string contentType, byte[] content)
        {
            try
            {
                context.Response.StatusCode = (int)status;
                if (reason != null) context.Response.StatusDescription = reason;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = content.Length;
                context.Response.OutputStream.Write(content, 0, content.Length);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static string Sha256Hex(byte[] value)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(value));
        }

        private static string Hex(byte[] value) => BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant();

        #endregion
    }
}
