/*
 * Runs the launcher as a separate mono process in --verify-only mode against a throwaway install
 * root, then checks its exit code and the JSON state files it leaves. Root builds each root with
 * one release whose hashes match but whose signature fails, so these tests expect exit code 1.
 * VerifyOnly starts the copied launcher, and Json reads a state file back for the assertions.
 * Quote is tested directly, without a launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

public class LauncherTests
{
    // Lays out an install root whose release "1.0-7" is right in all but its signature, which the
    // built-in key did not make (no test can sign a release).
    private static string Root(string current, string pending)
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string release = Path.Combine(root, "releases", "1.0-7");
        Directory.CreateDirectory(release);
        // The launcher copied here is the one VerifyOnly starts, so it runs from inside this root.
        File.Copy(typeof(StarBotForgeLauncher).Assembly.Location, Path.Combine(root, "StarBotForgeLauncher.exe"));
        byte[] shell = { 1, 2, 3 }; File.WriteAllBytes(Path.Combine(release, "StarBotForgeShell.exe"), shell);
        // Lowercase hex with the dashes stripped matches the manifest's sha256 field, so the
        // signature is the only thing wrong.
        string digest; using (var sha256 = SHA256.Create()) digest = BitConverter.ToString(sha256.ComputeHash(shell)).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(Path.Combine(release, "release-manifest.json"), "{\"version\":\"1.0\",\"build_id\":\"7\",\"files\":[{\"path\":\"StarBotForgeShell.exe\",\"sha256\":\"" + digest + "\"}]}");
        byte[] signature = new byte[256]; for (int i = 0; i < signature.Length; i++) signature[i] = 0x11;
        File.WriteAllText(Path.Combine(release, "release-manifest.sig"), Convert.ToBase64String(signature));
        File.WriteAllText(Path.Combine(root, "current.json"), current);
        // A null pending writes no marker file at all.
        if (pending != null) File.WriteAllText(Path.Combine(root, "activation-pending.json"), pending);
        return root;
    }

    private static int VerifyOnly(string root)
    {
        // The path goes through Quote so that a temp path with spaces stays one argument.
        var start = new ProcessStartInfo("mono", StarBotForgeLauncher.Quote(Path.Combine(root, "StarBotForgeLauncher.exe")) + " --verify-only") { UseShellExecute = false };
        using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }

    private static Dictionary<string, object> Json(string root, string name) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, name))); }

    [Fact]
    public void ReleaseNotSignedWithTheBuiltInKeyIsRefused()
    {
        Assert.Equal(1, VerifyOnly(Root("{\"release\":\"1.0-7\"}", null)));
    }

    [Theory]
    [InlineData("{\"release\":\"1.0-6\"}", "1.0-6", false)]
    [InlineData("null", "1.0-7", true)]
    public void FailedUpdateRollsBackToThePreviousReleaseWhenThereIsOne(string previous, string release, bool markerLeft)
    {
        // With a previous release of 1.0-6, current.json is expected to roll back to it and the
        // marker to be removed. With a null previous, current stays 1.0-7 and the marker is kept
        // with attempted set to true.
        string root = Root("{\"release\":\"1.0-7\"}", "{\"previous\":" + previous + ",\"attempted\":false}");
        Assert.Equal(1, VerifyOnly(root));
        Assert.Equal(markerLeft, File.Exists(Path.Combine(root, "activation-pending.json")));
        if (markerLeft) Assert.Equal(true, Json(root, "activation-pending.json")["attempted"]);
        Assert.Equal(release, Json(root, "current.json")["release"]);
    }

    [Fact]
    public void ReleaseOutsideReleasesIsRefusedBeforeAnyRetry()
    {
        string root = Root("{\"release\":\"../x\"}", "{\"previous\":{\"release\":\"1.0-7\"},\"attempted\":false}");
        Directory.CreateDirectory(Path.Combine(root, "x"));
        Assert.Equal(1, VerifyOnly(root));
        Assert.Equal("../x", Json(root, "current.json")["release"]);
        Assert.Equal(true, Json(root, "activation-pending.json")["attempted"]);
    }

    /// <summary>
    /// Backslashes are doubled only before a quote or the closing quote. a\"b becomes "a\\\"b", the
    /// two trailing backslashes of dir\\ become four, and a\b\\c is only wrapped in quotes.
    /// </summary>
    [Theory]
    [InlineData("two words", "\"two words\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("dir\\\\", "\"dir\\\\\\\\\"")]
    [InlineData("a\\b\\\\c", "\"a\\b\\\\c\"")]
    public void QuoteKeepsEachArgumentWhole(string text, string expected)
    {
        Assert.Equal(expected, StarBotForgeLauncher.Quote(text));
    }
}
