/*
 * Checks the import step, which unpacks a disc image into the assets folder that Run returns. Each
 * test builds a small XDVDFS volume holding default.xex and readme.txt, supplies it as an ISO or
 * as a split GOD package, and compares the unpacked files byte for byte. The last test covers
 * which folder and .data paths lead to a package and which inputs are refused.
 */
using System.IO;
using System.Text;
using Xunit;

namespace ImageRecompiler.Tests;

public class ImageImportTests {
    private static readonly byte[] Readme = Encoding.ASCII.GetBytes("disc readme");
    private static byte[] Disc() => TestFiles.Volume(("default.xex", TestFiles.Xex()), ("readme.txt", Readme));

    private static void AssertImported(string assets) {
        Assert.Equal(TestFiles.Xex(), File.ReadAllBytes(Path.Combine(assets, "default.xex")));
        Assert.Equal(Readme, File.ReadAllBytes(Path.Combine(assets, "readme.txt")));
    }

    [Fact]
    public void ImportUnpacksAnIso() {
        using var files = new TestFiles();
        AssertImported(files.Run(files.Request(files.Write("G.iso", Disc()), "import")));
    }

    [Fact]
    public void ImportUnpacksAGodPackage() {
        using var files = new TestFiles();
        // The volume is split over Data0000 and Data0001, so import has to join both parts.
        AssertImported(files.Run(files.Request(files.God("pkg/4D5307E6/00007000/0123ABCD", Disc()), "import")));
    }

    [Fact]
    public void ContainersAreResolvedOrRefused() {
        using var files = new TestFiles();
        var header = files.God("one/4D5307E6/00007000/0123ABCD", Disc());
        AssertImported(files.Run(files.Request(files["one"], "import")));
        // The folder holding a single package and the header's .data path both lead to the same
        // package.
        AssertImported(files.Run(files.Request(header + ".data", "import")));

        files.God("two/A/0123ABCD", Disc());
        files.God("two/B/4567CDEF", Disc());
        // A folder holding two packages is refused, because the package to use is unclear.
        Assert.Contains("目录内有多个 GOD 包", Assert.Throws<InvalidDataException>(() => files.Run(files.Request(files["two"], "import"))).Message);

        files.Write("orphan/Data.data/Data0000", Disc());
        Assert.Contains("找不到 .data 目录对应的 GOD 包头", Assert.Throws<InvalidDataException>(() => files.Run(files.Request(files["orphan/Data.data"], "import"))).Message);

        // 70000 zero bytes hold no volume, so the unpacker exits with code 1 and its message
        // reaches the log.
        var error = Assert.Throws<IOException>(() => files.Run(files.Request(files.Write("empty.iso", new byte[70000]), "import")));
        Assert.Contains("recomp-unpack.exe 退出码 1", error.Message);
        Assert.Contains(files.Log, line => line.Contains("no Xbox 360 XDVDFS volume"));
    }
}
