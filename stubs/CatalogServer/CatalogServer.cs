/*
 * Stand-in for the game download server, which can't be had here: it is not part of the installer.
 * Build packs each sample game folder shipped beside it (ragnarok/, pandaria/) into two zip
 * archives and computes the catalog from them; StartAsync serves catalog.json and the archives
 * over plain http on 127.0.0.1, with HTTP Range support from ASP.NET Core's static files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Belnonex.Installation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace Belnonex.Stubs;

public static class CatalogServer
{
    static readonly (string Id, string Name, string Folder, string Launcher)[] Games =
        [("ragnarok", "Ragnarok", "Ragnarok", "RagnarokPatcher.exe"), ("pandaria", "Pandaria", "Pandaria", "PandariaPatcher.exe")];

    /// <summary>Writes the archives and catalog.json of every sample game into output.</summary>
    public static Catalog Build(string output)
    {
        var catalog = new Catalog();
        foreach (var (id, name, folder, launcher) in Games)
        {
            var source = Path.Combine(AppContext.BaseDirectory, id);
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
            var game = new Game { Id = id, Name = name, Folder = folder, Launcher = launcher, Version = "1.0", FileCount = files.Length };
            foreach (var chunk in files.Chunk((files.Length + 1) / 2))
            {
                var part = new Part { Path = $"{id}-{game.Parts.Count + 1}.zip", Files = chunk.Length };
                var archive = Path.Combine(output, part.Path);
                using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                    foreach (var file in chunk)
                    {
                        zip.CreateEntryFromFile(file, Path.GetRelativePath(source, file).Replace('\\', '/'));
                        part.UnpackedBytes += new FileInfo(file).Length;
                    }
                part.Bytes = new FileInfo(archive).Length;
                part.Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(archive)));
                game.InstalledBytes += part.UnpackedBytes;
                game.Parts.Add(part);
            }
            catalog.Games.Add(game);
        }
        File.WriteAllText(Path.Combine(output, "catalog.json"), JsonSerializer.Serialize(catalog, Format.Json));
        return catalog;
    }

    /// <summary>Builds into a new temp folder and serves it on 127.0.0.1:port (0 picks a free port).</summary>
    public static async Task<WebApplication> StartAsync(int port)
    {
        var output = Directory.CreateTempSubdirectory("catalog-server-").FullName;
        Build(output);
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = output }).Build();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(output), ServeUnknownFileTypes = true });
        await app.StartAsync();
        return app;
    }
}
