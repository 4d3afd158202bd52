using System.Collections.Generic;

/// <summary>
/// The launcher's texts, in English and French.
/// </summary>
public static class Localization
{
    /// <summary>
    /// The current language: "en" or "fr".
    /// </summary>
    public static string language = "en";

    /// <summary>
    /// Each key's text in en, then fr.
    /// </summary>
    private static Dictionary<string, string[]> texts = new Dictionary<string, string[]>
    {
        { "notEnoughSpace", new[] { "Not enough space on the disk", "Pas assez d'espace sur le disque" } },
        { "downloadIncomplete", new[] { "The download is incomplete, please try again.", "Le téléchargement est incomplet, veuillez réessayer." } },
        { "dlErrIncomplete", new[] { "Incomplete download", "Téléchargement incomplet" } },
        { "NoFreeSpaceKL", new[] { "The update needs {0} MB but only {1} MB are free on {3}: free {2} MB more.", "La mise à jour nécessite {0} Mo mais seuls {1} Mo sont libres sur {3} : libérez encore {2} Mo." } },
        { "CancelDownload", new[] { "Cancel the download?", "Annuler le téléchargement ?" } },
        { "tryAgain", new[] { "try again", "réessayer" } },
        { "cancel", new[] { "cancel", "annuler" } },
        { "yes", new[] { "yes", "oui" } },
        { "no", new[] { "no", "non" } },
        { "ok", new[] { "ok", "ok" } },
    };

    /// <summary>
    /// The text of a key in the given language; a key that is not held is given as it is.
    /// </summary>
    public static string getUpdaterManager(string key, string language)
    {
        return texts.TryGetValue(key, out string[] text) ? text[language == "fr" ? 1 : 0] : key;
    }
    public static string getUpdaterManager(string key) { return getUpdaterManager(key, language); }
    public static string getPopup(string key) { return getUpdaterManager(key, language); }
}
