/*
 * Holds the installer's display language and turns French interface and error strings into English
 * when English is selected. SetLanguage stores the choice and applies the matching culture to the
 * current thread and to threads that have no culture of their own. Translate looks up French text
 * in a table, first by exact match and then by a few known prefixes that precede variable text.
 * Error does the same for exception messages, with special handling for the disk space message. In
 * French mode every string is returned unchanged, so the French text is both the lookup key and
 * the default output.
 */
using System.Globalization;

namespace Belnonex.Installation;

/// <summary>Fournit l'interface bilingue de l'installateur local.</summary>
public static class UiText
{
    /// <summary>Langue actuellement affichée ; français par défaut à l'ouverture.</summary>
    public static string Language { get; private set; } = "fr";

    /// <summary>
    /// True only when Language is exactly "en". SetLanguage never stores any other English variant,
    /// so this check is enough.
    /// </summary>
    public static bool English => Language == "en";

    /// <summary>
    /// Derived on each read from Language, so it always follows the last SetLanguage call. English
    /// formats numbers and dates as en-US and French as fr-FR.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(English ? "en-US" : "fr-FR");

    /// <summary>
    /// Keys are the exact French strings passed to Translate, compared ordinally, so case, accents,
    /// trailing spaces and the typographic apostrophe must match character for character. Keys that
    /// start or end with a space are fragments joined to other text by the caller, and their
    /// English values keep the same spacing. Every entry in DynamicPrefixes must also be a key
    /// here, because Translate reads those keys with the indexer, which throws if a key is absent.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> EnglishText = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["FR, EN et patcher sur le Bureau"] = "FR, EN and patcher on the desktop",
        ["Lanceur du Bureau introuvable."] = "The desktop launcher could not be found.",
        ["Les lanceurs FR, EN ou le patcher sont absents du dossier du jeu."] = "The FR, EN launchers or patcher are missing from the game folder.",
        ["Un autre fichier du même nom existe sur le Bureau. Il a été conservé."] = "Another file with the same name exists on the desktop. It was kept.",
        ["Les lanceurs du Bureau n'ont pas pu être créés."] = "The desktop launchers could not be created.",
        ["Dossier non reconnu par l'installateur Belnonex-Online."] = "This folder is not recognized by the Belnonex-Online installer.",
        ["Installateur introuvable."] = "The installer could not be found.",
        ["Ferme le jeu et son patcher avant de désinstaller."] = "Close the game and its patcher before uninstalling.",
        ["Désinstallation Belnonex-Online"] = "Belnonex-Online Uninstaller",
        ["Désinstaller "] = "Uninstall ",
        ["Les fichiers du jeu seront supprimés de ce dossier. L'autre jeu reste installé."] = "Game files will be removed from this folder. The other game will remain installed.",
        ["Conserver les captures, réglages et extensions personnelles"] = "Keep screenshots, personal settings and add-ons",
        ["Ferme le jeu et son patcher avant de continuer."] = "Close the game and its patcher before continuing.",
        ["Annuler"] = "Cancel",
        ["Désinstaller"] = "Uninstall",
        ["Désinstallation"] = "Uninstalling",
        ["Désinstallation en cours…"] = "Uninstalling…",
        ["Les fichiers ont été supprimés, mais le raccourci ou l'entrée Windows n'a pas pu être retiré."] = "The files were removed, but the shortcut or Windows entry could not be removed.",
        ["Jeu désinstallé. Les données personnelles sont conservées dans le dossier indiqué."] = "Game uninstalled. Personal data is kept in the folder shown above.",
        ["Désinstallation terminée."] = "Uninstall complete.",
        ["Fermer"] = "Close",
        ["Annuler l’installation"] = "Cancel installation",
        ["L'entrée de désinstallation Windows n'a pas pu être créée. Le bouton Désinstaller reste disponible ici."] = "The Windows uninstall entry could not be created. You can still use the Uninstall button here.",
        ["Suppression des fichiers temporaires…"] = "Removing temporary files…",
        ["Annulation incomplète."] = "Cancellation could not be completed.",
        ["Installation annulée."] = "Installation cancelled.",
        ["Les fichiers de l'installation incomplète ont été supprimés."] = "The incomplete installation files have been removed.",
        ["Annuler l'installation et supprimer les fichiers déjà téléchargés ? Utilise Pause pour les conserver."] = "Cancel the installation and remove the downloaded files? Use Pause to keep them.",
        ["Annulation en cours…"] = "Cancelling…",
        ["MidaTra · Installer un jeu"] = "Belnonex-Online · Install a game",
        ["DEUX UNIVERS. UNE COMMUNAUTÉ."] = "TWO WORLDS. ONE COMMUNITY.",
        ["INSTALLATION WINDOWS"] = "WINDOWS INSTALLER",
        ["Choisis ton aventure."] = "Choose your adventure.",
        ["Installe ton jeu, puis retrouve son patcher habituel pour jouer et faire les mises à jour."] = "Install your game, then use its usual patcher to play and get updates.",
        ["✓ SÉLECTIONNÉ"] = "✓ SELECTED",
        ["Midgard t'attend."] = "Midgard awaits you.",
        ["Client complet · environ 9,7 Go"] = "Full client · about 9.7 GB",
        ["Client complet · environ 31,1 Go"] = "Full client · about 31.1 GB",
        ["Dossier des jeux"] = "Games folder",
        ["Parcourir…"] = "Browse…",
        ["Raccourci sur le Bureau"] = "Desktop shortcut",
        ["Ouvrir le patcher après installation"] = "Open the patcher after installation",
        ["Connexion au serveur MidaTra…"] = "Connecting to the Belnonex-Online server…",
        ["Ton jeu sera prêt à recevoir les mises à jour de son patcher."] = "Your game will be ready for updates from its patcher.",
        ["Le téléchargement peut être interrompu puis repris."] = "You can pause and resume the download.",
        ["Installer Ragnarok"] = "Install Ragnarok",
        [" · Test local"] = " · Local test",
        ["Installation : "] = "Installation: ",
        ["Réessayer la connexion"] = "Retry connection",
        ["Jeu indisponible"] = "Game unavailable",
        ["Ouvrir le patcher"] = "Open the patcher",
        ["Reprendre l'installation"] = "Resume installation",
        ["Installer "] = "Install ",
        [" est installé."] = " is installed.",
        ["Prêt à installer "] = "Ready to install ",
        ["Les prochaines mises à jour passent par le patcher du jeu."] = "Future updates are handled by the game's patcher.",
        [" à télécharger · "] = " to download · ",
        [" une fois installé"] = " once installed",
        ["Installer"] = "Install",
        ["Choisis un dossier d'installation valide."] = "Choose a valid installation folder.",
        [" installé · "] = " installed · ",
        [" à télécharger"] = " to download",
        ["Le serveur de téléchargement est indisponible."] = "The download server is unavailable.",
        ["Vérifie ta connexion, puis réessaie dans un instant."] = "Check your connection, then try again shortly.",
        ["Choisir le dossier des jeux MidaTra"] = "Choose the Belnonex-Online games folder",
        [" Le raccourci n'a pas pu être créé ; le patcher reste disponible dans le dossier du jeu."] = " The shortcut could not be created; the patcher is still available in the game folder.",
        ["Installation terminée !"] = "Installation complete!",
        ["Tu peux maintenant ouvrir le patcher "] = "You can now open the ",
        ["Installation en pause."] = "Installation paused.",
        ["Les archives déjà téléchargées sont conservées. Clique sur Reprendre pour continuer."] = "Downloaded archives are saved. Click Resume to continue.",
        ["L'installation n'a pas pu se terminer."] = "Installation could not be completed.",
        ["La connexion au serveur a été interrompue. Réessaie pour reprendre le téléchargement."] = "The connection to the server was interrupted. Try again to resume the download.",
        ["Installation MidaTra"] = "Belnonex-Online Installation",
        ["Pause…"] = "Pausing…",
        ["Mise en pause avant fermeture…"] = "Pausing before closing…",
        ["Le patcher est absent du dossier du jeu."] = "The patcher is missing from the game folder.",
        ["Création des raccourcis indisponible."] = "Shortcut creation is unavailable.",
        ["Lancer le patcher "] = "Launch the patcher for ",
        [" de MidaTra"] = " on Belnonex-Online",
        ["Chemin de fichier interdit : "] = "File path not allowed: ",
        ["Chemin de fichier incorrect : "] = "Invalid file path: ",
        ["Fichier hors du dossier d'installation."] = "File outside the installation folder.",
        ["Choisis un dossier sans lien ni jonction : "] = "Choose a folder without symbolic links or junctions: ",
        ["Le téléchargement doit utiliser HTTPS."] = "Downloads must use HTTPS.",
        ["Adresse de téléchargement invalide."] = "Invalid download address.",
        ["Catalogue d'installation incompatible."] = "Incompatible installation catalog.",
        ["Jeu invalide dans le catalogue."] = "Invalid game in the catalog.",
        ["Dossier de jeu invalide."] = "Invalid game folder.",
        ["Volumes du jeu invalides."] = "Invalid game package sizes.",
        ["Archive d'installation invalide."] = "Invalid installation archive.",
        ["Totaux du catalogue incohérents."] = "Inconsistent catalog totals.",
        ["Catalogue trop volumineux."] = "The catalog is too large.",
        ["Catalogue vide."] = "The catalog is empty.",
        ["Reprise de téléchargement incorrecte."] = "Invalid download resume response.",
        ["Réponse de téléchargement inattendue."] = "Unexpected download response.",
        ["Taille de téléchargement incorrecte."] = "Incorrect download size.",
        ["Archive reçue trop volumineuse."] = "The downloaded archive exceeds its expected size.",
        ["Téléchargement interrompu. Clique sur Reprendre pour continuer."] = "Download interrupted. Click Resume to continue.",
        ["La vérification de l'archive a échoué. Aucun jeu n'a été lancé."] = "Archive verification failed. No game was launched.",
        ["Lien interdit dans l'archive."] = "Links are not allowed in the archive.",
        ["Contenu de l'archive incorrect."] = "Invalid archive contents.",
        ["Fichier extrait incomplet."] = "The extracted file is incomplete.",
        ["Contenu de l'archive différent du catalogue."] = "Archive contents do not match the catalog.",
        ["Ce dossier contient déjà des fichiers. Choisis un autre dossier ou ouvre le patcher existant."] = "This folder already contains files. Choose another folder or open the existing patcher.",
        ["Le dossier temporaire existe déjà sans état d'installation. Choisis un autre dossier."] = "The temporary folder already exists without installation state. Choose another folder.",
        ["État d'installation illisible."] = "The installation state could not be read.",
        ["Ce téléchargement interrompu concerne un autre jeu. Choisis un autre dossier d'installation."] = "This interrupted download belongs to another game. Choose another installation folder.",
        ["Cette ancienne installation ne peut pas être reprise avec ce catalogue. Choisis un autre dossier."] = "This older installation cannot be resumed with this catalog. Choose another folder.",
        ["État de reprise incompatible."] = "Incompatible resume state.",
        ["État de reprise incorrect."] = "Invalid resume state.",
        ["Espace insuffisant. Il faut encore environ "] = "Not enough space. About ",
        [" disponibles."] = " of free space is still required.",
        ["Hôte de téléchargement inattendu."] = "Unexpected download host.",
        ["Téléchargement"] = "Downloading",
        ["Installation"] = "Installing",
        ["Extraction de l'archive "] = "Extracting archive ",
        ["Le patcher du jeu est absent du client téléchargé."] = "The game patcher is missing from the downloaded client.",
        ["Finalisation"] = "Finishing up",
        ["Préparation du lancement…"] = "Preparing to launch…",
        ["Installation terminée"] = "Installation complete",
        ["Le patcher habituel est prêt."] = "The usual patcher is ready.",
        ["Langue / Language"] = "Langue / Language",
    };

    /// <summary>
    /// Messages that start with fixed French text and end with variable text, such as a path or an
    /// archive name, so no exact key can match them. Only the prefix is translated and the rest is
    /// kept as is. Translate uses the first prefix that matches, so if one prefix ever begins
    /// another, the longer one must be listed first.
    /// </summary>
    private static readonly string[] DynamicPrefixes =
    [
        "Chemin de fichier interdit : ",
        "Chemin de fichier incorrect : ",
        "Choisis un dossier sans lien ni jonction : ",
        "Extraction de l'archive ",
    ];

    /// <summary>Choisit la langue d'interface sans modifier les données techniques.</summary>
    public static void SetLanguage(string language)
    {
        // Only the exact string "en" selects English. Any other value, including "EN", "en-US" or
        // null, falls back to French, so Language always holds one of two known values.
        Language = language == "en" ? "en" : "fr";
        // Sets the current thread first, so later formatting on this thread uses the new culture.
        // The default-thread settings then cover threads that have not set their own culture.
        CultureInfo.CurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    /// <summary>
    /// Returns the English form of a French string, or the input unchanged when no rule applies.
    /// For example, "Chemin de fichier interdit : data/x.grf" has no exact entry, matches the first
    /// prefix and becomes "File path not allowed: data/x.grf".
    /// </summary>
    public static string Translate(string text)
    {
        // In French mode the text is returned before any lookup, so the table is never consulted
        // for French.
        if (!English) return text;
        // An exact match is tried before the prefix rules, so a string equal to a prefix gets its
        // table entry directly.
        if (EnglishText.TryGetValue(text, out var translation)) return translation;
        foreach (var prefix in DynamicPrefixes)
        {
            // An ordinal comparison keeps matching independent of the culture that SetLanguage
            // just applied. The slice after the prefix is appended untranslated.
            if (text.StartsWith(prefix, StringComparison.Ordinal))
                return EnglishText[prefix] + text[prefix.Length..];
        }
        // Unknown text passes through in French rather than failing, so a missing entry only shows
        // up as untranslated text.
        return text;
    }

    /// <summary>
    /// Turns an exception into display text using only its Message. The exception type and any
    /// inner exceptions are ignored.
    /// </summary>
    public static string Error(Exception error)
    {
        var technicalMessage = error.Message;
        // The disk space message has an amount between a fixed start and a fixed ending, so
        // neither an exact key nor a start-only prefix fits it. Both ends must be replaced
        // separately.
        const string frenchSpace = "Espace insuffisant. Il faut encore environ ";
        // In French mode this branch is skipped and the message goes to Translate, which returns
        // it unchanged.
        if (technicalMessage.StartsWith(frenchSpace, StringComparison.Ordinal) && English)
        {
            // Replaces the start and the ending and keeps the amount between them. For example,
            // "Espace insuffisant. Il faut encore environ N disponibles." becomes "Not enough
            // space. About N of free space is still required." These English literals repeat the
            // table's values for the same two keys, so a wording change must be made in both
            // places.
            return technicalMessage
                .Replace(frenchSpace, "Not enough space. About ", StringComparison.Ordinal)
                .Replace(" disponibles.", " of free space is still required.", StringComparison.Ordinal);
        }
        // Every other message goes through the same rules as interface text. A message not in the
        // table, such as one from the runtime, is shown as it was raised.
        return Translate(technicalMessage);
    }
}
