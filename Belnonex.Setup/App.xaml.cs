/*
 * Starts the installer: sets the display language from the system's UI language, then shows the
 * main window, or, when started with "--uninstall FOLDER" by the Windows uninstall entry, the
 * uninstall window for that folder alone.
 */
using System;
using System.Globalization;
using System.Windows;
using Belnonex.Installation;

namespace Belnonex.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UiText.SetLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        var uninstall = Array.IndexOf(e.Args, "--uninstall");
        if (uninstall < 0) { new MainWindow().Show(); return; }
        try { new UninstallWindow(e.Args[uninstall + 1]).Show(); }
        catch (Exception error) { MessageBox.Show(UiText.Error(error), "MidaTra", MessageBoxButton.OK, MessageBoxImage.Information); Shutdown(); }
    }
}
