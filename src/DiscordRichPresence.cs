/*
 * Builds the rich-presence activity from the launcher's own update state and from registered
 * UpdaterManager objects, then pushes it through DiscordController. User toggles are stored in
 * PlayerPrefs and kept consistent by CheckPrefsLogic. Changing a toggle through its property
 * refreshes the presence and saves. Callbacks from the Rentavex manager and from each registered
 * manager call RefreshValues, which recomputes the description, times, type and version in
 * priority order, then sets or clears the presence. The object is a persistent singleton, and
 * OnStartup must run before SetValues so defDescription is filled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Discord;

public class DiscordRichPresence : MonoBehaviour
{
    public static DiscordRichPresence instance;

    bool _showRichPresence = true;
    bool _displayDownloads = true;
    bool _displayDownloadInfo = true;
    bool _displayPlaying = true;
    bool _displayPlayingInfo = true;
    bool _displayRentavexUpdates = true;
    bool _displayRentavexUpdatesInfo = true;

    public Type type;

    public bool downloading;
    public bool installing;
    public bool playing;
    public Version version;
    public string description;
    public string defDescription;
    public long timeStart = -1, timeEnd = -1; // Unix timstamps

    /// <summary>
    /// Percentage text used as the small image's tooltip, and in the state line while downloading
    /// or installing.
    /// </summary>
    public string smallPicInfo;

    /// <summary>
    /// Filled by RegisterManager without duplicates, and scanned in list order by each refresh.
    /// </summary>
    public List<UpdaterManager> updaterManagers = new List<UpdaterManager>();
    public RentavexVersionManager rentavexManager { get { return RentavexVersionManager.instance; } }

        /// <summary>
        /// Each setter refreshes and saves only when the value really changes. This is what lets
        /// the corrections in CheckPrefsLogic, which go through these setters, come to an end.
        /// </summary>
        public bool showRichPresence
    {
        get { return _showRichPresence; }
        set { bool v = value != _showRichPresence; _showRichPresence = value; if (v) { RefreshValues(); SavePreferences(); } }
    }
    public bool displayDownloads
    {
        get { return _displayDownloads; }
        set { bool v = value != _displayDownloads; _displayDownloads = value; if (v) { RefreshValues(); SavePreferences(); } }
    }
    public bool displayDownloadInfo
    {
        get { return _displayDownloadInfo; }
        set { bool v = value != _displayDownloadInfo; _displayDownloadInfo = value; if (v) { RefreshValues(); SavePreferences(); } }
    }
    public bool displayPlaying
    {
        get { return _displayPlaying; }
        set { bool v = value != _displayPlaying; _displayPlaying = value; if (v) { RefreshValues(); SavePreferences(); } }
    }
    public bool displayPlayingInfo
    {
        get { return _displayPlayingInfo; }
        set { bool v = value != _displayPlayingInfo; _displayPlayingInfo = value; if (v) { RefreshValues(); SavePreferences(); } }
    }
    public bool displayRentavexUpdates
    {
        get { return _displayRentavexUpdates; }
        set { bool v = value != _displayRentavexUpdates; _displayRentavexUpdates = value; if (v) { RefreshValues(); SavePreferences(); } }
    }
    public bool displayRentavexUpdatesInfo
    {
        get { return _displayRentavexUpdatesInfo; }
        set { bool v = value != _displayRentavexUpdatesInfo; _displayRentavexUpdatesInfo = value; if (v) { RefreshValues(); SavePreferences(); } }
    }

    string _DiscordClientLang;
    bool startupDone;

    /// <summary>
    /// Takes the language part of Discord's locale and caches it after the first read, e.g. "en-US"
    /// gives "en". With no application manager or an empty locale, it returns Localization.language
    /// instead.
    /// </summary>
    public string DiscordClientLang { get { if (DiscordController.applicationManager != null && !string.IsNullOrEmpty(DiscordController.applicationManager.GetCurrentLocale()))
            {
                if (_DiscordClientLang == null)
                    _DiscordClientLang = DiscordController.applicationManager.GetCurrentLocale().Split('-')[0];
                return _DiscordClientLang;
            } return Localization.language; } }

    void Awake()
    {
        if (instance == null)
            instance = this;
        else if (instance != this)
        {
            // A duplicate is destroyed at once and returns before it can persist itself or load
            // preferences.
            DestroyImmediate(gameObject);
            return;
        }
        DontDestroyOnLoad(gameObject);
        LoadPreferences();
    }

    void Start()
    {
        // Refreshes on launcher update state changes only while rich presence and launcher updates
        // are both shown.
        rentavexManager.updateStateCallback.AddListener((RentavexVersionManager.State s) => {
            if (showRichPresence && displayRentavexUpdates)
                RefreshValues();
        });
        // Download progress of the launcher refreshes only while its info toggle is on as well.
        rentavexManager.updateDownloadDataCallback.AddListener(() => { //i have to do this because a callback can't accept a state
            if (showRichPresence && displayRentavexUpdatesInfo)
                RefreshValues();
        });
        // OnStartup fills defDescription and sets startupDone before the first push.
        OnStartup();
        SetValues();
    }

    private void OnEnable()
    {
        // OnEnable also runs before Start. The flag skips that first call, so nothing is sent
        // before OnStartup has run.
        if (startupDone)
            SetValues();
    }

    private void OnDisable()
    {
        SavePreferences();
    }

    public void LoadPreferences()
    {
        // The backing fields are written directly, so loading triggers no refresh or save. A
        // missing key reads as 1, meaning enabled.
        _showRichPresence = PlayerPrefs.GetInt("DRPC_show", 1) == 1;
        _displayDownloads = PlayerPrefs.GetInt("DRPC_dispDown", 1) == 1;
        _displayDownloadInfo = PlayerPrefs.GetInt("DRPC_dispDownInfo", 1) == 1;
        _displayPlaying = PlayerPrefs.GetInt("DRPC_dispPlay", 1) == 1;
        _displayPlayingInfo = PlayerPrefs.GetInt("DRPC_dispPlayInfo", 1) == 1;
        _displayRentavexUpdates = PlayerPrefs.GetInt("DRPC_dispKolUp", 1) == 1;
        _displayRentavexUpdatesInfo = PlayerPrefs.GetInt("DRPC_dispKolUpInfo", 1) == 1;
        if (!CheckPrefsLogic()) //if it fails, the function will set the prefs to their proper values
            SavePreferences();
    }
    public void SavePreferences()
    {
        // CheckPrefsLogic runs first so that any inconsistent combination is corrected before it
        // is written.
        CheckPrefsLogic();
        PlayerPrefs.SetInt("DRPC_show", showRichPresence == true ? 1 : 0);
        PlayerPrefs.SetInt("DRPC_dispDown", displayDownloads == true ? 1 : 0);
        PlayerPrefs.SetInt("DRPC_dispDownInfo", displayDownloadInfo == true ? 1 : 0);
        PlayerPrefs.SetInt("DRPC_dispPlay", displayPlaying == true ? 1 : 0);
        PlayerPrefs.SetInt("DRPC_dispPlayInfo", displayPlayingInfo == true ? 1 : 0);
        PlayerPrefs.SetInt("DRPC_dispKolUp", displayRentavexUpdates == true ? 1 : 0);
        PlayerPrefs.SetInt("DRPC_dispKolUpInfo", displayRentavexUpdatesInfo == true ? 1 : 0);
    }

    /// <summary>
    /// This function has one 1 purpose: to make sure preferences are set properly within code and from preferences saving. (like so you can't save "displaying discord" while you have rich presence off)
    /// It normalized some prefs when saving, but also has an ouput in case you need to check if preferences are weird (at load time)
    /// IT IS IMPORTANT THAT THIS NEVER LOOPS!!! IT WILL CRASH!!!
    /// </summary>
    public bool CheckPrefsLogic()
    {
        // Stays true only when no correction was needed.
        bool returnValue = true;
        if (!showRichPresence)
        {
            if (displayDownloads || displayPlaying || displayRentavexUpdates)
            {
                // Each assignment goes through a setter, so every real change starts
                // RefreshValues, SavePreferences and a nested CheckPrefsLogic. Corrections only
                // turn flags off, so each nesting level has one fewer true flag and the chain
                // ends. The chained assignment sets displayRentavexUpdates first.
                displayDownloads = displayPlaying = displayRentavexUpdates = false;
                returnValue = false;
            }
        }
        // This rule comes after the rich-presence rule, so an info toggle also goes off when its
        // parent was just forced off.
        if (!displayDownloads && displayDownloadInfo)
        {
            displayDownloadInfo = false;
            returnValue = false;
        }
        if (!displayRentavexUpdates && displayRentavexUpdatesInfo)
        {
            displayRentavexUpdatesInfo = false;
            returnValue = false;
        }

        //auto close 
        if (WindowManager.closeAfterPlay && displayPlaying)
        {
            displayPlaying = false; //surely won't cause a stack overflow!
            returnValue = false;
        }
        // This check follows the closeAfterPlay rule, so play info goes off together with play
        // display.
        if (!displayPlaying && displayPlayingInfo)
        {
            displayPlayingInfo = false;
            returnValue = false;
        }
        return returnValue;
    }

    public void OnStartup()
    {
        type = Type.Rentavex;
        downloading = false;
        installing = false;
        // defDescription is the fallback text that every refresh starts from, and the name
        // TypeToName uses for the launcher.
        description = defDescription = "Rentavex Launcher " + RentavexVersionManager.instance.currentVersion.niceNumber(true);
        smallPicInfo = "";
        timeStart = -1;
        timeEnd = -1;
        updaterManagers.Clear();
        startupDone = true;
    }

    public void RefreshValues()
    {
        // Each refresh starts from the launcher's idle state. The playing, game download and
        // launcher update blocks then overwrite it in that order, so a later block wins: a
        // launcher update outranks a game download, which outranks a game being played.
        description = defDescription;
        smallPicInfo = "";
        timeEnd = 0;
        playing = false;
        downloading = false;
        installing = false;
        type = Type.Rentavex;
        if (displayPlaying)
        {
            foreach (UpdaterManager um in updaterManagers)
            {
                if (um.isPlaying)
                {
                    playing = true;
                    // Type is found by the name of the manager's game. Enum.Parse throws if no
                    // Type member has that name.
                    type = (Type)Enum.Parse(typeof(Type), um.game.ToString());
                    version = um.currentVersion;
                    description = Localization.getDiscordRichPresence("game_playing", DiscordClientLang).Replace("{game}", type.ToString() + (version != null ? " " + version.niceNumber(true) : ""));
                    // timeStart is stamped only while it is 0, so elapsed time keeps counting from
                    // when play was first seen.
                    if (timeStart == 0 && displayPlayingInfo)
                        timeStart = DiscordTime.TimeNow();
                }
            }
        }
        // Resetting to 0 when not playing, or when play info is hidden, lets the next session
        // stamp a fresh start.
        if (!playing || !displayPlayingInfo)
            timeStart = 0;
        if (displayDownloads)
        {
            foreach (UpdaterManager um in updaterManagers)
            {
                // canClose 1 means downloading and 2 means installing. Because of the break below,
                // only the first busy manager in the list is shown.
                if (um.canClose != 0)
                {
                    downloading = um.canClose == 1;
                    installing = um.canClose == 2;
                    type = (Type)Enum.Parse(typeof(Type), um.game.ToString());
                    // Uses the online version being fetched, or null when the manager has no
                    // online data.
                    version = um.onlineData != null ? um.onlineData.curVerNum : null;
                    if (displayDownloadInfo)
                    {
                        smallPicInfo = Round.RoundToDecimals(um.downloadPercentage, 2).ToString() + "%";
                        if (um.timeRemaining != default(TimeSpan) && downloading) //you can't esimate how long it will take for a "step" to finish, sadly.
                            timeEnd = DiscordTime.AddTime(-1, (int)um.timeRemaining.TotalSeconds);
                    }
                    string baseDescription = Localization.getDiscordRichPresence("game_" + (downloading ? "downloading" : "installing"), DiscordClientLang);
                    description = baseDescription.Replace("{game}", type.ToString() +
                        (version != null ? " " + version.niceNumber(true) : ""));
                    break;
                }
            }
        }
        // The launcher's own update is shown while its manager reports that it can't close.
        if (displayRentavexUpdates && rentavexManager != null && !rentavexManager.canClose) 
        {
            downloading = true;
            type = Type.Rentavex;
            if (displayRentavexUpdatesInfo)
            {
                smallPicInfo = Round.RoundToDecimals(rentavexManager.downloadPercentage, 2).ToString() + "%";
                if (rentavexManager.timeRemaining != default(TimeSpan))
                    timeEnd = DiscordTime.AddTime(-1, (int)rentavexManager.timeRemaining.TotalSeconds);
            }
            description = Localization.getDiscordRichPresence("rentavex_updating", DiscordClientLang).Replace("{ver}", rentavexManager.onlineData.curVerNum.niceNumber(true));
        }

        // With rich presence off, the values are still computed, but the activity is cleared
        // instead of sent.
        if (showRichPresence)
        {
            SetValues();
        }
        else
        {
            ClearPresence();
        }
    }

    public void SetValues()
    {
        // The state line shows the localized percentage only while downloading or installing. The
        // small image key is "downloading", "playing" or empty, with smallPicInfo as its tooltip.
        // The large image and its text come from TypeToKey and TypeToName.
        if (DiscordController.activityManager != null)
            DiscordController.UpdatePresence(description, downloading || installing ? Localization.getDiscordRichPresence("state_percCompleted", DiscordClientLang).Replace("{perc}", smallPicInfo) : "", timeStart, timeEnd, TypeToKey(type, version), TypeToName(type, version), downloading || installing ? "downloading" : playing ? "playing" : "", smallPicInfo);
    }

    public void ClearPresence()
    {
        if (DiscordController.activityManager != null)
            DiscordController.ClearPresence();
    }

    public void RegisterManager(UpdaterManager um)
    {
        // A manager already in the list is ignored, so its listeners are never added twice.
        if (!updaterManagers.Contains(um))
        {
            updaterManagers.Add(um);
            um.updateStateCallback.AddListener((UpdaterManager.State s) => {
                if (showRichPresence && displayDownloads)
                    RefreshValues();
            });
            um.updateDownloadDataCallback.AddListener(() => { //i have to do this because a callback can't accept a state
                // Download data refreshes only while this manager is busy, that is, while canClose
                // isn't 0.
                if (showRichPresence && displayDownloadInfo && um.canClose != 0)
                    RefreshValues();
            });
            um.playStateChangedCallback.AddListener((bool b) => {
                if (showRichPresence && displayPlaying)
                    RefreshValues();
            });
            // The immediate refresh shows the new manager's current state.
            RefreshValues();
        }
    }

    public string TypeToKey(Type t, Version v)
    {
        switch (t)
        {
            default: return "rentavex";
            case Type.IFSCL: string val = "unk";
                if (v != null)
                {
                    // Versions 3.6 and up get a version key, e.g. 3.7 gives "ifscl_37x" and 4.0
                    // gives "ifscl_40x". Older versions or a null version give "ifscl_unk".
                    if (v.num1 > 3 || (v.num1 == 3 && v.num2 >= 6))
                    {
                        val = v.num1.ToString() + v.num2.ToString() + "x";
                    }
                }
                return "ifscl_" + val;
            case Type.LyokoConquerors: return "lyokoconquerors";
        }
    }

    public string TypeToName(Type t, Version v)
    {
        string text = "{game}";
        // The localized template is chosen by priority: downloading, then playing, then
        // installing. When none apply, the bare "{game}" placeholder leaves just the name.
        if (downloading || playing || installing)
            text = Localization.getDiscordRichPresence("game_" + (downloading ? "downloading" : playing ? "playing" : installing ? "installing" : ""), DiscordClientLang);
        switch (t)
        {
            // Rentavex, the only other member, uses defDescription as the name.
            default: return text.Replace("{game}", defDescription);
            case Type.IFSCL: return text.Replace("{game}", "IFSCL" + (v != null ? " " + v.niceNumber(true) : ""));
            case Type.LyokoConquerors: return text.Replace("{game}", "LyokoConquerors" + (v != null ? " " + v.niceNumber(true) : ""));
        }
    }

    public enum Type { Rentavex, IFSCL, LyokoConquerors }
}
