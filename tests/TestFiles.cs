using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ImageRecompiler.Tests;

/// <summary>
/// Inputs the tests make: XEX entries, XDVDFS images and GOD packages, in a folder removed after
/// the test.
/// </summary>
internal sealed class TestFiles : IDisposable {
    public readonly string Root = Path.Combine(Path.GetTempPath(), "recomp-tests-" + Guid.NewGuid().ToString("N"));
    public readonly ConcurrentQueue<string> Log = new();

    public TestFiles() => Directory.CreateDirectory(Root);
    public void Dispose() => Directory.Delete(Root, true);
    public string this[string relative] => Path.Combine(Root, relative);

    public string Write(string relative, byte[] data) {
        var path = this[relative];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// An XEX2 header whose execution-info field holds the title ID, then some code bytes.
    /// </summary>
    public static byte[] Xex(uint titleId = 0x12345678) {
        var data = new byte[0x180];
        void Put(int offset, uint value) { for (int i = 0; i < 4; i++) data[offset + i] = (byte)(value >> (24 - 8 * i)); }
        Encoding.ASCII.GetBytes("XEX2").CopyTo(data, 0);
        Put(8, 0x100); Put(20, 1); Put(24, 0x00040006); Put(28, 32);
        Put(32, 0x1E4D14B5); Put(36, 14); Put(44, titleId);
        for (int i = 0x100; i < data.Length; i++) data[i] = (byte)i;
        return data;
    }

    /// <summary>
    /// An XDVDFS volume at the start of the image: the root holds folder "game", which holds the
    /// given files, one sector each.
    /// </summary>
    public static byte[] Volume(params (string Name, byte[] Data)[] files) {
        const int sector = 2048;
        var image = new byte[(35 + files.Length) * sector];
        Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(image, 32 * sector);
        BitConverter.GetBytes(33).CopyTo(image, 32 * sector + 20);
        BitConverter.GetBytes(sector).CopyTo(image, 32 * sector + 24);
        int Entry(int offset, int first, int size, byte attributes, string name) {
            BitConverter.GetBytes(0).CopyTo(image, offset);
            BitConverter.GetBytes(first).CopyTo(image, offset + 4);
            BitConverter.GetBytes(size).CopyTo(image, offset + 8);
            image[offset + 12] = attributes; image[offset + 13] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(image, offset + 14);
            return (offset + 14 + name.Length + 3) & ~3;
        }
        for (int i = 33 * sector; i < 35 * sector; i++) image[i] = 0xFF;
        Entry(33 * sector, 34, sector, 0x10, "game");
        int next = 34 * sector;
        for (int i = 0; i < files.Length; i++) {
            int end = Entry(next, 35 + i, files[i].Data.Length, 0x20, files[i].Name);
            // The next entry is this one's right subtree, counted in 4-byte units.
            if (i + 1 < files.Length) BitConverter.GetBytes((ushort)((end - 34 * sector) / 4)).CopyTo(image, next + 2);
            next = end;
            files[i].Data.CopyTo(image, (35 + i) * sector);
        }
        return image;
    }

    /// <summary>
    /// A GOD package: a LIVE header and its .data folder, the volume split over two Data files.
    /// </summary>
    public string God(string relative, byte[] volume) {
        var header = Write(relative, Encoding.ASCII.GetBytes("LIVE"));
        Write(relative + ".data/Data0000", volume.Take(40000).ToArray());
        Write(relative + ".data/Data0001", volume.Skip(40000).ToArray());
        return header;
    }

    public BuildRequest Request(string input, string step = "build", string name = "game") {
        var request = BuildPipeline.Defaults(Root);
        request.Input = input; request.Output = this["OUT"]; request.Name = name; request.Step = step;
        return request;
    }

    public string Run(BuildRequest request, CancellationToken token = default) =>
        BuildPipeline.Run(request, Log.Enqueue, _ => { }, token);

    public static (int Code, string Output, string Error) Execute(string file, string arguments) {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
