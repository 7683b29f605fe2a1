/*
 * Tests the installer both in process, through Parse, Run and Quote, and as the built exe, against
 * a fake Steam library that Layout builds in a temp folder. The package's backup folder under
 * PackageRoot is shared by all tests, so Layout deletes it before each setup. The patch under test
 * is the first file found in the payload, and the tests check that the game's copy ends up
 * byte-equal to it. LaunchOptions reads back what the installer wrote into localconfig.vdf.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// Used both in the app manifest's file name and as the key under Apps in the user config.
    /// </summary>
    private const string AppId = "2241380";
    /// <summary>
    /// Holds backslash-escaped quotes, as a VDF value stores them, so restoring must give back the
    /// escaped text exactly.
    /// </summary>
    private const string Before = "-windowed \\\"x\\\"";
    private static readonly string Files = Path.Combine(AncientKingdomsPersistentInstaller.PackageRoot, "payload", "files");
    /// <summary>
    /// Taken when the type is first used; an empty payload folder makes First throw and fails every
    /// test.
    /// </summary>
    private static readonly string Patch = Directory.GetFiles(Files, "*", SearchOption.AllDirectories).First();
    /// <summary>
    /// The added 1 skips the separator after the files folder, which leaves a path relative to the
    /// game folder.
    /// </summary>
    private static readonly string Relative = Patch.Substring(Files.Length + 1);

    /// <summary>Lays out a Steam folder holding the game with its own file and a user's launch options.</summary>
    private static string Layout(out string config)
    {
        string backup = Path.Combine(AncientKingdomsPersistentInstaller.PackageRoot, "backup");
        // Removes backups left by earlier tests, so the checks on "original" see only this run's
        // backup.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        string steam = InspectorTests.Temp(), game = Path.Combine(steam, "steamapps", "common", "Ancient Kingdoms");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, Relative)));
        File.WriteAllText(Path.Combine(game, Relative), "original");
        // The installdir value must match the game folder's name so that the manifest points at
        // it.
        File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_" + AppId + ".acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"" + AppId + "\"\n\t\"installdir\"\t\t\"Ancient Kingdoms\"\n}\n");
        // "42" stands as a Steam user folder; the config nests Software, Valve, Steam, Apps, the
        // app id, then LaunchOptions.
        config = Path.Combine(steam, "userdata", "42", "config", "localconfig.vdf");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "\"UserLocalConfigStore\"\n{\n\t\"Software\"\n\t{\n\t\t\"Valve\"\n\t\t{\n\t\t\t\"Steam\"\n\t\t\t{\n\t\t\t\t\"Apps\"\n\t\t\t\t{\n\t\t\t\t\t\""
            + AppId + "\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"" + Before + "\"\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n");
        return game;
    }

    private static string LaunchOptions(string config)
    {
        // Matches a value made of non-quote characters or backslash escapes after two tabs, as
        // Layout writes it, then unescapes it. If nothing matches, the group value is empty.
        return Regex.Unescape(Regex.Match(File.ReadAllText(config), "\"LaunchOptions\"\t\t\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value);
    }

    private static InstallerResult Run(string game, params string[] action)
    {
        return AncientKingdomsPersistentInstaller.Run(AncientKingdomsPersistentInstaller.Parse(new[] { "--game-dir", game }.Concat(action).ToArray()), null);
    }

    [Fact]
    public void ParseAndQuoteKeepTheCommandLineRules()
    {
        // Each set must throw: a repeated flag, both actions at once, a missing folder, an option
        // given as the folder, a blank folder, and an unknown option.
        foreach (var args in new[]
        {
            new[] { "--silent", "--silent" }, new[] { "--install", "--restore" }, new[] { "--game-dir" },
            new[] { "--game-dir", "--install" }, new[] { "--game-dir", " " }, new[] { "--force" }
        })
            Assert.Throws<ArgumentException>(() => AncientKingdomsPersistentInstaller.Parse(args));
        var options = AncientKingdomsPersistentInstaller.Parse(new[] { "--game-dir", "/tmp/game", "--restore", "--silent", "--file-only" });
        Assert.Equal("/tmp/game", options.GameRoot);
        Assert.True(options.Restore && options.Silent && options.FileOnly && options.ActionSpecified && !options.Help);

        // A trailing backslash is doubled so it cannot escape the closing quote. In a\"b, the
        // backslash before the quote is doubled and the quote itself escaped, giving "a\\\"b".
        Assert.Equal("\"C:\\a\\\\\"", AncientKingdomsPersistentInstaller.Quote("C:\\a\\"));
        Assert.Equal("\"a\\\\\\\"b\"", AncientKingdomsPersistentInstaller.Quote("a\\\"b"));
        Assert.Throws<ArgumentException>(() => AncientKingdomsPersistentInstaller.Quote("a\0b"));
    }

    [Fact]
    public void BuiltExePrintsHelpAndRefusesUnknownOptionsSilently()
    {
        string stdout, stderr;
        Assert.Equal(0, InspectorTests.Start("AncientKingdomsPersistentInstaller.exe", "--help", out stdout, out stderr));
        Assert.Contains("--game-dir <folder> --install|--restore [--silent] [--file-only]", stdout);
        // The unknown-option error goes to stderr with code 2 even when --silent is given.
        Assert.Equal(2, InspectorTests.Start("AncientKingdomsPersistentInstaller.exe", "--force --silent", out stdout, out stderr));
        Assert.Contains("Unknown option: --force", stderr);
    }

    [Fact]
    public void InstallRegistersAndRestoreUndoesIt()
    {
        string config, game = Layout(out config), target = Path.Combine(game, Relative);
        string backup = Path.Combine(AncientKingdomsPersistentInstaller.PackageRoot, "backup", "files", Relative);
        var messages = new List<string>();
        var options = AncientKingdomsPersistentInstaller.Parse(new[] { "--game-dir", game, "--install" });
        InstallerResult result = AncientKingdomsPersistentInstaller.Run(options, messages.Add);
        Assert.Equal(0, result.ExitCode);
        Assert.Equal(File.ReadAllBytes(Patch), File.ReadAllBytes(target));
        Assert.Equal("original", File.ReadAllText(backup));
        // The saved launch options run the bundled python.exe in isolated mode, without writing
        // bytecode and in UTF-8 mode, and end by handing Steam's %command% through.
        Assert.StartsWith(Path.Combine(AncientKingdomsPersistentInstaller.PackageRoot, "payload", "runtime", "python.exe") + " -I -B -X utf8 ", LaunchOptions(config));
        Assert.EndsWith(" --file-only %command%", LaunchOptions(config));
        Assert.NotEmpty(messages);
        Assert.True(File.Exists(Path.Combine(result.LogDirectory, "child-stdout.log")));

        // Installing again keeps the first saved launch options and the original's backup.
        Assert.Equal(0, Run(game, "--install").ExitCode);
        Assert.Equal("original", File.ReadAllText(backup));

        Assert.Equal(0, Run(game, "--restore").ExitCode);
        Assert.Equal("original", File.ReadAllText(target));
        // Restore removes the backup as well as putting the original back.
        Assert.False(File.Exists(backup));
        Assert.Equal(Regex.Unescape(Before), LaunchOptions(config));
    }

    [Fact]
    public void FileOnlyOutsideSteamAndMissingFolders()
    {
        string config, game = Layout(out config), before = File.ReadAllText(config);
        Assert.Equal(0, Run(game, "--install", "--file-only").ExitCode);
        Assert.Equal(File.ReadAllBytes(Patch), File.ReadAllBytes(Path.Combine(game, Relative)));
        // With --file-only the config must stay byte-for-byte as it was.
        Assert.Equal(before, File.ReadAllText(config));

        string plain = InspectorTests.Temp();
        // A folder with no Steam layout around it still gets the patch but returns 1; a missing
        // folder returns 2.
        Assert.Equal(1, Run(plain, "--install").ExitCode);
        Assert.Equal(File.ReadAllBytes(Patch), File.ReadAllBytes(Path.Combine(plain, Relative)));
        Assert.Equal(2, Run(Path.Combine(plain, "missing"), "--install").ExitCode);
    }

    [Fact]
    public void KeepCommandReappliesFilesAndRunsTheGame()
    {
        string config, game = Layout(out config), target = Path.Combine(game, Relative);
        Assert.Equal(0, Run(game, "--install").ExitCode);
        // Overwrites the patch the way a game update would, so the launch line must put it back.
        File.WriteAllText(target, "updated by Steam");
        string script = Path.Combine(InspectorTests.Temp(), "launch.sh");
        // Runs the saved launch line through /bin/sh with %command% replaced by a command that
        // exits 7. Getting 7 back shows that the game's exit code passes through.
        File.WriteAllText(script, LaunchOptions(config).Replace("%command%", "/bin/sh -c 'exit 7'"));
        using (var process = Process.Start(new ProcessStartInfo("/bin/sh", "\"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(7, process.ExitCode);
        }
        Assert.Equal(File.ReadAllBytes(Patch), File.ReadAllBytes(target));
    }

    [Fact]
    public void WindowAsksForAFolderThenInstalls()
    {
        string config, game = Layout(out config);
        var form = new InstallerForm(new InstallerOptions());
        // Reads the form's private fields by reflection, since the test drives its controls
        // directly.
        Func<string, object> field = name => typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        var folder = (TextBox)field("folder");
        var install = (Button)field("install");
        var status = (Label)field("status");
        string emptyStatus = null;
        int step = 0;
        // A WinForms timer ticks on the UI thread inside Application.Run, so the clicks run as a
        // user's would. The first tick clicks with an empty folder to capture the prompt, then
        // clicks again with the game folder.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) =>
        {
            if (step == 0) { folder.Text = ""; install.PerformClick(); emptyStatus = status.Text; folder.Text = game; install.PerformClick(); }
            else if (!(bool)field("busy") || step > 300) { timer.Stop(); form.Close(); }
            step++;
        };
        timer.Start();
        Application.Run(form);
        Assert.Equal("게임 설치 폴더를 선택해 주세요.", emptyStatus);
        Assert.Equal(0, form.LastExitCode);
        // The status must begin with the text ResultText gives for exit code 0.
        Assert.StartsWith(AncientKingdomsPersistentInstaller.ResultText(new InstallerOptions(), 0), status.Text);
        Assert.Equal(File.ReadAllBytes(Patch), File.ReadAllBytes(Path.Combine(game, Relative)));
    }
}
