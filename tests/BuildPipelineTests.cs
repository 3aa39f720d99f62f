/*
 * Drives the build pipeline end to end through TestFiles: each test writes inputs under a fresh
 * temporary root, makes a request whose output folder is OUT, runs it synchronously and checks the
 * files and log lines left behind. The tests cover the codegen step patching a starter project,
 * full builds from an XEX or an unpacked folder, builds steered by a template, refusals for bad
 * names, mismatched templates and occupied outputs, the title-specific template pick, cancelling a
 * running tool, and batch mode. What Run returns depends on the step: the project folder for
 * codegen, the published exe for a build.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace ImageRecompiler.Tests;

public class BuildPipelineTests {
    [Fact]
    public void CodegenPatchesTheStarterProject() {
        using var files = new TestFiles();
        // For the codegen step Run returns the project folder, so the header and CMake files are
        // read relative to it.
        var project = files.Run(files.Request(files.Write("X.xex", TestFiles.Xex()), "codegen"));
        var header = File.ReadAllText(Path.Combine(project, "src", "game_app.h"));
        // The three overrides show that the app header holds the generated hooks, not only the
        // starter's text.
        Assert.Contains("void OnConfigurePaths(rex::PathConfig& paths) override {", header);
        Assert.Contains("void OnPreSetup(rex::RuntimeConfig& config) override", header);
        Assert.Contains("void OnShutdown() override", header);
        // Both CMakeLists.txt and the generated rexglue.cmake must name what the project builds:
        // the target line and the codegen call with its manifest.
        Assert.Contains("rexglue_setup_target(game GPU_PLUGINS xenos)", File.ReadAllText(Path.Combine(project, "CMakeLists.txt")));
        Assert.Contains("codegen \"game_manifest.toml\"", File.ReadAllText(Path.Combine(project, "generated", "rexglue.cmake")));
    }

    [Fact]
    public void BuildPublishesTheExeAndAssetsFromAnXex() {
        using var files = new TestFiles();
        // With the default build step Run returns the published exe, which must sit at
        // OUT/game.exe for the name game.
        var exe = files.Run(files.Request(files.Write("X.xex", TestFiles.Xex())));
        Assert.Equal(files["OUT/game.exe"], exe);
        // The XEX is copied byte for byte into OUT/assets under its own file name.
        Assert.Equal(TestFiles.Xex(), File.ReadAllBytes(files["OUT/assets/X.xex"]));
        // Running the published exe under mono shows it is a runnable program, not just a copied
        // file.
        Assert.Contains("stand-in game", TestFiles.Execute("mono", "\"" + exe + "\"").Output);
    }

    [Fact]
    public void BuildFromAnUnpackedFolderPublishesItsFiles() {
        using var files = new TestFiles();
        // An unpacked disc is passed as the folder itself: default.xex plus a file nested in
        // media.
        files.Write("disc/default.xex", TestFiles.Xex());
        files.Write("disc/media/intro.bik", "movie");
        var exe = files.Run(files.Request(files["disc"]));
        // Nested files keep their relative path under OUT/assets.
        Assert.Equal("movie", File.ReadAllText(files["OUT/assets/media/intro.bik"]));
        // The game finds assets/default.xex beside itself, so the folder's entry lands where the
        // game looks.
        Assert.Contains("assets/default.xex found", TestFiles.Execute("mono", "\"" + exe + "\"").Output);
    }

    [Fact]
    public void BuildWithATemplateBuildsItsTargetAndPublishesItsArtifact() {
        using var files = new TestFiles();
        var request = files.Request(files.Write("X.xex", TestFiles.Xex()));
        // The template records the XEX's own SHA-256 as uppercase hex, so the hashes match; its
        // folder is template and its assets folder is data.
        request.Profile = Template(files, Sha256(TestFiles.Xex()));
        // The template redirects the output: the result is OUT/port.exe, and the XEX goes to data
        // rather than assets.
        Assert.Equal(files["OUT/port.exe"], files.Run(request));
        Assert.True(File.Exists(files["OUT/data/X.xex"]));
        // Log collects every line the tools reported; this one shows target port was linked.
        Assert.Contains(files.Log, line => line.Contains("[1/1] Linking CXX executable port.exe"));
    }

    [Fact]
    public void RequestsThatBreakTheRulesAreRefused() {
        using var files = new TestFiles();
        var xex = files.Write("X.xex", TestFiles.Xex());
        // A project name that begins with a digit is refused with ArgumentException.
        Assert.Contains("工程名须以英文字母开头", Assert.Throws<ArgumentException>(() => files.Run(files.Request(xex, name: "1bad"))).Message);

        var mismatched = files.Request(xex, "codegen");
        // A template whose recorded hash is not the XEX's is refused with InvalidDataException,
        // even for codegen alone.
        mismatched.Profile = Template(files, new string('0', 64));
        Assert.Contains("镜像入口与模板版本不匹配", Assert.Throws<InvalidDataException>(() => files.Run(mismatched)).Message);

        // An existing assets folder in OUT makes the build refuse with IOException.
        Directory.CreateDirectory(files["OUT/assets"]);
        Assert.Contains("输出根目录已有同名文件或目录", Assert.Throws<IOException>(() => files.Run(files.Request(xex))).Message);
        Directory.Delete(files["OUT/assets"]);
        // An existing game.exe is refused the same way; the assets folder was deleted first, so
        // only the exe clashes.
        files.Write("OUT/game.exe", "old");
        Assert.Contains("输出根目录已有同名文件或目录", Assert.Throws<IOException>(() => files.Run(files.Request(xex))).Message);
        // No assets folder reappears after the refusal, so the clash is caught before any asset is
        // written.
        Assert.False(Directory.Exists(files["OUT/assets"]));
    }

    [Fact]
    public void TheNinjaGaiden3TitlePicksTheBundledTemplate() {
        using var files = new TestFiles();
        // An XEX with this title ID is refused with IOException while profiles/ng3 does not exist.
        var xex = files.Write("X.xex", TestFiles.Xex(0x4B5607D4));
        Assert.Contains("缺少 NG3 专用模板", Assert.Throws<IOException>(() => files.Run(files.Request(xex, "codegen"))).Message);
        // A bundled template with a hash that does not match is refused with InvalidDataException.
        Template(files, new string('0', 64), "profiles/ng3");
        Assert.Contains("当前 NG3 镜像版本无法使用内置模板", Assert.Throws<InvalidDataException>(() => files.Run(files.Request(xex, "codegen"))).Message);
        // The bundled template keeps the assets where an automatic pick imports them.
        Template(files, Sha256(TestFiles.Xex(0x4B5607D4)), "profiles/ng3", "assets");
        // A full build from a bare XEX is refused with a request to import the complete image; the
        // codegen call below succeeds with the same input.
        Assert.Contains("请导入完整的 NG3 镜像", Assert.Throws<InvalidDataException>(() => files.Run(files.Request(xex))).Message);
        // With the matching bundled template, codegen copies port_manifest.toml into the project
        // and logs that the template was chosen by the image's fingerprint.
        var project = files.Run(files.Request(xex, "codegen"));
        Assert.True(File.Exists(Path.Combine(project, "port_manifest.toml")));
        Assert.Contains(files.Log, line => line.Contains("已按镜像指纹选择 NINJA GAIDEN 3 专用模板。"));
    }

    [Fact]
    public void CancelEndsTheRunningToolTree() {
        using var files = new TestFiles();
        var request = files.Request(files.Write("X.xex", TestFiles.Xex()), "codegen");
        // Setting Sdk to the test folder makes the pipeline run the shell script written at
        // sdk/bin/rexglue.exe as its tool.
        request.Sdk = files["sdk"];
        // The script starts a 60-second sleep in the background, writes its PID to the child file,
        // then waits, so the tool stays busy with a grandchild process.
        var tool = files.Write("sdk/bin/rexglue.exe", "#!/bin/sh\nsleep 60 &\necho $! > \"" + files["child"] + "\"\nwait\n");
        TestFiles.Execute("chmod", "+x \"" + tool + "\"");
        // The token fires after two seconds; without cancellation the run would last about a
        // minute.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var clock = Stopwatch.StartNew();
        Assert.ThrowsAny<OperationCanceledException>(() => files.Run(request, cancellation.Token));
        // Six seconds bounds the run: cancelling must end it promptly instead of waiting out the
        // sleep.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(6));
        var child = File.ReadAllText(files["child"]).Trim();
        // The grandchild must be gone from /proc or left only as a zombie (state Z), which shows
        // cancellation reached the whole process tree and not just the script.
        Assert.True(!File.Exists("/proc/" + child + "/stat") || File.ReadAllText("/proc/" + child + "/stat").Contains(") Z"));
    }

    [Fact]
    public void BatchModeRunsAStepAndRefusesUnknownOptions() {
        using var files = new TestFiles();
        // The batch command runs the launcher exe under mono with --batch, the input XEX, the
        // output root and the project name; each call appends its own options.
        var batch = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageRecompiler.exe") + "\" --batch \"" +
            files.Write("X.xex", TestFiles.Xex()) + "\" \"" + files["OUT"] + "\" game ";
        var codegen = TestFiles.Execute("mono", batch + "--step codegen");
        Assert.Equal(0, codegen.Code);
        // Batch mode reports progress on standard output; a line starting with the
        // codegen-complete message marks success.
        Assert.Contains(codegen.Output.Split('\n'), line => line.StartsWith("源码生成完成 "));
        var refused = TestFiles.Execute("mono", batch + "--nope x");
        // An unknown option gives exit code 1 and an error line naming the option.
        Assert.Equal((1, "未知参数 --nope"), (refused.Code, refused.Error.Trim()));
    }

    /// <summary>
    /// A template for target "port": its own manifest, CMakeLists.txt and app header, its assets
    /// folder and the artifact in the workspace's bin folder.
    /// </summary>
    private static string Template(TestFiles files, string sha256, string folder = "template", string assets = "data") {
        // xex_path and game_root both point into the assets folder, so the manifest looks for the
        // XEX where the template's assets setting places it.
        files.Write(folder + "/port_manifest.toml", "[project]\nname = \"port\"\nxex_path = \"" + assets + "/X.xex\"\ngame_root = \"" + assets + "\"\n");
        files.Write(folder + "/CMakeLists.txt", "project(port CXX)\ninclude(generated/rexglue.cmake)\nrexglue_setup_target(port GPU_PLUGINS xenos)\n");
        files.Write(folder + "/src/port_app.h", "#include <rex/rex_app.h>\n");
        // port.json holds the entry hash to match, the manifest name, the assets folder, the build
        // target, the artifact path inside the workspace, and the files copied into the project.
        return files.Write(folder + "/port.json", "{\"entrySha256\":\"" + sha256 + "\",\"manifest\":\"port_manifest.toml\",\"assets\":\"" + assets + "\"," +
            "\"target\":\"port\",\"artifact\":\"bin/port.exe\",\"files\":[\"port_manifest.toml\",\"CMakeLists.txt\",\"src\"]}");
    }

    private static string Sha256(byte[] data) {
        using var sha = SHA256.Create();
        // Each byte becomes two uppercase hex digits, 64 characters in all, which is the form
        // templates store.
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("X2")));
    }
}
