/*
 * Turns relative file paths into absolute paths under a root, refusing any path that crosses a
 * link or junction. Resolve screens every segment, confirms the combined path stays under the
 * root, then hands it to NoLinks, which walks up from the path to its root.
 */
using System.Text.RegularExpressions;
namespace Belnonex.Installation;

public static partial class SafePath
{
    static readonly Regex Reserved = ReservedRegex();
    /// <summary>
    /// Only "/" separators, at most 220 characters, no colon and no leading slash. Segments must be
    /// non-empty, not "." or "..", not end in a dot or space, hold no invalid characters, not be a
    /// reserved device name, and not start with ".belnonex", which keeps installer files out of reach.
    /// </summary>
    public static string Resolve(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Length > 220 || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith('/'))
            throw new InvalidDataException("Chemin de fichier interdit : " + relative);
        if (relative.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Reserved.IsMatch(p) || p.StartsWith(".belnonex", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Chemin de fichier incorrect : " + relative);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Fichier hors du dossier d'installation.");
        NoLinks(full);
        return full;
    }
    /// <summary>
    /// Each existing level from the path up to its root is checked, and levels that do not exist
    /// yet are skipped. A file not yet created therefore passes when none of its existing ancestors
    /// is a reparse point.
    /// </summary>
    public static void NoLinks(string path)
    {
        for (var cur = Path.GetFullPath(path); cur is not null; cur = Path.GetDirectoryName(cur))
            if ((Directory.Exists(cur) || File.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choisis un dossier sans lien ni jonction : " + cur);
    }
    /// <summary>
    /// Matches a reserved name alone or followed by a dot, so "COM1.log" is refused but "CONFIG" is
    /// not.
    /// </summary>
    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReservedRegex();
}
