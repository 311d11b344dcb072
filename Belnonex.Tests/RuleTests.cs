/*
 * Checks the installer's rules on input without any download: how SafePath resolves relative
 * paths, how extraction compares an archive with its Part, which catalog URIs are allowed, and
 * which game fields catalog validation accepts.
 */
using System.IO.Compression;
using Belnonex.Installation;

namespace Belnonex.Tests;

public class RuleTests
{
    /// <summary>
    /// Cases: empty, a parent step, a rooted path, a backslash, a drive-relative path, a reserved
    /// device name, a segment ending in a dot, and the installer's state file name.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("a/../b")]
    [InlineData("/etc")]
    [InlineData("a\\b")]
    [InlineData("C:x")]
    [InlineData("COM1.log")]
    [InlineData("data./x")]
    [InlineData(".belnonex-state.json")]
    public void SafePathRefusesPathsThatLeaveTheRootOrReachInstallerFiles(string relative) => Assert.Throws<InvalidDataException>(() => SafePath.Resolve(Server.Temp(), relative));

    [Fact]
    public void SafePathResolvesPlainPathsAndRefusesLinks()
    {
        var root = Server.Temp();
        Assert.Equal(Path.Combine(root, "data", "x.grf"), SafePath.Resolve(root, "data/x.grf"));
        // A symbolic link inside the root leading out of it; resolving through it is expected to
        // fail with IOException, not InvalidDataException.
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
        Assert.Throws<IOException>(() => SafePath.Resolve(root, "link/x.grf"));
    }

    /// <summary>
    /// The mode sits in the high 16 bits of ExternalAttributes as a Unix mode: 0xA1FF is a symbolic
    /// link, 0x81A4 a regular file 0644. The other cases give a size of 4 for the 5 bytes of hello,
    /// two files for one entry, and a name leaving the stage.
    /// </summary>
    [Theory]
    [InlineData("a.txt", 0xA1FF, 5, 1)]
    [InlineData("a.txt", 0x81A4, 4, 1)]
    [InlineData("a.txt", 0x81A4, 5, 2)]
    [InlineData("../a.txt", 0x81A4, 5, 1)]
    public async Task ExtractRefusesLinksAndContentsThatDoNotMatchTheCatalog(string name, int mode, long unpacked, int files)
    {
        var root = Server.Temp(); var archive = Path.Combine(root, "a.zip"); var stage = Directory.CreateDirectory(Path.Combine(root, "stage")).FullName;
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) { var entry = zip.CreateEntry(name); entry.ExternalAttributes = mode << 16; using var data = entry.Open(); data.Write("hello"u8); }
        await Assert.ThrowsAsync<InvalidDataException>(() => Installer.ExtractAsync(archive, stage, new Part { UnpackedBytes = unpacked, Files = files }, null, default));
        Assert.DoesNotContain(Directory.EnumerateFiles(stage), p => p.EndsWith(".belnonex-part"));
    }

    [Theory]
    [InlineData("https://games-site.example/downloads/installer/catalog.json", true)]
    [InlineData("http://localhost:5080/catalog.json", true)]
    [InlineData("http://games-site.example/downloads/installer/catalog.json", false)]
    [InlineData("https://user@games-site.example/downloads/installer/catalog.json", false)]
    public void ValidateUriAllowsHttpsOrLoopbackWithoutUserInfo(string uri, bool allowed)
    {
        var error = Record.Exception(() => Installer.ValidateUri(new Uri(uri)));
        if (allowed) Assert.Null(error); else Assert.IsType<InvalidDataException>(error);
    }

    public static TheoryData<Action<Game>> BrokenGames => new() { g => g.Id = "Pandaria", g => g.Folder = "Games/Pandaria", g => g.Launcher = "Patcher.bat", g => g.Parts.Add(g.Parts[0]), g => g.Parts[0].Sha256 = "ABC" };

    [Theory]
    [MemberData(nameof(BrokenGames))]
    public void CatalogValidationRefusesBrokenGames(Action<Game> breakGame)
    {
        // A consistent game, InstalledBytes and FileCount matching its single part, validated
        // first so each failure below comes from the one changed field.
        var game = new Game { Id = "pandaria", Name = "Pandaria", Folder = "Pandaria", Launcher = "Patcher.exe", Version = "1.0", InstalledBytes = 5, FileCount = 1, Parts = [new() { Path = "pandaria-1.zip", Sha256 = new string('a', 64), Bytes = 9, UnpackedBytes = 5, Files = 1 }] };
        Installer.Validate(new() { Games = [game] });
        breakGame(game);
        Assert.Throws<InvalidDataException>(() => Installer.Validate(new() { Games = [game] }));
    }
}
