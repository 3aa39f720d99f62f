/*
 * Finds the tools a build needs: a rexglue SDK folder, a clang++ folder, an unpack executable, and
 * a matching pair of x64 include and lib lists. Each file lookup tries its candidates in a fixed
 * order, returns the first that exists, and returns "" when none does. DetectWindows tries sources
 * in this order: a custom sysroot (which must succeed), the current developer shell, each
 * installed MSVC paired with each Windows Kits root, then bundled sysroots under root. It throws
 * when all of them fail. Complete is the one acceptance test for every source. Versions lists
 * version-named subfolders newest first, so newer toolsets are tried first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ImageRecompiler
{
    /// <summary>
    /// Include and Lib hold semicolon-separated folder lists in the same form as the INCLUDE and
    /// LIB variables. Description is only a display label.
    /// </summary>
    internal sealed class WindowsBuildEnvironment
    {
        public string Include;
        public string Lib;
        public string Description;
    }

    internal static class Toolchain
    {
        /// <summary>
        /// Returns the folder that contains bin\rexglue.exe, not the path to the executable.
        /// </summary>
        public static string EmbeddedSdk(string root)
        {
            return FirstDirectoryWith(@"bin\rexglue.exe",
                Path.Combine(root, "toolchain", "rexglue"),
                Path.Combine(root, ".tools\\openNG2\\payload\\sdk"));
        }

        public static string CompilerBin(string root)
        {
            // A clang++ found on PATH is only the last candidate, so bundled copies under root
            // take precedence.
            string clang = FindOnPath("clang++.exe");
            return FirstDirectoryWith("clang++.exe",
                Path.Combine(root, "toolchain", "llvm", "bin"),
                Path.Combine(root, "toolchain", "bin"),
                string.IsNullOrEmpty(clang) ? null : Path.GetDirectoryName(clang));
        }

        /// <summary>
        /// sdk must not be null. An empty sdk makes the last candidate a path relative to the
        /// current directory.
        /// </summary>
        public static string Extractor(string root, string sdk)
        {
            return new[] {
                Path.Combine(root, "toolchain", "rexglue", "bin", "recomp-unpack.exe"),
                Path.Combine(root, "recomp-unpack.exe"),
                Path.Combine(root, "out\\recomp-launcher-tools\\recomp-unpack.exe"),
                Path.Combine(sdk, "bin", "recomp-unpack.exe")
            }.FirstOrDefault(File.Exists) ?? "";
        }

        public static string FindOnPath(string name)
        {
            // Entries are split on ';' only, then trimmed and stripped of surrounding quotes, so a
            // quoted entry with trailing spaces still matches.
            foreach (string raw in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string candidate = Path.Combine(raw.Trim().Trim('"'), name);
                // The first hit in PATH order wins, and it is returned as a full path.
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            return "";
        }

        public static string FindTool(string directory, string name)
        {
            // A copy in directory is preferred. An empty directory goes straight to the PATH
            // search.
            string local = string.IsNullOrEmpty(directory) ? "" : Path.Combine(directory, name);
            return File.Exists(local) ? local : FindOnPath(name);
        }

        private static string FirstDirectoryWith(string relative, params string[] directories)
        {
            // Null or blank candidates are skipped, which lets CompilerBin pass null when clang++
            // is not on PATH.
            return directories.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) &&
                File.Exists(Path.Combine(d, relative))) ?? "";
        }

        // Environment variables set by a developer shell win.  Only x64 is accepted.
        public static WindowsBuildEnvironment DetectWindows(string root, string customRoot)
        {
            // A custom root has no fallback: if it is incomplete, the method throws instead of
            // searching further.
            if (!string.IsNullOrWhiteSpace(customRoot))
            {
                WindowsBuildEnvironment custom = FromSysroot(customRoot);
                if (custom == null) throw new IOException("指定的 Windows SDK 目录缺少 MSVC 或 Windows x64 头文件／库。");
                return custom;
            }

            var active = new WindowsBuildEnvironment {
                Include = Environment.GetEnvironmentVariable("INCLUDE"),
                Lib = Environment.GetEnvironmentVariable("LIB"),
                Description = "当前 x64 开发者环境"
            };
            // The developer shell sets this variable; both "x64" and "amd64" count as x64.
            string arch = Environment.GetEnvironmentVariable("VSCMD_ARG_TGT_ARCH");
            bool activeX64 = string.Equals(arch, "x64", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arch, "amd64", StringComparison.OrdinalIgnoreCase);
            // When the architecture variable is unset, x64 is inferred if any LIB entry ends in an
            // "x64" folder; a trailing slash is trimmed first. If the variable holds another
            // value, no inference is made.
            if (string.IsNullOrEmpty(arch) && !string.IsNullOrEmpty(active.Lib))
            {
                activeX64 = active.Lib.Split(';').Any(path =>
                    string.Equals(Path.GetFileName(path.TrimEnd('\\', '/')), "x64", StringComparison.OrdinalIgnoreCase));
            }
            // An x64 shell is still skipped when Complete fails, and the search continues.
            if (activeX64 && Complete(active.Include, active.Lib)) return active;

            // Kits are deduplicated and copied into an array because InstalledKits can return the
            // same root several times and the list is walked once for every MSVC root.
            string[] kits = InstalledKits().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            IEnumerable<string> vcRoots = InstalledVc();
            // Each MSVC version is tried with every kit before the next MSVC version.
            foreach (string vc in vcRoots)
            {
                foreach (string kit in kits)
                {
                    WindowsBuildEnvironment candidate = FromDirectories(vc, kit);
                    if (candidate != null) return candidate;
                }
            }

            // Both sysroots use the layout VC\Tools\MSVC\<version> plus Windows Kits\10. The
            // toolchain folder is checked before .tools.
            WindowsBuildEnvironment portable = FromSysroot(Path.Combine(root, "toolchain", "windows-sdk")) ??
                FromSysroot(Path.Combine(root, ".tools", "winsdk"));
            if (portable != null) return portable;

            throw new IOException("找不到 MSVC x64 和 Windows SDK。" +
                "请在「工具链」打开微软编译组件下载，安装「使用 C++ 的桌面开发」后重新检测。");
        }

        private static WindowsBuildEnvironment FromSysroot(string root)
        {
            string vcBase = Path.Combine(root, @"VC\Tools\MSVC");
            string kitBase = Path.Combine(root, @"Windows Kits\10");
            // Newest MSVC first; the first version that pairs with a complete SDK wins.
            foreach (string vc in Versions(vcBase))
            {
                WindowsBuildEnvironment found = FromDirectories(vc, kitBase);
                if (found != null) return found;
            }
            return null;
        }

        private static WindowsBuildEnvironment FromDirectories(string vc, string kit)
        {
            // SDK versions come from Include\<version>, newest first. The Lib folder uses the same
            // version name.
            foreach (string include in Versions(Path.Combine(kit, "Include")))
            {
                string lib = Path.Combine(kit, "Lib", Path.GetFileName(include));
                // The MSVC include folder is always first. SDK header folders are added only if
                // they exist, while the lib folders are added as they are and Complete checks
                // them.
                IEnumerable<string> parts = new[] { Path.Combine(vc, "include") }
                    .Concat(new[] { "ucrt", "shared", "um", "winrt", "cppwinrt" }.Select(name => Path.Combine(include, name)).Where(Directory.Exists));
                string[] libraries = {
                    Path.Combine(vc, @"lib\x64"),
                    Path.Combine(lib, @"ucrt\x64"),
                    Path.Combine(lib, @"um\x64")
                };
                string includes = string.Join(";", parts);
                string libs = string.Join(";", libraries);
                if (Complete(includes, libs)) return new WindowsBuildEnvironment {
                    Include = includes,
                    Lib = libs,
                    Description = "MSVC " + Path.GetFileName(vc) + "  ·  Windows SDK " + Path.GetFileName(include)
                };
            }
            return null;
        }

        private static bool Complete(string include, string lib)
        {
            // Each required header or library may sit in any listed folder. Empty entries from
            // doubled separators are dropped.
            if (string.IsNullOrWhiteSpace(include) || string.IsNullOrWhiteSpace(lib)) return false;
            string[] headers = include.Split(';').Where(p => p.Length > 0).ToArray();
            string[] libraries = lib.Split(';').Where(p => p.Length > 0).ToArray();
            Func<string, bool> hasHeader = name => headers.Any(p => File.Exists(Path.Combine(p, name)));
            Func<string, bool> hasLibrary = name => libraries.Any(p => File.Exists(Path.Combine(p, name)));
            return new[] { "vcruntime.h", "corecrt.h", "windows.h", "winapifamily.h" }.All(hasHeader) &&
                new[] { "msvcrt.lib", "ucrt.lib", "kernel32.lib", "dxgi.lib", "d3d12.lib" }.All(hasLibrary);
        }

        private static IEnumerable<string> InstalledVc()
        {
            // VCToolsInstallDir already points at one versioned MSVC folder, so it is returned as
            // is. Trailing separators are trimmed so that Path.GetFileName in the Description
            // gives the version.
            foreach (string v in new[] { Environment.GetEnvironmentVariable("VCToolsInstallDir") })
                if (!string.IsNullOrWhiteSpace(v) && Directory.Exists(v))
                    yield return v.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Prefer a current Developer Command Prompt.  Otherwise ask vswhere.
            string instanceDir = Environment.GetEnvironmentVariable("VSINSTALLDIR");
            string vswhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft Visual Studio\Installer\vswhere.exe");

            // VSINSTALLDIR comes first, then the vswhere results, deduplicated case-insensitively.
            // Because this is an iterator, vswhere runs only if the caller keeps enumerating past
            // the first candidate.
            foreach (string root in new[] { instanceDir }.Concat(ReadVisualStudioLocations(vswhere))
                .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string msvc in Versions(Path.Combine(root, @"VC\Tools\MSVC"))) yield return msvc;
            }
        }

        private static string[] ReadVisualStudioLocations(string vswhere)
        {
            if (!File.Exists(vswhere)) return new string[0];
            try
            {
                // Asks for the install paths of all instances, prerelease included, that have the
                // x86/x64 VC tools, with UTF-8 output.
                var info = new ProcessStartInfo(vswhere,
                    "-products * -prerelease -requires Microsoft.VisualStudio.Component.VC.Tools.x86.x64 -property installationPath -utf8") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };
                using (var process = Process.Start(info))
                {
                    // Reading stdout starts before waiting for exit, so a full output pipe cannot
                    // stall the child process.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    // Waits up to 5 seconds for exit and 1 more second for the output. A timeout
                    // or a nonzero exit code gives an empty list; otherwise each output line is
                    // one install path.
                    if (process.WaitForExit(5000) && process.ExitCode == 0 && output.Wait(1000))
                        return output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (Win32Exception) { }
            return new string[0];
        }

        private static IEnumerable<string> InstalledKits()
        {
            string env = Environment.GetEnvironmentVariable("WindowsSdkDir");
            if (!string.IsNullOrWhiteSpace(env)) yield return env;

            // Both the 32-bit and 64-bit registry views are read, so a kit root registered in
            // either one is found.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows Kits\Installed Roots"))
            {
                string kitsRoot = key == null ? null : key.GetValue("KitsRoot10") as string;
                if (!string.IsNullOrWhiteSpace(kitsRoot)) yield return kitsRoot;
            }
            // The default folder is always returned last, even if it does not exist;
            // FromDirectories then finds no Include versions and returns null.
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits\\10");
        }

        /// <summary>
        /// Only subfolders whose names parse as a Version are kept, and they are compared
        /// numerically, so "14.40.1" sorts before "14.38.2" and a name like "latest" is dropped. A
        /// missing path gives an empty list.
        /// </summary>
        private static IEnumerable<string> Versions(string path)
        {
            if (!Directory.Exists(path)) return new string[0];
            return Directory.GetDirectories(path)
                .Select(p => new { Name = Path.GetFileName(p), Path = p })
                .Select(p => {
                    Version v;
                    return Version.TryParse(p.Name, out v) ? new { Version = v, p.Path } : null;
                })
                .Where(p => p != null).OrderByDescending(p => p.Version).Select(p => p.Path);
        }
    }
}
