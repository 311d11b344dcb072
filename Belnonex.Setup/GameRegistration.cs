/*
 * Writes and removes the per-user Windows uninstall entry of an installed game. The entry's
 * command starts this installer with "--uninstall FOLDER", which opens UninstallWindow alone.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Belnonex.Installation;

namespace Belnonex.Setup;

public static class GameRegistration
{
    private const string Entries = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MidaTra-";
    /// <summary>
    /// A null installer means this program's own path. The folder must hold a recognised install.
    /// </summary>
    public static void Register(string target, string? installer)
    {
        var managed = GameMaintenance.ReadInstalled(target);
        installer ??= Environment.ProcessPath;
        if (installer == null || !File.Exists(installer)) throw new FileNotFoundException("Installateur introuvable.");
        using var key = Registry.CurrentUser.CreateSubKey(Entries + managed.Game.Id);
        key.SetValue("DisplayName", managed.Game.Name); key.SetValue("DisplayVersion", managed.Game.Version); key.SetValue("Publisher", "MidaTra");
        key.SetValue("InstallLocation", managed.Target); key.SetValue("DisplayIcon", SafePath.Resolve(managed.Target, managed.Game.Launcher));
        key.SetValue("UninstallString", $"\"{installer}\" --uninstall \"{managed.Target}\"");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
    public static void Unregister(string gameId) => Registry.CurrentUser.DeleteSubKeyTree(Entries + gameId, false);
}
