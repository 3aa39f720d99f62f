/*
 * Runs a launcher window with a sidebar that switches between four pages: a start page, a rebuild
 * page that drives BuildPipeline, a graphics page and a toolchain status page. Begin copies the
 * form fields into options and runs BuildPipeline.Run on a worker thread. The worker reports log
 * lines through the pending queue and stage text through buildStage, and a UI timer drains both in
 * FlushLog. The current field marks a running task: it blocks closing, feeds the cancel button and
 * is cleared when the task ends. Graphics settings are read from and written to a file under the
 * game directory. Launcher preferences, which hold the game directory and the last built
 * executable, sit under the launcher directory. The constructor must call CreateNavigation before
 * anything that reads gameRoot or the page controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ImageRecompiler;

internal sealed class MainForm : Form {
    /// <summary>
    /// PreserveSig makes the call return the HRESULT instead of throwing, and OnHandleCreated
    /// ignores that result, so a failure leaves the default title bar in place.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    /// <summary>
    /// Static palette shared by the static factory helpers (Field, MakeButton, Note), which the
    /// instance field initializers call before the constructor runs.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(15, 18, 24);
    private static readonly Color PanelColor = Color.FromArgb(28, 32, 41);
    private static readonly Color FieldColor = Color.FromArgb(19, 23, 31);
    private static readonly Color ButtonColor = Color.FromArgb(53, 58, 67);
    private static readonly Color TextColor = Color.FromArgb(244, 242, 239);
    private static readonly Color Secondary = Color.FromArgb(182, 188, 199);
    private static readonly Color Blue = Color.FromArgb(30, 65, 113);
    private static readonly Color BlueLight = Color.FromArgb(134, 180, 238);
    private static readonly Color CompleteColor = Color.FromArgb(151, 213, 186);
    private static readonly Color ErrorColor = Color.FromArgb(242, 168, 155);
    private static readonly Color Gold = Color.FromArgb(223, 181, 106);
    private static readonly Color SidebarColor = Color.FromArgb(21, 24, 31);
    /// <summary>
    /// Index i here stands for a stored scale of i + 1: LoadGraphics subtracts 1 and SaveGraphics
    /// adds 1.
    /// </summary>
    private static readonly string[] ScaleOptions = ["原生（1 倍）", "2 倍（实验）", "3 倍（实验）"];
    /// <summary>
    /// Index 0 means off, and the index is stored directly as the Fsr setting, so the order must
    /// match what GameSettings expects.
    /// </summary>
    private static readonly string[] FsrOptions = ["关闭", "平衡", "质量", "性能"];
    private readonly TextBox input = Field();
    private readonly TextBox output = Field();
    private readonly TextBox projectName = Field();
    private readonly TextBox profile = Field();
    /// <summary>
    /// The label order must match the button captions at the handler below and the step names in
    /// Begin ("build", "codegen", "import"); 126 is the pixel width of each option button.
    /// </summary>
    private readonly OptionStrip step = new(["编译 EXE", "生成 C++ 源码", "仅解包镜像"], 126);
    private readonly RichTextBox log = new();
    private readonly Label status = new();
    private readonly BuildProgressBar progress = new();
    private readonly Button start = MakeButton("开始编译", true);
    private readonly Button cancel = MakeButton("取消", false);
    private readonly Button open = MakeButton("打开输出目录", false);
    private readonly Button runBuild = MakeButton("运行 EXE", false);
    /// <summary>
    /// Assigned while the pages are built inside CreateNavigation, so these are non-null once the
    /// constructor returns.
    /// </summary>
    private TableLayoutPanel projectFields = null!;
    private Label unpackerStatus = null!;
    private Label compilerStatus = null!;
    private Label windowsStatus = null!;
    private Button checkTools = null!;
    /// <summary>
    /// Written from the worker thread (pipeline log callback) and the UI thread, and drained only
    /// by FlushLog on the UI thread, hence the concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<string> pending = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so FlushLog can touch controls without
    /// marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer logTimer = new();
    /// <summary>
    /// Non-null only while a task runs; FormClosing, the cancel button and FlushLog read it, and
    /// Begin's finally block resets it.
    /// </summary>
    private CancellationTokenSource? current;
    /// <summary>
    /// Set by the pipeline callback from the worker thread; OpenOutput falls back to it when there
    /// is no result.
    /// </summary>
    private string? workspace;
    private string? result;
    /// <summary>
    /// Latest stage text, swapped in by the worker and swapped out with null by FlushLog, so
    /// several stages arriving between two ticks show only the last one.
    /// </summary>
    private string? buildStage;
    /// <summary>
    /// Base directory of the launcher; relative paths stored in preferences are resolved against
    /// it.
    /// </summary>
    private readonly string launcherRoot = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName;
    /// <summary>
    /// Starts from the stored preference, falls back to launcherRoot, and changes through
    /// ChooseGameDirectory; every game path property is built from it.
    /// </summary>
    private string gameRoot;
    /// <summary>
    /// Both arrays are indexed 0 start, 1 rebuild, 2 graphics, 3 tools, and ShowPage uses the same
    /// index for both.
    /// </summary>
    private readonly Control[] pages = new Control[4];
    private readonly Button[] navigation = new Button[4];
    private readonly OptionStrip scaleOptions = new(ScaleOptions, 119);
    private readonly OptionStrip fsrOptions = new(FsrOptions, 82);
    private readonly CheckBox fxaa = new RoundedCheckBox();
    private readonly CheckBox vsync = new RoundedCheckBox();
    private readonly CheckBox monitor = new RoundedCheckBox();
    private Label homeStatus = null!;
    private Label lastBuildLabel = null!;
    private Label graphicsStatus = null!;
    /// <summary>
    /// Six value labels filled by UpdateHome in the same order as the captions built in
    /// CreateHomePage.
    /// </summary>
    private readonly Label[] homeSummary = new Label[6];
    private Button lastBuildButton = null!;
    /// <summary>
    /// Holds "" when nothing is stored; File.Exists returns false for it, so it counts as no build.
    /// </summary>
    private string? lastExecutable;
    /// <summary>
    /// Starts at -1 so the first ShowPage call neither returns early nor hides a previous page.
    /// </summary>
    private int visiblePage = -1;

    public MainForm() {
        Text = "忍者龙剑传 3 · PC 启动器";
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Microsoft YaHei UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1152, 684);
        MinimumSize = new Size(960, 610);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Builds every page and sets gameRoot; ApplyDefaults then fills the output and project
        // fields from the pipeline defaults.
        CreateNavigation();
        ApplyDefaults();
        logTimer.Interval = 140;
        logTimer.Tick += (_, _) => FlushLog();
        logTimer.Start();
        FormClosed += (_, _) => logTimer.Dispose();
        // While a task runs, closing is refused and the build page is shown; the user has to
        // cancel and wait for Begin's finally block to clear current.
        FormClosing += (_, eventArgs) => {
            if (current is null) return;
            eventArgs.Cancel = true;
            ShowPage(1);
            status.Text = "任务正在运行。可点击取消，等待工具退出后关闭。";
        };
    }
    /// <summary>
    /// The attribute is set on every handle creation, so a recreated handle keeps the dark title
    /// bar.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        int dark = 1;
        DwmSetWindowAttribute(Handle, 20, ref dark, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
    }


    private Control CreateBuildPage() {
        // Row heights: title, note, field card, status, log card (0 takes the remaining height)
        // and action buttons.
        var page = PageLayout(54, 31, 226, 43, 0, 52);
        page.Controls.Add(PageTitle("镜像与重编译"), 0, 0);
        page.Controls.Add(Note("导入 ISO、GOD 或 XEX，生成源码或构建 Windows x64 程序。"), 0, 1);
        var card = FullCard();
        page.Controls.Add(card, 0, 2);

        // Kept in projectFields so Begin can disable every input row at once while a task runs.
        var grid = projectFields = PanelGrid(card);
        AddRow(grid, "镜像或 XEX", input,
            BrowseButton("选择文件", () => ChooseFile(input, "ISO、GOD 包头与 XEX|*.iso;*.xiso;*.xex;*.|所有文件|*.*")),
            BrowseButton("选择文件夹", () => ChooseFolder(input)));
        AddRow(grid, "输出根目录", output, BrowseButton("浏览…", () => ChooseFolder(output)));
        AddRow(grid, "工程名", projectName);
        AddRow(grid, "移植模板（自动）", profile, BrowseButton("选择 JSON", () => ChooseFile(profile, "模板配置|*.json")));
        // Set before the handler is attached, so the first selection does not fire it and the
        // start caption keeps its initial text.
        step.SelectedIndex = 0;
        step.SelectedIndexChanged += (_, _) => start.Text = new[]{"开始编译", "生成源码", "开始解包"}[step.SelectedIndex];
        AddRow(grid, "任务", step);

        status.Text = "编译成功后，EXE 会直接出现在输出根目录。";
        status.Dock = DockStyle.Fill; status.ForeColor = Secondary; status.AutoEllipsis = true;
        status.TextAlign = ContentAlignment.MiddleLeft;
        // Status text fills the host and the 3-pixel progress bar is docked below it, hidden until
        // Begin shows it.
        var progressHost = new BufferedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 6) };
        progressHost.Controls.Add(status);
        progress.Height = 3; progress.Dock = DockStyle.Bottom; progress.Visible = false;
        progress.BackColor = FieldColor; progress.ForeColor = BlueLight;
        progressHost.Controls.Add(progress);
        page.Controls.Add(progressHost, 0, 3);
        log.Dock = DockStyle.Fill; log.Margin = new Padding(0);
        var logCard = FullCard();
        logCard.BackColor = FieldColor;
        logCard.Padding = new Padding(14, 10, 14, 10);
        log.BackColor = logCard.BackColor;
        log.ForeColor = TextColor;
        log.Font = new Font("Consolas", 10F);
        log.BorderStyle = BorderStyle.None;
        log.ReadOnly = true; log.TabStop = false;
        log.DetectUrls = false; log.WordWrap = false;
        log.AccessibleName = "构建日志";
        var logTitle = Note("构建日志"); logTitle.Dock = DockStyle.Top; logTitle.Height = 24;
        logTitle.TextAlign = ContentAlignment.TopLeft;
        // The title is added after the log, so docking places the top-docked title first and the
        // fill-docked log takes the rest.
        logCard.Controls.Add(log);
        logCard.Controls.Add(logTitle);
        page.Controls.Add(logCard, 0, 4);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0), WrapContents = false };
        actions.Controls.AddRange([start, cancel, open, runBuild]);
        page.Controls.Add(actions, 0, 5);
        // Cancel, open and run stay disabled until a task starts or produces output.
        cancel.Enabled = false;
        open.Enabled = false;
        runBuild.Enabled = false;
        start.Click += Begin;
        // Only requests cancellation; the task stops when the pipeline observes the token, and
        // Begin's catch then shows the cancelled status. The button is disabled so repeated clicks
        // do nothing.
        cancel.Click += (_, _) => { current?.Cancel(); cancel.Enabled = false; status.Text = "正在取消…"; };
        open.Click += (_, _) => OpenOutput();
        // Launches the last result as a built executable and reports errors in the status line
        // instead of a dialog.
        runBuild.Click += (_, _) => StartGame(result, false, ex => SetStatus(ex, ErrorColor));
        return page;
    }

    private Control CreateToolsPage() {
        var page = PageLayout(52, 38, 136, 50, 0);
        page.Controls.Add(PageTitle("工具链"), 0, 0);
        page.Controls.Add(Note("随启动器加载镜像和编译工具，并自动查找 Windows 编译组件。"), 0, 1);
        var card = FullCard();
        page.Controls.Add(card, 0, 2);
        var grid = PanelGrid(card);
        AddRow(grid, "镜像解包", unpackerStatus = Note(""));
        AddRow(grid, "重编译工具", compilerStatus = Note(""));
        AddRow(grid, "Windows 编译组件", windowsStatus = Note(""));
        checkTools = MakeButton("重新检查", true);
        checkTools.Click += (_, _) => RefreshTools();
        // The two extra buttons open external download pages through the shell.
        page.Controls.Add(Buttons(
            checkTools,
            BrowseButton("下载 Microsoft 编译组件", () => OpenToolLink("https://aka.ms/vs/17/release/vs_BuildTools.exe")),
            BrowseButton("获取 C++ 运行库", () => OpenToolLink("https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist"))), 0, 3);
        return page;
    }

    /// <summary>
    /// Runs each time the tools page is shown or the button is clicked; async void, so every
    /// failure has to be caught here. The file checks run on the UI thread and only the Windows
    /// detection goes to the thread pool.
    /// </summary>
    private async void RefreshTools() {
        if (checkTools.Enabled) {
            checkTools.Enabled = false;
            windowsStatus.Text = "正在检查…";
        }
        try {
            var options = BuildPipeline.Defaults(launcherRoot);
            unpackerStatus.Text = File.Exists(options.Extractor) ? "ISO / GOD 解包模块已就绪" : "缺少镜像解包模块";
            string[] tools = ["clang++.exe", "lld-link.exe", "cmake.exe", "ninja.exe"];
            // The compiler counts as ready only if the executable under the SDK bin folder and all
            // four listed tools exist; &= turns any missing tool into false.
            var compilerReady = File.Exists(Path.Combine(options.Sdk, "bin", "rexglue.exe"));
            foreach (var tool in tools) compilerReady &= File.Exists(Toolchain.FindTool(options.Tools, tool));
            compilerStatus.Text = compilerReady ? "ReXGlue / LLVM / CMake / Ninja 已就绪" : "重编译工具不完整，请检查 toolchain 目录";
            // After the await the method resumes on the UI thread, but the form may have closed
            // meanwhile, hence the IsDisposed checks.
            var environment = await Task.Run(() => Toolchain.DetectWindows(options.Home, options.WindowsSdk));
            if (!IsDisposed) windowsStatus.Text = environment.Description;
        } catch (Exception ex) {
            if (!IsDisposed) {
                windowsStatus.Text = "请安装「使用 C++ 的桌面开发」后重新检查";
                windowsStatus.AccessibleDescription = ex.Message;
            }
        } finally {
            if (!IsDisposed) checkTools.Enabled = true;
        }
    }
    /// <summary>
    /// Opens the address through the shell and disposes the returned process handle right away;
    /// failures show a dialog.
    /// </summary>
    private void OpenToolLink(string url) {
        try {
            var startInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            using var _ = System.Diagnostics.Process.Start(startInfo);
        } catch (Exception ex) { ShowError("无法打开微软下载地址", ex.Message); }
    }
    /// <summary>
    /// Three columns: a 144-pixel caption, a stretching field and an auto-sized button column.
    /// RowCount starts at 0 because AddRow grows it.
    /// </summary>
    private static TableLayoutPanel PanelGrid(Control page) {
        var grid = new BufferedLayout { Dock = DockStyle.Fill, Padding = new Padding(16, 11, 16, 4),
            ColumnCount = 3, RowCount = 0 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        page.Controls.Add(grid);
        return grid;
    }
    /// <summary>
    /// The row index comes from RowCount++, so the first call uses row 0 and leaves RowCount at 1.
    /// Every row is 38 pixels high.
    /// </summary>
    private static void AddRow(TableLayoutPanel grid, string title, Control field, params Button[] buttons) {
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        var label = Note(title);
        label.ForeColor = TextColor;
        grid.Controls.Add(label, 0, row);
        // The accessible name goes on the field itself, before a TextBox is replaced by its
        // wrapper panel below.
        field.AccessibleName = title;
        // A borderless TextBox is docked at the top of a rounded panel, and that panel becomes the
        // cell control.
        if (field is TextBox) {
            var body = new RoundedPanel { BackColor = FieldColor, Padding = new Padding(10, 5, 9, 0) };
            field.Dock = DockStyle.Top;
            body.Controls.Add(field);
            field = body;
        }
        field.Dock = DockStyle.Fill;
        field.Margin = new Padding(0, 4, 0, 3);
        grid.Controls.Add(field, 1, row);
        // With no buttons, the field spans the button column as well.
        if (buttons.Length == 0) grid.SetColumnSpan(field, 2);
        else {
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(5, 0, 0, 0), WrapContents = false };
            actions.Controls.AddRange(buttons);
            grid.Controls.Add(actions, 2, row);
        }
    }
    private static Label Note(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = Secondary, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private static TextBox Field() => new() { BackColor = FieldColor, ForeColor = TextColor, BorderStyle = BorderStyle.None };
    /// <summary>
    /// Primary buttons get the blue background, others the neutral button colour; AutoSize with a
    /// minimum size lets longer captions widen the button.
    /// </summary>
    private static Button MakeButton(string text, bool primary) => new RoundedButton { Text = text, FlatStyle = FlatStyle.Flat, ForeColor = TextColor, BackColor = primary ? Blue : ButtonColor, AutoSize = true, MinimumSize = new Size(84, 31), Margin = new Padding(0, 2, 6, 1), Padding = new Padding(5, 0, 5, 0), UseVisualStyleBackColor = false, FlatAppearance = { BorderSize = 0 } };
    private static Button BrowseButton(string text, Action action) { var button = MakeButton(text, false); button.Click += (_, _) => action(); return button; }
    private void ChooseFile(TextBox field, string filter) {
        using var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true, RestoreDirectory = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName;
    }
    private void ChooseFolder(TextBox field) {
        // Starts in the folder already typed only if it exists; otherwise the dialog uses its own
        // default.
        using var dialog = new FolderBrowserDialog { SelectedPath = Directory.Exists(field.Text) ? field.Text : "" };
        if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.SelectedPath;
    }
    private void ApplyDefaults() { var options = BuildPipeline.Defaults(launcherRoot); output.Text = options.Output; projectName.Text = options.Name; }
    /// <summary>
    /// Starts from BuildPipeline.Defaults and overrides it with the form fields. The step index
    /// maps to "build", "codegen" or "import", and import drops the profile.
    /// </summary>
    private async void Begin(object? sender, EventArgs e) {
        var options = BuildPipeline.Defaults(launcherRoot);
        options.Input = input.Text; options.Output = output.Text; options.Name = projectName.Text.Trim(); options.Profile = profile.Text;
        options.Step = new[]{"build", "codegen", "import"}[step.SelectedIndex];
        if (options.Step == "import") options.Profile = "";
        // A new token source for every run; it is disposed in finally after current is cleared.
        var cancellation = new CancellationTokenSource();
        try {
            current = cancellation; start.Enabled = false; open.Enabled = false;
            // Clearing result and workspace makes the open button reflect only this run.
            projectFields.Enabled = false; runBuild.Enabled = false; cancel.Enabled = true; progress.Visible = true; progress.Running = true; log.Clear(); result = workspace = null;
            SetStatus("正在检查输入和编译环境…", BlueLight);
            // The callbacks run on the worker: log lines go to the queue, the workspace path is
            // stored directly and stage text is swapped in atomically. All of them are read later
            // on the UI thread.
            result = await Task.Run(() => BuildPipeline.Run(options, pending.Enqueue, path => workspace = path, cancellation.Token, stage => Interlocked.Exchange(ref buildStage, stage)));
            // Only a build whose returned path exists enables the run button and is remembered;
            // other steps just show the returned text.
            if (options.Step == "build" && File.Exists(result)) {
                runBuild.Enabled = true;
                RememberBuild(result);
                SetStatus("编译完成 · " + Path.GetFileName(result), CompleteColor);
                SystemSounds.Asterisk.Play();
            } else SetStatus("完成 · " + result, CompleteColor);
        } catch (OperationCanceledException) { SetStatus("任务已取消。", Secondary); }
        catch (Exception ex) { pending.Enqueue(ex.Message); SetStatus(ex.Message, ErrorColor); }
        finally { Interlocked.Exchange(ref buildStage, null); FlushLog(); progress.Running = false; progress.Visible = false; projectFields.Enabled = true; start.Enabled = true; cancel.Enabled = false; open.Enabled = result is not null || workspace is not null; current = null; cancellation.Dispose(); }
    }
    /// <summary>
    /// Stage text is shown only while a task runs and has not been cancelled; when current is null
    /// the comparison is false.
    /// </summary>
    private void FlushLog() {
        var stage = Interlocked.Exchange(ref buildStage, null);
        if (stage is not null && current?.IsCancellationRequested == false) SetStatus(stage, BlueLight);
        var batch = new StringBuilder();
        while (batch.Length < 50000 && pending.TryDequeue(out var line)) batch.AppendLine(line.Replace("\a", ""));
        if (batch.Length == 0) return;
        // Recorded before the text is replaced: the view follows new output only if the caret or
        // selection was already at the end.
        var toBottom = log.SelectionStart + log.SelectionLength >= log.TextLength;
        var selectionStart = log.SelectionStart;
        var selectionLength = log.SelectionLength;
        var existing = log.Text + batch;
        const int retainedText = 85_000;
        // Keeps roughly the last 85,000 characters. With 90,000 the cut starts at 5,000 and moves
        // just past the next newline, so no partial line is left. It stays at 5,000 if no newline
        // follows or the newline is the last character.
        var discarded = Math.Max(0, existing.Length - retainedText);
        if (discarded > 0) {
            var boundary = existing.IndexOf('\n', discarded);
            if (boundary >= 0 && boundary + 1 < existing.Length) discarded = boundary + 1;
        }
        log.Text = existing.Substring(discarded);
        if (toBottom) {
            log.Select(log.TextLength, 0); log.ScrollToCaret();
        } else if (selectionStart >= discarded) log.Select(selectionStart - discarded, selectionLength);
    }
    private void SetStatus(string message, Color color) { status.Text = message; status.ForeColor = color; }
    private void OpenOutput() {
        // For a built file this opens the file's folder; otherwise the result text, or else the
        // workspace, is treated as the folder.
        string folder = File.Exists(result) ? Path.GetDirectoryName(result)! : result ?? workspace!;
        if (folder is not null) OpenFolder(folder, ex => SetStatus(ex, ErrorColor));
    }

    private string GameExe => Path.Combine(gameRoot, "NINJA GAIDEN 3.exe");
    private string SettingsFile => Path.Combine(gameRoot, "out", "ng3-launcher.ini");
    private string PreferencesFile => Path.Combine(launcherRoot, "out", "launcher-preferences.ini");
    /// <summary>
    /// A directory counts as a game install only if both the executable and assets/default.xex
    /// exist in it.
    /// </summary>
    private bool HasLocalGame => File.Exists(GameExe) && File.Exists(Path.Combine(gameRoot, "assets", "default.xex"));
    /// <summary>
    /// Blank values give "". Relative values are resolved against launcherRoot, and rooted ones
    /// stay as they are because Path.Combine drops the first part. An invalid path gives "".
    /// </summary>
    private string ResolveStoredPath(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return "";
        try { return Path.GetFullPath(Path.Combine(launcherRoot, value)); }
        catch (ArgumentException) { return ""; }
    }
    /// <summary>
    /// Paths under the launcher directory are stored relative, so a launcher folder moved together
    /// with its outputs still resolves. The trailing separator keeps a sibling such as
    /// ...\Launcher2 from matching ...\Launcher.
    /// </summary>
    private string PathForPreference(string path) {
        var root = launcherRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length) : path;
    }
    private void ChooseGameDirectory() {
        using var dialog = new FolderBrowserDialog { SelectedPath = gameRoot, ShowNewFolderButton = false };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var selected = dialog.SelectedPath;
        // Both required files are checked before anything is saved, so an invalid choice changes
        // nothing.
        if (!File.Exists(Path.Combine(selected, "NINJA GAIDEN 3.exe")) || !File.Exists(Path.Combine(selected, "assets", "default.xex"))) {
            ShowError("游戏目录不完整", "请选择包含 NINJA GAIDEN 3.exe 和 assets/default.xex 的目录。");
            return;
        }
        // The preference is written before gameRoot changes, so a failed write keeps the old
        // directory. The graphics controls are then reloaded from the new directory's settings
        // file.
        try { GameSettings.WritePreference(PreferencesFile, "GameDirectory", PathForPreference(selected)); }
        catch (Exception ex) { ShowError("无法保存游戏目录", ex.Message); return; }
        gameRoot = selected;
        LoadGraphics();
        UpdateHome();
    }
    private void CreateNavigation() {
        // gameRoot has to be set before the pages are built and LoadGraphics reads the settings
        // file. A missing or blank stored directory falls back to the launcher directory.
        gameRoot = ResolveStoredPath(GameSettings.ReadPreference(PreferencesFile, "GameDirectory"));
        if (!Directory.Exists(gameRoot)) gameRoot = launcherRoot;
        var root = new BufferedLayout { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 218));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root);
        var side = new BufferedPanel { Dock = DockStyle.Fill, BackColor = SidebarColor,
            Margin = new Padding(0), Padding = new Padding(0, 0, 1, 0) };
        // Draws a one-pixel separator on the right edge; the one-pixel right padding keeps the
        // menu from covering it.
        side.Paint += (_, e) => {
            using var separator = new Pen(Color.FromArgb(51, 56, 67));
            e.Graphics.DrawLine(separator, side.Width - 1, 0, side.Width - 1, side.Height);
        };
        root.Controls.Add(side, 0, 0);
        var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = SidebarColor, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(12, 23, 8, 0), Margin = new Padding(0) };
        side.Controls.Add(menu);
        // Added after the menu, so the bottom-docked caption is placed first and the fill-docked
        // menu takes the rest.
        side.Controls.Add(new Label { Text = "XBOX 360  /  PC\n静态重编译版", Dock = DockStyle.Bottom, Height = 62, ForeColor = Gold, Padding = new Padding(24, 7, 0, 0) });
        var title = new Label { Text = "忍者龙剑传", Width = 192, Height = 48, ForeColor = TextColor, Margin = new Padding(10, 0, 0, 0), Font = new Font(Font.FontFamily, 22, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        menu.Controls.Add(title);
        menu.Controls.Add(new Label { Text = "N I N J A  G A I D E N  3", ForeColor = Gold, Margin = new Padding(12, 2, 0, 0), Width = 174, Height = 29 });
        menu.Controls.Add(new Panel { BackColor = BlueLight, Width = 30, Height = 2, Margin = new Padding(13, 7, 0, 16) });
        string[] labels = ["开始游戏", "重编译", "图形设置", "工具链"];
        string[] marks = ["▷", "⇩", "▣", "⚙"];
        for (int index = 0; index < labels.Length; index++) {
            // Copies the loop variable, because a for-loop variable is shared by all iterations
            // and every lambda would otherwise see the final value, 4.
            int page = index;
            var button = navigation[index] = MakeButton(marks[index] + "   " + labels[index], false);
            button.AccessibleName = labels[index];
            button.BackColor = SidebarColor; button.AutoSize = false;
            button.Size = new Size(190, 48); button.Margin = new Padding(0, 3, 0, 3);
            button.Padding = new Padding(12, 0, 0, 0);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Click += (_, _) => ShowPage(page);
            menu.Controls.Add(button);
        }
        var content = new BufferedPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        root.Controls.Add(content, 1, 0);
        // Created in the same order as the navigation indexes; all start hidden and ShowPage shows
        // one.
        pages[0] = CreateHomePage(); pages[1] = CreateBuildPage(); pages[2] = CreateGraphicsPage(); pages[3] = CreateToolsPage();
        foreach (var page in pages) { page.Visible = false; content.Controls.Add(page); }
        // Runs before the change handlers are attached, so the initial load does not mark the
        // settings as unsaved.
        LoadGraphics();
        foreach (var strip in new[] { scaleOptions, fsrOptions })
            strip.SelectedIndexChanged += (_, _) => GraphicsChanged();
        foreach (var box in new[] { fxaa, vsync, monitor }) box.CheckedChanged += (_, _) => GraphicsChanged();
        // Reads the launcher preferences first and falls back to the same key in the game settings
        // file.
        var storedExecutable = GameSettings.ReadPreference(PreferencesFile, "LastExecutable");
        if (string.IsNullOrWhiteSpace(storedExecutable))
            storedExecutable = GameSettings.ReadPreference(SettingsFile, "LastExecutable");
        lastExecutable = ResolveStoredPath(storedExecutable);
        UpdateBuildLabel();
        ShowPage(0);
    }
    private void ShowPage(int page) {
        if (page == visiblePage) return;
        // The new page is shown before the old one is hidden, and the sidebar button colours
        // follow the same swap.
        pages[page].BringToFront(); pages[page].Show();
        navigation[page].BackColor = ButtonColor;
        if (visiblePage >= 0) { pages[visiblePage].Hide(); navigation[visiblePage].BackColor = SidebarColor; }
        visiblePage = page;
        // The start page refreshes its text on each visit, and the tools page reruns its checks.
        if (page == 0) { UpdateHome(); UpdateBuildLabel(); }
        else if (page == 3) RefreshTools();
    }
    private Control CreateHomePage() {
        var page = new HomeBackdrop { Dock = DockStyle.Fill };
        // Rows: caption, title, status, buttons, settings card, last-build label and button, with
        // the last row taking any leftover height.
        var layout = PageLayout(25, 81, 45, 67, 177, 35, 41, 0);
        layout.Padding = new Padding(49, 69, 28, 15);
        layout.BackColor = Color.Transparent;
        page.Controls.Add(layout);
        layout.Controls.Add(SectionLabel("N I N J A   G A I D E N   3   /   P C   E D I T I O N"), 0, 0);
        var title = PageTitle("忍者龙剑传 3"); title.Font = new Font(Font.FontFamily, 37, FontStyle.Bold);
        layout.Controls.Add(title, 0, 1);
        homeStatus = Note(""); layout.Controls.Add(homeStatus, 0, 2);
        var play = BrowseButton("▷   开始游戏", () => StartPreferredGame());
        play.AccessibleName = "开始游戏";
        play.BackColor = Blue;
        play.MinimumSize = new Size(203, 49); play.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
        // gameRoot is read when the button is clicked, so the save folder follows a later change
        // of game directory.
        var save = BrowseButton("打开存档", () => OpenFolder(Path.Combine(gameRoot, "out", "user-data")));
        var path = BrowseButton("选择游戏目录", ChooseGameDirectory);
        save.MinimumSize = new Size(84, 49); path.MinimumSize = new Size(99, 49);
        layout.Controls.Add(Buttons(play, save, path), 0, 3);
        var card = GameCard(455); layout.Controls.Add(card, 0, 4);
        var summary = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Padding = new Padding(18, 3, 12, 3), Margin = new Padding(0) };
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.Controls.Add(summary);
        string[] names = ["内部分辨率", "抗锯齿", "垂直同步", "超分辨率", "性能监测", "帧率上限"];
        for (int i = 0; i < names.Length; i++) {
            // Each of the six rows gets an equal percentage of the card height.
            summary.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / names.Length));
            summary.Controls.Add(Note(names[i]), 0, i);
            homeSummary[i] = Note(""); homeSummary[i].ForeColor = TextColor; summary.Controls.Add(homeSummary[i], 1, i);
        }
        lastBuildLabel = Note("");
        lastBuildButton = BrowseButton("启动上次构建", () => StartGame(lastExecutable, false));
        layout.Controls.Add(lastBuildLabel, 0, 5); layout.Controls.Add(Buttons(lastBuildButton), 0, 6);
        return page;
    }
    private Control CreateGraphicsPage() {
        var page = new HomeBackdrop { Dock = DockStyle.Fill };
        var layout = PageLayout(24, 63, 35, 261, 49, 34, 0);
        layout.Padding = new Padding(49, 48, 27, 16);
        layout.BackColor = Color.Transparent;
        page.Controls.Add(layout);
        layout.Controls.Add(SectionLabel("G R A P H I C S"), 0, 0);
        layout.Controls.Add(PageTitle("图形设置"), 0, 1);
        layout.Controls.Add(Note("保存后的设置也会用于直接启动游戏。"), 0, 2);
        var card = GameCard(590); layout.Controls.Add(card, 0, 3);
        var grid = PanelGrid(card);
        AddRow(grid, "内部渲染分辨率", scaleOptions);
        AddRow(grid, "FXAA 抗锯齿", Toggle(fxaa));
        AddRow(grid, "垂直同步", Toggle(vsync));
        AddRow(grid, "FSR 3.1（实验）", fsrOptions);
        AddRow(grid, "性能监测", Toggle(monitor));
        // The frame-rate limit is a fixed label, not a setting, and is not saved.
        var limitValue = Note("60 FPS"); limitValue.ForeColor = TextColor; AddRow(grid, "帧率上限", limitValue);
        var save = BrowseButton("保存设置", () => SaveGraphics());
        var play = BrowseButton("开始游戏", () => StartPreferredGame()); play.BackColor = Blue;
        layout.Controls.Add(Buttons(play, save), 0, 4);
        graphicsStatus = Note(""); layout.Controls.Add(graphicsStatus, 0, 5);
        return page;
    }
    /// <summary>
    /// Paints a 4-pixel accent stripe on the left edge; the 4-pixel left padding keeps child
    /// controls off it.
    /// </summary>
    private static Panel GameCard(int width) {
        var card = new RoundedPanel { Width = width, Dock = DockStyle.Left, BackColor = PanelColor,
            Padding = new Padding(4, 0, 0, 0), Margin = new Padding(3, 0, 0, 4) };
        card.Paint += (_, e) => { using var accent = new SolidBrush(Blue); e.Graphics.FillRectangle(accent, 0, 0, 4, card.Height); };
        return card;
    }
    private static Panel FullCard() => new RoundedPanel { Dock = DockStyle.Fill, BackColor = PanelColor,
        Margin = new Padding(0, 0, 0, 3) };
    private Label SectionLabel(string caption) => new() { Text = caption, ForeColor = Gold, Font = new Font("Segoe UI Semibold", 10), Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// A height of 0 makes a row that takes the remaining space; any other value is a fixed pixel
    /// height.
    /// </summary>
    private static TableLayoutPanel PageLayout(params int[] heights) {
        var layout = new BufferedLayout { Dock = DockStyle.Fill, Padding = new Padding(32, 22, 32, 18),
            ColumnCount = 1, RowCount = heights.Length, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var height in heights) layout.RowStyles.Add(height == 0
            ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
        return layout;
    }
    private Label PageTitle(string title) => new() { Text = title, ForeColor = TextColor, Font = new Font(Font.FontFamily, 22, FontStyle.Bold), Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private static Control Buttons(params Button[] buttons) {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false,
            BackColor = Color.Transparent };
        panel.Controls.AddRange(buttons); return panel;
    }
    /// <summary>
    /// Shows the checkbox as a push button whose caption and colour follow Checked. The flow panel
    /// wrapper takes AddRow's fill docking, so the box keeps its 104 by 29 size.
    /// </summary>
    private static Control Toggle(CheckBox box) {
        box.ForeColor = TextColor; box.Appearance = Appearance.Button; box.FlatStyle = FlatStyle.Flat;
        box.FlatAppearance.BorderSize = 0; box.UseVisualStyleBackColor = false;
        box.Size = new Size(104, 29); box.Margin = new Padding(0);
        box.TextAlign = ContentAlignment.MiddleCenter;
        void style() { box.Text = box.Checked ? "●  开启" : "○  关闭"; box.BackColor = box.Checked ? Blue : ButtonColor; box.FlatAppearance.CheckedBackColor = Blue; }
        box.CheckedChanged += (_, _) => style();
        // Called once so the initial state is styled before any change event.
        style();
        var panel = new FlowLayoutPanel { WrapContents = false, Margin = new Padding(0) };
        panel.Controls.Add(box);
        return panel;
    }
    private void UpdateHome() {
        // Status priority: a local game install, then a previous build, then a hint to choose a
        // directory or import an image.
        homeStatus.Text = HasLocalGame ? "Xbox 360 静态重编译版"
            : File.Exists(lastExecutable) ? "已准备好上次生成的 EXE"
            : "请选择现有游戏目录，或在「重编译」导入自己的镜像。";
        // Relies on both option strips holding a valid index, which LoadGraphics sets; the order
        // must match the captions in CreateHomePage.
        string[] values = [ScaleOptions[scaleOptions.SelectedIndex], fxaa.Checked ? "FXAA 开启" : "关闭", vsync.Checked ? "开启" : "关闭",
            fsrOptions.SelectedIndex == 0 ? "关闭" : "FSR 3.1 · " + FsrOptions[fsrOptions.SelectedIndex], monitor.Checked ? "开启 · 右上角" : "关闭", "60 FPS"];
        for (int i = 0; i < values.Length; i++) homeSummary[i].Text = values[i];
    }
    /// <summary>
    /// Setting the controls raises their change handlers once attached, so clearing the status at
    /// the end removes the unsaved-changes note they set.
    /// </summary>
    private void LoadGraphics() {
        var settings = GameSettings.Load(SettingsFile);
        scaleOptions.SelectedIndex = settings.Scale - 1;
        fsrOptions.SelectedIndex = settings.Fsr;
        fxaa.Checked = settings.Fxaa;
        vsync.Checked = settings.Vsync;
        monitor.Checked = settings.Monitor;
        graphicsStatus.Text = "";
    }
    private void GraphicsChanged() => graphicsStatus.Text = "有未保存的更改";
    /// <summary>
    /// Returns false on failure so StartGame can stop before launching with unsaved settings.
    /// </summary>
    private bool SaveGraphics() {
        try {
            var settings = new GameSettings { Scale = scaleOptions.SelectedIndex + 1, Fsr = fsrOptions.SelectedIndex, Fxaa = fxaa.Checked,
                Vsync = vsync.Checked, Monitor = monitor.Checked };
            settings.Save(SettingsFile);
            graphicsStatus.Text = "图形设置已保存";
            return true;
        } catch (Exception ex) { ShowError("图形设置保存失败", ex.Message); return false; }
    }
    private void UpdateBuildLabel() {
        bool hasBuild = File.Exists(lastExecutable);
        lastBuildButton.Enabled = hasBuild;
        lastBuildLabel.Text = hasBuild ? "上次构建   " + Path.GetFileName(lastExecutable!)
            : "暂无可启动的构建结果";
    }
    /// <summary>
    /// The in-memory value and label are updated even if the preference write fails; that failure
    /// goes to the log queue, which Begin's finally block flushes.
    /// </summary>
    private void RememberBuild(string executable) {
        lastExecutable = executable;
        UpdateBuildLabel();
        try { GameSettings.WritePreference(PreferencesFile, "LastExecutable", PathForPreference(executable)); }
        catch (Exception ex) { pending.Enqueue("构建成功，但无法保存最近构建的记录。 " + ex.Message); }
    }
    private void StartPreferredGame() {
        // Uses the game install when it exists, and also when there is no previous build, so
        // StartGame then reports the missing install.
        if (HasLocalGame || !File.Exists(lastExecutable)) StartGame(GameExe, true);
        else StartGame(lastExecutable, false);
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the check fails on a missing file, or on an install
    /// launch when the game directory is incomplete.
    /// </summary>
    private void StartGame(string? executable, bool installed, Action<string>? onError = null) {
        onError ??= message => ShowError("无法启动", message);
        if (!File.Exists(executable) || installed && !HasLocalGame) {
            onError(installed ? "请确认游戏程序和 assets/default.xex 在项目目录中。" : "找不到构建生成的 EXE。请检查输出目录。");
            return;
        }
        try {
            // Matches running processes by file name and then by full module path, ignoring case.
            // Processes whose module cannot be read (access denied or already exited) are skipped,
            // and each Process object is disposed.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable!))) {
                using (process) {
                    string? running;
                    try {
                        running = process.MainModule?.FileName;
                    } catch (System.ComponentModel.Win32Exception) {
                        continue;
                    } catch (InvalidOperationException) {
                        continue;
                    }
                    if (!string.Equals(running, executable, StringComparison.OrdinalIgnoreCase)) continue;
                    onError("游戏已在运行，请返回当前游戏窗口。");
                    return;
                }
            }
            // For the install, the graphics settings are saved first so the game starts with the
            // current choices, and a failed save cancels the launch.
            if (installed && !SaveGraphics()) return;
            // Runs without the shell, with the working directory set to the executable's folder. A
            // null process becomes an IOException so the catch reports it, and the launcher then
            // minimizes.
            using var started = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable!) { WorkingDirectory = Path.GetDirectoryName(executable)!, UseShellExecute = false })
                ?? throw new IOException("Windows 未返回游戏进程。");
            WindowState = FormWindowState.Minimized;
        } catch (Exception ex) {
            onError(ex.Message);
        }
    }
    /// <summary>
    /// The folder's existence is checked first so a missing folder gives a readable message, not a
    /// shell error.
    /// </summary>
    private void OpenFolder(string folder, Action<string>? onError = null) {
        onError ??= message => ShowError("无法打开目录", message);
        if (!Directory.Exists(folder)) {
            onError("找不到目录。" + Environment.NewLine + folder);
            return;
        }
        try {
            var startInfo = new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true };
            using var _ = System.Diagnostics.Process.Start(startInfo);
        } catch (Exception ex) { onError(ex.Message); }
    }
    private void ShowError(string title, string message) => MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    /// <summary>
    /// A row of buttons that acts as a single choice; the selected button is blue and the others
    /// neutral.
    /// </summary>
    private sealed class OptionStrip : FlowLayoutPanel {
        private readonly Button[] choices;
        /// <summary>
        /// Starts at -1, so the first assignment always counts as a change and no button is
        /// highlighted before it.
        /// </summary>
        private int selectedIndex = -1;
        public event EventHandler? SelectedIndexChanged;
        public OptionStrip(string[] labels, int width) {
            WrapContents = false; choices = new Button[labels.Length];
            for (int index = 0; index < labels.Length; index++) {
                // Copy of the loop variable so each click handler keeps its own index.
                int selected = index;
                var button = choices[index] = MakeButton(labels[index], false);
                button.AutoSize = false; button.MinimumSize = Size.Empty; button.Size = new Size(width, 29); button.Margin = new Padding(0, 0, 7, 0);
                button.Click += (_, _) => SelectedIndex = selected;
                Controls.Add(button);
            }
        }
        /// <summary>
        /// Assigning the current value does nothing, so clicking the selected button raises no
        /// event. Otherwise every button is recoloured, its accessible name gets a selected marker,
        /// and then the event fires.
        /// </summary>
        public int SelectedIndex { get => selectedIndex; set { if (selectedIndex == value) return; selectedIndex = value; for (int index = 0; index < choices.Length; index++) { var button = choices[index]; button.BackColor = index == value ? Blue : ButtonColor; button.AccessibleName = button.Text + (index == value ? "，已选中" : ""); } SelectedIndexChanged?.Invoke(this, EventArgs.Empty); } }
    }
}
