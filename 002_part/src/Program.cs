/*
 * Runs a bundled Python install script against a game folder, from the command line or from a
 * small Windows Forms window, and reports the outcome. Main parses the arguments with Parse. A
 * silent run or one with an explicit action calls Run directly; otherwise InstallerForm collects a
 * folder and calls Run on a worker thread. Run writes request.json into a per-run log folder and
 * starts the portable interpreter with a reduced environment. Two Pump threads copy the child's
 * stdout and stderr into log files, and JSON progress lines from stdout are forwarded to a
 * callback. The child's exit code 0, 1 or 2 is passed through, and anything else becomes 2;
 * result.json and a one-line JSON summary on stdout are then written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Parsed command-line settings. A null GameRoot means Run falls back to FindDefaultGameRoot.
/// </summary>
internal sealed class InstallerOptions
{
    internal string GameRoot;
    internal bool Restore;
    internal bool Silent;
    internal bool FileOnly;
    /// <summary>
    /// Set when --install or --restore appears; Main uses it to skip the window and run straight
    /// away.
    /// </summary>
    internal bool ActionSpecified;
    internal bool Help;
}

internal sealed class InstallerResult
{
    /// <summary>
    /// Starts at 2, so any path that fails before the child's code is known reports failure.
    /// </summary>
    internal int ExitCode = 2;
    /// <summary>
    /// Stays null if the child never started or never exited normally.
    /// </summary>
    internal int? ChildExitCode;
    internal string LogDirectory;
    internal string Error;
}

internal static class AncientKingdomsPersistentInstaller
{
    internal const string ProductVersion = "1.1.0";
    /// <summary>
    /// UTF-8 without a byte-order mark, used for the console, child pipes and logs, so each JSON
    /// line and file starts directly with its first character.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// The payload, the script and installer-logs are all located relative to this folder.
    /// </summary>
    internal static readonly string PackageRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Serializes writes to Console.Out.
    /// </summary>
    internal static readonly object ConsoleGate = new object();

    /// <summary>
    /// Builds one argument following the Windows command-line parsing rules: backslashes are
    /// literal unless they precede a quote or the closing quote. Example: a\"b becomes "a\\\"b",
    /// and C:\dir\ becomes "C:\dir\\". Null or a NUL character throws because such a value cannot
    /// be passed.
    /// </summary>
    internal static string Quote(string value)
    {
        if (value == null || value.IndexOf('\0') >= 0) throw new ArgumentException("Invalid argument");
        var result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            // Backslashes are only counted here; how many to emit depends on the next character.
            if (c == '\\') backslashes++;
            else if (c == '"')
            {
                // 2n+1 backslashes: n pairs give n literal backslashes, and the extra one escapes
                // the quote.
                result.Append('\\', backslashes * 2 + 1);
                result.Append('"');
                backslashes = 0;
            }
            else
            {
                // Backslashes before an ordinary character stay literal, so they are emitted as
                // counted.
                result.Append('\\', backslashes);
                backslashes = 0;
                result.Append(c);
            }
        }
        // Trailing backslashes are doubled so the closing quote is not escaped.
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }

    internal static InstallerOptions Parse(string[] args)
    {
        var options = new InstallerOptions();
        // Only option tokens are recorded, not the folder value consumed after --game-dir. A
        // repeated --game-dir is therefore rejected, while a folder named like an option is not
        // checked against this set.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (!seen.Add(arg)) throw new ArgumentException("Duplicate option: " + arg);
            switch (arg)
            {
                case "--game-dir":
                    // The value must exist, be non-blank and not start with "--", so a missing
                    // value is not mistaken for the next option.
                    if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]) || args[i].StartsWith("--", StringComparison.Ordinal))
                        throw new ArgumentException("--game-dir requires a folder");
                    // Resolved against the current directory at parse time.
                    options.GameRoot = Path.GetFullPath(args[i]);
                    break;
                case "--install":
                case "--restore":
                    // Giving both flags, or either one twice, is rejected. With neither flag,
                    // Restore stays false, meaning install.
                    if (options.ActionSpecified) throw new ArgumentException("--install and --restore are mutually exclusive");
                    options.ActionSpecified = true;
                    options.Restore = arg == "--restore";
                    break;
                case "--silent":
                    options.Silent = true;
                    break;
                case "--file-only":
                    options.FileOnly = true;
                    break;
                case "--help":
                    options.Help = true;
                    break;
                default:
                    throw new ArgumentException("Unknown option: " + arg);
            }
        }
        return options;
    }

    internal static string FindDefaultGameRoot()
    {
        string[] roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        // Both special folders can resolve to the same path, and Distinct drops the repeat.
        string[] candidates = roots.Where(r => !string.IsNullOrEmpty(r))
            .Select(r => Path.Combine(r, "Steam", "steamapps", "common", "Ancient Kingdoms")).Distinct().ToArray();
        // Prefers the first existing candidate. Otherwise it returns the first path even if it is
        // missing, or an empty string, which Path.GetFullPath in Run rejects, ending as code 2.
        return candidates.FirstOrDefault(Directory.Exists) ?? candidates.FirstOrDefault() ?? "";
    }

    internal static string ResultText(InstallerOptions o, int code)
    {
        // Code 0 text distinguishes a file-only run, which leaves the auto-keep registration
        // untouched, from a full run. Code 1 means partial completion, and any other code means
        // failure.
        if (code == 0) return o.FileOnly
            ? (o.Restore ? "한글패치 파일 복구가 완료되었습니다. 자동 유지 설정은 변경하지 않았습니다." : "한글패치 파일 설치가 완료되었습니다. 자동 유지 설정은 변경하지 않았습니다.")
            : (o.Restore ? "한글패치 파일 복구와 자동 유지 등록 해제가 완료되었습니다." : "한글패치 파일 설치와 자동 유지 등록이 완료되었습니다.");
        if (code == 1) return o.Restore ? "일부 복구 또는 자동 유지 설정 해제가 남아 있습니다. 실행 기록을 확인해 주세요." : "일부 번역 적용 또는 자동 유지 등록이 남아 있습니다. 실행 기록을 확인해 주세요.";
        return "설치·복구를 완료하지 못했습니다. 실행 기록을 확인해 주세요.";
    }

    internal static string UserResult(InstallerOptions o, InstallerResult r)
    {
        // Adds a note that the game and Steam were neither started nor closed, a hint for a
        // successful install, and the log folder when one was set.
        return ResultText(o, r.ExitCode)
            + "\r\n\r\n게임과 Steam은 실행하거나 종료하지 않았습니다." + (r.ExitCode == 0 && !o.Restore ? "\r\n게임 화면 확인은 사용자가 Steam에서 실행한 뒤 진행해 주세요." : "")
            + (!string.IsNullOrEmpty(r.LogDirectory) ? "\r\n\r\n실행 기록: " + r.LogDirectory : "");
    }

    private static void EmitSummary(InstallerOptions o, InstallerResult r)
    {
        try
        {
            var summary = new Dictionary<string, object>
            {
                {"event", "frontend_result"},
                {"version", ProductVersion},
                {"action", o.Restore ? "restore" : "install"},
                {"exit_code", r.ExitCode},
                {"child_exit_code", r.ChildExitCode},
                {"file_only", o.FileOnly},
                {"log_directory", r.LogDirectory},
                {"message", ResultText(o, r.ExitCode)}
            };
            // One JSON line on stdout. Failures are swallowed so reporting cannot change the exit
            // code.
            lock (ConsoleGate) Console.Out.WriteLine(new JavaScriptSerializer().Serialize(summary));
        }
        catch { }
    }

    /// <summary>
    /// Reads in 4096-char chunks and flushes each chunk to the log. After a write failure it stops
    /// writing but keeps reading, so the child does not stall on a full pipe. Only stdout is split
    /// into lines for TryProgress.
    /// </summary>
    private static void Pump(StreamReader input, StreamWriter output, bool stdout, Action<string> progress, Action<Exception> fault)
    {
        var buffer = new char[4096];
        var line = new StringBuilder();
        bool overflow = false;
        bool usable = true;
        try
        {
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (usable)
                {
                    try { output.Write(buffer, 0, read); output.Flush(); }
                    catch (Exception ex) { usable = false; fault(ex); }
                }
                if (!stdout) continue;
                for (int i = 0; i < read; i++)
                {
                    char c = buffer[i];
                    if (c == '\n')
                    {
                        // Overflowed lines are skipped entirely rather than passed on truncated.
                        if (!overflow) TryProgress(line.ToString().TrimEnd('\r'), progress);
                        line.Length = 0;
                        overflow = false;
                    }
                    else if (!overflow)
                    {
                        // At most 16384 characters are kept. The next character clears the buffer
                        // and discards the rest of that line up to its newline.
                        if (line.Length >= 16384) { line.Length = 0; overflow = true; }
                        else line.Append(c);
                    }
                }
            }
            // Handles a last line that has no trailing newline.
            if (stdout && !overflow && line.Length > 0) TryProgress(line.ToString().TrimEnd('\r'), progress);
        }
        catch (Exception ex) { fault(ex); }
    }

    /// <summary>
    /// Accepts only a JSON object whose event is "progress" or "result" and whose message is a
    /// non-blank string. NULs are removed and messages over 1000 characters are dropped. Parse
    /// errors and exceptions from the callback are swallowed.
    /// </summary>
    private static void TryProgress(string line, Action<string> progress)
    {
        if (progress == null || string.IsNullOrWhiteSpace(line) || line.Length > 16384) return;
        try
        {
            // The length limit matches the per-line cap in Pump.
            var s = new JavaScriptSerializer { MaxJsonLength = 16384 };
            var message = s.DeserializeObject(line) as Dictionary<string, object>;
            object type;
            if (message == null || !message.TryGetValue("event", out type) || !(type is string)) return;
            if ((string)type != "progress" && (string)type != "result") return;
            object text;
            if (!message.TryGetValue("message", out text) || !(text is string) || string.IsNullOrWhiteSpace((string)text)) return;
            string value = ((string)text).Replace("\0", "");
            if (value.Length <= 1000) progress(value);
        }
        catch { }
    }

    internal static InstallerResult Run(InstallerOptions options, Action<string> progress)
    {
        var result = new InstallerResult();
        try
        {
            // Written back into options, so callers see the resolved path.
            options.GameRoot = Path.GetFullPath(options.GameRoot ?? FindDefaultGameRoot());
            // UTC time to 100-nanosecond precision plus the process id gives each run its own log
            // folder.
            string runId = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ") + "-" + Process.GetCurrentProcess().Id;
            // Logs go under the package folder, so that folder must be writable or the run ends as
            // code 2.
            result.LogDirectory = Path.Combine(PackageRoot, "installer-logs", runId);
            Directory.CreateDirectory(result.LogDirectory);
            string python = Path.Combine(PackageRoot, "payload", "runtime", "python.exe");
            string script = Path.Combine(PackageRoot, "install_payload.py");
            // -I isolates the interpreter from user site and environment settings, -B skips
            // bytecode files, and -X utf8 enables UTF-8 mode.
            var args = new List<string> { "-I", "-B", "-X", "utf8", script, "--game-root", options.GameRoot, "--package-root", PackageRoot };
            if (options.Restore) args.Add("--restore");
            if (options.FileOnly) args.Add("--file-only");
            // Written before the payload check, so a run with a missing interpreter or script
            // still leaves a request record.
            File.WriteAllText(Path.Combine(result.LogDirectory, "request.json"),
                new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    {"version", ProductVersion}, {"action", options.Restore ? "restore" : "install"},
                    {"game_root", options.GameRoot}, {"package_root", PackageRoot}, {"file_only", options.FileOnly}
                }), Utf8);
            if (!File.Exists(python) || !File.Exists(script)) throw new FileNotFoundException("Portable Python or install_payload.py is missing");
            var info = new ProcessStartInfo
            {
                FileName = python, Arguments = string.Join(" ", args.Select(Quote).ToArray()), WorkingDirectory = PackageRoot,
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8
            };
            // Removes variables that could point the interpreter at another installation or
            // package set.
            foreach (string key in new[] { "PYTHONHOME", "PYTHONPATH", "PYTHONSTARTUP", "PYTHONUSERBASE", "VIRTUAL_ENV", "CONDA_PREFIX" }) info.EnvironmentVariables.Remove(key);
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // PATH is reduced to the interpreter's folder and the Windows system folders.
            info.EnvironmentVariables["PATH"] = Path.GetDirectoryName(python) + ";" + Path.Combine(windows, "System32") + ";" + windows;
            info.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
            info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
            var faults = new List<string>();
            var faultGate = new object();
            // Called from both pump threads, hence the lock.
            Action<Exception> fault = e => { lock (faultGate) faults.Add(e.ToString()); };
            using (var stdout = new StreamWriter(Path.Combine(result.LogDirectory, "child-stdout.log"), false, Utf8))
            using (var stderr = new StreamWriter(Path.Combine(result.LogDirectory, "child-stderr.log"), false, Utf8))
            {
                using (var process = new Process { StartInfo = info })
                {
                    if (!process.Start()) throw new IOException("Installer process did not start");
                    // Both pipes are drained concurrently; reading them one after the other could
                    // block the child once the unread pipe fills.
                    var outPump = new Thread(() => Pump(process.StandardOutput, stdout, true, progress, fault));
                    var errPump = new Thread(() => Pump(process.StandardError, stderr, false, null, fault));
                    outPump.IsBackground = true; errPump.IsBackground = true;
                    outPump.Start(); errPump.Start();
                    // Waiting for exit and then joining both pumps ensures every byte is logged
                    // and every progress message is delivered before the writers are disposed.
                    process.WaitForExit();
                    outPump.Join(); errPump.Join();
                    result.ChildExitCode = process.ExitCode;
                }
            }
            // Example: a child exit of 3 or -1 becomes 2.
            result.ExitCode = result.ChildExitCode == 0 || result.ChildExitCode == 1 || result.ChildExitCode == 2 ? result.ChildExitCode.Value : 2;
            // A capture fault forces failure even when the child returned 0.
            if (faults.Count > 0) { result.ExitCode = 2; result.Error = "Output capture failed: " + string.Join("\r\n", faults.ToArray()); }
        }
        catch (Exception ex) { result.ExitCode = 2; result.Error = ex.ToString(); }
        try
        {
            // A failure writing this file also forces code 2. game_or_steam_started is always
            // false.
            if (result.LogDirectory != null) File.WriteAllText(Path.Combine(result.LogDirectory, "result.json"),
                new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    {"exit_code", result.ExitCode}, {"child_exit_code", result.ChildExitCode},
                    {"message", ResultText(options, result.ExitCode)}, {"error", result.Error}, {"game_or_steam_started", false}
                }), Utf8);
        }
        catch { result.ExitCode = 2; }
        EmitSummary(options, result);
        return result;
    }

    [STAThread]
    internal static int Main(string[] args)
    {
        // Failures are ignored, for example when no usable console handle exists.
        try { Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true }); } catch { }
        try { Console.SetError(new StreamWriter(Console.OpenStandardError(), Utf8) { AutoFlush = true }); } catch { }
        InstallerOptions options;
        try { options = Parse(args); }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine(ex.Message); } catch { }
            // Checks the raw arguments because no options object exists after a parse failure.
            if (!args.Contains("--silent")) MessageBox.Show("실행 옵션을 확인해 주세요. --help로 사용법을 볼 수 있습니다.", "MELNONEX 한글패치", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        // Help wins over any other option and returns 0 without running anything.
        if (options.Help)
        {
            try { Console.Out.WriteLine("AncientKingdomsPersistentInstaller --game-dir <folder> --install|--restore [--silent] [--file-only]"); } catch { }
            return 0;
        }
        // Silent without an action runs an install. --file-only alone opens the window, carrying
        // FileOnly into it.
        if (options.Silent || options.ActionSpecified)
        {
            InstallerResult result = Run(options, null);
            if (!options.Silent) MessageBox.Show(UserResult(options, result), "MELNONEX 한글패치 v" + ProductVersion, MessageBoxButtons.OK, result.ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return result.ExitCode;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var form = new InstallerForm(options))
        {
            Application.Run(form);
            // Stays 0 if the window closes without any operation having finished.
            return form.LastExitCode;
        }
    }
}

/// <summary>
/// Holds the same options object that Run receives, changing GameRoot and Restore on each click.
/// The busy flag blocks a second operation and closing the window until the worker posts its
/// result.
/// </summary>
internal sealed class InstallerForm : Form
{
    private readonly InstallerOptions options;
    private readonly TextBox folder = new TextBox();
    private readonly Button browse = new Button();
    private readonly Button install = new Button();
    private readonly Button restore = new Button();
    private readonly Button close = new Button();
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    /// <summary>
    /// Read and written only on the UI thread, either directly or through BeginInvoke.
    /// </summary>
    private bool busy;
    internal int LastExitCode;

    internal InstallerForm(InstallerOptions initial)
    {
        options = initial;
        Text = "Ancient Kingdoms 한글패치 v" + AncientKingdomsPersistentInstaller.ProductVersion;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(650, 390);
        MinimumSize = new Size(600, 380);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;

        // Rows: summary, caption, folder with browse button, status (stretches), progress, notice,
        // buttons. Column 0 stretches and column 1 fits the browse button.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 7 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 23f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 37f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));

        var summary = new Label { Text = "한글패치 파일을 설치하고 Steam 실행 시 자동 유지하도록 등록합니다.\r\n복구를 선택하면 패치 파일과 자동 유지 등록을 되돌립니다.", Dock = DockStyle.Fill, AutoSize = false };
        root.Controls.Add(summary, 0, 0); root.SetColumnSpan(summary, 2);
        var label = new Label { Text = "게임 설치 폴더", Dock = DockStyle.Fill };
        root.Controls.Add(label, 0, 1); root.SetColumnSpan(label, 2);
        folder.Text = options.GameRoot ?? AncientKingdomsPersistentInstaller.FindDefaultGameRoot();
        folder.Dock = DockStyle.Fill;
        browse.Text = "폴더 선택"; browse.AutoSize = true; browse.Click += ChooseFolder;
        root.Controls.Add(folder, 0, 2); root.Controls.Add(browse, 1, 2);
        status.Text = "게임을 종료한 상태에서 설치 또는 복구를 선택해 주세요.";
        status.Dock = DockStyle.Fill; status.Padding = new Padding(0, 12, 0, 0);
        root.Controls.Add(status, 0, 3); root.SetColumnSpan(status, 2);
        // Hidden and not animating while idle; SetBusy toggles both.
        progress.Dock = DockStyle.Fill; progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 0; progress.Visible = false;
        root.Controls.Add(progress, 0, 4); root.SetColumnSpan(progress, 2);
        var information = new Label { Text = "게임과 Steam을 실행하거나 종료하지 않습니다. 게임 화면은 설치 후 직접 확인해 주세요.", Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        root.Controls.Add(information, 0, 5); root.SetColumnSpan(information, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        close.Text = "닫기"; install.Text = "설치"; restore.Text = "복구";
        // With right-to-left flow, the first control added sits rightmost, giving install,
        // restore, close from the left.
        foreach (var b in new[] { close, restore, install }) { b.AutoSize = true; b.MinimumSize = new Size(90, 30); buttons.Controls.Add(b); }
        close.Click += (sender, e) => Close();
        install.Click += (sender, e) => BeginOperation(false);
        restore.Click += (sender, e) => BeginOperation(true);
        root.Controls.Add(buttons, 0, 6); root.SetColumnSpan(buttons, 2);
        Controls.Add(root);
        // Closing is cancelled while an operation runs, and ControlBox is hidden as well.
        FormClosing += (sender, e) => { if (busy) e.Cancel = true; };
    }

    private void ChooseFolder(object sender, EventArgs e)
    {
        using (var dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Ancient Kingdoms 게임 설치 폴더를 선택해 주세요.";
            dialog.ShowNewFolderButton = false;
            dialog.SelectedPath = folder.Text;
            // The text changes only when the dialog returns OK.
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        folder.Enabled = browse.Enabled = install.Enabled = restore.Enabled = close.Enabled = !value;
        ControlBox = !value;
        progress.Visible = value;
        progress.MarqueeAnimationSpeed = value ? 25 : 0;
    }

    private void BeginOperation(bool restoring)
    {
        if (busy) return;
        // The folder text is not validated further; Run resolves it, and an invalid path ends as
        // code 2.
        if (string.IsNullOrWhiteSpace(folder.Text)) { status.Text = "게임 설치 폴더를 선택해 주세요."; return; }
        options.GameRoot = folder.Text;
        options.Restore = restoring;
        SetBusy(true);
        status.Text = restoring ? "한글패치 파일을 복구하고 있습니다. 완료될 때까지 기다려 주세요." : "한글패치를 설치하고 있습니다. 완료될 때까지 기다려 주세요.";
        // Run blocks until the child exits, so it runs off the UI thread, and updates are
        // marshalled back with BeginInvoke.
        new Thread(delegate()
        {
            InstallerResult result = AncientKingdomsPersistentInstaller.Run(options, delegate(string message) {
                // Checking busy stops a message handled after the final result from overwriting
                // it. InvalidOperationException is ignored when the window handle no longer
                // exists.
                try { BeginInvoke((Action)delegate() { if (busy) status.Text = message; }); } catch (InvalidOperationException) { }
            });
            // The exit code, re-enabled controls and final text are applied together on the UI
            // thread.
            try { BeginInvoke((Action)delegate() { LastExitCode = result.ExitCode; SetBusy(false); status.Text = AncientKingdomsPersistentInstaller.UserResult(options, result); }); }
            catch (InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }
}
