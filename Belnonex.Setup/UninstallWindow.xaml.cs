/*
 * Uninstalls one game folder recognised by the installer: it shows the game and its folder, lets
 * the user keep personal files, deletes the game with progress, then removes the Windows uninstall
 * entry and the desktop shortcuts. Closing is refused while the files are being deleted.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Belnonex.Installation;

namespace Belnonex.Setup;

public partial class UninstallWindow : Window
{
    private readonly ManagedGame managed;
    private bool running;

    /// <summary>
    /// Throws when the folder is not an installed game, before any window is built.
    /// </summary>
    public UninstallWindow(string target)
    {
        managed = GameMaintenance.ReadInstalled(target); InitializeComponent();
        Resources["Locale0"] = L("Désinstallation Belnonex-Online"); Resources["Locale1"] = L("Les fichiers du jeu seront supprimés de ce dossier. L'autre jeu reste installé.");
        Resources["Locale2"] = L("Conserver les captures, réglages et extensions personnelles"); Resources["Locale3"] = L("Ferme le jeu et son patcher avant de continuer.");
        Resources["Locale4"] = L("Annuler"); Resources["Locale5"] = L("Désinstaller");
        HeadingText.Text = L("Désinstaller ") + managed.Game.Name; FolderText.Text = managed.Target; Closing += ClosingWindow;
    }
    private static string L(string text) => UiText.Translate(text);
    private void CloseWindow(object s, RoutedEventArgs e) => Close();
    private void ClosingWindow(object? s, CancelEventArgs e) => e.Cancel = running;
    private async void Uninstall(object s, RoutedEventArgs e)
    {
        running = true; UninstallButton.IsEnabled = false; CancelButton.IsEnabled = false; KeepBox.IsEnabled = false; StatusText.Text = L("Désinstallation en cours…");
        bool keep = KeepBox.IsChecked == true;
        try
        {
            var progress = new Progress<InstallProgress>(p => { StatusText.Text = L(p.Phase); ProgressBar.Value = p.Percent; DetailText.Text = p.Detail; });
            await GameMaintenance.UninstallAsync(managed.Target, keep, progress);
            string detail = keep ? L("Jeu désinstallé. Les données personnelles sont conservées dans le dossier indiqué.") : "";
            try { GameRegistration.Unregister(managed.Game.Id); DesktopLaunchers.Remove(managed.Target, null, managed.Game); }
            catch { detail = L("Les fichiers ont été supprimés, mais le raccourci ou l'entrée Windows n'a pas pu être retiré."); }
            StatusText.Text = L("Désinstallation terminée."); DetailText.Text = detail; ProgressBar.Value = 100; CancelButton.Content = L("Fermer");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StatusText.Text = L("Ferme le jeu et son patcher avant de désinstaller."); UninstallButton.IsEnabled = true; KeepBox.IsEnabled = true; }
        catch (Exception error) { StatusText.Text = UiText.Error(error); UninstallButton.IsEnabled = true; KeepBox.IsEnabled = true; }
        finally { running = false; CancelButton.IsEnabled = true; }
    }
}
