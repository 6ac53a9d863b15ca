/*
 * Puts three Linux browsers under one model: each subclass supplies paths and policy text, and the
 * base class does the file work. IsInstalled and the DoH checks resolve every machine path under
 * SystemRoot. EnrollDevice writes the cookie file into the profile folder under the home that the
 * impersonator reports for the user's process. Write failures are logged with the browser's Name
 * and returned as false rather than thrown, and EnrollDevice records its outcome in the caller's
 * UserEnrollmentResult through the subclass's SetResult.
 */
using System;
using System.IO;
using System.Linq;
using Api.Messages.Events;
using Deployment.Services.Entities;
using Infrastructure.Services.Frameworks.Impersonator;
using Infrastructure.Services.Interfaces;

namespace Deployment.Services.Frameworks
{
    /// <summary>
    /// A browser as installed on this machine: its program files, its machine policy file and the
    /// profile folder under each user's home. The enrolment cookie is kept in the profile folder
    /// as a Netscape cookie file. All machine paths are under the setting "Deployment.SystemRoot"
    /// (default "/").
    /// </summary>
    public abstract class SupportedBrowser : ISupportedBrowser
    {
        public const string CookieFileName = "evrania-enrollment-cookies.txt";

        protected SupportedBrowser(IDefineEnvironment environment, IUserImpersonator userImpersonator)
        {
            Environment = environment;
            UserImpersonator = userImpersonator;
            // A missing Settings object and a null setting both fall back to "/", so paths then
            // resolve against the real file system root.
            SystemRoot = environment.Settings?.Get("Deployment.SystemRoot", "/") ?? "/";
        }

        protected IDefineEnvironment Environment { get; }
        private IUserImpersonator UserImpersonator { get; }
        private string SystemRoot { get; }

        protected abstract string Name { get; }
        protected abstract string[] Programs { get; }
        protected abstract string PolicyFile { get; }
        protected abstract string DisablingPolicy { get; }
        protected abstract string ProfileFolder { get; }
        protected abstract void SetResult(UserEnrollmentResult result, bool enrolled);

        /// <summary>
        /// The leading slash is removed because Path.Combine drops everything before a rooted
        /// second argument; with SystemRoot "/mnt/r", "/etc/firefox/policies/policies.json" becomes
        /// "/mnt/r/etc/firefox/policies/policies.json".
        /// </summary>
        private string Machine(string path) => Path.Combine(SystemRoot, path.TrimStart('/'));

        /// <summary>
        /// True when any one of the listed program files exists, so Firefox counts as installed
        /// with either its regular binary or its esr binary.
        /// </summary>
        public bool IsInstalled() => Programs.Any(p => File.Exists(Machine(p)));

        /// <summary>
        /// Matches the exact DisablingPolicy text as a substring, so only a file whose text
        /// contains it verbatim, as ForceDisableDnsOverHttps writes it, counts as disabled.
        /// </summary>
        public bool IsDnsOverHttpsDisabled() => File.Exists(Machine(PolicyFile)) && File.ReadAllText(Machine(PolicyFile)).Contains(DisablingPolicy);

        public bool ForceDisableDnsOverHttps()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Machine(PolicyFile)));
                // The whole file is replaced with the policy wrapped in braces, so other content
                // in that file is not kept; for Chrome the file reads { "DnsOverHttpsMode": "off"
                // }.
                File.WriteAllText(Machine(PolicyFile), "{ " + DisablingPolicy + " }\n");
                return true;
            }
            catch (Exception ex)
            {
                Environment.Log.Error($"ForceDisableDnsOverHttps - {Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The sid appears only in the error log. Any failure, including an empty path list that
        /// makes First throw, leaves enrolled false.
        /// </summary>
        public Tuple<bool, bool> EnrollDevice(string sid, int userPid, EnrollmentCookie cookie, UserEnrollmentResult result)
        {
            var enrolled = false;
            try
            {
                var folder = Path.Combine(UserImpersonator.GetUserPaths(userPid).First(), ProfileFolder);
                Directory.CreateDirectory(folder);
                // Netscape cookie files store expiry as whole seconds since the Unix epoch; the
                // cast drops fractions, so an expiry 90.5 seconds after the epoch is written as
                // 90.
                var expires = (long)(cookie.Expiry - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // Fields are tab-separated: domain, subdomain flag TRUE, path, secure flag FALSE,
                // expiry, name, value; an HttpOnly cookie gets the #HttpOnly_ prefix in front of
                // its domain.
                var line = $"{(cookie.HTTPOnly ? "#HttpOnly_" : string.Empty)}{cookie.Domain}\tTRUE\t{cookie.Path}\tFALSE\t{expires}\t{cookie.Name}\t{cookie.Value}";
                // The file is rewritten with the header and this single line, so a cookie written
                // earlier is replaced rather than added to.
                File.WriteAllText(Path.Combine(folder, CookieFileName), "# Netscape HTTP Cookie File\n" + line + "\n");
                enrolled = true;
            }
            catch (Exception ex)
            {
                Environment.Log.Error($"EnrollDevice - {Name} for {sid}: {ex.Message}");
            }

            // Runs on both outcomes, so a failed enrolment sets this browser's flag in the shared
            // result to false.
            SetResult(result, enrolled);
            // Both tuple items carry the same value, so a written cookie also reports that the
            // browser must restart.
            return Tuple.Create(enrolled, enrolled);
        }

        public abstract string GetProcessName();

        public override string ToString() => Name;
    }

    public class ChromeSupportedBrowser : SupportedBrowser
    {
        public ChromeSupportedBrowser(IDefineEnvironment environment, IUserImpersonator userImpersonator) : base(environment, userImpersonator) { }

        protected override string Name => "Google Chrome";
        protected override string[] Programs => new[] { "/opt/google/chrome/chrome" };
        protected override string PolicyFile => "/etc/opt/chrome/policies/managed/evrania-doh.json";
        protected override string DisablingPolicy => "\"DnsOverHttpsMode\": \"off\"";
        protected override string ProfileFolder => ".config/google-chrome";
        protected override void SetResult(UserEnrollmentResult result, bool enrolled) => result.Chrome = enrolled;
        public override string GetProcessName() => "chrome";
    }

    public class EdgeSupportedBrowser : SupportedBrowser
    {
        public EdgeSupportedBrowser(IDefineEnvironment environment, IUserImpersonator userImpersonator) : base(environment, userImpersonator) { }

        protected override string Name => "Microsoft Edge";
        protected override string[] Programs => new[] { "/opt/microsoft/msedge/msedge" };
        protected override string PolicyFile => "/etc/opt/edge/policies/managed/evrania-doh.json";
        protected override string DisablingPolicy => "\"DnsOverHttpsMode\": \"off\"";
        protected override string ProfileFolder => ".config/microsoft-edge";
        protected override void SetResult(UserEnrollmentResult result, bool enrolled) => result.Edge = enrolled;
        public override string GetProcessName() => "msedge";
    }

    public class FirefoxSupportedBrowser : SupportedBrowser
    {
        /// <summary>
        /// Firefox builds its own UserImpersonator instead of taking one from the caller, so that
        /// one alone supplies its profile paths.
        /// </summary>
        public FirefoxSupportedBrowser(IDefineEnvironment environment) : base(environment, new UserImpersonator()) { }

        protected override string Name => "Firefox";
        protected override string[] Programs => new[] { "/usr/lib/firefox/firefox", "/usr/lib/firefox-esr/firefox-esr" };
        protected override string PolicyFile => "/etc/firefox/policies/policies.json";
        protected override string DisablingPolicy => "\"policies\": { \"DNSOverHTTPS\": { \"Enabled\": false, \"Locked\": true } }";
        protected override string ProfileFolder => ".mozilla/firefox";
        protected override void SetResult(UserEnrollmentResult result, bool enrolled) => result.Firefox = enrolled;
        public override string GetProcessName() => "firefox";
    }
}
