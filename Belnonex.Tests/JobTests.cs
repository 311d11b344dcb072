/*
 * Runs the installer against the catalog server fixture: loading and validating the catalog,
 * installing, pausing and resuming, cancelling and discarding, uninstalling, translating text,
 * resuming a download by range, and refusing folders it did not make. Each test installs into its
 * own new temp folder and gets its games from a fresh catalog load, so changing a Game or Part
 * stays local.
 */
using Belnonex.Installation;

namespace Belnonex.Tests;

public class JobTests(Server server) : IClassFixture<Server>
{
    readonly Installer engine = new(Installer.CreateHttp());

    [Fact]
    public async Task LoadsBothGamesAndRefusesTotalsThatDoNotAddUp()
    {
        var catalog = await engine.LoadAsync(server.Catalog, default);
        Assert.Equal(["ragnarok", "pandaria"], catalog.Games.Select(g => g.Id));
        // A game's InstalledBytes is the sum of its parts' UnpackedBytes; one extra byte breaks
        // that sum, and Validate is expected to refuse it.
        catalog.Games[0].Parts[0].UnpackedBytes++;
        Assert.Throws<InvalidDataException>(() => Installer.Validate(catalog));
    }

    [Fact]
    public async Task InstallsEveryArchiveIntoTheGameFolder()
    {
        var root = Server.Temp(); var game = await server.Game("ragnarok"); var reports = new Reports();
        var target = await engine.InstallAsync(server.Catalog, game, root, reports, default);
        Assert.Equal(Path.Combine(root, "Ragnarok"), target);
        // Exact text, trailing newline included, of a file from the server's ragnarok sample
        // folder, so the bytes came through zipping and extraction unchanged.
        Assert.Equal("Stand-in French launcher: a sample file of the catalog server stand-in.\n", File.ReadAllText(Path.Combine(target, "Ragnarok_FR.exe")));
        Assert.True(File.Exists(Path.Combine(target, "AI", "USER_AI", "AI.lua")));
        Assert.True(Installer.IsInstalled(target, game));
        Assert.Equal("ragnarok", GameMaintenance.TryReadInstalled(target)?.Game.Id);
        // The catalog splits each game's files into two archives, so details run up to Archive 2/2
        // and the last report reaches 100.
        Assert.Equal(100, reports[^1].Percent);
        Assert.Contains(reports, p => p.Detail == "Archive 2/2");
    }

    [Fact]
    public async Task PausedInstallResumesWithoutFetchingFinishedArchives()
    {
        var root = Server.Temp(); var game = await server.Game("ragnarok"); var recorder = new Recorder(); var resumable = new Installer(new HttpClient(recorder));
        using var pause = new CancellationTokenSource();
        // Cancelling once the second archive is reported leaves the first archive finished and the
        // second one interrupted.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => resumable.InstallAsync(server.Catalog, game, root, new Reports(p => { if (p.Detail == "Archive 2/2") pause.Cancel(); }), pause.Token));
        Assert.True(GameMaintenance.HasIncomplete(root, game));
        Assert.False(Installer.IsInstalled(Installer.Target(root, game), game));
        recorder.Seen.Clear();
        var target = await resumable.InstallAsync(server.Catalog, game, root, null, default);
        Assert.True(Installer.IsInstalled(target, game));
        // The first archive, finished before the pause, is not downloaded again.
        Assert.DoesNotContain(recorder.Seen, s => s.Contains("ragnarok-1.zip"));
        Assert.False(GameMaintenance.HasIncomplete(root, game));
    }

    [Fact]
    public async Task CancelledInstallIsDiscarded()
    {
        var root = Server.Temp(); var game = await server.Game("pandaria");
        // The token is cancelled from the start, yet an incomplete install is expected to remain
        // until DiscardAsync removes it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.InstallAsync(server.Catalog, game, root, null, new CancellationToken(true)));
        Assert.True(GameMaintenance.HasIncomplete(root, game));
        await GameMaintenance.DiscardAsync(root, game);
        Assert.False(GameMaintenance.HasIncomplete(root, game));
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public async Task UninstallKeepsPersonalFoldersOnlyWhenAsked()
    {
        var game = await server.Game("pandaria"); var reports = new Reports();
        var kept = await engine.InstallAsync(server.Catalog, game, Server.Temp(), null, default);
        var gone = await engine.InstallAsync(server.Catalog, game, Server.Temp(), null, default);
        await GameMaintenance.UninstallAsync(kept, true, reports);
        // With keep set, the sample's Interface/readme.txt is the only file left in the folder.
        Assert.Equal([Path.Combine(kept, "Interface", "readme.txt")], Directory.GetFiles(kept, "*", SearchOption.AllDirectories));
        Assert.Equal(100, reports[^1].Percent);
        await GameMaintenance.UninstallAsync(gone, false);
        Assert.False(Directory.Exists(gone));
    }

    [Fact]
    public void EnglishTranslatesWindowAndEngineText()
    {
        // A lambda, so each exception is made after the SetLanguage call before it; 1572864 bytes
        // is 1.5 × 1024 × 1024, or 1.5 MB and 1,5 Mo.
        var space = () => new IOException("Espace insuffisant. Il faut encore environ " + Format.Size(1572864) + " disponibles.");
        try
        {
            // The language is set through a static call, so the finally block puts French back
            // even when an assertion fails.
            UiText.SetLanguage("en");
            Assert.Equal("Connecting to the Belnonex-Online server…", UiText.Translate("Connexion au serveur MidaTra…"));
            Assert.Equal("Extracting archive 1/2", UiText.Translate("Extraction de l'archive 1/2"));
            Assert.Equal("Invalid file path: a/..", UiText.Error(new InvalidDataException("Chemin de fichier incorrect : a/..")));
            Assert.Equal("Not enough space. About 1.5 MB of free space is still required.", UiText.Error(space()));
            UiText.SetLanguage("fr");
            Assert.Equal("Connexion au serveur MidaTra…", UiText.Translate("Connexion au serveur MidaTra…"));
            Assert.Equal("Espace insuffisant. Il faut encore environ 1,5 Mo disponibles.", UiText.Error(space()));
        }
        finally { UiText.SetLanguage("fr"); }
    }

    [Fact]
    public async Task DownloadResumesWithRangeAndRefusesAHashMismatch()
    {
        var part = (await server.Game("pandaria")).Parts[0]; var uri = new Uri(server.Catalog, part.Path); var file = Path.Combine(Server.Temp(), "a.part");
        var whole = await new HttpClient().GetByteArrayAsync(uri);
        // The first 100 bytes make a partial download to resume.
        File.WriteAllBytes(file, whole[..100]);
        var recorder = new Recorder();
        await new Installer(new HttpClient(recorder)).DownloadAsync(uri, part, file, null, default);
        Assert.Equal(whole, File.ReadAllBytes(file));
        // Exactly one request, asking from byte 100 and answered 206 Partial Content, so only the
        // rest was fetched.
        Assert.Equal([$"/{part.Path} bytes=100- 206"], recorder.Seen);
        // The complete file no longer matches this hash; the check must throw and delete the file
        // rather than keep it.
        part.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.DownloadAsync(uri, part, file, null, default));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task InstallRefusesFoldersItDoesNotOwn()
    {
        var game = await server.Game("pandaria"); var full = Server.Temp(); var staged = Server.Temp();
        // A game folder and a staging folder that already hold content the installer did not put
        // there.
        Directory.CreateDirectory(Path.Combine(full, "Pandaria", "old"));
        Directory.CreateDirectory(Path.Combine(staged, "Pandaria.belnonex-installing", "old"));
        await Assert.ThrowsAsync<IOException>(() => engine.InstallAsync(server.Catalog, game, full, null, default));
        await Assert.ThrowsAsync<IOException>(() => engine.InstallAsync(server.Catalog, game, staged, null, default));
        Assert.False(GameMaintenance.HasIncomplete(staged, game));
    }
}
