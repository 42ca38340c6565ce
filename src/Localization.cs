/*
 * Holds the active language and looks up translated strings for it. The language codes come from
 * the generic translation database. Each code is mapped to a SystemLanguage through its culture's
 * English name, so both lists share indices. The active language is picked on first read, from
 * saved preferences or else the system language. Lookups go through getTranslation, which uses the
 * first listed language for unknown codes and empty entries. Changing language saves the choice
 * and asks every Transform to refresh its texts.
 */
using System.Collections.Generic;
using UnityEngine;

public class Localization : MonoBehaviour
{
    public static List<string> languages = Translations.Generic.Instance.languages;
    /// <summary>
    /// Enum.Parse throws if a culture's English name matches no SystemLanguage member.
    /// </summary>
    public static List<SystemLanguage> systemLanguages = languages.ConvertAll(l => System.Enum.Parse<SystemLanguage>(new System.Globalization.CultureInfo(l).EnglishName));

    static string _language = "";
    public static string language
    {
        get { 
            // Passing false only sets the field: nothing is saved and no objects are refreshed.
            if (_language == "") ChangeLanguage(PlayerPrefs.GetString("Language", GetLanguage(Application.systemLanguage)), false);
            return _language;
        }
        private set { _language = value; }
    }

    public static string Translate(string[] loc)
    {
        // loc must hold exactly one entry per language, in the same order as languages.
        if (loc.Length != languages.Count)
        {
            Debug.LogError("Translation array incomplete or has too many items");
            return "ARRAY ERROR";
        }
        else if(languages.IndexOf(language) == -1)
        {
            return "LANG ERR";
        }
        else
        {
            return loc[languages.IndexOf(language)];
        }
    }

    public static string getGeneric(string ID, string lang = "") => getTranslation(Translations.Generic.Instance, ID, lang);
    public static string getUpdaterManager(string ID, string lang = "") => getTranslation(Translations.UpdaterManagerTexts.Instance, ID, lang);
    public static string getRentavexUpdater(string ID, string lang = "") => getTranslation(Translations.RentavexUpdaterTexts.Instance, ID, lang);
    public static string getPopup(string ID, string lang = "") => getTranslation(Translations.Popups.Instance, ID, lang);
    public static string getSettings(string ID, string lang = "") => getTranslation(Translations.Settings.Instance, ID, lang);
    public static string getDiscordWidget(string ID, string lang = "") => getTranslation(Translations.DiscordWidget.Instance, ID, lang);
    public static string getDiscordRichPresence(string ID, string lang = "") => getTranslation(Translations.DiscordRichPresence.Instance, ID, lang);

    public static string getTranslation(Translations.DB database, string ID, string lang = "")
    {
        if(string.IsNullOrEmpty(lang)) lang = language;
        lang = lang.ToLower();

        // Unknown codes fall back to the first language, so "xx" reads the languages[0] column.
        if (!languages.Contains(lang)) lang = languages[0];

        string translation = "NOTFOUND : " + ID;
        try
        {
            translation = database.GetRow(ID).GetStringData(lang);
            // An empty cell in any other language is replaced by the first language's text.
            if (translation == string.Empty && lang != languages[0])
            {
                translation = database.GetRow(ID).GetStringData(languages[0]);
            }
        }
        catch
        {
            // Any exception from GetRow or GetStringData leaves the "NOTFOUND : ID" text as the
            // result.
            Debug.Log("NOTFOUND : " + ID);
        }

        return translation;
    }

    public static void ChangeLanguage(string newLang, bool sendUpdate = true)
    {
        // The comparison ignores case, so re-selecting the current language does nothing.
        if(_language == "" || newLang.ToLower() != _language)
        {
            if(languages.Contains(newLang.ToLower()))
            {
                language = newLang.ToLower();
                if (sendUpdate)
                {
                    PlayerPrefs.SetString("Language", language);
                    UpdateAllTranslations();
                }
            }
            else
            {
                // If no language is set yet, an invalid code falls back to "en".
                if(_language == "") ChangeLanguage("en", sendUpdate);

                Debug.LogWarning("Trying to stablish an invalid language");
            }
        }
    }

    public static void UpdateAllTranslations()
    {
        // Inactive objects are included so hidden UI is refreshed too, and objects without
        // UpdateTranslations are skipped.
        Transform[] obj = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (Transform o in obj)
        {
            o.SendMessage("UpdateTranslations", SendMessageOptions.DontRequireReceiver);
        }
    }

    public static string GetLanguage(SystemLanguage l)
    {
        if (!systemLanguages.Contains(l))
        {
            return languages[0];
        }
        else
        {
            // The indices match because systemLanguages was built from languages in the same
            // order.
            return languages[systemLanguages.IndexOf(l)];
        }
    }

    /// <summary>
    /// Non-static wrapper that calls ChangeLanguage with saving and refresh enabled.
    /// </summary>
    public void SetLanguage(string newLang) => ChangeLanguage(newLang);
}
