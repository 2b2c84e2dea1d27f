/*
 * Builds the configuration file that the program hands to its tunnel tool, and manages the
 * temporary files that go with it. setFile creates the config, log and up-script temp paths the
 * first time it runs and removes script hook lines from the supplied config. It then prepends a
 * local management port and a driver line, appends DNS, script-security and the up-script hook,
 * and writes the result to tempPath. setAuth writes a two-line credentials file, ClearAll deletes
 * the config, auth and log files, and Protect and Unprotect turn a password into DPAPI-encrypted
 * Base64 and back. The path fields are shared static state, so later calls reuse the same files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TelleRen;

public static class Configs
{    
    public static void setFile(string config)
    {

        // Paths are created only while they are empty, so calling setFile again overwrites the
        // same files instead of making new ones.
        if (tempPath == null || tempPath == "")
        {
            tempPath = Path.GetTempFileName();
        }
        Console.WriteLine(tempPath);
        if (logFile == null || logFile == "")
        {
            logFile = Path.GetTempFileName();
            Console.WriteLine(" Logfile: " + logFile);
        }
        // GetTempFileName creates an empty file. It is renamed to a .bat name and then filled with
        // the decoded script.
        if (upFile==null ||upFile =="")
        {
            var tmpFile = Path.GetTempFileName();
            upFile = Path.ChangeExtension(tmpFile, ".bat");
            File.Move(tmpFile, upFile);
            string base64Content = "QGVjaG8gb2ZmCgo6OiBJbml0aWFsaXplIHRoZSB2YXJpYWJsZQpzZXQgVlBOX0lQPQoKc2V0bG9jYWwgZW5hYmxlZGVsYXllZGV4cGFuc2lvbgoKcmVtIEV4ZWN1dGUgcm91dGUgcHJpbnQgYW5kIGZpbHRlciBsaW5lcyBjb250YWluaW5nIDEwLjguCmZvciAvZiAidG9rZW5zPSoiICUlaSBpbiAoJ3JvdXRlIHByaW50IF58IGZpbmRzdHIgIjEwLjguIicpIGRvICgKICAgIHJlbSBFeHRyYWN0IHRoZSBJUCBhZGRyZXNzIHVzaW5nIGEgZm9yIGxvb3AKICAgIGZvciAvZiAidG9rZW5zPTEsMiwzLDQgZGVsaW1zPS4gIiAlJWEgaW4gKCIlJWkiKSBkbyAoCiAgICAgICAgcmVtIENoZWNrIGlmIHRoZSBmaXJzdCB0d28gb2N0ZXRzIG1hdGNoIDEwLjggYW5kIGV4Y2x1ZGUgMTAuOC4wLjEKICAgICAgICBpZiAiJSVhLiUlYiI9PSIxMC44IiAoCiAgICAgICAgICAgIHNldCBpcD0lJWEuJSViLiUlYy4lJWQKICAgICAgICAgICAgaWYgbm90ICIhaXAhIj09IjEwLjguMC4xIiAoCiAgICAgICAgICAgICAgICBzZXQgVlBOX0lQPSFpcCEKICAgICAgICAgICAgICAgIGVjaG8gRmlyc3QgbWF0Y2hpbmcgSVA6ICFWUE5fSVAhCiAgICAgICAgICAgICAgICBnb3RvIDplbmQKICAgICAgICAgICAgKQogICAgICAgICkKICAgICkKKQoKOmVuZAoKCjo6IENoZWNrIGlmIHdlIGZvdW5kIHRoZSBWUE4gSVAgYWRkcmVzcwppZiBkZWZpbmVkIFZQTl9JUCAoCiAgICBlY2hvIFZQTiBJUCBBZGRyZXNzIGV4dHJhY3RlZDogJVZQTl9JUCUKCiAgICA6OiBBZGQgdGhlIHJvdXRlIHVzaW5nIHRoZSBWUE4gSVAgYWRkcmVzcwogICAgcm91dGUgYWRkIDAuMC4wLjAgbWFzayAwLjAuMC4wICVWUE5fSVAlCgogICAgZWNobyBSb3V0ZSBhZGRlZCB1c2luZyBWUE4gSVA6ICVWUE5fSVAlCikgZWxzZSAoCiAgICBlY2hvIEVycm9yOiBWUE4gSVAgQWRkcmVzcyBub3QgZm91bmQgaW4gcm91dGUgcHJpbnQgb3V0cHV0IQopCgoKZW5kbG9jYWwK";
            string scriptContent = Encoding.UTF8.GetString(Convert.FromBase64String(base64Content));
            File.WriteAllText(upFile, scriptContent);
            Console.WriteLine(" Upfile: "+upFile);
        }
        // Hook directives are stripped before anything is added, so the only up hook left in the
        // output is the one appended at the end.
        config = RemoveScriptDirectives(config);
        // Splits the run-together form "devtun" into the directive and its argument.
        config = config.Replace("devtun", "dev tun");
        config = "management 127.0.0.1 8888\r\nwindows-driver ovpn-dco\r\n" + config;        
        // The appended up hook runs an external script, which needs script-security 2. This is a
        // plain substring test, so any line containing that text counts.
        if (!config.Contains("script-security 2"))
        {
            config = config + "\r\nscript-security 2";
        }
        // The ad-blocking setting overrides the user's DNS pair, and that pair is used only when
        // both values are non-empty.
        if (Properties.Settings.Default.blockAds)
        {
            config = config + "\r\ndhcp-option DNS 94.140.14.14";
            config = config + "\r\ndhcp-option DNS 94.140.15.15";
        }
        else if (Properties.Settings.Default.dns1 != "" && Properties.Settings.Default.dns2 != "")
        {
            config = config + "\r\ndhcp-option DNS " + Properties.Settings.Default.dns1;
            config = config + "\r\ndhcp-option DNS " + Properties.Settings.Default.dns2;

        }
        // Backslashes in the path are doubled because a backslash inside double quotes escapes the
        // next character, so C:\Temp\x.bat is written as C:\\Temp\\x.bat.
        config = config + "\r\nroute-delay 5\r\nup \"" + upFile.Replace("\\", "\\\\") + "\"";
        Thread.Sleep(1000);
        File.WriteAllText(tempPath, config);
    }

    /// <summary>
    /// Returns config minus every line whose first word, with or without a leading "--", names a
    /// hook. Kept lines stay unchanged and are rejoined with \n, so any \r endings survive. For
    /// example, '  --up "x.bat"' yields "up" and is dropped, while 'dev tun' is kept.
    /// </summary>
    private static string RemoveScriptDirectives(string config)
    {
        string[] hooks = { "up", "down", "route-up", "route-pre-down", "ipchange", "tls-verify",
            "client-connect", "client-disconnect", "learn-address", "auth-user-pass-verify",
            "tls-crypt-v2-verify", "plugin" };
        var sb = new StringBuilder();
        bool first = true;
        foreach (string line in config.Split('\n'))
        {
            // Only the first word decides; blank lines give an empty directive and are kept. It is
            // read as the tunnel tool reads it: a leading quote groups up to its match, and a
            // backslash (outside single quotes) takes the next character as it is.
            var directive = new StringBuilder();
            string rest = line.Trim();
            char quote = rest.Length > 0 && (rest[0] == '"' || rest[0] == '\'') ? rest[0] : '\0';
            for (int i = quote == '\0' ? 0 : 1; i < rest.Length; i++)
            {
                char c = rest[i];
                if (quote == '\0' ? char.IsWhiteSpace(c) : c == quote)
                {
                    break;
                }
                // A backslash at the very end of the line has nothing after it and is kept as a
                // literal character.
                if (c == '\\' && quote != '\'' && i + 1 < rest.Length)
                {
                    c = rest[++i];
                }
                directive.Append(c);
            }
            string name = directive.ToString();
            if (name.StartsWith("--"))
            {
                name = name.Substring(2);
            }
            if (Array.IndexOf(hooks, name) >= 0)
            {
                continue;
            }
            // The separator goes before every kept line except the first, so dropped lines leave
            // no blank gaps.
            if (!first)
            {
                sb.Append('\n');
            }
            sb.Append(line);
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Each file is deleted only when its path has been set.
    /// </summary>
    public static void ClearAll()
    {
        if (tempPath != null && tempPath != "")
        {
            File.Delete(tempPath);
        }
        if (authFile != null && authFile != "")
        {
            File.Delete(authFile);
        }
        if (logFile != null && logFile != "")
        {
            File.Delete(logFile);
        }
    }
    public static string tempPath;
    public static string authFile;
    public static string logFile;
    public static string upFile;

    /// <summary>
    /// Writes the user name on the first line and the password on the second, reusing one temp file
    /// per process. It also saves the current application settings.
    /// </summary>
    public static void setAuth(string u, string p)
    {
        if (authFile == null)
        {
            authFile = Path.GetTempFileName();
        }
        string[] arr = new string[] { u, p };
        File.WriteAllLines(authFile, arr);
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Encrypts a password for the current Windows user (DPAPI), so that the settings file never
    /// holds it as plain text. Where DPAPI is missing nothing is kept.
    /// </summary>
    public static string Protect(string p)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(p), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Gives back a password that Protect encrypted; a value it cannot decrypt gives "".
    /// </summary>
    public static string Unprotect(string s)
    {
        try
        {
            // Bad Base64, data encrypted for another user, a missing DPAPI, or the empty result
            // from Protect all end up in the catch.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            return "";
        }
    }
}
