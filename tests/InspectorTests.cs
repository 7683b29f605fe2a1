/*
 * Runs built console programs from the test output folder as child processes and checks their exit
 * codes, output streams and files. Start and Temp are shared with InstallerTests. One test checks
 * that the inspector's JSON-lines output agrees with its summary file on the method count, the
 * ldstr count and a SHA-256 of the output. The other checks that bad usage, an existing output
 * file and unreadable inputs are refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

public class InspectorTests
{
    /// <summary>
    /// Resolves exe against the test output folder and returns the exit code, handing back
    /// everything written to both streams.
    /// </summary>
    internal static int Start(string exe, string arguments, out string stdout, out string stderr)
    {
        var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (var process = Process.Start(info))
        {
            // Starts reading stderr in the background before stdout is read to its end, so a child
            // that fills the stderr pipe cannot block while the test waits on stdout.
            var error = process.StandardError.ReadToEndAsync();
            stdout = process.StandardOutput.ReadToEnd();
            stderr = error.Result;
            // By now stdout has closed; this only bounds the final exit at 60 seconds and fails
            // the test if the child hangs.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    internal static string Temp()
    {
        // The "N" format gives 32 hex digits without dashes. The folder is never deleted here.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void WritesEachMethodAndASummaryThatMatchesIt()
    {
        string folder = Temp(), methods = Path.Combine(folder, "methods.jsonl"), summary = Path.Combine(folder, "summary.json");
        string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AncientKingdomsPersistentInstaller.exe");
        string stdout, stderr;
        Assert.Equal(0, Start("CecilLiteralInspector.exe", "\"" + target + "\" \"" + methods + "\" \"" + summary + "\"", out stdout, out stderr));
        string[] lines = File.ReadAllLines(methods);
        Assert.Contains(lines, l => l.Contains("\"opcode\":\"ldstr\",\"operand\":\"--game-dir requires a folder\""));
        // Counts every ldstr match on every line, so a line holding two ldstr entries adds 2.
        int ldstr = lines.Sum(l => Regex.Matches(l, "\"opcode\":\"ldstr\"").Count);
        string json = File.ReadAllText(summary);
        Assert.Contains("\"assembly_unchanged\":true", json);
        Assert.Contains("\"complete\":true", json);
        // The trailing comma pins the whole number, so a count of 12 cannot match a summary that
        // says 120.
        Assert.Contains("\"methods_enumerated\":" + lines.Length + ",", json);
        Assert.Contains("\"ldstr_instructions\":" + ldstr + ",", json);
        using (var sha = SHA256.Create())
        {
            // BitConverter gives upper-case pairs such as "AB-CD"; removing the dashes and
            // lower-casing gives "abcd" to compare with the summary.
            string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(methods))).Replace("-", "").ToLowerInvariant();
            Assert.Contains("\"output_sha256\":\"" + hash + "\"", json);
        }
    }

    [Fact]
    public void RefusesBadUsageExistingOutputAndNonAssemblies()
    {
        string folder = Temp(), methods = Path.Combine(folder, "methods.jsonl"), summary = Path.Combine(folder, "summary.json");
        string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AncientKingdomsPersistentInstaller.exe");
        string stdout, stderr;
        // Two arguments instead of three must give exit code 2 and the usage text on stderr.
        Assert.Equal(2, Start("CecilLiteralInspector.exe", "a b", out stdout, out stderr));
        Assert.Contains("assembly_path methods_jsonl summary_json", stderr);

        // An output file that already exists must make the run fail with 4 and leave the file
        // untouched.
        File.WriteAllText(methods, "earlier");
        Assert.Equal(4, Start("CecilLiteralInspector.exe", "\"" + target + "\" \"" + methods + "\" \"" + summary + "\"", out stdout, out stderr));
        Assert.Equal("earlier", File.ReadAllText(methods));

        string text = Path.Combine(folder, "not-an-assembly.dll");
        File.WriteAllText(text, "plain text");
        // New output names ending in 2 and 3 mean the existing methods file cannot be why these
        // runs return 4.
        Assert.Equal(4, Start("CecilLiteralInspector.exe", "\"" + text + "\" \"" + methods + "2\" \"" + summary + "\"", out stdout, out stderr));
        Assert.Equal(4, Start("CecilLiteralInspector.exe", "\"" + Path.Combine(folder, "missing.dll") + "\" \"" + methods + "3\" \"" + summary + "\"", out stdout, out stderr));
    }
}
