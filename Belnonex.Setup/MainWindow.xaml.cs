/*
 * Runs the installer window: it loads a game catalog over HTTP, shows the selected game's state in
 * the chosen folder, and runs one install at a time on a background task, with progress posted
 * back to the UI thread. One CancellationTokenSource, `installation`, serves both Pause and
 * Cancel, and `discardRequested` decides whether a cancellation keeps the downloaded archives or
 * deletes them. The flags `installation`, `loading` and `cleaning` block Refresh, Choose and the
 * buttons, so the display is not rewritten during an operation. After a successful install the
 * folder is registered for uninstall, shortcuts are added if asked, and the patcher can be
 * launched. Closing during an install pauses it first and waits for it to stop.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Belnonex.Installation;

namespace Belnonex.Setup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created in the constructor around the same HttpClient as `http`, so catalog and archive
    /// downloads share one client.
    /// </summary>
    private readonly Installer engine;
    private readonly HttpClient http = Installer.CreateHttp();
    /// <summary>
    /// Taken from the argument after "--catalog", otherwise the default address. It is fixed for
    /// the window's lifetime and passed to both LoadAsync and InstallAsync.
    /// </summary>
    private readonly Uri catalogUri;
    /// <summary>
    /// When supplied, this replaces the Yes/No message box in ConfirmDiscard, and returning false
    /// aborts the cancel.
    /// </summary>
    private readonly Func<bool>? confirmDiscard;
    private readonly bool registerExisting;
    /// <summary>
    /// Targets registered during this session, compared case-insensitively so two spellings of one
    /// path register once. OpenUninstaller removes an entry so the folder can be registered again
    /// after a reinstall.
    /// </summary>
    private readonly HashSet<string> registered = new(StringComparer.OrdinalIgnoreCase);
    private Catalog? catalog;
    /// <summary>
    /// Non-null only while Install runs. Cancelling it means a pause unless discardRequested is
    /// also set.
    /// </summary>
    private CancellationTokenSource? installation;
    private string selected = "ragnarok";
    private bool loading;
    private string? completedTarget;
    private Game? completedGame;
    /// <summary>
    /// Set only by CancelInstallation and reset at the start of each Install. It tells Install's
    /// cancellation handlers to delete files instead of keeping them.
    /// </summary>
    private bool discardRequested;
    /// <summary>
    /// True while files are being deleted. It blocks selection, install, pause, cancel and closing
    /// the window.
    /// </summary>
    private bool cleaning;
    /// <summary>
    /// Makes sure ClosingWindow starts only one CloseAfterPause loop, however many close attempts
    /// arrive.
    /// </summary>
    private bool closePending;

    /// <summary>
    /// ApplyLanguage runs after InitializeComponent so the DynamicResource bindings pick up
    /// translated text. With "--catalog" as the last argument, the title still gets the test suffix
    /// but the default address is used. The catalog is fetched once the window has loaded.
    /// </summary>
    public MainWindow(bool registerExisting = true, Func<bool>? confirmDiscard = null) { this.confirmDiscard = confirmDiscard; this.registerExisting = registerExisting; InitializeComponent(); ApplyLanguage(); engine = new Installer(http); string[] arguments = Environment.GetCommandLineArgs(); var local = Array.IndexOf(arguments, "--catalog"); if (local >= 0) Title += L(" · Test local"); catalogUri = new(local >= 0 && local + 1 < arguments.Length ? arguments[local + 1] : "https://games-site.example/downloads/installer/catalog.json"); FolderBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidaTra", "Games"); Loaded += async (_, _) => await LoadCatalog(); Closing += ClosingWindow; }
    private static string L(string text) => UiText.Translate(text);
    /// <summary>
    /// Fills the resource keys that the markup binds with DynamicResource, passing each French
    /// source string through UiText.Translate.
    /// </summary>
    private void ApplyLanguage()
    {
        Resources["UninstallLabel"] = L("Désinstaller"); Resources["CancelLabel"] = L("Annuler l’installation");
        Resources["Locale0"] = L("MidaTra · Installer un jeu"); Resources["Locale1"] = L("DEUX UNIVERS. UNE COMMUNAUTÉ."); Resources["Locale2"] = L("INSTALLATION WINDOWS");
        Resources["Locale3"] = L("Choisis ton aventure."); Resources["Locale4"] = L("Installe ton jeu, puis retrouve son patcher habituel pour jouer et faire les mises à jour.");
        Resources["Locale5"] = L("✓ SÉLECTIONNÉ"); Resources["Locale6"] = L("Midgard t'attend."); Resources["Locale7"] = L("Client complet · environ 9,7 Go");
        Resources["Locale8"] = L("✓ SÉLECTIONNÉ"); Resources["Locale9"] = L("Client complet · environ 31,1 Go"); Resources["Locale10"] = L("Dossier des jeux");
        Resources["Locale11"] = L("Parcourir…"); Resources["Locale12"] = L("Raccourci sur le Bureau"); Resources["Locale13"] = L("Ouvrir le patcher après installation");
        Resources["Locale14"] = L("Connexion au serveur MidaTra…"); Resources["Locale15"] = L("Ton jeu sera prêt à recevoir les mises à jour de son patcher.");
        Resources["Locale16"] = L("Le téléchargement peut être interrompu puis repris."); Resources["Locale17"] = L("Installer Ragnarok");}
    /// <summary>
    /// Null until the catalog loads, and also when the catalog has no entry with the selected id.
    /// </summary>
    private Game? Current => catalog?.Games.FirstOrDefault(g => g.Id == selected);
    /// <summary>
    /// Ignored during an install or cleanup so the target cannot change under a running job. It
    /// highlights the chosen card, dims the other, and clears the earlier completion state and
    /// progress.
    /// </summary>
    private void Choose(string id) { if (installation != null || cleaning) return; selected = id; RoCard.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(id == "ragnarok" ? "#EFC56F" : "#344153")); WowCard.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(id == "pandaria" ? "#EFC56F" : "#344153")); RoSelected.Visibility = id == "ragnarok" ? Visibility.Visible : Visibility.Hidden; WowSelected.Visibility = id == "pandaria" ? Visibility.Visible : Visibility.Hidden; completedTarget = null; completedGame = null; ProgressBar.Value = 0; PercentText.Text = ""; Refresh(); }
    private void SelectRagnarok(object s, MouseButtonEventArgs e) => Choose("ragnarok"); private void SelectPandaria(object s, MouseButtonEventArgs e) => Choose("pandaria");
    /// <summary>
    /// Each card's Tag holds its game id, so Enter or Space selects the same way a mouse click
    /// does.
    /// </summary>
    private void CardKeyDown(object s, KeyEventArgs e) { if (e.Key is Key.Enter or Key.Space) { Choose((string)((FrameworkElement)s).Tag); e.Handled = true; } }
    /// <summary>
    /// Guards against the event arriving before TargetHint exists.
    /// </summary>
    private void FolderChanged(object s, TextChangedEventArgs e) { if (TargetHint != null) Refresh(); }
    private void Refresh()
    {
        // Returns early while loading, installing or cleaning so progress text is not overwritten.
        // Before the catalog loads, the folder name falls back to "Ragnarok" or "Pandaria" so the
        // on-disk checks still work.
        if (installation != null || loading || cleaning) return; ShortcutBox.Content = L(selected == "ragnarok" ? "FR, EN et patcher sur le Bureau" : "Raccourci sur le Bureau"); string folderName = Current?.Folder ?? (selected == "ragnarok" ? "Ragnarok" : "Pandaria"); UninstallButton.Visibility = Visibility.Hidden; CancelButton.Visibility = Visibility.Hidden; CancelButton.IsEnabled = true;
        try
        {
            // Any exception from resolving or reading the folder lands in the catch below and
            // shows only the invalid-folder hint.
            string target = SafePath.Resolve(FolderBox.Text, folderName);
            TargetHint.Text = L("Installation : ") + target;
            ManagedGame? installed = GameMaintenance.TryReadInstalled(target);
            // Uninstall is offered only when the install found on disk belongs to the selected
            // game.
            if (installed?.Game.Id == selected)
            {
                UninstallButton.Visibility = Visibility.Visible;
                // An existing install found on disk is registered at most once per target each
                // session. A failed attempt is not added to `registered`, so a later Refresh
                // retries it.
                if (registerExisting && !registered.Contains(target))
                {
                    string registrationWarning = TryRegister(target);
                    if (registrationWarning.Length > 0) FooterText.Text = registrationWarning;
                }
            }
            // Prefers the catalog entry and otherwise the game recorded in the installed folder,
            // so leftover partial files can be cancelled without the catalog.
            Game? pending = Current ?? installed?.Game;
            if (pending != null && GameMaintenance.HasIncomplete(FolderBox.Text, pending)) CancelButton.Visibility = Visibility.Visible;
        }
        catch { TargetHint.Text = L("Choisis un dossier d'installation valide."); }
        // With no catalog, the install button becomes a retry, and Install then calls LoadCatalog.
        if (catalog == null) { InstallButton.Content = L("Réessayer la connexion"); InstallButton.IsEnabled = true; return; } var game = Current;
        if (game == null) { InstallButton.Content = L("Jeu indisponible"); InstallButton.IsEnabled = false; return; }
        try
        {
            var target = Installer.Target(FolderBox.Text, game); bool installed = Installer.IsInstalled(target, game);
            // There are three states: installed shows "open patcher"; a sibling folder ending in
            // ".belnonex-installing" shows "resume" (for example C:\Games\Ragnarok checks
            // C:\Games\Ragnarok.belnonex-installing); otherwise it shows "install".
            InstallButton.Content = installed ? L("Ouvrir le patcher") : Directory.Exists(target + ".belnonex-installing") ? L("Reprendre l'installation") : L("Installer ") + (selected == "ragnarok" ? "Ragnarok" : "Pandaria");
            StatusText.Text = installed ? game.Name + L(" est installé.") : L("Prêt à installer ") + game.Name;
            DetailText.Text = installed ? L("Les prochaines mises à jour passent par le patcher du jeu.") : Format.Size(game.Parts.Sum(p => p.Bytes)) + L(" à télécharger · ") + Format.Size(game.InstalledBytes) + L(" une fois installé");
            InstallButton.IsEnabled = true;
        }
        catch { InstallButton.Content = L("Installer"); InstallButton.IsEnabled = false; DetailText.Text = L("Choisis un dossier d'installation valide."); }
    }
    /// <summary>
    /// Collects failures as warning text instead of throwing, so a finished install is still
    /// reported; an empty result means everything succeeded. Ragnarok's desktop launchers are made
    /// here, while other games get their shortcut in Install.
    /// </summary>
    private string TryRegister(string target)
    {
        string warning = "";
        try
        {
            GameRegistration.Register(target, null); registered.Add(target);
        }
        catch (Exception error) { Log(error); warning = L("L'entrée de désinstallation Windows n'a pas pu être créée. Le bouton Désinstaller reste disponible ici."); }
        if (selected == "ragnarok" && ShortcutBox.IsChecked == true) try { DesktopLaunchers.Install(target, null, null); } catch (Exception error) { Log(error); warning += " " + L("Les lanceurs du Bureau n'ont pas pu être créés.") + " " + UiText.Error(error); }
        return warning;
    }
    /// <summary>
    /// `loading` holds Refresh off during the fetch, which is limited to 25 seconds. `catalog` is
    /// assigned only on success, so after a failure Refresh still offers a retry. Refresh always
    /// runs at the end.
    /// </summary>
    private async Task LoadCatalog()
    {
        loading = true; InstallButton.IsEnabled = false; StatusText.Text = L("Connexion au serveur MidaTra…");
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)); catalog = await engine.LoadAsync(catalogUri, timeout.Token);
            foreach (var game in catalog.Games)
            {
                // These labels replace the fixed size placeholders in the cards.
                var text = Format.Size(game.InstalledBytes) + L(" installé · ") + Format.Size(game.Parts.Sum(p => p.Bytes)) + L(" à télécharger");
                if (game.Id == "ragnarok") RoSize.Text = text;
                if (game.Id == "pandaria") WowSize.Text = text;
            }
        }
        catch (Exception error)
        {
            StatusText.Text = L("Le serveur de téléchargement est indisponible."); DetailText.Text = L("Vérifie ta connexion, puis réessaie dans un instant.");
            Log(error);
        }
        finally { loading = false; Refresh(); }
    }
    /// <summary>
    /// The dialog starts in the current folder only when that folder exists.
    /// </summary>
    private void Browse(object s, RoutedEventArgs e) { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L("Choisir le dossier des jeux MidaTra"), Multiselect = false }; if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text; if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName; }
    /// <summary>
    /// Checks the guards first and opens the patcher if the game is already installed. Otherwise it
    /// installs on a worker task, then registers the folder and makes shortcuts. On exit it saves
    /// the status and detail text, clears `installation`, and restores that text after Refresh,
    /// because Refresh would otherwise replace the outcome message.
    /// </summary>
    private async void Install(object s, RoutedEventArgs e)
    {
        if (installation != null || cleaning) return; if (catalog == null) { await LoadCatalog(); return; } var game = Current; if (game == null) return;
        try { var existingTarget = Installer.Target(FolderBox.Text, game); if (Installer.IsInstalled(existingTarget, game)) { Launch(existingTarget, game); return; } }
        catch (Exception error) { MessageBox.Show(this, UiText.Error(error), "MidaTra", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The folder text is read here on the UI thread, because the worker task cannot touch WPF
        // controls.
        string folder = FolderBox.Text; string? createdTarget = null; discardRequested = false; installation = new CancellationTokenSource(); var token = installation.Token; SetBusy(true); ProgressBar.Value = 0; PercentText.Text = "0 %";
        try
        {
            // Progress created on the UI thread posts its callbacks back to it. Reports arriving
            // after a cancel or the finish are dropped so they cannot overwrite the cancel or
            // cleanup message.
            var progress = new Progress<InstallProgress>(p => { if (installation == null || discardRequested || cleaning) return; StatusText.Text = L(p.Phase); ProgressBar.Value = p.Percent; PercentText.Text = $"{p.Percent:0} %"; DetailText.Text = L(p.Detail) + (p.BytesPerSecond > 0 ? " · " + Format.Size((long)p.BytesPerSecond) + "/s" : ""); });
            // createdTarget records that the folder was fully produced, so a later failure with
            // discard requested removes it with an uninstall instead of a partial discard.
            string target = await Task.Run(() => engine.InstallAsync(catalogUri, game, folder, progress, token)); createdTarget = target;
            // A cancel confirmed just as the install finished still removes the completed folder.
            if (discardRequested) { cleaning = true; await GameMaintenance.UninstallAsync(target, false, null); ShowCancelled(); return; }
            completedTarget = target; completedGame = game; string registrationWarning = TryRegister(target);
            // Ragnarok is excluded because TryRegister already made its desktop launchers.
            if (ShortcutBox.IsChecked == true && game.Id != "ragnarok") try
                {
                    Shortcut(target, game);
                }
                catch (Exception error) { Log(error); registrationWarning += L(" Le raccourci n'a pas pu être créé ; le patcher reste disponible dans le dossier du jeu."); }
            StatusText.Text = L("Installation terminée !"); DetailText.Text = L("Tu peux maintenant ouvrir le patcher ") + (game.Id == "ragnarok" ? "Ragnarok" : "Pandaria") + (UiText.English ? " patcher." : ".") + (registrationWarning.Length > 0 ? " " + registrationWarning : ""); ProgressBar.Value = 100; PercentText.Text = "100 %";
            if (LaunchBox.IsChecked == true) Launch(target, game);
        }
        catch (OperationCanceledException)
        {
            // The same token means both pause and cancel. discardRequested is what tells them
            // apart.
            if (discardRequested)
            {
                cleaning = true; StatusText.Text = L("Suppression des fichiers temporaires…");
                try { await GameMaintenance.DiscardAsync(folder, game); ShowCancelled(); }
                catch (Exception error) { Log(error); StatusText.Text = L("Annulation incomplète."); DetailText.Text = UiText.Error(error); }
                return;
            }
            // Pause keeps the downloaded archives and only updates the text.
            StatusText.Text = L("Installation en pause."); DetailText.Text = L("Les archives déjà téléchargées sont conservées. Clique sur Reprendre pour continuer."); return;
        }
        catch (Exception error)
        {
            // A failure after a cancel request still cleans up. A completed target is uninstalled;
            // otherwise the partial files are discarded.
            if (discardRequested)
            {
                cleaning = true;
                try
                {
                    if (createdTarget != null) await GameMaintenance.UninstallAsync(createdTarget, false, null);
                    else await GameMaintenance.DiscardAsync(folder, game);
                    ShowCancelled();
                }
                catch (Exception cleanupError) { Log(cleanupError); StatusText.Text = L("Annulation incomplète."); DetailText.Text = UiText.Error(cleanupError); }
                return;
            }
            // A broken connection gets a hint to retry, while other errors show UiText.Error's
            // text.
            Log(error); StatusText.Text = L("L'installation n'a pas pu se terminer."); string message = error is HttpRequestException ? L("La connexion au serveur a été interrompue. Réessaie pour reprendre le téléchargement.") : UiText.Error(error); DetailText.Text = message; MessageBox.Show(this, message, L("Installation MidaTra"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { var status = StatusText.Text; var detail = DetailText.Text; installation.Dispose(); installation = null; cleaning = false; SetBusy(false); Refresh(); StatusText.Text = status; DetailText.Text = detail; }
    }
    private void ShowCancelled()
    {
        completedTarget = null; completedGame = null; ProgressBar.Value = 0; PercentText.Text = ""; StatusText.Text = L("Installation annulée."); DetailText.Text = L("Les fichiers de l'installation incomplète ont été supprimés.");
    }
    /// <summary>
    /// Locks every input during a job and shows Pause and Cancel, which stay disabled while
    /// cleaning. The Pause label is reset because Pause changes it.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Cards.IsEnabled = !busy; FolderBox.IsEnabled = !busy; BrowseButton.IsEnabled = !busy; InstallButton.IsEnabled = !busy; ShortcutBox.IsEnabled = !busy; LaunchBox.IsEnabled = !busy; UninstallButton.Visibility = Visibility.Hidden; PauseButton.Visibility = busy ? Visibility.Visible : Visibility.Hidden; PauseButton.IsEnabled = !cleaning; PauseButton.Content = "Pause"; CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Hidden; CancelButton.IsEnabled = !cleaning;
    }
    /// <summary>
    /// Cancelling without discardRequested is a pause. Both buttons stay disabled until Install
    /// finishes and calls SetBusy(false).
    /// </summary>
    private void Pause(object s, RoutedEventArgs e) { if (cleaning || discardRequested) return; installation?.Cancel(); PauseButton.IsEnabled = false; CancelButton.IsEnabled = false; PauseButton.Content = L("Pause…"); }
    /// <summary>
    /// The message box defaults to No, so dismissing it keeps the files.
    /// </summary>
    private bool ConfirmDiscard() => confirmDiscard?.Invoke() ?? MessageBox.Show(this, L("Annuler l'installation et supprimer les fichiers déjà téléchargés ? Utilise Pause pour les conserver."), L("Annuler l’installation"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    /// <summary>
    /// During an install, it only sets discardRequested and cancels, and Install's handlers do the
    /// deletion. With no install running, it deletes the leftover partial files itself, of the
    /// catalog's game or else of the game recorded in the folder, as Refresh offers them, and
    /// restores the status text after Refresh, as Install does.
    /// </summary>
    private async void CancelInstallation(object s, RoutedEventArgs e)
    {
        // `&&` binds tighter than `||`: it returns during cleanup, or when a discard is already
        // pending for the running install.
        if (cleaning || discardRequested && installation != null) return;
        if (!ConfirmDiscard()) return;
        if (installation != null)
        {
            discardRequested = true; installation.Cancel(); PauseButton.IsEnabled = false; CancelButton.IsEnabled = false;
            StatusText.Text = L("Annulation en cours…");
            return;
        }
        var game = Current ?? GameMaintenance.TryReadInstalled(SafePath.Resolve(FolderBox.Text, selected == "ragnarok" ? "Ragnarok" : "Pandaria"))?.Game;
        // Returns silently when there is nothing incomplete to remove.
        if (game == null || !GameMaintenance.HasIncomplete(FolderBox.Text, game)) return;
        cleaning = true; SetBusy(true); StatusText.Text = L("Suppression des fichiers temporaires…");
        try { await GameMaintenance.DiscardAsync(FolderBox.Text, game); ShowCancelled(); }
        catch (Exception error) { StatusText.Text = L("Annulation incomplète."); DetailText.Text = UiText.Error(error); }
        finally { var status = StatusText.Text; var detail = DetailText.Text; cleaning = false; SetBusy(false); Refresh(); StatusText.Text = status; DetailText.Text = detail; }
    }
    /// <summary>
    /// Resolves the same target that Refresh checks. After the dialog closes, it forgets the
    /// registration so a reinstall registers again, and refreshes the buttons.
    /// </summary>
    private void OpenUninstaller(object s, RoutedEventArgs e)
    {
        try
        {
            string folder = Current?.Folder ?? (selected == "ragnarok" ? "Ragnarok" : "Pandaria");
            var target = SafePath.Resolve(FolderBox.Text, folder);
            new UninstallWindow(target) { Owner = this }.ShowDialog();
            registered.Remove(target); Refresh();
        }
        catch (Exception error) { MessageBox.Show(this, UiText.Error(error), "MidaTra", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    /// <summary>
    /// Closing is refused during cleanup. During an install, closing is deferred: the token is
    /// cancelled, which pauses unless a discard is already pending, and CloseAfterPause waits.
    /// </summary>
    private void ClosingWindow(object? s, CancelEventArgs e) { if (cleaning) { e.Cancel = true; return; } if (installation == null) return; e.Cancel = true; if (closePending) return; closePending = true; installation.Cancel(); StatusText.Text = L("Mise en pause avant fermeture…"); CloseAfterPause(); }
    /// <summary>
    /// Checks every 100 ms until Install has cleared `installation` and `cleaning`. The Close call
    /// then passes ClosingWindow because both are clear.
    /// </summary>
    private async void CloseAfterPause() { while (installation != null || cleaning) await Task.Delay(100); Close(); }
    /// <summary>
    /// Throws FileNotFoundException when the launcher file is missing. It starts through the shell
    /// with the game folder as working directory.
    /// </summary>
    private static void Launch(string folder, Game game)
    {
        string launcher = SafePath.Resolve(folder, game.Launcher);
        if (!File.Exists(launcher)) throw new FileNotFoundException(L("Le patcher est absent du dossier du jeu.")); Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = folder, UseShellExecute = true });
    }
    /// <summary>
    /// Late-binds the WScript.Shell COM object through dynamic to write a per-game .lnk on the
    /// desktop, with its icon taken from the launcher's first icon (",0"). Both COM objects are
    /// released even when saving fails.
    /// </summary>
    private static void Shortcut(string folder, Game game)
    {
        if (!OperatingSystem.IsWindows()) return; var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new Exception(L("Création des raccourcis indisponible."))); dynamic? shortcut = null;
        try { string name = game.Id == "ragnarok" ? "MidaTra - Ragnarok" : "MidaTra - Pandaria"; shortcut = ((dynamic)shell!).CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk")); shortcut.TargetPath = SafePath.Resolve(folder, game.Launcher); shortcut.WorkingDirectory = folder; shortcut.Description = L("Lancer le patcher ") + game.Name + L(" de MidaTra"); shortcut.IconLocation = shortcut.TargetPath + ",0"; shortcut.Save(); }
        finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell!); }
    }
    /// <summary>
    /// Appends a timestamp and the full exception text to installation.log under
    /// LocalApplicationData\MidaTra\Installer. Its own failures are swallowed so logging never
    /// replaces the original error.
    /// </summary>
    private static void Log(Exception ex)
    {
        try { var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidaTra", "Installer"); Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder, "installation.log"), DateTimeOffset.Now.ToString() + " " + ex + Environment.NewLine); } catch { }
    }
}
