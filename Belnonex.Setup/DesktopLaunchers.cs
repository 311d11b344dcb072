/*
 * Makes and removes a game's desktop shortcuts through the WScript.Shell COM object, as
 * MainWindow.Shortcut does. Ragnarok has three, to its FR launcher, its EN launcher and its
 * patcher; another game has the one that MainWindow.Shortcut makes. A shortcut of the same name
 * that points outside the game folder is never rewritten or deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Belnonex.Installation;

namespace Belnonex.Setup;

public static class DesktopLaunchers
{
    public const string FrenchLauncher = "Ragnarok_FR.exe";
    public const string EnglishLauncher = "Ragnarok_EN.exe";
    private static (string Name, string File)[] Links(Game game) => game.Id == "ragnarok"
        ? [("MidaTra - Ragnarok FR", FrenchLauncher), ("MidaTra - Ragnarok EN", EnglishLauncher), ("MidaTra - Ragnarok", game.Launcher)]
        : [("MidaTra - Pandaria", game.Launcher)];
    private static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    /// <summary>
    /// A null desktop means the user's desktop folder, and a null game the one read from the folder.
    /// The other shortcuts are still made when one name is taken, and the method then throws.
    /// </summary>
    public static void Install(string target, string? desktop, Game? game)
    {
        game ??= GameMaintenance.ReadInstalled(target).Game; desktop ??= Desktop;
        var links = Links(game).Select(l => (Path: Path.Combine(desktop, l.Name + ".lnk"), File: SafePath.Resolve(target, l.File))).ToArray();
        if (links.Any(l => !File.Exists(l.File))) throw new FileNotFoundException("Les lanceurs FR, EN ou le patcher sont absents du dossier du jeu.");
        bool kept = false;
        WithShell(shell =>
        {
            foreach (var (path, file) in links)
            {
                if (File.Exists(path) && !PointsInto(shell, path, target)) { kept = true; continue; }
                Edit(shell, path, shortcut => { shortcut.TargetPath = file; shortcut.WorkingDirectory = target; shortcut.IconLocation = file + ",0"; shortcut.Save(); });
            }
        });
        if (kept) throw new IOException("Un autre fichier du même nom existe sur le Bureau. Il a été conservé.");
    }
    /// <summary>
    /// Deletes the game's shortcuts that point into the uninstalled folder.
    /// </summary>
    public static void Remove(string target, string? desktop, Game game)
    {
        desktop ??= Desktop;
        WithShell(shell =>
        {
            foreach (var (name, _) in Links(game))
            {
                var path = Path.Combine(desktop, name + ".lnk");
                if (File.Exists(path) && PointsInto(shell, path, target)) File.Delete(path);
            }
        });
    }
    private static bool PointsInto(object shell, string link, string target)
    {
        string path = ""; Edit(shell, link, shortcut => path = (string)shortcut.TargetPath);
        return path.StartsWith(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    private static void WithShell(Action<object> work)
    {
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new Exception("Création des raccourcis indisponible."))!;
        try { work(shell); }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
    private static void Edit(object shell, string link, Action<dynamic> work)
    {
        object? shortcut = null;
        try { shortcut = ((dynamic)shell).CreateShortcut(link); work(shortcut!); }
        finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); }
    }
}
