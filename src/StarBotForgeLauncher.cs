/*
 * Starts the installed program by reading current.json to pick a release folder under releases,
 * checking that folder's signed manifest and the shell executable's hash, then running it with the
 * install root and the caller's arguments. An activation-pending.json marker gives a newly
 * activated release one try: a failed check or nonzero exit loops back, and the next pass restores
 * "previous" into current.json. At most three passes run, and any exception ends in exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class StarBotForgeLauncher
{
    private static readonly string TrustedKey = "<RSAKeyValue><Modulus>1CaQsIIUWHB1lPHH7gOMJHDJBZLAK6lA6awwqXU+4zNGF63ctHBjG/ct6rf+mIMmVumuWM9mkjDqauyyOkm6zr0o5Z2GIY/Ja1VUOpzK4NfNmUccd0VueE5epZmM5UqinGxUxA6A3mIsXmy6h3W40C8Rh4RoccpFWwfJBAIC33gYZJt0L0bC4fnM5ePXjRvJGh9eYmCAyvs0fiEVwPB20hZ9l6X86cX6Hmcm2YCE25F/llHIpxucrAyadvRNN9qCyxScWo/UROILtQ+uzAltzw8AR23SOgoL6gDN5Dv1D1DeMB2JMN4tPkTZncsFOzo+FEUKMKIE6flRd5GyPWGKpQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Wraps text in double quotes so it parses back as one argument: a run of backslashes before a
    /// quote is doubled plus one, so a\"b becomes "a\\\"b".
    /// </summary>
    public static string Quote(string text)
    {
        StringBuilder quoted = new StringBuilder("\"");
        int backs = 0;
        foreach (var character in text)
        {
            if (character == '\\') backs++;
            else if (character == '"') { quoted.Append('\\', backs * 2 + 1); quoted.Append(character); backs = 0; }
            else { quoted.Append('\\', backs); quoted.Append(character); backs = 0; }
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped, e.g. C:\dir\
        // becomes "C:\dir\\".
        quoted.Append('\\', backs * 2); quoted.Append('"'); return quoted.ToString();
    }
    private static void Verify(string folder)
    {
        byte[] manifest = File.ReadAllBytes(Path.Combine(folder, "release-manifest.json"));
        byte[] signature = Convert.FromBase64String(File.ReadAllText(Path.Combine(folder, "release-manifest.sig")));
        // The signature is checked over the raw manifest bytes before any parsing, so no content
        // is read from an unverified manifest.
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(TrustedKey); if (!rsa.VerifyData(manifest, "SHA256", signature)) throw new Exception("The program release signature is invalid."); }
        var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 16777216;
        var values = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(manifest));
        // The folder name must equal version-build_id, e.g. 1.2-45 for version 1.2 and build 45,
        // so a signed manifest cannot be reused under another release folder.
        if (Convert.ToString(values["version"]) + "-" + Convert.ToString(values["build_id"]) != new DirectoryInfo(folder).Name) throw new Exception("Release identity and directory disagree.");
        foreach (var item in (IEnumerable)values["files"])
        {
            var file = (Dictionary<string, object>)item;
            // Only the shell executable's entry is hashed; the first match decides, and having
            // none throws below.
            if (Convert.ToString(file["path"]) != "StarBotForgeShell.exe") continue;
            using (var stream = File.OpenRead(Path.Combine(folder, "StarBotForgeShell.exe")))
            using (var sha256 = SHA256.Create()) { string digest = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); if (digest != Convert.ToString(file["sha256"])) throw new Exception("The native program was modified or damaged."); return; }
        }
        throw new Exception("The native program is not declared in its release manifest.");
    }
    /// <summary>
    /// Writes a sibling temporary file first, then replaces or moves it, so the target is not left
    /// half-written.
    /// </summary>
    private static void WriteJson(string path, object value) { string temporary = path + ".native.tmp"; File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        var serializer = new JavaScriptSerializer();
        for (int attempt = 0; attempt < 3;)
        {
        string marker = Path.Combine(root, "activation-pending.json");
        // The first pass after activation only sets attempted; a later pass finding attempted and
        // a previous value rolls current.json back and removes the marker.
        if (File.Exists(marker)) { var state = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(marker)); if (state.ContainsKey("attempted") && Convert.ToBoolean(state["attempted"]) && state["previous"] != null) { WriteJson(Path.Combine(root, "current.json"), state["previous"]); File.Delete(marker); } else { state["attempted"] = true; WriteJson(marker, state); } }
        var current = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "current.json")));
        string release = (string)current["release"];
        string prefix = Path.GetFullPath(Path.Combine(root, "releases")) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(prefix, release));
        // The trailing separator on prefix stops names like ..\x, or a sibling folder such as
        // releases2, from passing this check.
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid release path");
        string executable = Path.Combine(target, "StarBotForgeShell.exe");
        // During a pending activation a failed check reruns the loop, which then rolls back;
        // otherwise the error propagates.
        try { Verify(target); } catch { if (File.Exists(marker) && attempt < 2) { attempt++; continue; } throw; }
        if (Array.IndexOf(args, "--verify-only") >= 0) return 0;
        string forwarded = "--install-root " + Quote(root); foreach (string argument in args) forwarded += " " + Quote(argument);
        ProcessStartInfo start = new ProcessStartInfo(executable, forwarded); start.WorkingDirectory = target; start.UseShellExecute = false;
        // Exit code 17 relaunches; other codes are returned, except a nonzero exit during a
        // pending activation, which retries and rolls back.
        using (var process = Process.Start(start)) { process.WaitForExit(); if (process.ExitCode != 17) { if (process.ExitCode != 0 && File.Exists(marker) && attempt < 2) { attempt++; continue; } return process.ExitCode; } }
        attempt++;
        }
        throw new Exception("Repeated restart request");
        }
        catch (Exception exception) { if (Array.IndexOf(args, "--verify-only") < 0) MessageBox.Show(exception.Message, "StarBotForge", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
