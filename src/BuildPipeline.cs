/*
 * Turns a user-chosen Xbox 360 disc image, GOD package, XEX file or unpacked folder into a ReXGlue
 * project, and optionally into a compiled Windows x64 executable. Run validates every input first
 * and resolves the container, SDK, toolchain and template profile. It then creates a unique
 * timestamped workspace with a build.log and imports the assets, unpacking or copying them into
 * the workspace's project folder. Depending on the chosen step, it stops after import, after
 * ReXGlue code generation, or runs CMake and Ninja and hands the result to PublishBuild.
 * PublishBuild stages the EXE, DLLs and assets and moves them into the output root, moving the EXE
 * last. All copying goes through CopyFile and CopyDirectory, which refuse reparse points and
 * honour the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ImageRecompiler {
internal static class BuildPipeline {
    /// <summary>
    /// Shared by the log writer and every rewritten file, so generated text never starts with a
    /// byte-order mark.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// One letter followed by up to 39 letters, digits or underscores, so names are 1 to 40
    /// characters long; it checks both the project name and a profile's build target.
    /// </summary>
    static readonly Regex Identifier = new Regex("^[A-Za-z][A-Za-z0-9_]{0,39}$");
    static readonly Regex Hash = new Regex("^[a-fA-F0-9]{64}$");

    /// <summary>
    /// The SDK path is resolved before the extractor because the extractor's fallback location
    /// depends on it; each RECOMP_* environment variable, when set, replaces the bundled default.
    /// </summary>
    public static BuildRequest Defaults(string home = null) {
        home = home ?? AppDomain.CurrentDomain.BaseDirectory;
        var sdk = Setting("RECOMP_SDK", Toolchain.EmbeddedSdk(home));
        return new BuildRequest {
            Home = home, Output = home, Name = "recomp_project",
            Sdk = sdk, Tools = Setting("RECOMP_LLVM_BIN", Toolchain.CompilerBin(home)),
            WindowsSdk = Setting("RECOMP_WINDOWS_SDK", ""),
            Extractor = Setting("RECOMP_UNPACKER", Toolchain.Extractor(home, sdk)),
            Input = "", Profile = ""
        };
    }

    static string Setting(string key, string fallback) {
        return Environment.GetEnvironmentVariable(key) ?? fallback;
    }

    /// <summary>
    /// Returns the asset directory for "import", the project directory for "codegen" and the
    /// published EXE path for "build". Every argument check runs before anything is written to
    /// disk.
    /// </summary>
    public static string Run(BuildRequest request, Action<string> report, Action<string> workspaceReady, CancellationToken token, Action<string> stageChanged = null) {
        if (!Identifier.IsMatch(request.Name))
            throw new ArgumentException("工程名须以英文字母开头，只使用字母、数字或下划线，最多 40 个字符。");
        if (request.Step != "build" && request.Step != "codegen" && request.Step != "import")
            throw new ArgumentException("请选择有效的任务。");
        var input = Absolute(request.Input, "请选择镜像或 XEX。");
        var output = Absolute(request.Output, "请选择输出目录。");
        if (!(File.Exists(input) || Directory.Exists(input)))
            throw new IOException("找不到输入文件或目录。");
        // An output folder inside the input folder would end up inside the folder being scanned
        // and copied.
        if (Directory.Exists(input) && IsWithin(output, input))
            throw new IOException("输出目录须放在输入目录之外。");

        // A null result means no unpacker run is needed: the input is a plain XEX, a folder with
        // default.xex, or an already unpacked tree.
        var container = ResolveContainer(input, token);
        var unpacker = container == null ? null : RequireFile(request.Extractor, "缺少 recomp-unpack.exe 镜像解包模块。");
        // Import only unpacks, so it needs neither the SDK nor rexglue.exe; only "build" resolves
        // the compiler toolchain.
        var sdk = request.Step == "import" ? null : Absolute(request.Sdk, "请选择 ReXGlue SDK 目录。");
        var rexglue = sdk == null ? null : RequireFile(Path.Combine(sdk, @"bin\rexglue.exe"), "SDK 缺少 bin/rexglue.exe。");
        var tools = request.Step == "build" ? BuildTools.Resolve(request) : null;
        var profilePath = string.IsNullOrWhiteSpace(request.Profile) ? null : RequireFile(request.Profile, "找不到所选模板配置。");
        var profile = profilePath == null ? null : ReadProfile(profilePath);
        // A template only makes sense when code is generated, so it is rejected for the
        // import-only step.
        if (profile != null && request.Step == "import") throw new ArgumentException("仅解包时请选择空模板。");
        if (profilePath != null && IsWithin(output, Path.GetDirectoryName(profilePath)))
            throw new IOException("输出目录须放在模板目录之外。");
        Directory.CreateDirectory(output);
        // Reject an existing asset directory in the output before an
        // expensive build.
        string assetPath = profile == null ? "assets" : profile.assets;
        // Under also rejects a profile asset path that is rooted or escapes the output, so a bad
        // profile fails here before any workspace exists.
        if (request.Step == "build") RequireVacant(Under(output, assetPath));
        // The second timestamp plus eight GUID hex digits keep two runs started in the same second
        // from sharing a workspace.
        string workspace = Path.Combine(output, "out", "recomp-builds",
            request.Name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(workspace);
        // Reported before the log opens, so a caller can locate the workspace even if opening the
        // log fails.
        workspaceReady(workspace);
        string log = Path.Combine(workspace, "build.log");
        using (var file = new StreamWriter(log, false, Utf8) { AutoFlush = true }) {
            var gate = new object();
            // Process output arrives on separate stdout and stderr threads, so the file write is
            // serialized under gate; report is called after the lock is released.
            Action<string> write = line => { lock (gate) file.WriteLine(line); report(line); };
            Action<string> stage = line => { write(line); if (stageChanged != null) stageChanged(line); };
            try {
                write("输入 " + input); write("工作目录 " + workspace);
                if (tools != null) write(tools.Platform);
                var work = Path.Combine(workspace, "import");
                var project = Path.Combine(workspace, "project");
                Directory.CreateDirectory(work); Directory.CreateDirectory(project);
                var assets = Under(project, assetPath);
                stage("正在导入镜像资源…");
                string entry;
                if (container != null) {
                    write("读取镜像并解包…");
                    // The unpacker receives a mode word ("god" or "iso"), the container path and
                    // the import folder as three quoted arguments.
                    RunProcess(unpacker, new[] { IsGodHeader(container) ? "god" : "iso", container, work }, workspace, null, write, token);
                    string found = FindEntrypoint(work, token);
                    var source = Path.GetDirectoryName(found);
                    Directory.CreateDirectory(Path.GetDirectoryName(assets));
                    // The unpacked folder holding the entry is moved, not copied, so its sibling
                    // files become the asset root.
                    Directory.Move(source, assets);
                    entry = Path.Combine(assets, Path.GetFileName(found));
                } else if (File.Exists(input)) {
                    ValidateXex(input);
                    Directory.CreateDirectory(assets);
                    entry = Path.Combine(assets, Path.GetFileName(input));
                    // A lone XEX becomes the only file in the asset folder; CopyFile's CreateNew
                    // mode fails if it already exists.
                    CopyFile(input, entry, token);
                } else {
                    var found = FindEntrypoint(input, token);
                    write("复制解包文件…");
                    CopyDirectory(Path.GetDirectoryName(found), assets, token);
                    entry = Path.Combine(assets, Path.GetFileName(found));
                }
                // Checked again after import because the container and folder branches only
                // located a file named default.xex.
                ValidateXex(entry);
                string hash;
                // The hex digest has no separators, for example "AB12…" with 64 characters,
                // matching the Hash pattern used for profiles.
                using (var stream = File.OpenRead(entry)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                write("入口 " + Path.GetFileName(entry) + "    SHA-256 " + hash);
                // titleId stays 0 when the entry is not XEX2 or lacks the execution-info field,
                // which keeps the automatic template choice below from firing.
                uint titleId;
                var identity = ReadImageIdentity(entry, out titleId);
                if (identity != null) write(identity);
                if (request.Step == "import") {
                    write("解包完成 " + assets);
                    return assets;
                }
                // Without a chosen template, pick the bundled NG3 port for
                // its title ID and require the matching entry checksum.
                if (profile == null && titleId == 0x4B5607D4u) {
                    profilePath = RequireFile(Path.Combine(request.Home, "profiles", "ng3", "port.json"),
                        "缺少 NG3 专用模板。请完整解压启动器包。");
                    profile = ReadProfile(profilePath);
                    if (!hash.Equals(profile.entrySha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("当前 NG3 镜像版本无法使用内置模板。需要 Media ID 1E4D14B5、版本 0.0.0.14 的原始镜像，或为当前版本选择匹配的模板。");
                    // Build needs the full game data beside the entry, so a bare XEX can still
                    // reach codegen with this template but not build.
                    if (request.Step == "build" && (!Directory.Exists(Path.Combine(assets, "gamedata"))
                        || !File.Exists(Path.Combine(assets, "common.lnk"))))
                        throw new InvalidDataException("请导入完整的 NG3 镜像或完整解包目录，单独的 XEX 缺少游戏资源。");
                    write("已按镜像指纹选择 NINJA GAIDEN 3 专用模板。");
                }
                if (request.Step == "build") {
                    string artifactName = profile == null ? request.Name + ".exe" : Path.GetFileName(profile.artifact);
                    // Checked before code generation so an existing EXE of the same name fails
                    // fast rather than after compiling.
                    RequireVacant(Path.Combine(output, artifactName));
                }
                string manifest;
                if (profile == null) {
                    write("创建 ReXGlue 工程…");
                    manifest = Path.Combine(project, request.Name + "_manifest.toml");
                    // The XEX path and game root are given relative to the project, so the
                    // generated manifest does not depend on the workspace location.
                    RunProcess(rexglue, new[] { "init", "--project-name", request.Name,
                        "--xex-path", Path.Combine("assets", Path.GetFileName(entry)), "--game-root", "assets" }, project, null, write, token);
                    // Must run after init and before codegen, because it patches the files init
                    // has just generated.
                    ConfigureStarter(project, request.Name);
                } else {
                    // A user-chosen template must match the exact entry hash as well; a different
                    // build of the same title is rejected.
                    if (!hash.Equals(profile.entrySha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("镜像入口与模板版本不匹配。预期 SHA-256 " + profile.entrySha256);
                    string configDir = Path.GetDirectoryName(profilePath);
                    // Each listed path is resolved twice through Under, once against the template
                    // folder and once against the project, so neither side can escape its root.
                    foreach (var relative in profile.files) {
                        var source = Under(configDir, relative);
                        var destination = Under(project, relative);
                        // Keep every template file disjoint from the
                        // imported asset directory.
                        if (IsWithin(destination, assets) || IsWithin(assets, destination))
                            throw new InvalidDataException("模板文件列表与镜像资源目录重叠。");
                        // A template entry containing the output folder would copy the new
                        // workspace into itself.
                        if (IsWithin(output, source)) throw new InvalidDataException("模板文件列表包含输出目录。");
                        if (Directory.Exists(source)) CopyDirectory(source, destination, token);
                        else CopyFile(source, destination, token);
                    }
                    manifest = Under(project, profile.manifest);
                }
                RequireFile(manifest, "工程没有生成所需的 manifest。");
                stage("正在生成 C++ 源码…");
                var relManifest = manifest.Substring(project.Length + 1);
                RunProcess(rexglue, new[] { "codegen", relManifest, "--ignore-stamp" }, project, null, write, token);
                // This is a no-op when generated/rexglue.cmake is absent or already uses the
                // relative form.
                UseRelativeCodegenPath(project, relManifest);
                if (request.Step == "codegen") {
                    write("源码生成完成 " + project);
                    return project;
                }

                var build = Path.Combine(workspace, "build");
                var bin = Path.Combine(workspace, "bin");
                // Each element is quoted separately by RunProcess, so paths with spaces stay
                // single arguments; CmakePath turns backslashes into forward slashes for CMake.
                var args = new List<string> {
                    "-S", project, "-B", build, "-G", "Ninja",
                    "-DCMAKE_BUILD_TYPE=RelWithDebInfo",
                    "-DCMAKE_PREFIX_PATH=" + CmakePath(sdk),
                    "-DCMAKE_CXX_COMPILER=" + CmakePath(tools.Clang),
                    "-DCMAKE_CXX_COMPILER_TARGET=x86_64-pc-windows-msvc",
                    "-DCMAKE_C_COMPILER=" + CmakePath(tools.ClangC),
                    "-DCMAKE_C_COMPILER_TARGET=x86_64-pc-windows-msvc",
                    "-DCMAKE_LINKER=" + CmakePath(tools.Linker),
                    "-DCMAKE_MT=" + CmakePath(tools.Mt), "-DCMAKE_RC_COMPILER=" + CmakePath(tools.Rc),
                    "-DCMAKE_MAKE_PROGRAM=" + CmakePath(tools.Ninja),
                    "-DCMAKE_EXE_LINKER_FLAGS=-fuse-ld=lld", "-DCMAKE_SHARED_LINKER_FLAGS=-fuse-ld=lld",
                    "-DCMAKE_TRY_COMPILE_CONFIGURATION=Release",
                    // Keep optimizations and NDEBUG for the RelWithDebInfo
                    // configuration.
                    "-DCMAKE_CXX_FLAGS_RELWITHDEBINFO=-O1 -DNDEBUG",
                    "-DREXGLUE_RECOMP_DEBUG_INFO=none",
                    "-DCMAKE_RUNTIME_OUTPUT_DIRECTORY=" + CmakePath(bin)
                };
                stage("正在配置 Windows x64 工程…");
                // tools.Env supplies INCLUDE, LIB and, when a tool folder is set, a PATH with that
                // folder first.
                RunProcess(tools.Cmake, args, project, tools.Env, write, token);
                var buildArgs = new List<string> { "--build", build, "--parallel", request.Jobs.ToString(CultureInfo.InvariantCulture) };
                // Without a template the default target is built; with one, only the profile's
                // named target is built.
                if (profile != null) { buildArgs.Add("--target"); buildArgs.Add(profile.target); }
                stage("正在编译 Windows x64 程序…");
                RunProcess(tools.Cmake, buildArgs, project, tools.Env, write, token);
                // A template's artifact path is relative to the workspace, while a starter
                // project's EXE is looked for in bin first, then in the build folder.
                var artifact = profile == null ? LocateArtifact(bin, build, request.Name) : Under(workspace, profile.artifact);
                RequireFile(artifact, "编译完成，但找不到配置指定的 EXE。请查看编译日志。");
                // Copy the SDK's optional AMD FidelityFX runtime libraries
                // beside the EXE.
                foreach (var optional in new[] { "amd_fidelityfx_dx12.dll", "amd_fidelityfx_vk.dll" }) {
                    var source = Path.Combine(sdk, "bin", optional);
                    var destination = Path.Combine(Path.GetDirectoryName(artifact), optional);
                    // An existing file beside the EXE is left in place, and a missing library in
                    // the SDK is skipped.
                    if (File.Exists(source) && !File.Exists(destination)) CopyFile(source, destination, token);
                }
                // Reapply the relative codegen path after the build.
                UseRelativeCodegenPath(project, relManifest);
                stage("正在发布 EXE 和运行文件…");
                var packaged = PublishBuild(output, workspace, artifact, assets, assetPath, token);
                write("生成成功 " + packaged);
                return packaged;
            } catch (Exception ex) {
                // The exception is rethrown unchanged after logging, and the using block still
                // flushes and closes build.log.
                write(ex is OperationCanceledException ? "任务已取消。" : "失败 " + ex.Message);
                throw;
            }
        }
    }

    // Package the EXE with its DLLs and assets. The staged entries are moved
    // into the output directory one by one; on failure the moved entries are
    // moved back.
    internal static string PublishBuild(string output, string workspace, string artifact,
            string assets, string assetPath, CancellationToken token) {
        // Keep a private staging directory so cancellation cannot leave a
        // loadable EXE half-copied into the chosen output directory.
        var stage = Path.Combine(workspace, "publish-" + Guid.NewGuid().ToString("N"));
        // The template's artifact path could name any file, so only a .exe is published.
        string artifactName = Path.GetFileName(artifact);
        if (!Path.GetExtension(artifactName).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("模板指定的成品必须是 EXE。");
        CopyDirectory(assets, Under(stage, assetPath), token);
        // Only DLLs directly beside the artifact are packaged, not those in subfolders.
        foreach (var dll in Directory.EnumerateFiles(Path.GetDirectoryName(artifact), "*.dll"))
            CopyFile(dll, Path.Combine(stage, Path.GetFileName(dll)), token);
        string stagedExe = Path.Combine(stage, artifactName);
        CopyFile(artifact, stagedExe, token);

        // The staged EXE is taken out of the listing and appended, so it is moved after all of its
        // DLLs and assets.
        var entries = Directory.GetFileSystemEntries(stage)
            .Where(path => !path.Equals(stagedExe, StringComparison.OrdinalIgnoreCase))
            .Concat(new[] { stagedExe }).ToArray();
        // Every name is checked before the first move, so a clash never leaves a partly published
        // output.
        foreach (var entry in entries) RequireVacant(Path.Combine(output, Path.GetFileName(entry)));
        token.ThrowIfCancellationRequested();

        // Publish the EXE last; roll back the moved entries if a move fails.
        var published = new Stack<string>();
        try {
            foreach (var entry in entries) {
                MovePublishedEntry(entry, Path.Combine(output, Path.GetFileName(entry)));
                // Pushed only after a successful move, so rollback touches only entries that
                // actually reached the output.
                published.Push(entry);
            }
        } catch {
            // Stack enumeration runs newest first, so entries return to staging in reverse order
            // of publication.
            foreach (var restored in published)
                MovePublishedEntry(Path.Combine(output, Path.GetFileName(restored)), restored);
            throw;
        }
        // The non-recursive delete succeeds only because every staged entry has been moved out.
        Directory.Delete(stage);
        return Path.Combine(output, artifactName);
    }


    static void MovePublishedEntry(string source, string destination) {
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
    }

    /// <summary>
    /// Used for the asset folder, the EXE name and every published entry; the message carries the
    /// conflicting path on its own line.
    /// </summary>
    static void RequireVacant(string path) {
        if (File.Exists(path) || Directory.Exists(path))
            throw new IOException("输出根目录已有同名文件或目录。请选择其他输出目录。" + Environment.NewLine + path);
    }

    /// <summary>
    /// Returns the file to unpack, or null when the input can be used directly; it throws for a
    /// file of unknown type or an ambiguous folder.
    /// </summary>
    static string ResolveContainer(string input, CancellationToken token) {
        if (File.Exists(input)) {
            string extension = Path.GetExtension(input);
            if (extension.Equals(".xex", StringComparison.OrdinalIgnoreCase)) return null;
            if (extension.Equals(".iso", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".xiso", StringComparison.OrdinalIgnoreCase))
                return input;
            // A header with no extension is accepted only when IsGodHeader finds its .data folder
            // and a known signature.
            if (IsGodHeader(input)) return input;
            throw new InvalidDataException("请选择 ISO、GOD 包头或 XEX。GOD 的 Data0000 等分片属于包头旁的 .data 目录。");
        }

        string name = Path.GetFileName(input);
        if (name.EndsWith(".data", StringComparison.OrdinalIgnoreCase)) {
            // Cuts the five characters of ".data", so "Game.data" points to the header file "Game"
            // beside it.
            string candidate = input.Substring(0, input.Length - 5);
            if (IsGodHeader(candidate)) return candidate;
            throw new InvalidDataException("找不到 .data 目录对应的 GOD 包头。");
        }
        // A folder already holding default.xex at its top counts as unpacked, even if it also
        // contains GOD packages.
        if (File.Exists(Path.Combine(input, "default.xex"))) return null;
        var candidates = SafeDirectories(input, token)
            .Where(path => path.EndsWith(".data", StringComparison.OrdinalIgnoreCase))
            .Select(path => path.Substring(0, path.Length - 5))
            .Where(IsGodHeader).Take(2).ToArray();
        if (candidates.Length > 1) throw new InvalidDataException("目录内有多个 GOD 包，请直接选择要导入的包头文件。");
        return candidates.Length == 1 ? candidates[0] : null;
    }

    static bool IsGodHeader(string path) {
        // Both parts of a GOD package must exist: the header file and the sibling folder named
        // after it with ".data" added.
        if (!File.Exists(path) || !Directory.Exists(path + ".data")) return false;
        string signature = Signature(path);
        return signature == "LIVE" || signature == "PIRS" || signature == "CON ";
    }

    static string Signature(string path) {
        using (var stream = File.OpenRead(path)) {
            byte[] bytes = new byte[4];
            // A file shorter than four bytes yields an empty string, which matches none of the
            // accepted signatures.
            return stream.Read(bytes, 0, 4) == 4 ? Encoding.ASCII.GetString(bytes) : "";
        }
    }

    static void ValidateXex(string path) {
        string signature = Signature(path);
        // 24 bytes is the smallest size that still holds the header fields ReadImageIdentity reads
        // at offsets 8 and 20.
        if (new FileInfo(path).Length < 24 || (signature != "XEX1" && signature != "XEX2"))
            throw new InvalidDataException("文件不是有效的 Xbox 360 XEX 入口。");
    }

    /// <summary>
    /// XEX1 entries pass ValidateXex but get no identity here: the method returns null and leaves
    /// titleId at 0.
    /// </summary>
    static string ReadImageIdentity(string path, out uint titleId) {
        titleId = 0;
        using (var reader = new BinaryReader(File.OpenRead(path))) {
            if (ReadBig32(reader) != 0x58455832) return null;  // XEX2
            reader.BaseStream.Position = 8;
            uint headerSize = ReadBig32(reader);
            reader.BaseStream.Position = 20;
            uint fields = ReadBig32(reader);
            // Optional fields start at offset 24 with 8 bytes each, so 3 fields need a header of
            // at least 48 bytes; the 64-bit product prevents a huge field count from overflowing.
            if (headerSize > reader.BaseStream.Length || 24 + fields * 8ul > headerSize) return null;
            for (uint i = 0; i < fields; i++) {
                uint key = ReadBig32(reader), value = ReadBig32(reader);
                // XEX_HEADER_EXECUTION_INFO.TitleID
                if (key == 0x00040006 && value + 24ul <= headerSize) {
                    reader.BaseStream.Position = value;
                    uint media = ReadBig32(reader), version = ReadBig32(reader);
                    ReadBig32(reader);
                    titleId = ReadBig32(reader);
                    // The version word is split into 4, 4, 16 and 8 bits, so 0x2000400E prints as
                    // 2.0.64.14.
                    return string.Format(CultureInfo.InvariantCulture,
                        "Title ID {0:X8}  ·  Media ID {1:X8}  ·  版本 {2}.{3}.{4}.{5}",
                        titleId, media, version >> 28, (version >> 24) & 0xF,
                        (version >> 8) & 0xFFFF, version & 0xFF);
                }
            }
            return null;
        }
    }

    static uint ReadBig32(BinaryReader reader) {
        uint value = reader.ReadUInt32();
        // Reverses the byte order of a little-endian read: bytes 01 02 03 04 read as 0x04030201
        // and return as 0x01020304.
        return (value >> 24) | ((value >> 8) & 0x0000FF00) | ((value & 0x0000FF00) << 8) | (value << 24);
    }

    static void ConfigureStarter(string project, string name) {
        // Patch the generated ReXGlue application header and CMake target.
        string appHeader = Path.Combine(project, "src", name + "_app.h");
        string cmake = Path.Combine(project, "CMakeLists.txt");
        string header = File.ReadAllText(appHeader);
        string build = File.ReadAllText(cmake);
        string target = "rexglue_setup_target(" + name + ")";
        // Both exact marker strings must be present; an SDK whose init output differs is rejected
        // rather than half patched.
        if (!header.Contains("// void OnConfigurePaths(rex::PathConfig& paths) override {}") || !build.Contains(target))
            throw new InvalidDataException("当前 SDK 的工程模板版本不兼容，请使用对应的移植模板。");
        // Adds the headers that the injected path, runtime and input code relies on, keeping the
        // original include first.
        header = header.Replace("#include <rex/rex_app.h>", "#include <rex/rex_app.h>\n#include <rex/filesystem.h>\n#include <rex/runtime.h>\n#include <rex/system/interfaces/input.h>");
        header = header.Replace("// void OnConfigurePaths(rex::PathConfig& paths) override {}",
            "void OnConfigurePaths(rex::PathConfig& paths) override {\r\n" +
            "    if (!paths.game_data_root.empty()) return;\r\n" +
            "    auto directory = rex::filesystem::GetExecutableFolder();\r\n" +
            // The launcher publishes the executable, DLLs and assets as
            // siblings. Also allow the composite layout's project/assets.
            "    for (;;) {\r\n" +
            "      std::error_code error;\r\n" +
            "      auto direct = directory / \"assets\";\r\n" +
            "      if (std::filesystem::is_directory(direct, error)) {\r\n" +
            "        paths.game_data_root = direct;\r\n        return;\r\n      }\r\n" +
            "      auto sibling = directory / \"project\" / \"assets\";\r\n" +
            "      if (std::filesystem::is_directory(sibling, error)) {\r\n" +
            "        paths.game_data_root = sibling;\r\n        return;\r\n      }\r\n" +
            "      auto parent = directory.parent_path();\r\n" +
            "      if (parent == directory || parent.empty()) return;\r\n      directory = parent;\r\n    }\r\n  }\r\n\r\n" +
            // Select the xenos GPU plugin when none was configured.
            "  void OnPreSetup(rex::RuntimeConfig& config) override {\r\n" +
            "    if (!config.tool_mode && !config.graphics && config.gpu_plugin.empty()) {\r\n" +
            "      config.gpu_plugin = \"xenos\";\r\n    }\r\n  }\r\n\r\n" +
            "  void OnShutdown() override {\r\n" +
            "    // This SDK tears down the window before the runtime. Detach input while\r\n" +
            "    // its window is still valid so natural guest exit can finish normally.\r\n" +
            "    if (runtime() && runtime()->input_system()) runtime()->input_system()->Shutdown();\r\n" +
            "  }");
        File.WriteAllText(appHeader, header, Utf8);
        // The same target call is rewritten to enable the xenos GPU plugin, matching the default
        // chosen in OnPreSetup.
        File.WriteAllText(cmake, build.Replace(target, "rexglue_setup_target(" + name + " GPU_PLUGINS xenos)"), Utf8);
    }

    static void UseRelativeCodegenPath(string project, string manifest) {
        string cmakeRules = Path.Combine(project, "generated", "rexglue.cmake");
        if (!File.Exists(cmakeRules)) return;
        // Built from the manifest path relative to the project, for example "codegen
        // ${CMAKE_CURRENT_SOURCE_DIR}/demo_manifest.toml".
        string absolute = "COMMAND $<TARGET_FILE:rex::rexglue> codegen ${CMAKE_CURRENT_SOURCE_DIR}/" + CmakePath(manifest);
        string text = File.ReadAllText(cmakeRules);
        if (!text.Contains(absolute)) return;
        // The replacement quotes the manifest path so that a name containing spaces stays a single
        // codegen argument.
        File.WriteAllText(cmakeRules, text.Replace(absolute,
            "COMMAND $<TARGET_FILE:rex::rexglue> codegen \"" + CmakePath(manifest) + "\""), Utf8);
    }

    /// <summary>
    /// A default.xex at the top wins; otherwise exactly one must exist in the ordinary subfolders,
    /// and Take(2) stops after the second match.
    /// </summary>
    static string FindEntrypoint(string directory, CancellationToken token) {
        string direct = Path.Combine(directory, "default.xex");
        if (File.Exists(direct)) return direct;
        var matches = SafeDirectories(directory, token)
            .Select(path => Path.Combine(path, "default.xex")).Where(File.Exists).Take(2).ToArray();
        if (matches.Length == 1) return matches[0];
        throw new InvalidDataException(matches.Length == 0
            ? "没有找到 default.xex。可以直接选择其他名称的 XEX 入口。"
            : "找到多个 default.xex，请单独选择对应的游戏文件夹。");
    }

    /// <summary>
    /// Lazy depth-first walk over a stack: each folder is yielded before its children are queued,
    /// and cancellation is checked before each folder is listed.
    /// </summary>
    static IEnumerable<string> SafeDirectories(string root, CancellationToken token) {
        EnsureOrdinary(root);
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0) {
            token.ThrowIfCancellationRequested();
            // Do not traverse a preserved GOD data directory while auditing the
            // host's ordinary entrypoint candidates, or huge data sets freeze.
            foreach (var candidate in Directory.EnumerateDirectories(pending.Pop())) {
                // Links and junctions are neither yielded nor entered, so the walk cannot leave
                // the chosen tree or loop.
                if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) continue;
                yield return candidate;
                // A .data folder is still yielded, so ResolveContainer can match GOD headers, but
                // its contents are never listed.
                if (!candidate.EndsWith(".data", StringComparison.OrdinalIgnoreCase)) pending.Push(candidate);
            }
        }
    }

    sealed class BuildTools {
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        public string Cmake, Ninja, Clang, ClangC, Linker, Mt, Rc, Platform;
        /// <summary>
        /// Each of the seven tools must resolve to an existing file or Resolve throws with that
        /// tool's name.
        /// </summary>
        public static BuildTools Resolve(BuildRequest request) {
            string tools = request.Tools ?? "";
            var result = new BuildTools {
                Cmake = Tool(tools, "cmake.exe"), Ninja = Tool(tools, "ninja.exe"),
                Clang = Tool(tools, "clang++.exe"), ClangC = Tool(tools, "clang.exe"),
                Linker = Tool(tools, "lld-link.exe"), Mt = Tool(tools, "llvm-mt.exe"), Rc = Tool(tools, "llvm-rc.exe")
            };
            // The tool folder goes first on PATH, so programs CMake launches by name prefer the
            // toolchain's copies.
            if (!string.IsNullOrEmpty(tools)) result.Env["PATH"] = tools + ";" + (Environment.GetEnvironmentVariable("PATH") ?? "");
            var win = Toolchain.DetectWindows(request.Home, request.WindowsSdk);
            result.Platform = win.Description;
            result.Env["INCLUDE"] = win.Include;
            result.Env["LIB"] = win.Lib;
            return result;
        }
        static string Tool(string directory, string name) { return RequireFile(Toolchain.FindTool(directory, name), "工具链内找不到 " + name + "。"); }
    }

    static PortProfile ReadProfile(string path) {
        var profile = new JavaScriptSerializer().Deserialize<PortProfile>(File.ReadAllText(path));
        // Null fields are treated as empty strings, so a missing hash or target fails the pattern
        // check instead of throwing a null reference error.
        if (profile == null || !Hash.IsMatch(profile.entrySha256 ?? "") || !Identifier.IsMatch(profile.target ?? "")
            || string.IsNullOrWhiteSpace(profile.manifest) || string.IsNullOrWhiteSpace(profile.assets)
            || string.IsNullOrWhiteSpace(profile.artifact) || profile.files == null || profile.files.Length == 0)
            throw new InvalidDataException("模板配置缺少入口哈希、manifest、资源目录、构建目标、EXE 路径或文件列表。");
        return profile;
    }

    static string Under(string parent, string relative) {
        // A colon is refused as well, which also blocks drive-relative forms such as "D:x" that
        // Path.IsPathRooted does not flag.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":"))
            throw new InvalidDataException("模板路径必须是相对于工程的路径。");
        var path = Path.GetFullPath(Path.Combine(parent, relative));
        // "../x" resolves outside the parent and "." resolves to the parent itself; both are
        // refused, so the result is always a strict descendant.
        if (!IsWithin(path, parent) || path.Equals(parent, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("模板路径超出了工程目录。");
        return path;
    }

    static string Absolute(string path, string error) {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(error);
        // Surrounding whitespace is trimmed before the path is made absolute against the current
        // directory.
        return Path.GetFullPath(path.Trim());
    }

    internal static bool IsWithin(string path, string parent) {
        // Trailing separators are removed and the prefix test appends one, so C:\out2 is not
        // inside C:\out, while C:\out counts as within itself.
        parent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar);
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        return path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // Packaging assets are regular files and directories only. Accepting a
    // symbolic link would let a stale or user-provided layout redirect the
    // copy elsewhere on disk.
    static void EnsureOrdinary(string path) {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("输入含符号链接或目录联接 " + path);
    }

    /// <summary>
    /// Every nested file and folder passes EnsureOrdinary, so a link anywhere in the tree aborts
    /// the whole copy.
    /// </summary>
    static void CopyDirectory(string source, string destination, CancellationToken token) {
        EnsureOrdinary(source);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source)) CopyFile(file, Path.Combine(destination, Path.GetFileName(file)), token);
        foreach (var directory in Directory.EnumerateDirectories(source)) CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)), token);
    }

    static void CopyFile(string source, string destination, CancellationToken token) {
        EnsureOrdinary(source);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // Copies in 1 MiB chunks, checking cancellation before each write; CreateNew makes an
        // existing destination an IOException rather than an overwrite.
        var buffer = new byte[1024 * 1024];
        using (var input = File.OpenRead(source)) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) {
            int read; while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
        }
    }

    static string RequireFile(string path, string error) {
        path = Absolute(path, error);
        if (!File.Exists(path)) throw new IOException(error);
        return path;
    }

    static string CmakePath(string path) { return path.Replace('\\', '/'); }

    /// <summary>
    /// bin is checked first because the configure step sets CMAKE_RUNTIME_OUTPUT_DIRECTORY to it.
    /// </summary>
    static string LocateArtifact(string bin, string build, string name) {
        var inBin = Path.Combine(bin, name + ".exe"); if (File.Exists(inBin)) return inBin;
        var inBuild = Path.Combine(build, name + ".exe"); if (File.Exists(inBuild)) return inBuild;
        throw new IOException("编译器没有在输出目录生成 " + name + ".exe。");
    }

    /// <summary>
    /// Applies Windows command-line quoting: a\"b becomes "a\\\"b", and a trailing backslash is
    /// doubled, so C:\a b\ becomes "C:\a b\\".
    /// </summary>
    static string Quote(string arg) {
        var b = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in arg) {
            if (c == '\\') { slashes++; continue; }
            // Backslashes are literal unless a quote follows; before a quote they are doubled and
            // one more escapes the quote itself.
            b.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            b.Append(c); slashes = 0;
        }
        return b.Append('\\', slashes * 2).Append('"').ToString();
    }

    static void RunProcess(string exe, IEnumerable<string> arguments, string cwd,
            IDictionary<string, string> env, Action<string> write, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // UseShellExecute must be false for output redirection and for the EnvironmentVariables
        // changes below to take effect.
        var start = new ProcessStartInfo(exe, string.Join(" ", arguments.Select(Quote))) {
            WorkingDirectory = cwd, CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8
        };
        // Process environment variables are case-insensitive on Windows.
        // Removing ReXGlue's generic REX_* namespace prevents compiler/CMake
        // paths from being overridden by SDK runtime configuration.
        var overrides = start.EnvironmentVariables.Keys.Cast<string>()
            .Where(key => key.StartsWith("REX_", StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var key in overrides) start.EnvironmentVariables.Remove(key);
        if (env != null)
            foreach (var entry in env) start.EnvironmentVariables[entry.Key] = entry.Value;
        using (var process = new Process { StartInfo = start }) {
            process.OutputDataReceived += (object sender, DataReceivedEventArgs e) => { if (e.Data != null) write(e.Data); };
            process.ErrorDataReceived += (object sender, DataReceivedEventArgs e) => { if (e.Data != null) write(e.Data); };
            // Closing stdin right away gives the child end-of-input instead of letting it wait for
            // console input.
            process.Start(); process.StandardInput.Close();
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            while (!process.WaitForExit(150)) {
                // Timeout-aware polling keeps cancellation prompt without an
                // uninterrupted blocking wait. Kill the entire process tree.
                if (token.IsCancellationRequested) {
                    var kill = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                        "/PID " + process.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true });
                    using (kill) kill.WaitForExit();
                    // Give the killed tree a bounded wait, then kill the
                    // process directly.
                    if (process.WaitForExit(5000)) break;
                    process.Kill(); break;
                }
            }
            // The untimed wait also lets the asynchronous readers finish delivering output;
            // cancellation is checked before the exit code, so a killed tool reports cancellation,
            // not failure.
            process.WaitForExit(); token.ThrowIfCancellationRequested();
            if (process.ExitCode != 0) throw new IOException(Path.GetFileName(exe) + " 退出码 " + process.ExitCode + "。详情见 build.log。");
        }
    }
}
}
