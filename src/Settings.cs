/*
 * Reads installation settings from the 64-bit HKLM registry key, with fixed fallbacks. It also
 * decides whether the last saved update check offers something newer than what is installed.
 * Update.Available pulls a version and a build from last_check.json by pattern matching, and Newer
 * compares them with the registry's Version and Build.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DsiTray
{
    static class Settings
    {
        const string Key = @"Software\IxvoVik\DS-integration";

        static string Read(string name)
        {
            try
            {
                // Any failure, missing key or non-string value yields null, which the public
                // getters replace with defaults.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(Key))
                    return key == null ? null : key.GetValue(name) as string;
            }
            catch (Exception) { return null; }
        }

        public static string WebUrl()
        {
            string url = Read("WebUrl");
            return string.IsNullOrEmpty(url) ? "http://127.0.0.1:8089/" : url;
        }

        public static string LogsDir()
        {
            return Path.Combine(Root(), "logs");
        }

        public static string Version() { return Read("Version") ?? ""; }
        public static string Build() { return Read("Build") ?? ""; }

        public static string Root()
        {
            // The environment variable wins over the registry InstallPath; an empty result falls
            // back to the built-in path.
            string root = Environment.GetEnvironmentVariable("DSI_UPDATE_ROOT") ?? Read("InstallPath");
            return string.IsNullOrEmpty(root) ? "c:\\DS_integration" : root;
        }
    }

    class Update
    {
        public string Ver;
        public string BuildNo;

        // последняя проверка, если новее установленного
        public static Update Available()
        {
            try
            {
                string f = Path.Combine(Settings.Root(), "updates\\last_check.json");
                if (!File.Exists(f)) return null;
                string body = File.ReadAllText(f, System.Text.Encoding.UTF8);
                int at = body.IndexOf("\"available\"", StringComparison.Ordinal);
                if (at < 0) return null;
                string tail = body.Substring(at);
                if (System.Text.RegularExpressions.Regex.IsMatch(tail, "^\"available\"\\s*:\\s*null")) return null;
                var v = System.Text.RegularExpressions.Regex.Match(tail, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                // Both patterns search everything after the first "available" key, not only its
                // object; the build must be exactly ten digits.
                var b = System.Text.RegularExpressions.Regex.Match(tail, "\"build\"\\s*:\\s*\"(\\d{10})\"");
                if (!v.Success || !b.Success) return null;
                var up = new Update { Ver = v.Groups[1].Value, BuildNo = b.Groups[1].Value };
                return up.Newer() ? up : null;
            }
            catch (Exception) { return null; }
        }

        bool Newer()
        {
            Version current, offered;
            // Version numbers decide when both parse and differ; equal or unparsable versions fall
            // through to build stamps.
            if (Version.TryParse(Settings.Version(), out current) && Version.TryParse(Ver, out offered)
                && offered != current)
                return offered > current;

            DateTime a = BuildTime(BuildNo), b = BuildTime(Settings.Build());
            if (b == DateTime.MinValue)   // сборка без штампа — время установленного файла
            {
                string f = Path.Combine(Settings.Root(), "bin\\dsintegration.exe");
                if (!File.Exists(f)) return false;
                // Without a stamped installed build, the write time of the installed exe is used;
                // with no exe, no update is reported.
                b = File.GetLastWriteTime(f);
            }
            // An offered build that fails to parse is MinValue, so it never counts as newer.
            return a > b;
        }

        static DateTime BuildTime(string s)
        {
            DateTime t;
            // The stamp layout is ddMMyyHHmm, day first with a two-digit year; null or a bad
            // string gives MinValue.
            return DateTime.TryParseExact(s ?? "", "ddMMyyHHmm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)
                ? t : DateTime.MinValue;
        }
    }
}
