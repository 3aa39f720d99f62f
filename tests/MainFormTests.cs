/*
 * Drives the launcher window the way a user would. Each test opens MainForm, lets it handle its
 * events, finds controls through a recursive walk by their text or accessible name, and presses
 * buttons with PerformClick. The out folder beside the test binaries holds the launcher's
 * preference and settings files; it is deleted before and after each test, so one test's saved
 * state never reaches another. The tests cover switching pages, saving and reloading graphics
 * settings, falling back to defaults, a remembered game folder and build, starting the game, the
 * tools page and a build from the recompile page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ImageRecompiler.Tests;

/// <summary>
/// Mono's WinForms wants one UI thread, so the window tests never run beside other tests.
/// </summary>
[CollectionDefinition("window", DisableParallelization = true)]
public class WindowCollection {
}

/// <summary>
/// The launcher window as the program opens it, driven through its own buttons. Each test starts
/// without the preference and settings files under the launcher folder.
/// </summary>
[Collection("window")]
public class MainFormTests : IDisposable {
    private static readonly string Out = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "out");
    private static readonly string Preferences = Path.Combine(Out, "launcher-preferences.ini");
    private static readonly string Settings = Path.Combine(Out, "ng3-launcher.ini");
    private readonly TestFiles files = new();

    public MainFormTests() => Clean();

    public void Dispose() { Clean(); files.Dispose(); }

    /// <summary>
    /// The recursive delete also clears files left behind by a test that failed partway through.
    /// </summary>
    private static void Clean() {
        if (Directory.Exists(Out)) Directory.Delete(Out, true);
    }

    [Fact]
    public void SidebarButtonsShowTheirPages() {
        using var form = Open();
        Assert.True(Label(form, "忍者龙剑传 3").Visible);
        // Sidebar texts start with three spaces, and Click matches by suffix, so the padded text
        // picks the sidebar button.
        foreach (var (button, title) in new[] { ("重编译", "镜像与重编译"), ("图形设置", "图形设置"), ("工具链", "工具链"), ("开始游戏", "忍者龙剑传 3") }) {
            Click(form, "   " + button);
            Assert.True(Label(form, title).Visible);
            // Exactly one visible large title apart from the brand label shows that each switch
            // also hides the previous page's title.
            Assert.Single(All(form).OfType<Label>(), label => label.Visible && label.Font.Size >= 22 && label.Text != "忍者龙剑传");
        }
    }

    [Fact]
    public void SavedGraphicsSettingsLoadInANewWindow() {
        Directory.CreateDirectory(Out);
        // A repeated Scale line checks that saving rewrites every line holding the key.
        File.WriteAllText(Settings, "Scale=3\nScale=3\n");
        using (var form = Open()) {
            Click(form, "   图形设置");
            Click(form, "2 倍（实验）");
            Toggle(form, "FXAA 抗锯齿").Checked = true;
            // Choosing 2x and ticking FXAA marks the page as changed until it is saved.
            Assert.True(Label(form, "有未保存的更改").Visible);
            Click(form, "保存设置");
            Assert.True(Label(form, "图形设置已保存").Visible);
        }
        // Both Scale lines now read 2, and the four keys the file lacked follow them.
        Assert.Equal(["Scale=2", "Scale=2", "Fsr=0", "Fxaa=1", "Vsync=0", "Monitor=0"], File.ReadAllLines(Settings));
        using var reopened = Open();
        // A new window reads the file again, so the labels and the toggle show the saved values.
        Assert.True(Label(reopened, "2 倍（实验）").Visible);
        Assert.True(Label(reopened, "FXAA 开启").Visible);
        Assert.True(Toggle(reopened, "FXAA 抗锯齿").Checked);
    }

    [Fact]
    public void UnreadableOrOutOfRangeSettingsLoadTheDefaults() {
        Directory.CreateDirectory(Out);
        // Scale 7 and Monitor 2 are out of range and Fsr is not a number; each falls back to its
        // default on its own, while Fxaa=1 still loads.
        File.WriteAllText(Settings, "Scale=7\nFsr=fast\nFxaa=1\nMonitor=2\n");
        using var form = Open();
        Assert.True(Label(form, "原生（1 倍）").Visible);
        Assert.True(Label(form, "FXAA 开启").Visible);
        var settings = GameSettings.Load(Settings);
        Assert.Equal((1, 0, false), (settings.Scale, settings.Fsr, settings.Monitor));
    }

    [Fact]
    public void RememberedGameFolderAndLastBuildAreUsedAfterARestart() {
        // The game folder has its own out/ng3-launcher.ini, and the window shows its Scale of 3
        // once GameDirectory is remembered.
        files.Write("game/out/ng3-launcher.ini", "Scale=3\n");
        var build = files.Write("build/game.exe", "exe");
        GameSettings.WritePreference(Preferences, "LastExecutable", build);
        GameSettings.WritePreference(Preferences, "GameDirectory", files["game"]);
        Assert.Equal(build, GameSettings.ReadPreference(Preferences, "LastExecutable"));
        using var form = Open();
        Assert.True(Label(form, "3 倍（实验）").Visible);
        // The last-build label shows only the file name, and the button that launches that build
        // is enabled.
        Assert.True(Label(form, "上次构建   game.exe").Visible);
        Assert.True(All(form).OfType<Button>().Single(b => b.Text == "启动上次构建").Enabled);
    }

    [Fact]
    public void StartGameSavesTheSettingsThenStartsTheGame() {
        File.WriteAllText(files["game.cs"], "class Game { static void Main() { System.IO.File.WriteAllText(\"started\", \"\"); } }");
        // mcs compiles a small program that writes a file named started into its working
        // directory, saved under the game folder's exe name.
        TestFiles.Execute("mcs", "-out:\"" + files.Write("game/NINJA GAIDEN 3.exe", "") + "\" \"" + files["game.cs"] + "\"");
        files.Write("game/assets/default.xex", TestFiles.Xex());
        GameSettings.WritePreference(Preferences, "GameDirectory", files["game"]);
        using var form = Open();
        // Last picks the start button that comes later in the walk than the sidebar entry ending
        // with the same text.
        All(form).OfType<Button>().Last(b => b.Visible && b.Text.EndsWith("开始游戏")).PerformClick();
        // The settings are written to the game folder before launch; Scale holds the default 1.
        Assert.Equal("1", GameSettings.ReadPreference(files["game/out/ng3-launcher.ini"], "Scale"));
        // The game starts separately, so the test polls for up to ten seconds; the file appearing
        // in game shows the game ran from its own folder.
        for (int wait = 0; wait < 100 && !File.Exists(files["game/started"]); wait++) Thread.Sleep(100);
        Assert.True(File.Exists(files["game/started"]));
    }

    [Fact]
    public void ToolsPageShowsTheFoundTools() {
        using var form = Open();
        Click(form, "   工具链");
        // Until keeps the window handling events until a label starting with MSVC appears.
        Until(() => All(form).OfType<Label>().Any(label => label.Text.StartsWith("MSVC ")));
        Assert.True(Label(form, "ISO / GOD 解包模块已就绪").Visible);
        Assert.True(Label(form, "ReXGlue / LLVM / CMake / Ninja 已就绪").Visible);
        Assert.True(Label(form, "MSVC 14.40.33807  ·  Windows SDK 10.0.22621.0").Visible);
    }

    [Fact]
    public void BuildFromTheRecompilePagePublishesAndRemembersTheExe() {
        using var form = Open();
        Click(form, "   重编译");
        // Each text box is found by its AccessibleName, the caption of the row it belongs to.
        foreach (var (row, text) in new[] { ("镜像或 XEX", files.Write("X.xex", TestFiles.Xex())), ("输出根目录", files["OUT"]), ("工程名", "game") })
            All(form).OfType<TextBox>().Single(box => box.AccessibleName == row).Text = text;
        Click(form, "开始编译");
        // Events keep being handled while the build runs, until the status label names the
        // finished exe.
        Until(() => All(form).OfType<Label>().Any(label => label.Text == "编译完成 · game.exe"));
        Assert.True(File.Exists(files["OUT/game.exe"]));
        Assert.True(All(form).OfType<Button>().Single(b => b.Text == "运行 EXE").Enabled);
        // The finished build is remembered as LastExecutable in the preference file.
        Assert.Equal(files["OUT/game.exe"], GameSettings.ReadPreference(Preferences, "LastExecutable"));
    }

    private static MainForm Open() {
        var form = new MainForm();
        form.Show();
        // DoEvents lets the new window handle its pending messages before the test reads it.
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// Walks the tree in pre-order: each child comes before its descendants, so First returns the
    /// earliest match in that order.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    private static Label Label(Control form, string text) => All(form).OfType<Label>().First(label => label.Text == text);

    /// <summary>
    /// A toggle is found by the AccessibleName of the row that holds it.
    /// </summary>
    private static CheckBox Toggle(Control form, string row) => All(form).OfType<CheckBox>().Single(box => box.Parent.AccessibleName == row);

    /// <summary>
    /// Lets the window handle its events until the condition holds or a minute has passed.
    /// </summary>
    private static void Until(Func<bool> condition) {
        // 1200 waits of 50 ms make the minute; the condition is checked before each wait, and a
        // timeout returns quietly, so the next assertion is the one that fails.
        for (int wait = 0; wait < 1200 && !condition(); wait++) { Thread.Sleep(50); Application.DoEvents(); }
    }

    private static void Click(Control form, string text) {
        // Only visible buttons count, so buttons on hidden pages are skipped; DoEvents lets the
        // click take effect before the test looks.
        All(form).OfType<Button>().First(button => button.Visible && button.Text.EndsWith(text)).PerformClick();
        Application.DoEvents();
    }
}
