/*
 * Manages one selectable game at a time: it compares the installed version with online data,
 * publishes the result as a State, and downloads, installs, repairs or uninstalls the game.
 * Setting game calls Initialize, which stops coroutines, clears per-game fields and starts
 * getOnlineVersionData. When the game is installed it also starts getVersion and updateIcon, and
 * these lead to SetStateWithOnlineData. Every state assignment fires updateStateCallback, which
 * Start wires to RefreshButtons. Downloads follow one of two paths chosen by updateMode. One
 * fetches changed files one by one against a TreeFile diff and keeps replaced files in a "_old"
 * folder. The other downloads a single zip that InstallZipBuild extracts, partly on a background
 * thread.
 */
#pragma warning disable format

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CielaSpike;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Task = CielaSpike.Task;
using Events = UnityEngine.Events;
using Random = System.Random;

public class UpdaterManager : MonoBehaviour
{

    // Event called when the State variable is modified
    public class StateEvent : Events.UnityEvent<State> { }
    /// <summary>
    /// Carries a single bool; playStateChangedCallback uses it to report true when the game process
    /// is seen running and false when it is gone.
    /// </summary>
    public class BoolEvent : Events.UnityEvent<bool>   { }

    /// <summary>
    /// Each value decides which carrousel options RefreshButtons enables and how Update treats the
    /// progress bar, refresh button and loading icon. For example, Updated, Downloaded and Newer
    /// force the bar to 100, while NoConnexion and Error reset it to 0.
    /// </summary>
    public enum State
    {
        NoConnexion,
        Connecting,
        Unavailable,
        UnavPerms,
        Uninstalled,
        Updated,
        Obsolete,
        Downloading,
        Installing,
        Downloaded,
        Newer,
        Error,
        KLUnsupported,
        MaintenanceMode
    }

    /// <summary>
    /// Files means per-file downloads driven by a meta listing; ZipBuild means one archive that is
    /// downloaded and then extracted. The value is never stored; updateMode derives it from the
    /// online URL each time it is read.
    /// </summary>
    public enum UpdateMode
    {
        Files,
        ZipBuild
    }
    
    /// <summary>
    /// Writing the field directly skips updateStateCallback; assigning through the property always
    /// notifies listeners.
    /// </summary>
    public State _state = State.Connecting;
    public State state
    {
        get { return _state; }
        // The setter notifies even when the value is unchanged, so assigning the same state again
        // still makes listeners such as RefreshButtons run.
        set
        {
            _state = value;
            updateStateCallback.Invoke(value);
        }
    }
    
    public StateEvent updateStateCallback = new StateEvent();

    private Game _game;
    public UnityEngine.Events.UnityEvent gameChangedCallback = new UnityEngine.Events.UnityEvent();
    /// <summary>
    /// Assigning the current value does nothing. A new value is saved to PlayerPrefs so Awake can
    /// restore it next launch, the built-in art is reloaded, and Initialize restarts every check
    /// before gameChangedCallback fires.
    /// </summary>
    public Game game {
        get
        {
            return _game;
        }
        set
        {
            if (_game != value)
            {
                _game = value;
                PlayerPrefs.SetString("LastActiveGame", value.ToString());
                ReloadDefaultIcons();
                Initialize();
                gameChangedCallback.Invoke();

            }
        }
    }

    public string gameName {
        get
        {
            return game.ToString();
        }
    }

    /// <summary>
    /// Ignored while a download or install runs. An unknown name is only logged and keeps the
    /// current game. refreshText is assigned in Start, so calls made from Awake skip the
    /// translation refresh.
    /// </summary>
    public void SwitchTo(string newGameName)
    {
        if (canClose != 0) return;

        Game newGame = Game.Nothing;
        if (!Enum.TryParse(newGameName, out newGame))
            Debug.LogError("Trying to set a wrong game as parameter");
        else
            game = newGame;

        if (refreshText != null)
            UpdateTranslations();
    }
    
    // If this equals 1, the game is still downloading, if 2, the game is still installing
    public int canClose
    {
        // Derived only from state: 1 for Downloading, 2 for Installing, 0 otherwise. Zero is the
        // "idle" value that gates switching, refreshing and F3 cycling.
        get
        {
            if (state == State.Downloading) return 1;
            if (state == State.Installing)  return 2;
            return 0;
        }
    }

    public bool checkDone;
    public bool downloadingSetup;
    public bool installationLaunched;

    /// <summary>
    /// Only folder existence is tested: both the game folder and the data folder built by saLoc
    /// must exist. No file inside them is checked.
    /// </summary>
    public bool gameInstalled => Directory.Exists(gamePath) && Directory.Exists(saLoc);

    /// <summary>
    /// Last result of isPlaying. Keeping it lets the callback fire only on transitions, and Update
    /// uses it to decide whether to keep polling.
    /// </summary>
    private bool wasPlaying = false;
    public UpdaterManager.BoolEvent playStateChangedCallback = new UpdaterManager.BoolEvent();

    /// <summary>
    /// Maps each game to its executable base name, used by exePath, saLoc and the process lookup. A
    /// Game value with no entry here makes those members throw KeyNotFoundException.
    /// </summary>
    Dictionary<Game, string> exeName = new Dictionary<Game, string>() {
        { Game.IFSCL, "IFSCL" }, {Game.LyokoConquerors, "LC"}
    };

    /// <summary>
    /// Reading this property has side effects. It lists processes by executable base name and
    /// counts one only if its main module path equals exePath after converting backslashes to
    /// slashes. A process with the same name running from another folder therefore does not count.
    /// Any exception during the scan makes the result false.
    /// </summary>
    public bool isPlaying
    {
        get
        {
            bool stillPlaying = false;

            string name = exeName[game];
            try
            {
                Process[] ps = Process.GetProcessesByName(name);
                foreach (Process p in ps)
                {
                    // still playing
                    if (p != null && p.MainModule != null && p.MainModule.FileName != null && p.MainModule.FileName.Replace("\\", "/") == exePath.Replace("\\", "/")) {
                        stillPlaying = true;
                    }
                }
            }
            catch
            {
                // nothing found at "name"
                stillPlaying = false;
            }

            // invoke callback if state changed
            if (stillPlaying != wasPlaying)
            {
                wasPlaying = stillPlaying;
                playStateChangedCallback.Invoke(stillPlaying);
            }
            
            return stillPlaying;
        }
    }

    /// <summary>
    /// Application.dataPath is the player's data folder, so its parent is the install folder. For
    /// example, a data folder "X/L_Data" gives "X/app/&lt;gameName&gt;".
    /// </summary>
    public string gamePath => Directory.GetParent(Application.dataPath).FullName+Path.DirectorySeparatorChar+"app"+Path.DirectorySeparatorChar+gameName;
    public string exePath => gamePath+Path.DirectorySeparatorChar+exeName[game]+".exe";
    public string saLoc => gamePath+Path.DirectorySeparatorChar+exeName[game]+Decrypt.Xor("QO{a}1lxdl$hGr>BwiOzx5");
    public string SavedDataPath { get; private set; }
    public string LAPIPath => SavedDataPath + Path.DirectorySeparatorChar + "LyokoAPI_UserFile";

    /// <summary>
    /// Cached statically after the first successful lookup and shared by every instance. It is
    /// never cleared, so a drive change during the session is not seen.
    /// </summary>
    private static DriveInfo _gameDrive = null;
    public static DriveInfo gameDrive
    {
        get
        {
            // A root that does not start with a slash or backslash is a local drive root and maps
            // directly to a DriveInfo. A root starting with "\\" or "/" is a network path: the
            // loop climbs one parent at a time, comparing each folder with the root directory of
            // every mounted drive.
            if (_gameDrive == null)
            {
                DirectoryInfo gameDirInfo = new DirectoryInfo(Application.dataPath);
                string rootPath = gameDirInfo.Root.FullName;

                if (!rootPath.StartsWith("\\") && !rootPath.StartsWith("/")) {
                    _gameDrive = new DriveInfo(rootPath);
                }
                else
                {
                    // Get network drive

                    DirectoryInfo networkRoot = gameDirInfo;
                    
                    while (_gameDrive==null && !string.IsNullOrEmpty(networkRoot.FullName) && networkRoot.FullName != "\\" && networkRoot.FullName != "/") { // cancel if we find on a real drive or get to outer space
                        foreach (DriveInfo drive in System.IO.DriveInfo.GetDrives())
                        {
                            if (drive.RootDirectory.FullName == networkRoot.FullName)
                            {
                                _gameDrive = drive;
                            }
                        }
                        networkRoot = networkRoot.Parent; // step one folder up to see if it's on a network drive
                    }
                    
                    // If the climb matched nothing, the last folder reached is compared with the
                    // drive roots once more. If that also fails, the field stays null and the next
                    // read repeats the whole search.
                    if (_gameDrive == null)
                    {
                        foreach (DriveInfo drive in DriveInfo.GetDrives())
                        {
                            if (drive.RootDirectory.FullName == networkRoot.FullName)
                            {
                                _gameDrive = drive;
                            }
                        }
                    }
                    
                }
                
            }
            
            return _gameDrive;
        }
    }
    /// <summary>
    /// Read again on every evaluation. The space-check loops below rely on this, so freeing disk
    /// space and pressing "try again" can let a download continue.
    /// </summary>
    public long freeSpace => gameDrive.AvailableFreeSpace;

    public Version currentVersion = new Version(0);
    public string zipPath => gamePath + ".zip";
    /// <summary>
    /// Describes the files currently installed. It is read from build.meta or computed by scanning
    /// the folder. Null means nothing is known, so the whole online meta is treated as the update.
    /// </summary>
    public TreeFile curBuildMeta = null;
    public OnlineDataGame onlineData;
    /// <summary>
    /// The result of GetUpdateMeta is cached because the Files download loop and
    /// CalculateRemainingTime read this every frame. The cache is reused only while both source
    /// metas are the same object references. With no current meta, the full online meta is returned
    /// uncached.
    /// </summary>
    public TreeFile updateMeta
    {
        get
        {
            if (updm_cache_res != null && updm_cache_cur == curBuildMeta && updm_cache_onl == onlineData.downloadMeta)
                return updm_cache_res;

            updm_cache_res = updm_cache_cur = updm_cache_onl = null;
            if (onlineData == null || onlineData.downloadMeta == null)
                return null;
            if (curBuildMeta == null)
                return onlineData.downloadMeta;

            updm_cache_cur = curBuildMeta;
            updm_cache_onl = onlineData.downloadMeta;
            updm_cache_res = curBuildMeta.GetUpdateMeta(onlineData.downloadMeta);
            return updm_cache_res;
        }
    }
    private TreeFile updm_cache_cur, updm_cache_onl, updm_cache_res;
    /// <summary>
    /// Files is used only when the URL ends in ".meta" or "/"; a null onlineData, an empty URL or
    /// any other ending selects ZipBuild. For example, "a/b/build.meta" and "a/b/" give Files,
    /// while "a/b/game.zip" gives ZipBuild.
    /// </summary>
    public UpdateMode updateMode => onlineData==null || string.IsNullOrEmpty(onlineData.URL) || (!onlineData.URL.EndsWith(".meta") && !onlineData.URL.EndsWith("/")) ? UpdateMode.ZipBuild : UpdateMode.Files;

    public UnityEngine.Events.UnityEvent updateDownloadDataCallback = new UnityEngine.Events.UnityEvent();
    /// <summary>
    /// Written by UpdateInstallProgress on the extraction thread; Update copies it into the
    /// progress bar on the main thread, because Unity objects must only be touched there. Zero
    /// means "nothing pending", and Update resets it after each copy.
    /// </summary>
    private float downloadPercentage_threadSafe = 0;
    /// <summary>
    /// The progress bar's fill amount is the only storage: writing 50 sets fill to 0.5, and reading
    /// converts back. Every write also fires updateDownloadDataCallback so listeners can refresh
    /// speed and size text.
    /// </summary>
    public float downloadPercentage
    {
        get
        {
            return progressBar.fillAmount*100;
        }
        set
        {
            progressBar.fillAmount = value/100f;
            updateDownloadDataCallback.Invoke();
        }
    }
    /// <summary>
    /// Kept as a field so Initialize and CancelDownload can abort the request that is running.
    /// </summary>
    public UnityWebRequest downloadUWR;
    public long downloadBytes;
    /// <summary>
    /// default(DateTime) means the timer is not running. TogglePause clears it on pause and
    /// rebuilds it on resume, so elapsed time excludes pauses.
    /// </summary>
    public DateTime downloadStart;
    public TimeSpan downloadTimePause;
    public TimeSpan timeRemaining;
    public DateTime installStart;
    public string errorCode;
    /// <summary>
    /// Static, so it is shared by every instance. Only the Files download loop checks it, between
    /// files.
    /// </summary>
    public static bool pauseDownloads = false;
    protected Task task;

    public GameTabController gameSwitchTabs;
    public Image progressBar;
    public Button refreshButton;
    public Button playButton;
    public OptionsCarrousel optionsCarrousel;
    public KnownIssuesManager knownIssuesButton;
    
    private TMP_Text refreshText;
    /// <summary>
    /// Seconds to wait in NoConnexion or MaintenanceMode before showing the refresh button; Update
    /// counts it down.
    /// </summary>
    private float refreshCountdown = 5;
    private TMP_Text playText;
    public Image loadIcon;
    Animator loadIconAnim;

    public Image titleImage;
    public Image iconImage;
    public TrailerButton trailerButton;
    public TMP_Text gameDescription;

    /// <summary>
    /// Timestamp of the last isPlaying poll in Update, used to space polls 5 seconds apart.
    /// </summary>
    private DateTime lastPlayingCheck;
    
    /// <summary>
    /// Builds the game tabs, then picks the game: the stored choice first, then the fixed default,
    /// and finally a command-line game, which wins. Each assignment goes through the game setter
    /// and so runs Initialize. A game missing from the enum destroys the component before anything
    /// else is registered.
    /// </summary>
    void Awake()
    {
        loadIconAnim = loadIcon.GetComponent<Animator>();
        List<string> gameNames = new List<string>(Enum.GetNames(typeof(Game)));
        // Assumes the placeholder value is declared first in Game. Update's F3 cycling uses the
        // same layout, treating values 1 through Length-1 as real games.
        gameNames.RemoveAt(0); // removes "Nothing"

        // Unity overloads == on destroyed objects, so this guard drops tab clicks that arrive
        // after the component has been destroyed.
        gameSwitchTabs.Setup(gameNames, (string s) => { if (this!=null) SwitchTo(s); });
        
        if (gameNames.Count >= 1) {
            
            Game newGame = Game.Nothing;
            if (PlayerPrefs.HasKey("LastActiveGame"))
            {
                // The stored name is matched ignoring case.
                Enum.TryParse(PlayerPrefs.GetString("LastActiveGame"), true, out newGame);
            }

            if (newGame != Game.Nothing) {
                game = newGame;
                gameSwitchTabs.RefreshButtonsAppearence(game.ToString());
            }
            else
            {
                game = Game.IFSCL;
            }
        }
        else
        {
            Debug.LogError("No game is available");
            // DestroyImmediate removes only this component; OnDestroy then hides its UI elements.
            DestroyImmediate(this);
            return;
        }

        // Applied after the stored game so a command-line choice overrides it. SwitchTo runs
        // Initialize again for that game.
        if (WindowManager.commandLineSettings.game != Game.Nothing)
        {
            SwitchTo(WindowManager.commandLineSettings.game.ToString());
            gameSwitchTabs.RefreshButtonsAppearence(WindowManager.commandLineSettings.game.ToString());
        }

        // Maintenance reported by the shared retriever overrides whatever this manager was doing
        // and stops the coroutines running on this component.
        OnlineDataRetriever.updateStateCallback.AddListener((onlineState) => {
            if (onlineState == OnlineDataRetriever.State.MaintenanceMode) {
                state = State.MaintenanceMode;
                StopAllCoroutines();
            }
        });

        ReloadDefaultIcons();
    }

    /// <summary>
    /// The argument names the image to keep loading: 0 reloads both sprites, 2 reloads only the
    /// icon, and 1 reloads only the title. updateIcon uses 2 or 1 when just one custom image is
    /// missing. Sprites come from Resources as "title&lt;game&gt;" and "icon&lt;game&gt;".
    /// </summary>
    void ReloadDefaultIcons(int notEverything=0)
    {
        if (notEverything!=/*IconImage*/2) titleImage.sprite = Resources.Load("title" + game.ToString(), typeof(Sprite)) as Sprite;
        if (notEverything!=/*TitleImage*/1) iconImage.sprite  = Resources.Load("icon" + game.ToString(), typeof(Sprite)) as Sprite;
    }

    /// <summary>
    /// Hides every controlled UI element and empties the progress bar, so a destroyed manager
    /// leaves no stale buttons on screen.
    /// </summary>
    void OnDestroy()
    {
        titleImage.gameObject.SetActive(false);
        playButton.gameObject.SetActive(false);
        optionsCarrousel.gameObject.SetActive(false);
        refreshButton.gameObject.SetActive(false);
        loadIcon.gameObject.SetActive(false);
        gameDescription.gameObject.SetActive(false);
        downloadPercentage = 0;
    }

    /// <summary>
    /// If the shared retriever already had data, Awake's Initialize ran getOnlineVersionData
    /// straight through and set checkDone. In that case nothing is restarted; otherwise the check
    /// starts again here.
    /// </summary>
    void Start () {
        
        if (!checkDone)
            Initialize();
        
        // These labels are first resolved here, so translation updates requested earlier are
        // skipped.
        refreshText = refreshButton.GetComponentInChildren<TMP_Text>();
        playText = playButton.GetComponentInChildren<TMP_Text>();
        UpdateTranslations();
        refreshButton.gameObject.SetActive(false);
        
        // From here on, every state assignment refreshes the carrousel, play button and tabs.
        updateStateCallback.AddListener((State s) => RefreshButtons());
        
        WindowManager.RegisterManager(this);
        if (DiscordRichPresence.instance != null) DiscordRichPresence.instance.RegisterManager(this);
    }

    /// <summary>
    /// Puts the manager back in a clean Connecting state for the current game. Coroutines are
    /// stopped and the request is aborted first, so results from an earlier game or download cannot
    /// land afterwards. If the version manager reports Unsupported, the state becomes KLUnsupported
    /// and no network check starts.
    /// </summary>
    public void Initialize()
    {
        StopAllCoroutines();
        
        state = State.Connecting;

        onlineData = null;
        
        curBuildMeta = null;
        currentVersion = Version.Unavailable;

        // onlineData was just cleared, so this call hides the known-issues button until new data
        // arrives.
        CheckKnownIssues();
        
        if (downloadUWR != null)
            downloadUWR.Abort();
        
        // Clearing downloadingSetup allows a new DownloadUpdate. Clearing installationLaunched
        // makes UpdateInstallProgress cancel any extraction still running.
        checkDone = downloadingSetup = installationLaunched = false;
        
        downloadPercentage = 0;
        
        trailerButton.Reload();

        SavedDataPath = "";

        refreshCountdown = 5;
        refreshButton.gameObject.SetActive(false);

        loadIcon.gameObject.SetActive(false);
        loadIconAnim.speed = 1;
        if (RentavexVersionManager.instance.state == RentavexVersionManager.State.Unsupported) { state = UpdaterManager.State.KLUnsupported; }
        else {
            StartCoroutine(getOnlineVersionData());
    
            if (gameInstalled) {
                StartCoroutine(getVersion());
                StartCoroutine(updateIcon());
            }
            else ReloadDefaultIcons();
        }
        
        // Removes a leftover zip and "_old" folder from an interrupted run. Only IOException is
        // caught and logged; other exceptions reach the caller.
        CleanupInstallationRests();

        // Runs after the coroutines are stopped, so no active download or install is still using
        // these paths.
        void CleanupInstallationRests()
        {
            if (System.IO.File.Exists(zipPath)) {
                try {
                    File.Delete(zipPath);
                } catch(IOException b) {
                    Debug.LogError(b.Message);
                }
            }

            if (System.IO.Directory.Exists(gamePath + "_old")) {
                try {
                    Directory.Delete(gamePath + "_old", true);
                } catch(IOException b) {
                    Debug.LogError(b.Message);
                }
            }
        }
    }

    public void UpdateTranslations()
    {
        // Also called from SwitchTo after Start, so labels follow the selected game.
        refreshText.text = Localization.getUpdaterManager("refresh");
        playText.text = Localization.getUpdaterManager("play");
        // Every case-sensitive occurrence of the word "Changelog" in the localized description
        // becomes an underlined TextMeshPro link whose id is "changelog_" followed by the game
        // name.
        gameDescription.text = Regex
            .Replace(
                Localization.getGeneric(game.ToString() + "_uninst_descr"),
                "Changelog",
                "<u><link=\"changelog_"+game.ToString()+"\">Changelog</link></u>"
            );
        
        optionsCarrousel.UpdateTranslations();
        // The known-issues button is translated only while it is inactive.
        if (knownIssuesButton != null) {
            if (!knownIssuesButton.gameObject.activeSelf)
            {  
                knownIssuesButton.UpdateTranslations();
            }
        }
    }

    /// <summary>
    /// Ignored while busy. Resetting the shared retriever makes Initialize fetch fresh online data
    /// instead of reusing the cached result.
    /// </summary>
    public void Refresh()
    {
        if (canClose == 0)
        {
            OnlineDataRetriever.Reset();
            Initialize();
        }
    }
    
    public void UpdateInternet()
    {
        WindowManager.CallRefresh();
    }
    
    void Update()
    {
        // F3 moves to the next game and Shift+F3 to the previous, wrapping and skipping value 0.
        // For example, with three names (placeholder, A=1, B=2), forward from 2 gives 3, which
        // wraps to 1; backward from 1 gives 0, which wraps to 2.
        if (Keyboard.current[Key.F3].wasPressedThisFrame && !PopupsManager.AnyPopupOpen() && canClose==0)
        {
            int gameNumber = (int)this.game;
            if (Keyboard.current[Key.LeftShift].isPressed || Keyboard.current[Key.RightShift].isPressed)
            {
                gameNumber--;
                if (gameNumber <= 0)
                    gameNumber = Enum.GetNames(typeof(Game)).Length-1;
            }
            else
            {
                gameNumber++;
                if (gameNumber >= Enum.GetNames(typeof(Game)).Length)
                    gameNumber = 1;
            }

            SwitchTo(((Game) gameNumber).ToString());
            gameSwitchTabs.RefreshButtonsAppearence(((Game) gameNumber).ToString());
        }
        
        // Polling runs only while the game is believed to be running, so the process scan costs
        // nothing otherwise. The getter fires the play-state callback when the game exits.
        if (wasPlaying) {
            if (DateTime.Now.Subtract(lastPlayingCheck).TotalSeconds > 5) {
                lastPlayingCheck = DateTime.Now;
                _ = isPlaying;
            }
        }

        // Handles the version manager becoming unsupported mid-session. If a check already
        // finished, Initialize also stops coroutines and sets KLUnsupported again. Returning skips
        // the rest of this frame's updates.
        if (state != State.KLUnsupported && RentavexVersionManager.instance.state == RentavexVersionManager.State.Unsupported) {
            state = State.KLUnsupported;
            if (checkDone) Initialize();
            return;
        }

        // Moves extraction progress from the worker thread onto the progress bar on the main
        // thread.
        if (downloadPercentage_threadSafe > 0)
        {
            downloadPercentage = downloadPercentage_threadSafe;
            downloadPercentage_threadSafe = 0;
        }
        
        // Keeps the bar consistent with the state: 0 for states with nothing installed or usable,
        // and 100 for installed results. In maintenance mode it reflects only whether files are
        // present.
        if (downloadPercentage != 0 && (state == State.NoConnexion || state == State.Uninstalled || state == State.Unavailable ||
                                        state == State.Obsolete    || state == State.Error       || state == State.KLUnsupported)
            // OnlineData came out there was no update, so kinda uninstalled or "error" such as the KL unsupported one
        )
            downloadPercentage = 0;
        else if (downloadPercentage != 100 && (state == State.Updated || state == State.Downloaded || state == State.Newer))
            downloadPercentage = 100;
        else if (state == State.MaintenanceMode)
        {
            if (gameInstalled && downloadPercentage != 100) downloadPercentage = 100;
            if (!gameInstalled && downloadPercentage != 0) downloadPercentage = 0;
        }
            
        // When the game is installed, SetStateWithOnlineData never returns Unavailable, so this
        // re-evaluation moves the state on once files appear.
        if (state == State.Unavailable && gameInstalled)
            SetStateWithOnlineData();

        // While the refresh button is hidden, the countdown runs; once it drops below zero the
        // button appears and stays until the state leaves these two states. For example, about
        // five seconds pass before a Refresh option is offered after a failed connection.
        if (state == State.NoConnexion || state == State.MaintenanceMode) {
            if (!refreshButton.gameObject.activeSelf)
            {
                if (refreshCountdown < 0)
                {
                    refreshButton.gameObject.SetActive(true);
                    refreshCountdown = 5;
                }
                else
                {
                    refreshButton.gameObject.SetActive(false);
                    refreshCountdown -= Time.deltaTime;
                }
            }
        }
        else if (state == State.Error) {
            refreshButton.gameObject.SetActive(true);
        }
        else if (refreshButton.gameObject.activeSelf)
        {
            refreshButton.gameObject.SetActive(false);
            refreshCountdown = 5;
        }

        // The spinner shows only in the three busy states; TogglePause slows its animation instead
        // of hiding it.
        if (state == State.Connecting || state == State.Downloading ||
            state == State.Installing) {
            loadIcon.gameObject.SetActive(true);
        }
        else
        {
            loadIcon.gameObject.SetActive(false);
        }
    }

    public void SetStateWithOnlineData()
    {
        if (!(onlineData != null && !Version.IsUnavailable(onlineData.curVerNum) && onlineData.URL != "") && !gameInstalled)
            state = State.Unavailable;
        else if (!gameInstalled)
            state = State.Uninstalled;
        else if (onlineData == null || currentVersion == Version.CreateFromNumbers(0,0,0,0) || currentVersion == Version.Unavailable)
            state = State.Connecting;
        else if (onlineData.curVerNum < currentVersion)
            state = State.Newer;
        else if (onlineData.curVerNum == currentVersion)
            state = State.Updated;
        else if (onlineData.curVerNum > currentVersion)
            state = State.Obsolete;

        SetDefaultButton();
        CheckKnownIssues();

        // Each command-line action runs at most once: its flag is cleared after starting, so later
        // calls to this method do not repeat it.
        if (WindowManager.commandLineSettings.autoDownload && WindowManager.commandLineSettings.game == game
            && onlineData != null && onlineData.curVerNum!=Version.Unavailable && !string.IsNullOrEmpty(onlineData.URL))
        {
            StateDownloading();
            WindowManager.commandLineSettings.autoDownload = false;
        }

        if (WindowManager.commandLineSettings.autoUninstall && WindowManager.commandLineSettings.game == game && gameInstalled)
        {
            Uninstall();
            WindowManager.commandLineSettings.autoUninstall = false;
        }

        
    }

    /// <summary>
    /// The button is shown only when all of these hold: the play button is visible and clickable,
    /// known issues exist, the local version is known, an entry exists for it, and the state is one
    /// of the four listed. The second Setup argument says whether local and online versions differ.
    /// </summary>
    void CheckKnownIssues()
    {
        if (!playButton.gameObject.activeSelf || !playButton.interactable)
        {
            knownIssuesButton.Hide();
            return;  // No play button => no need to check known issues, just hide it
        }
        if (onlineData == null || onlineData.knownIssues == null)
        {
            knownIssuesButton.Hide();
            return;  // No Known Issues => no need to check them
        }
        if (currentVersion == Version.Unavailable)
        {
            knownIssuesButton.Hide();
            return;  // Can't be sure there's KI => no need to check
        }
        
        List<KnownIssue> currentKnownIssue = onlineData.knownIssues.Get(currentVersion);
        if (currentKnownIssue != null && currentKnownIssue.Count > 0 &&
            (state == State.Unavailable || state == State.Newer || state == State.Updated || state == State.Obsolete)) 
        {
            knownIssuesButton.Setup(game, (state == State.Obsolete || state == State.Newer), onlineData.knownIssues.Get(currentVersion));
        }
        else
            knownIssuesButton.Hide();
    }

    /// <summary>
    /// The timer is rebased instead of stopped. For example, a download starting at 10:00:00 and
    /// paused at 10:02:00 stores 2 minutes; resuming at 10:05:00 sets the start to 10:03:00, so
    /// elapsed time counts only the 2 active minutes.
    /// </summary>
    public void TogglePause()
    {
        pauseDownloads = !pauseDownloads;
        loadIconAnim.speed = pauseDownloads ? 0.25f : 1;
        if (pauseDownloads)
        {
            if (downloadStart != default(DateTime))
            {
                downloadTimePause = DateTime.Now - downloadStart;
                downloadStart = default(DateTime);
            }
        }
        
        else
            downloadStart = DateTime.Now - downloadTimePause;
        
        // The carrousel labels and listeners are refreshed so the pause/resume option shows its
        // new text.
        optionsCarrousel.UpdateTranslations();
        updateStateCallback.Invoke(state);
    }

    /// <summary>
    /// Refreshes availability first, then picks which carrousel option is shown as the main action.
    /// States not listed leave the current selection untouched.
    /// </summary>
    public void SetDefaultButton()
    {
        RefreshButtons();
        
        switch (state)
        {
            case State.Uninstalled:
                optionsCarrousel.Set(OptionsCarrousel.Buttons.Install);
                break;
            case State.Updated:
            case State.Downloaded:
            case State.Newer:
                optionsCarrousel.Set(OptionsCarrousel.Buttons.Uninstall);
                break;
            case State.Obsolete:
                optionsCarrousel.Set(OptionsCarrousel.Buttons.Update);
                break;
            case State.Downloading:
            case State.Installing:
                optionsCarrousel.Set(updateMode==UpdateMode.Files ? OptionsCarrousel.Buttons.Pause : OptionsCarrousel.Buttons.Cancel);
                break;

            default:
                return;
        }
    }

    /// <summary>
    /// Each carrousel option is switched on only when its state, installation and online conditions
    /// hold. Repair and clean update exist only in Files mode, while reinstall replaces them for
    /// zip builds.
    /// </summary>
    public void RefreshButtons()
    {
        bool onlineDataAvailable = onlineData != null && !Version.IsUnavailable(onlineData.curVerNum) && !string.IsNullOrEmpty(onlineData.URL);
        bool gameAvailable = gameInstalled;
        
        optionsCarrousel.SwitchInstall(      (state == State.Uninstalled && !gameAvailable)                                                                    && onlineDataAvailable); // actuallly installing the game
        optionsCarrousel.SwitchUpdate(       state == State.Obsolete                                                                                                     && onlineDataAvailable); // update to latest version
        optionsCarrousel.SwitchRepair(      (state == State.Updated || state == State.Downloaded || state == State.Newer) && gameAvailable                               && onlineDataAvailable && updateMode==UpdateMode.Files); // redownload files
        // A clean update needs a known current meta, because it rebuilds that meta before
        // downloading.
        optionsCarrousel.SwitchCleanUpdate(  state == State.Obsolete                               && gameAvailable                                     && updateMode==UpdateMode.Files && curBuildMeta != null && onlineDataAvailable); // transmits a null build meta to start the download
        optionsCarrousel.SwitchReinstall(   (state == State.Updated  || state == State.Downloaded  || state == State.Newer)   && gameAvailable                   && onlineDataAvailable && updateMode!=UpdateMode.Files); // redownload overriding current files, in which case the current files remain intact until the new download is completed ("update")
        optionsCarrousel.SwitchUninstall(   (state != State.Uninstalled && state != State.Downloading && state != State.Installing)                             && gameAvailable); // uninstall
        optionsCarrousel.SwitchPause(        updateMode==UpdateMode.Files && state == State.Downloading && (downloadStart != default(DateTime) || pauseDownloads)); // pause/resume
        optionsCarrousel.SwitchCancel(       state == State.Downloading || state == State.Installing); // cancel, the main button if state == state.Downloading || state == state.Installing
        
        // In Files mode a running download is replacing files in place, so Play is blocked. A zip
        // download only writes the archive, so the old install stays playable until Installing
        // starts.
        playButton.interactable = gameAvailable && (state != State.Installing && (state!=State.Downloading || updateMode!=UpdateMode.Files));
        playButton.gameObject.SetActive(gameAvailable);
        gameDescription.gameObject.SetActive(!gameAvailable);
        
        // Tabs are locked while downloading or installing, because switching would reset the
        // running job.
        gameSwitchTabs.RefreshAvailability(canClose==0);
        
        if (!playButton.interactable || !playButton.gameObject.activeSelf)
        {
            CheckKnownIssues();
        }
    }

    /// <summary>
    /// Callers get an empty string whenever the game is not installed.
    /// </summary>
    public string GetGamePath()
    {
        if (gameInstalled)
            return gamePath;
        else
            return "";
    }

    /// <summary>
    /// SavedDataPath may also be empty when installed but getVersion found no saved-data file.
    /// </summary>
    public string GetSavedDataPath()
    {
        if (gameInstalled)
            return SavedDataPath;
        else
            return "";
    }

    public string GetPluginsPath()
    {
        if (gameInstalled) return LAPIPath;
        else return "";
    }

    /* Functions per button*/

    public void Play()
    {
        if (gameInstalled) {
            Process.Start(exePath);

            if (WindowManager.closeAfterPlay && WindowManager.CheckCanClose()) {
                WindowManager.Close();
            } else {
                playStateChangedCallback.Invoke(true);
            }
        } else {
            // Ignore Play button click and check for updates
            RefreshButtons();
        }
    }

    public void Uninstall()
    {
        // Deletion happens only after the user confirms in the dialog.
        PopupsManager.Dialog.Show(DialogPopup.Type.Uninstall, UninstallChecked);
    }

    /// <summary>
    /// Continues only when the game folder is writable. Otherwise CheckNeedsAdminRelaunch has
    /// already shown a dialog or started an elevated relaunch.
    /// </summary>
    public void UninstallChecked() {
        if (CheckNeedsAdminRelaunch(gamePath, "uninst"))
            StartCoroutine(UninstallCoroutine());
    }

    /// <summary>
    /// First waits for the game to close and its files to be unlocked; the first dialog can cancel
    /// through CancelDownload. Deletion is then retried each frame while it throws IOException.
    /// Initialize re-checks everything afterwards.
    /// </summary>
    public IEnumerator UninstallCoroutine()
    {
        if (isPlaying || !IsDirectoryAvailable(gamePath)) {
            PopupsManager.Dialog.Show(DialogPopup.Type.UninstallFinish, CancelDownload);
            yield return new WaitWhile(() => isPlaying);
            
            PopupsManager.Dialog.Show(DialogPopup.Type.WaitCloseGame, "");
            yield return new WaitWhile(() => !IsDirectoryAvailable(gamePath));
            PopupsManager.Dialog.Cancel();
        }

        bool deleted = false;
        while (!deleted) {
            try {
                // Set before the call so the success path keeps it true; the catch resets it to
                // force another attempt next frame.
                deleted = true;
                Directory.Delete(gamePath, true);
                state = State.Uninstalled;
            }
            catch (IOException e) {
                deleted = false;
                Debug.Log("Exception when deleting game files: assuming game in use: " + e.Message);
            }

            if (!deleted) yield return new WaitForEndOfFrame();
        }

        Initialize();
    }

    /// <summary>
    /// Works on the parent folder of path, not path itself: for gamePath it makes sure the "app"
    /// folder exists. It returns false if that folder had to be created.
    /// </summary>
    public static bool CheckDir(string path)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing file is created empty and reported as false. InstallZipBuild therefore treats a
    /// missing zip as an error, and the empty placeholder is removed by Initialize's cleanup.
    /// </summary>
    public static bool CheckFile(string path)
    {
        if (!Directory.Exists(Path.GetDirectoryName(path))) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        if (!File.Exists(path)) {
            File.CreateText(path).Dispose();
            return false;
        }

        return true;
    }

    // This method copies all the files of a directory to another, optionally including any sub-directories
    private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite = false) {
        Debug.Log("DirectoryCopy from " + sourceDirName + " to " + destDirName + (copySubDirs ? " (recursive)" : ""));
        // Get the subdirectories for the specified directory.
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

        // A missing source folder throws before anything at the destination is created.
        if (!dir.Exists)
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: "
                + sourceDirName);

        DirectoryInfo[] dirs = dir.GetDirectories();
        // If the destination directory doesn't exist, create it.
        Directory.CreateDirectory(destDirName);

        // Get the files in the directory and copy them to the new location.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files) {
            string tempPath = Path.Combine(destDirName, file.Name);
            // With overwrite false, an existing destination file throws IOException. Restores from
            // "_old" pass true so backed-up files replace partial downloads.
            file.CopyTo(tempPath, overwrite);
        }

        // If copying subdirectories, copy them and their contents to the new location.
        if (copySubDirs) {
            foreach (DirectoryInfo subdir in dirs) {
                string tempPath = Path.Combine(destDirName, subdir.Name);
                DirectoryCopy(subdir.FullName, tempPath, copySubDirs, overwrite);
            }
        }
    }

    /// <summary>
    /// canClose picks the confirmation dialog and its action. When nothing is running, a Nothing
    /// dialog with a null action is requested.
    /// </summary>
    public void Cancel()
    {
        DialogPopup.Type type = DialogPopup.Type.Nothing;
        Events.UnityAction action = null;
        
        if (canClose == 1)       { type = DialogPopup.Type.CancelDownload; action = CancelDownload; }
        else if (canClose == 2)  { type = DialogPopup.Type.CancelInstall;  action = CancelInstallation; }
        
        PopupsManager.Dialog.Show(type, action);
    }
    
    /// <summary>
    /// In Files mode, replaced and removed files were moved to "_old", so copying them back
    /// restores the previous install. A zip download only wrote the archive, which Initialize's
    /// cleanup deletes.
    /// </summary>
    public void CancelDownload()
    {
        StopAllCoroutines();

        if (downloadUWR != null) downloadUWR.Abort();

        if (updateMode==UpdateMode.Files && Directory.Exists(gamePath + "_old")) {
            DirectoryCopy(gamePath + "_old", gamePath, true, true);
            Directory.Delete(gamePath + "_old", true);
        }

        Initialize();
    }

    /// <summary>
    /// In zip mode the whole install was moved to "_old" before extraction, so copying it back
    /// restores it. installationLaunched is cleared before the restore so an extraction still
    /// running sees the cancellation in UpdateInstallProgress.
    /// </summary>
    public void CancelInstallation()
    {
        StopAllCoroutines();
        installationLaunched = false;

        if (Directory.Exists(gamePath + "_old")) {
            DirectoryCopy(gamePath + "_old", gamePath, true, true);
            Directory.Delete(gamePath + "_old", true);
        }

        Initialize();
    }
    
    /// <summary>
    /// The two entry points differ only in cleanInstall. Repair rescans the installed files and
    /// zeroes their dates, so every file counts as changed and is downloaded again.
    /// </summary>
    public void StateDownloading() { DownloadUpdate(false); }
    public void StateDownloadingFromRepair() { DownloadUpdate(true); }

    /// <summary>
    /// Repeated calls only set the state; installationLaunched keeps a second extraction from
    /// starting. StartCoroutineAsync runs InstallZipBuild through CielaSpike, which lets it hop
    /// between the main thread and a background thread.
    /// </summary>
    public void StateInstalling()
    {
        state = State.Installing;
        
        if (!installationLaunched)
        {
            Debug.Log("Requesting installation startup");
            downloadPercentage = 0;
            installationLaunched = true;
            this.StartCoroutineAsync(InstallZipBuild(), out task);
        }
    }

    public void StateDownloaded()
    {
        // A custom local build is not marked as Downloaded; the manager re-checks instead so that
        // build is left as it is.
        if (onlineData.curVerNum == Version.Custom) { Refresh(); return; }  // We're allowing people to setup custom builds, it's a choice, but we don't want to override that, so we reload.
        
        state = State.Downloaded;
        SetDefaultButton();
    }


    /* --------- */

    void DownloadUpdate(bool cleanInstall=false)
    {
        state = State.Downloading;

        string metaFileUrl = onlineData.URL;
        
        if (string.IsNullOrWhiteSpace(metaFileUrl)) {
            Initialize();
            state = State.Unavailable;
            return;
        }

        // This marker value opens a download page in the browser, with the host chosen by the
        // current language, and cancels instead of downloading.
        if (metaFileUrl == "cl.fr")
        {
            Application.OpenURL("http://"+(Localization.language=="fr"?"www":"en")+".gamesite.example/ifscl/download.cl");
            CancelDownload();
            return;
        }

        if (downloadingSetup) {
            Debug.LogWarning("Download called more than once");
            return;
        }

        downloadingSetup = true;
        pauseDownloads = false;

        if (onlineData.versionIconSpr != null) {
            iconImage.sprite = onlineData.versionIconSpr;
        } else {
            // The delegate starts as an empty lambda so the variable is definitely assigned before
            // the added handler captures it. That lets the handler unsubscribe itself after the
            // first "versionIcon" update.
            Events.UnityAction<string> updateVersionIcon = type => {};
            updateVersionIcon += (type => {
                if (type == "versionIcon") {
                    iconImage.sprite = onlineData.versionIconSpr;
                    onlineData.onDataUpdate -= updateVersionIcon;
                }
            });
            onlineData.onDataUpdate += updateVersionIcon;
        }

        if (onlineData.versionLogoSpr != null) {
            titleImage.sprite = onlineData.versionLogoSpr;
        } else {
            Events.UnityAction<string> updateVersionLogo = type => {};
            updateVersionLogo += (type => {
                if (type == "versionLogo") {
                    titleImage.sprite = onlineData.versionLogoSpr;
                    onlineData.onDataUpdate -= updateVersionLogo;
                }
            });
            onlineData.onDataUpdate += updateVersionLogo;
        }

        // For example, "a/b/" becomes "a/b/build.meta". updateMode is read from the original URL,
        // so a trailing slash already selects Files.
        if (metaFileUrl.EndsWith("/")) metaFileUrl+="build.meta";
        
        if (updateMode == UpdateMode.Files)
        {
            Debug.Log("Starting download from: "+metaFileUrl+"\nto: "+gamePath);
            this.StartCoroutineAsync(DownloadFilesBuild(metaFileUrl, cleanInstall)); // we have to do it coroutine + thread, so that it doesn't freeze the app on "Connecting" but still work while the window is inactive
        }
        else
        {
            Debug.Log("Starting download from: "+metaFileUrl+"\nto: "+zipPath);
            StartCoroutine(DownloadZipBuild(metaFileUrl, zipPath));
        }
        
    }

    /// <summary>
    /// Works out which files differ between the installed meta and the online meta, checks disk
    /// space and write access, and waits for the game to close. Removed and replaced files are
    /// moved to "_old". Each changed file is then downloaded in passes, with retry or cancel
    /// offered after failures. On success build.meta is rewritten and the backup removed. It begins
    /// on the main thread because the UI and Unity objects are touched right away.
    /// </summary>
    public IEnumerator DownloadFilesBuild(string metaFileUrl, bool cleanInstall=false)
    {
        yield return Ninja.JumpToUnity;
        
        downloadPercentage = 0;
        pauseDownloads = false;
        downloadStart = default(DateTime);
        
        RefreshButtons();
        
        // A missing build.meta, or a repair, forces a folder rescan. The scan runs on a background
        // thread between JumpBack and JumpToUnity so the window keeps responding.
        if (gameInstalled && (cleanInstall || !System.IO.File.Exists(Path.Combine(gamePath, "build.meta")))) {
            curBuildMeta = null;
            downloadPercentage = 0f;
            downloadStart = DateTime.Now;
            Debug.Log("Meta recalculation started for " + (cleanInstall ? "repair" : "file missing"));
            yield return Ninja.JumpBack;
            TreeFile meta = new TreeFile(new DirectoryInfo(gamePath), null);
                
            if (cleanInstall) { // We say that all file were downloaded recently to ensure they're all updated
                // Zeroed dates make every scanned file differ from the online meta, so a repair
                // downloads them all again.
                foreach (FileMetadata fm in meta.files.Values)
                    fm.date = default(DateTime);
            }
            yield return Ninja.JumpToUnity;
    
            // Save the new incoherent meta as is, if the download is failing, we'll know what we need to update and can properly revert.
            curBuildMeta = meta;
            downloadPercentage = 0;
            Debug.Log("Meta recalculation finished after "+(DateTime.Now-downloadStart).ToHMSString());
            downloadStart = default(DateTime);
        }

        // The online meta may still be loading when the user presses the button, so it is fetched
        // here if absent.
        if (onlineData.downloadMeta == null) yield return StartCoroutine(OnlineDataRetriever.GetBuildMeta(metaFileUrl, new Events.UnityAction<TreeFile>(buildMeta => { onlineData.downloadMeta = buildMeta; })));

        if (onlineData.downloadMeta == null) {
            Debug.LogError("Couldn't obtain build meta file before starting the download.");
            errorCode = Localization.getUpdaterManager("errInvalidFile");
            state = State.Error;
            yield break;
        }

        Debug.Log("Download size = "+Round.RoundToDecimals(onlineData.downloadMeta.GetSize() / 1024f / 1024f, 2) + "MB / free space = "+Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2)+"MB");
        
        TreeFile newMeta = onlineData.downloadMeta;
        TreeFile updateMeta = null;
        TreeFile deleteMeta = null;
        // With no rescan and no saved meta, the build.meta shipped inside the game folder is used
        // as the current state.
        if (gameInstalled && curBuildMeta == null) { // if the game is installed but the meta is not saved, the game may have been updated "in place", so we look for the build.meta file inside the game's floder.
            curBuildMeta = new TreeFile(File.ReadAllText(Path.Combine(gamePath, "build.meta")));
        }

        if (curBuildMeta != null) {
            updateMeta = curBuildMeta.GetUpdateMeta(newMeta);
            deleteMeta = curBuildMeta.GetDeleteMeta(newMeta);
        } else {
            updateMeta = newMeta;
        }

        // Needed bytes are the changed files plus the meta text counted as UTF-16 (2 bytes per
        // character). For example, 500 MB of changed files and a 100,000-character meta need 500
        // MB plus 200,000 bytes. Space freed by the files being replaced is not subtracted.
        long requiredSpace = updateMeta.GetSize() + System.Text.Encoding.Unicode.GetByteCount(newMeta.ToString());
        Debug.Log("Required space for update = "+Round.RoundToDecimals(requiredSpace / 1024f / 1024f, 2) + "MB / free space = "+Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2)+"MB");
        // Loops until the space fits or the user cancels; closing the popup counts as "try again".
        // freeSpace is read again on each pass.
        while (requiredSpace > freeSpace)
        {
            int returnFromPopup = 0;
            PopupsManager.Dialog.Show(DialogPopup.Type.NoFreeSpaceDownload, Round.RoundToDecimals(requiredSpace / 1024f / 1024f, 2) + "\n" + Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2) + "\n" + Round.RoundToDecimals((requiredSpace - freeSpace) / 1024f / 1024f, 2) + "\n" + gameDrive.VolumeLabel,
                () => { returnFromPopup = 1; }, new OptionButton("tryAgain", DialogPopup.green, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = 1; })), new OptionButton("cancel", DialogPopup.red, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = -1; }))
            );
            
            updateDownloadDataCallback.Invoke();
            yield return new WaitWhile(() => returnFromPopup == 0);

            if (returnFromPopup == -1) {
                Debug.LogError("Not enough space on the disk (required " + requiredSpace + ", available " + freeSpace + ")");
                errorCode = Localization.getPopup("notEnoughSpace");
                state = State.Error;
                yield break;
            }
        }
        
        // On false, a dialog or elevated relaunch has already been started and state set; the
        // coroutine just ends.
        if (!CheckNeedsAdminRelaunch(gamePath)) {
            yield break;
        }
        
        // Waits first for the game process to exit, then for every file to open read/write. Each
        // wait reshows its dialog if the user dismissed it. Cancelling from the first dialog runs
        // CancelDownload.
        if (isPlaying || (gameInstalled && !IsDirectoryAvailable(gamePath))) {
            PopupsManager.Dialog.Show(DialogPopup.Type.InstallFinish, CancelDownload);
            yield return new WaitWhile(() => {
                if (!PopupsManager.Dialog.isActive) PopupsManager.Dialog.Show(DialogPopup.Type.InstallFinish, CancelDownload);
                return isPlaying;
            });

            PopupsManager.Dialog.Show(DialogPopup.Type.WaitCloseGame, "");
            yield return new WaitWhile(() => {
                if (!PopupsManager.Dialog.isActive) PopupsManager.Dialog.Show(DialogPopup.Type.WaitCloseGame, "");
                return !IsDirectoryAvailable(gamePath);
            });
            PopupsManager.Dialog.Cancel();
        }

        // A stale backup is removed so "_old" holds only files moved during this run, which is
        // what a cancel restores. If it cannot be deleted, the download does not start.
        if (Directory.Exists(gamePath + "_old")) {
            try {
                Directory.Delete(gamePath + "_old", true);
            } catch (Exception e) {
                installationLaunched = false;
                errorCode = Localization.getUpdaterManager("errCantDeleteOld", "");
                Debug.LogError(gamePath + "_old\ndeletion error:\n" + e.Message);
                state = State.Error;

                StartCoroutine(getVersion());
                StartCoroutine(updateIcon());
                yield break;
            }
        }
        
        pauseDownloads = false;
        List<(FileMetadata, string)> backupErrors = new List<(FileMetadata, string)>();
        List<(FileMetadata, string)> downloadErrors = new List<(FileMetadata, string)>();
        List<FileMetadata> successfullyDownloadedFiles = new List<FileMetadata>();
        Directory.CreateDirectory(gamePath + "_old");
        // Files that the new version drops are moved into "_old" instead of deleted, so a cancel
        // can bring them back. Directory entries only recreate their folder there.
        if (deleteMeta != null) {
            foreach (FileMetadata fm in deleteMeta.files.Values) {
                string path = fm.relativePath.Replace('/', Path.DirectorySeparatorChar);
                if (fm.type == FileMetadata.Type.Directory) {
                    if (!Directory.Exists(Path.Combine(gamePath + "_old", path)))
                        Directory.CreateDirectory(Path.Combine(gamePath + "_old", path));
                } else {
                    try {
                        File.Move(Path.Combine(gamePath, path), Path.Combine(gamePath + "_old", path));
                    } catch (IOException e) {
                        Debug.LogError("Backup error on file: "+fm.relativePath+".\n"+e.Message.Replace(fm.relativePath, ""));
                        backupErrors.Add((fm, e.Message));
                    }
                }
            }
        }

        long sizeAccumulator = 0;
        // Base URL up to and including the last slash; for example, "a/b/build.meta" gives "a/b/".
        // Each file URL is this base plus the file's relative path without its leading "./".
        string metaBase = metaFileUrl.Substring(0, metaFileUrl.LastIndexOf('/')+1);
        // A copy is used so finished entries can be removed without changing updateMeta, which
        // stays the total for the percentage and time estimate.
        TreeFile meta2download = new TreeFile(updateMeta);
        downloadStart = DateTime.Now;
        RefreshButtons();
        SetDefaultButton();
        
        // Each pass tries every remaining entry. Failed entries stay in the list, so "retry" runs
        // another pass over just those; the loop ends when the list is empty.
        while (meta2download.files.Count > 0) {
            foreach (FileMetadata fm in meta2download.files.Values) {
                // Pausing takes effect between files: the file being downloaded finishes first,
                // and the loop then polls every half second.
                while (pauseDownloads) {
                    yield return new WaitForSeconds(0.5f);
                } 
                string path = fm.relativePath.Replace('/', Path.DirectorySeparatorChar);
                if (fm.type != FileMetadata.Type.Directory) {
                    // The current file is moved to "_old" before the new one is written, so an
                    // interruption can be undone by copying the backup back.
                    if (File.Exists(Path.Combine(gamePath, path))) {
                        try {
                            File.Move(Path.Combine(gamePath, path), Path.Combine(gamePath + "_old", path));
                        } catch (IOException e) {
                            Debug.LogError("Backup error on file: "+fm.relativePath+".\n"+e.Message.Replace(fm.relativePath, ""));
                            backupErrors.Add((fm, e.Message));
                        }
                    }

                    Debug.Log("Download file: " + metaBase + fm.relativePath.TrimStart('.', '/'));
                    downloadUWR = new UnityWebRequest(metaBase + fm.relativePath.TrimStart('.', '/'));
                    downloadUWR.downloadHandler = new DownloadHandlerFile(Path.Combine(gamePath, path));
                    downloadUWR.SendWebRequest();

                    // Progress is finished bytes plus the current request's bytes over the whole
                    // update. For example, 30 MB done plus 5 MB of the current file, over 70 MB,
                    // is 50%.
                    while (!downloadUWR.isDone) {
                        downloadBytes = sizeAccumulator+(long)downloadUWR.downloadedBytes;
                        downloadPercentage = 100f * downloadBytes / updateMeta.GetSize();
                        CalculateRemainingTime();
                        yield return null;
                    }

                    downloadBytes = sizeAccumulator+(long)downloadUWR.downloadedBytes;
                    downloadPercentage = 100f * downloadBytes / updateMeta.GetSize();
                    CalculateRemainingTime();
                
                    // Response code 0 means no HTTP response arrived. It is treated as a lost
                    // connection: backups are copied back and the coroutine ends in NoConnexion
                    // without offering a retry.
                    if (downloadUWR.responseCode == 0) {
                        errorCode = "HTTP 0/Assumming disconnexion";
                        Debug.LogError("Error on downloading setup ("+gameName+") "+errorCode);
                        DirectoryCopy(gamePath + "_old", gamePath, true, true);
                        state = State.NoConnexion;
                        downloadingSetup = false;
                        yield break;
                    }
                    // Success and InProgress fall through to the success bookkeeping. For
                    // failures, continue applies to the foreach, so the entry stays queued for the
                    // retry pass and its bytes are not counted.
                    switch (downloadUWR.result) {
                    case UnityWebRequest.Result.Success:
                    case UnityWebRequest.Result.InProgress:
                        break;
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.DataProcessingError:
                        errorCode = downloadUWR.error;
                        Debug.LogError("Error on downloading data ("+gameName+") "+errorCode);
                        downloadErrors.Add((fm, errorCode));
                        OnlineDataRetriever.LogResponseHeaders(downloadUWR);
                        continue;
                    case UnityWebRequest.Result.ProtocolError:
                        errorCode = "HTTP " + downloadUWR.responseCode+"/"+ (HttpStatusCode)downloadUWR.responseCode;
                        Debug.LogError("Error on downloading data ("+gameName+") "+errorCode.Replace(fm.relativePath, ""));
                        downloadErrors.Add((fm, errorCode));
                        OnlineDataRetriever.LogResponseHeaders(downloadUWR);
                        continue;
                    }
                
                    successfullyDownloadedFiles.Add(fm);
                    sizeAccumulator += (long) downloadUWR.downloadedBytes;
                } else {
                    // Directory entries only create the matching backup folder and count as done
                    // at once.
                    if (!Directory.Exists(Path.Combine(gamePath + "_old", path)))
                        Directory.CreateDirectory(Path.Combine(gamePath + "_old", path));
                
                    successfullyDownloadedFiles.Add(fm);
                }
            }
            // Finished entries are removed after the foreach, because removing from the dictionary
            // while enumerating it would throw. The list keeps entries from earlier passes, so
            // ContainsKey avoids removing a path twice.
            for (int i = 0; i < successfullyDownloadedFiles.Count; i++) {
                if (meta2download.files.ContainsKey(successfullyDownloadedFiles[i].relativePath))
                    meta2download.files.Remove(successfullyDownloadedFiles[i].relativePath);
            }
            
            if (downloadErrors.Count > 0) {
                int popupChoice = 0;
                // The "noBackup" message variant is used when any file could not be moved to
                // "_old", so the user knows a cancel cannot fully restore. Closing the popup
                // counts as retry, and the close button is hidden.
                PopupsManager.Dialog.Show("installErrors_"+(backupErrors.Count>0 ? "noBackup" : "msg"), "installErrors_title",
                                          new List<OptionButton> { new OptionButton("installErrors_retry",  DialogPopup.blue, PopupsManager.Dialog.CreateButtonAction(() => { popupChoice = 1; })),
                                                                   new OptionButton("cancel",               DialogPopup.red,  PopupsManager.Dialog.CreateButtonAction(() => { popupChoice = 2; }))
                                          }, false, false, () => { popupChoice = 1; });
                PopupsManager.Dialog.closeButton.gameObject.SetActive(false);
                yield return new WaitWhile(() => popupChoice == 0);
                if (popupChoice == 1) { // Retry
                    downloadErrors.Clear();
                } else if (popupChoice == 2) { // Cancel
                    // Download incomplete/corrupted => will need to recalculate the size after all files are restored (if it fails, the cache may contains incorrect data)
                    meta2download.files.Clear();
                    DirectoryCopy(gamePath + "_old", gamePath, true, true);
                    errorCode = Localization.getUpdaterManager("dlCancelled");
                    state = State.Error;
                    downloadingSetup = false;

                    StartCoroutine(getVersion());
                    StartCoroutine(updateIcon());
                    Debug.Log("Download cancelled after "+(DateTime.Now-downloadStart).ToHMSString());
                }
            }
        }

        if (downloadErrors.Count == 0) {
            // Saved only after a complete download, so the next run diffs against the version now
            // on disk.
            File.WriteAllText(Path.Combine(gamePath, "build.meta"), newMeta.ToString());
            Debug.Log("Download finished: bytes written: " + downloadBytes / 1024 / 1024 + "MB (" + downloadBytes + " bytes) / " + updateMeta.GetSize() / 1024 / 1024 + "MB (" + updateMeta.GetSize() + " bytes)");
        }
        
        // The backup is removed after success and after a cancel, once its files have been copied
        // back; a failure here is only logged.
        if (Directory.Exists(gamePath + "_old")) {
            try {
                Directory.Delete(gamePath + "_old", true);
            }
            catch (Exception e) {
                Debug.LogError(gamePath + "_old deletion error:\n" + e.Message);
            }
        }
        
        if (downloadErrors.Count == 0) {
            StateDownloaded();
            downloadingSetup = false;
            StartCoroutine(getVersion());
            StartCoroutine(updateIcon());
            Debug.Log("Download finished after "+(DateTime.Now-downloadStart).ToHMSString());
        }
    }
    
    /// <summary>
    /// Checks space against the archive size from the online meta, skipping the check if no meta
    /// could be fetched. It then streams the archive to path, validates the result and hands over
    /// to StateInstalling. It runs as a normal coroutine on the main thread throughout.
    /// </summary>
    public IEnumerator DownloadZipBuild(string url, string path)
    {
        if (onlineData.downloadMeta == null) yield return StartCoroutine(OnlineDataRetriever.GetBuildMeta(url, new Events.UnityAction<TreeFile>(buildMeta => { onlineData.downloadMeta = buildMeta; })));

        if (onlineData.downloadMeta == null) {
            Debug.LogError("Couldn't obtain build size before starting the download.");
        } else {
            Debug.Log("Download size = "+Round.RoundToDecimals(onlineData.downloadMeta.GetSize() / 1024f / 1024f, 2) + "MB / free space = "+Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2)+"MB");
        }

        while (onlineData.downloadMeta != null && onlineData.downloadMeta.GetSize() > freeSpace) {
            int returnFromPopup = 0;
            PopupsManager.Dialog.Show(DialogPopup.Type.NoFreeSpaceDownload, Round.RoundToDecimals(onlineData.downloadMeta.GetSize() / 1024f / 1024f, 2) + "\n" + Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2) + "\n" + Round.RoundToDecimals((onlineData.downloadMeta.GetSize() - freeSpace) / 1024f / 1024f, 2) + "\n" + gameDrive.VolumeLabel,
                () => { returnFromPopup = 1; }, new OptionButton("tryAgain", DialogPopup.green, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = 1; })), new OptionButton("cancel", DialogPopup.red, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = -1; }))
            );
            
            updateDownloadDataCallback.Invoke();
            yield return new WaitWhile(() => returnFromPopup == 0);

            if (returnFromPopup == -1) {
                Debug.LogError("Not enough space on the disk (required " + onlineData.downloadMeta.GetSize() + ", available " + freeSpace + ")");
                errorCode = Localization.getPopup("notEnoughSpace");
                state = State.Error;
                yield break;
            }
        }
        
        // Write access is tested on the zip path; the install folder is checked again later by
        // InstallZipBuild.
        if (!CheckNeedsAdminRelaunch(path)) {
            yield break;
        }
        
        downloadUWR = new UnityWebRequest(url);
        downloadUWR.downloadHandler = new DownloadHandlerFile(path);
        downloadStart = DateTime.Now;
        downloadUWR.SendWebRequest();

        while (!downloadUWR.isDone) {
            downloadBytes = (long)downloadUWR.downloadedBytes;
            // Unity's own progress fraction is used here, because a single request covers the
            // whole download.
            downloadPercentage = downloadUWR.downloadProgress * 100;
            // With no meta available, one is built from the running request through
            // OnlineDataRetriever.ManuallySetCachedSize, so the time estimate and final size check
            // have a total.
            if (onlineData.downloadMeta == null) onlineData.downloadMeta = OnlineDataRetriever.ManuallySetCachedSize(downloadUWR);
            CalculateRemainingTime();
            yield return null;
        }

        yield return new WaitForSeconds(2);
        
        downloadBytes = (long)downloadUWR.downloadedBytes;
        downloadPercentage = downloadUWR.downloadProgress * 100;
        if (onlineData.downloadMeta == null) onlineData.downloadMeta = OnlineDataRetriever.ManuallySetCachedSize(downloadUWR);
        Debug.Log("Download finished at: "+downloadPercentage+"% "+(downloadBytes / 1024 / 1024) + "MB (" + downloadBytes + " bytes) / " + (onlineData.downloadMeta==null ? "???" : (onlineData.downloadMeta.GetSize() / 1024 / 1024).ToString()) + "MB (" + (onlineData.downloadMeta==null ? "???" : onlineData.downloadMeta.GetSize().ToString()) + " bytes) after "+((DateTime.Now-downloadStart).ToHMSString()));
        
        if (downloadUWR.responseCode == 0) {
            errorCode = "HTTP 0/Assumming disconnexion";
            Debug.LogError("Error on downloading setup ("+gameName+") "+errorCode);
            state = State.NoConnexion;
            downloadingSetup = false;
            yield break;
        }
        if (downloadUWR.result == UnityWebRequest.Result.ProtocolError) {
            errorCode = "HTTP " + downloadUWR.responseCode+"/"+ (HttpStatusCode)downloadUWR.responseCode;
            Debug.LogError("Error on downloading data ("+gameName+") "+errorCode);
            OnlineDataRetriever.LogResponseHeaders(downloadUWR);
            state = State.Error;
            downloadingSetup = false;
            yield break;
        }
        if (downloadUWR.result == UnityWebRequest.Result.ConnectionError) {
            errorCode = downloadUWR.error;
            Debug.LogError("Error on downloading data ("+gameName+") "+errorCode);
            OnlineDataRetriever.LogResponseHeaders(downloadUWR);
            state = State.Error;
            downloadingSetup = false;
            yield break;
        }
        // A byte count that differs from a known, non-zero expected size counts as incomplete. An
        // unknown or zero size skips this check.
        if (onlineData.downloadMeta != null && downloadBytes != onlineData.downloadMeta.GetSize() && onlineData.downloadMeta.GetSize() > 0) {
            PopupsManager.Dialog.Show(DialogPopup.Type.Info, "downloadIncomplete");
            errorCode = Localization.getUpdaterManager("dlErrIncomplete");
            Debug.LogError("Error on downloading data ("+gameName+") "+Localization.getUpdaterManager("dlErrIncomplete", "en"));
            state = State.Error;
            downloadingSetup = false;
            yield break;
        }
        Debug.Log("Download completed");

        downloadPercentage = 100;
        installStart = DateTime.Now;
        // downloadingSetup is cleared only after installation has been requested, so no second
        // download can start in between.
        StateInstalling();
        
        Debug.Log("Downloading finished: bytes written: " + downloadBytes / 1024 / 1024 + "MB (" + downloadBytes + " bytes) / " + (onlineData.downloadMeta==null ? "???" : (onlineData.downloadMeta.GetSize() / 1024 / 1024).ToString()) + "MB (" + (onlineData.downloadMeta==null ? "???" : onlineData.downloadMeta.GetSize().ToString()) + " bytes)");
        downloadingSetup = false;
    }

    /// <summary>
    /// Moves the current install to "_old" and checks the archive, its password and the free space.
    /// It extracts on a background thread, applies the patch removal list, and then deletes the
    /// backup and the archive. Every early failure clears installationLaunched, sets Error and
    /// re-reads version and icons.
    /// </summary>
    private IEnumerator InstallZipBuild()
    {
        yield return Ninja.JumpToUnity;

        Debug.Log("Installation coroutine started");

        downloadBytes = 0;
        timeRemaining = default(TimeSpan);
        downloadPercentage = 0;
        
        // The same two-stage wait as in the Files download, except that cancelling here runs
        // CancelInstallation.
        if (isPlaying || (gameInstalled && !IsDirectoryAvailable(gamePath))) {
            PopupsManager.Dialog.Show(DialogPopup.Type.InstallFinish, CancelInstallation);
            yield return new WaitWhile(() => {
                if (!PopupsManager.Dialog.isActive) PopupsManager.Dialog.Show(DialogPopup.Type.InstallFinish, CancelInstallation);
                return isPlaying;
            });

            PopupsManager.Dialog.Show(DialogPopup.Type.WaitCloseGame, "");
            yield return new WaitWhile(() => {
                if (!PopupsManager.Dialog.isActive) PopupsManager.Dialog.Show(DialogPopup.Type.WaitCloseGame, "");
                return !IsDirectoryAvailable(gamePath);
            });
            PopupsManager.Dialog.Cancel();
        }

        // Captured on the main thread because gamePath reads Application.dataPath, which Unity
        // only allows there; the background steps below use this copy.
        string pathSave = gamePath;

        if (!CheckNeedsAdminRelaunch(pathSave, "dl")) {
            yield break;
        }

        Debug.Log("Installation started\nZip path: " + zipPath + "\nGame path: " + pathSave);

        // CheckFile creates an empty file when the zip is missing, so this branch also leaves a
        // placeholder that a later Initialize deletes.
        if (!CheckFile(zipPath)) {
            installationLaunched = false;
            errorCode = Localization.getUpdaterManager("errNoFile");
            Debug.LogError("Installation error: no zip file saved");
            state = State.Error;

            // Refresh version and icon while showing "Error" state
            StartCoroutine(getVersion());
            StartCoroutine(updateIcon());
            yield break;
        }

        // Ensures the parent "app" folder exists, so extraction has somewhere to create the game
        // folder.
        CheckDir(pathSave);
        bool isZip = false;
        try {
            isZip = Ionic.Zip.ZipFile.CheckZip(zipPath);
        }
        catch {
            isZip = false;
        }
        if (isZip == false) {
            installationLaunched = false;
            errorCode = Localization.getUpdaterManager("errInvalidFile");
            Debug.LogError("Installation error: downloaded zip is invalid");
            state = State.Error;
            // Refresh version and icon while showing "Error" state
            StartCoroutine(getVersion());
            StartCoroutine(updateIcon());
            yield break;
        }

        if (Directory.Exists(gamePath + "_old")) {
            try {
                Directory.Delete(gamePath + "_old", true);
            } catch (Exception e) {
                installationLaunched = false;
                errorCode = Localization.getUpdaterManager("errCantDeleteOld");
                Debug.LogError(gamePath + "_old\ndeletion error (installation startup):\n" + e.Message);
                state = State.Error;

                StartCoroutine(getVersion());
                StartCoroutine(updateIcon());
                yield break;
            }
        }

        // The whole install is renamed rather than deleted, so a failed password or space check
        // can rename it back. It also means extraction starts into a missing folder.
        if (Directory.Exists(gamePath)) {
            try {
                Directory.Move(gamePath, gamePath + "_old");
            } catch (Exception e) {
                installationLaunched = false;
                errorCode = Localization.getUpdaterManager("errCantRename");
                Debug.LogError(gamePath + "\nto\n" + gamePath + "_old renaming error (installation startup):\n" + e.Message);
                state = State.Error;

                StartCoroutine(getVersion());
                StartCoroutine(updateIcon());
                yield break;
            }
        }

        // The zip path is copied before switching threads, for the same main-thread reason as
        // pathSave.
        yield return new WaitForEndOfFrame();
        
        string zip = zipPath;
        yield return Ninja.JumpBack;

        // Runs off the main thread. An archive that cannot be opened with an empty password is
        // rejected, and the previous install is moved back before reporting.
        if (!ZipUtil.CheckPass(zip, "")) {
            yield return Ninja.JumpToUnity;
            PopupsManager.Dialog.Show("passwordNotSupported", "", (List<OptionButton>)null, false, false, null);
            if (Directory.Exists(gamePath + "_old")) Directory.Move(gamePath + "_old", gamePath);
            installationLaunched = false;
            errorCode = Localization.getPopup("passwordNotSupported");
            state = State.Error;

            StartCoroutine(getVersion());
            StartCoroutine(updateIcon());
            yield return Ninja.JumpBack;
            yield break;
        }

        yield return Ninja.JumpToUnity;
        // Space is checked against the total uncompressed size of all entries. The old install was
        // only moved, so its space is not freed. Cancelling moves it back.
        using (Ionic.Zip.ZipFile zipFile = Ionic.Zip.ZipFile.Read(zip)) {
            long gameSize = 0;
            foreach (Ionic.Zip.ZipEntry entry in zipFile) {
                gameSize += entry.UncompressedSize;
            }

            Debug.Log("Download size = "+Round.RoundToDecimals(gameSize / 1024f / 1024f, 2) + "MB / free space = "+Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2)+"MB");
            while (gameSize > freeSpace) {
                int returnFromPopup = 0;
                PopupsManager.Dialog.Show(DialogPopup.Type.NoFreeSpaceInstall, Round.RoundToDecimals(gameSize / 1024f / 1024f, 2) + "\n" + Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2) + "\n" + Round.RoundToDecimals((gameSize - freeSpace) / 1024f / 1024f, 2) + "\n" + gameDrive.VolumeLabel,
                                          () => { returnFromPopup = 1; }, new OptionButton("tryAgain", DialogPopup.green, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = 1; })), new OptionButton("cancel", DialogPopup.red, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = -1; }))
                );
                updateDownloadDataCallback.Invoke();
                yield return new WaitWhile(() => returnFromPopup == 0);

                if (returnFromPopup == -1) {
                    Debug.LogError("Not enough space on the disk (required " + gameSize + ", available " + freeSpace + ")");
                    if (Directory.Exists(gamePath + "_old")) Directory.Move(gamePath + "_old", gamePath);
                    installationLaunched = false;
                    errorCode = Localization.getPopup("notEnoughSpace");
                    state = State.Error;
                    yield break;
                }
            }
        }
        yield return new WaitForEndOfFrame();
        
        yield return Ninja.JumpBack;
        // Extraction blocks the background thread. UpdateInstallProgress is called for each
        // progress event and can stop extraction by cancelling it.
        ZipUtil.UnzipWithPass(zip, pathSave, "", UpdateInstallProgress);
        
        yield return Ninja.JumpToUnity;

        // Delete files flagged for deletion by the patcher & remove empty parent folders
        string filesToRemovePath = Path.Combine(gamePath, "FilesToRemoveOnPatch.txt");
        if (File.Exists(filesToRemovePath)) {
            var filesToDelete = File.ReadAllLines(filesToRemovePath);
            // Index -1 stands for the list file itself, so it is always deleted too. Each later
            // line is used only when it is non-empty and relative; rooted paths are skipped.
            for (int i = -1; i < filesToDelete.Length; i++) {
                if (i == -1 || (!string.IsNullOrEmpty(filesToDelete[i]) && !Path.IsPathRooted(filesToDelete[i]))) {
                    string filePath = i == -1 ? filesToRemovePath : Path.Combine(gamePath, filesToDelete[i]);
                    DirectoryInfo currentFolder = Directory.GetParent(filePath);
                    
                    try {
                        File.Delete(filePath);
                    } catch (Exception e) {
                        Debug.LogError(filePath + " deletion error (patch removal request):\n" + e.Message);
                    }

                    // After a deletion, parent folders are removed while they are empty, stopping
                    // at the first folder with content or the first failed delete. For example,
                    // deleting "Data/Old/a.dat" when Old held only that file also removes Old.
                    while (currentFolder.GetFiles().Length == 0 && currentFolder.GetDirectories().Length == 0) {
                        DirectoryInfo deletedFolder = currentFolder;
                        currentFolder = deletedFolder.Parent;
                        try {
                            deletedFolder.Delete();
                        } catch (Exception e) {
                            Debug.LogError(deletedFolder.FullName + " deletion error (patch removal request):\n" + e.Message);
                            break;
                        }
                    }
                }
            }
        }

        // Cleanup failures are only logged; the installed game counts as finished regardless.
        if (Directory.Exists(gamePath + "_old")) {
            try {
                Directory.Delete(gamePath + "_old", true);
            } catch (Exception e) {
                Debug.LogError(gamePath + "_old deletion error (installation finished):\n" + e.Message);
            }
        }

        try {
            File.Delete(zipPath);
        } catch (Exception e) {
            Debug.LogError(zipPath + " deletion error (installation finished):\n" + e.Message);
        }

        // The install is reported as Downloaded, then version and icons are re-read from the new
        // files.
        StateDownloaded();
        installationLaunched = false;
        StartCoroutine(getVersion());
        StartCoroutine(updateIcon());
        Debug.Log("Installation finished after " + (DateTime.Now - installStart).ToHMSString());
    }

    /// <summary>
    /// Runs on the extraction thread and writes only the float field that Update picks up. The
    /// cancel flag is set on every event, so clearing installationLaunched stops extraction. For
    /// example, 45 of 300 entries extracted gives 15.
    /// </summary>
    public void UpdateInstallProgress(object sender, Ionic.Zip.ExtractProgressEventArgs e)
    {
        e.Cancel = !installationLaunched;
        if (e.EventType == Ionic.Zip.ZipProgressEventType.Extracting_BeforeExtractEntry) {
            downloadPercentage_threadSafe = (int)((float)e.EntriesExtracted / e.EntriesTotal * 100);
        }
    }
    
    /// <summary>
    /// Reads the installed version file through a file URI, trying a second file name if the first
    /// is missing; both missing means Uninstalled. Lines are joined with dots, so "1\n2\n0\n3"
    /// becomes 1.2.0.3. The installed file meta is then loaded or computed and the state updated.
    /// Finally the saved-data location is read.
    /// </summary>
    private IEnumerator getVersion()
    {
        curBuildMeta = null;

        string updatesLoc = new System.Uri(saLoc + Decrypt.Xor("jjntJ")).AbsoluteUri;
        UnityWebRequest www = new UnityWebRequest(updatesLoc + Decrypt.Xor(" o{a"));
        www.downloadHandler = new DownloadHandlerBuffer();
        www.SendWebRequest();
        yield return new WaitUntil(() => www.isDone);
        if (www.responseCode == 404) {
            www = new UnityWebRequest(updatesLoc + Decrypt.Xor(" \u007Fba"));
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SendWebRequest();
            yield return new WaitUntil(() => www.isDone);
            if (www.responseCode == 404) {
                state = State.Uninstalled;
                yield break;
            }
        }
        // A trailing newline in the file becomes a trailing dot here; Version.CreateFromFullNumber
        // receives that string as it is.
        currentVersion = Version.CreateFromFullNumber(www.downloadHandler.text.Replace("\n", "."));

        string buildmetapath = Path.Combine(gamePath, "build.meta");
        if (File.Exists(buildmetapath)) {
            curBuildMeta = new TreeFile(File.ReadAllText(buildmetapath));
        }

        else if (Directory.Exists(gamePath)) {
            curBuildMeta = null;
            // Without build.meta, the folder is scanned on a background thread. curBuildMeta stays
            // null until the scan finishes, and SetStateWithOnlineData below does not wait for it.
            this.StartCoroutineAsync(meta());
            IEnumerator meta()
            {
                curBuildMeta = new TreeFile(new DirectoryInfo(gamePath), "./build.meta");
                yield break;
            }
        }

        else {
            curBuildMeta = null;
        }

        // Called once the local version is known, so the state can be compared with the online
        // version.
        SetStateWithOnlineData();

        string lapiLoc = new System.Uri(saLoc + Decrypt.Xor("jjntL")).AbsoluteUri;
        UnityWebRequest wwwP = new UnityWebRequest(lapiLoc + Decrypt.Xor(" o{a"));
        wwwP.downloadHandler = new DownloadHandlerBuffer();
        wwwP.SendWebRequest();
        yield return new WaitUntil(() => wwwP.isDone);
        if (wwwP.responseCode == 404) {
            wwwP = new UnityWebRequest(lapiLoc + Decrypt.Xor(" \u007Fba"));
            wwwP.downloadHandler = new DownloadHandlerBuffer();
            wwwP.SendWebRequest();
            yield return new WaitUntil(() => wwwP.isDone);
            if (wwwP.responseCode == 404) {
                SavedDataPath = "";
                yield break;
            }
        }

        // Backslashes become slashes, surrounding whitespace and slashes are trimmed, and slashes
        // become the platform separator. For example, "\Company\Saves\n" becomes "Company" and
        // "Saves" joined by the separator.
        SavedDataPath = wwwP.downloadHandler.text.Replace('\\', '/').Trim().Trim('/').Replace('/', Path.DirectorySeparatorChar);
        // Tokens such as "[ApplicationData]" are replaced by that Environment.SpecialFolder's
        // path, so the file can name per-user folders portably.
        foreach (string specialFolder in Enum.GetNames(typeof(Environment.SpecialFolder))) {
            if (SavedDataPath.Contains("[" + specialFolder + "]")) {
                SavedDataPath = SavedDataPath.Replace("[" + specialFolder + "]", Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), specialFolder)));
            }
        }


        // Notifies listeners again because SavedDataPath changed after the state was last set.
        updateStateCallback.Invoke(state);
    }

    /// <summary>
    /// Loads the icon and title images from the game's data folder, each with a fallback file name.
    /// A missing image restores only that one built-in sprite. Images that were found replace the
    /// sprites shown in the UI.
    /// </summary>
    private IEnumerator updateIcon()
    {
        bool icon = true, title = true;
        string dataFile = new System.Uri(saLoc + Decrypt.Xor("jjnt")).AbsoluteUri;

        UnityWebRequest www = new UnityWebRequest(dataFile + Decrypt.Xor("G%~th"));
        www.downloadHandler = new DownloadHandlerTexture();
        www.SendWebRequest();
        yield return new WaitUntil(() => www.isDone);
        if (www.responseCode == 404) {
            www = new UnityWebRequest(dataFile + Decrypt.Xor("G%j{{"));
            www.downloadHandler = new DownloadHandlerTexture();
            www.SendWebRequest();
            yield return new WaitUntil(() => www.isDone);
            if (www.responseCode == 404) {
                ReloadDefaultIcons(/*IconImage*/2);
                icon = false;
            }
        }

        UnityWebRequest www2 = new UnityWebRequest(dataFile + Decrypt.Xor("Z%~th"));
        www2.downloadHandler = new DownloadHandlerTexture();
        www2.SendWebRequest();
        yield return new WaitUntil(() => www2.isDone);
        if (www2.responseCode == 404) {
            www2 = new UnityWebRequest(dataFile + Decrypt.Xor("Z%j{{"));
            www2.downloadHandler = new DownloadHandlerTexture();
            www2.SendWebRequest();
            yield return new WaitUntil(() => www2.isDone);
            if (www2.responseCode == 404) {
                ReloadDefaultIcons(/*TitleImage*/1);
                title = false;
            }
        }

        if (icon && www!=null) {
            Texture2D curIcon = ((DownloadHandlerTexture)www.downloadHandler).texture;
            Texture2D iconTexture = null;
            if (curIcon != null) {
                // The texture is recreated with a mipmap chain, and LoadImage refills it from the
                // raw bytes. The sprite keeps the Image's normalized pivot, the 0 to 1 form
                // Sprite.Create expects.
                iconTexture = new Texture2D(curIcon.width, curIcon.height, curIcon.format, true);
                iconTexture.LoadImage(www.downloadHandler.data);
            }
            if (iconTexture != null) {
                iconImage.sprite = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), ((RectTransform) iconImage.transform).pivot);
            }
        }

        if (title && www2!=null) {
            Texture2D curTitle = ((DownloadHandlerTexture)www2.downloadHandler).texture;
            Texture2D titleTexture = null;
            if (curTitle != null) {
                titleTexture = new Texture2D(curTitle.width, curTitle.height, curTitle.format, true);
                titleTexture.LoadImage(www2.downloadHandler.data);
            }
            if (titleTexture != null) {
                titleImage.sprite = Sprite.Create(titleTexture, new Rect(0, 0, titleTexture.width, titleTexture.height), ((RectTransform) titleImage.transform).pivot);
            }
        }
    }

    /// <summary>
    /// The retriever is static and shared, so it is started only if it is neither obtained nor
    /// connecting, and then awaited. Its final state is mapped to this game. When data exists,
    /// one-shot listeners handle fields that arrive later: trailer image, download meta and known
    /// issues.
    /// </summary>
    private IEnumerator getOnlineVersionData()
    {
        if (OnlineDataRetriever.state != OnlineDataRetriever.State.Obtained) {
            if (OnlineDataRetriever.state != OnlineDataRetriever.State.Connecting) {
                OnlineDataRetriever.Initialize();
            }
        
            yield return new WaitUntil(() => (OnlineDataRetriever.state != OnlineDataRetriever.State.Connecting));
        }

        switch (OnlineDataRetriever.state) {
            case OnlineDataRetriever.State.NoConnexion:
                state = State.NoConnexion;
                break;
            case OnlineDataRetriever.State.Obtained:
                OnlineDataGame data = OnlineData.Get(game);
                // Online data that lacks this game is shown as an error, and the bar is emptied.
                if (data == null) {
                    errorCode = gameName + " build not found on the downloaded data.";
                    state = State.Error;
                    downloadPercentage = 0;
                    yield break;
                }

                onlineData = data;
                

                if (onlineData.trailerPic != null) trailerButton.Reload();
                else {
                    Events.UnityAction<string> updateTrailerPic = type =>
                    {};
                    updateTrailerPic += (type =>
                    {
                        if (type == "trailerPic")
                        {
                            trailerButton.Reload();
                            onlineData.onDataUpdate -= updateTrailerPic;
                        }
                    });
                    onlineData.onDataUpdate += updateTrailerPic;
                }

                // When the meta arrives later, the state is re-announced so the buttons that need
                // it, and the size-dependent text, refresh.
                if (onlineData.downloadMeta == null) {
                    Events.UnityAction<string> updateDownloadMeta = type =>
                    {};
                    updateDownloadMeta += (type =>
                    {
                        if (type == "downloadMeta") {
                            updateStateCallback.Invoke(state);
                            onlineData.onDataUpdate -= updateDownloadMeta;
                        }
                    });
                    onlineData.onDataUpdate += updateDownloadMeta;
                }
                
                if (onlineData.knownIssues != null) {
                    // Known issues are checked again when their data updates, but only if the
                    // local version is not read yet or has no entry. The handler unsubscribes
                    // itself after one update.
                    if (currentVersion == Version.CreateFromNumbers(0,0,0,0) || onlineData.knownIssues.Get(currentVersion) == null) {
                        Events.UnityAction<string> updateKnownIssues = type =>
                        {};
                        updateKnownIssues += (type =>
                        {
                            if (type == "knownIssues") {
                                CheckKnownIssues();
                                if (onlineData != null) onlineData.onDataUpdate -= updateKnownIssues;
                            }
                        });
                        onlineData.onDataUpdate += updateKnownIssues;
                    }
                }

                // checkDone is set before the state is evaluated; Start reads it to skip a second
                // Initialize.
                checkDone = true;
                SetStateWithOnlineData();
                break;
            case OnlineDataRetriever.State.Error:
                errorCode = OnlineDataRetriever.errorCode;
                state = State.Error;
                break;
            case OnlineDataRetriever.State.MaintenanceMode:
                state = State.MaintenanceMode;
                break;
        }
    }

    /// <summary>
    /// Extrapolates linearly from the bytes received so far. For example, 60 seconds for 30 MB of
    /// 120 MB gives 240 seconds in total and 180 remaining. Before 5%, while paused, or without a
    /// meta, the estimate is cleared. Holding Ctrl+Shift logs the figures.
    /// </summary>
    public void CalculateRemainingTime()
    {
        if (downloadPercentage >= 5 && onlineData.downloadMeta != null && !pauseDownloads) {
            // Files mode counts only the changed files, matching the percentage; zip mode uses the
            // full archive size.
            long fileSize = updateMode == UpdateMode.Files ? updateMeta.GetSize() : onlineData.downloadMeta.GetSize();
            double downloadTimeHasBeenGoingForSeconds = (DateTime.Now - downloadStart).TotalSeconds;

            double downloadTimeEstimatedTotal = downloadTimeHasBeenGoingForSeconds * fileSize / (double) downloadBytes;

            double downloadTimeEstimatedRemaining = downloadTimeEstimatedTotal - downloadTimeHasBeenGoingForSeconds;
            timeRemaining = TimeSpan.FromSeconds(downloadTimeEstimatedRemaining);

            if (Keyboard.current.ctrlKey.isPressed && Keyboard.current.shiftKey.isPressed)
                Debug.Log("Remaining time: "+downloadTimeEstimatedRemaining+" / Elapsed time: "+downloadTimeHasBeenGoingForSeconds+" / Total download time: "+downloadTimeEstimatedTotal+"\nDownload size:"+(onlineData.downloadMeta == null ? "???" : (object)fileSize)+" / Downloaded bytes: "+downloadBytes);
        }
        else {
            timeRemaining = default(TimeSpan);
            if (onlineData.downloadMeta == null) Debug.LogWarning("DownloadMeta is currently null... WTF?");
        }
    }

    /// <summary>
    /// Recursively opens every file read/write; an IOException, such as a file locked by the
    /// running game, makes the whole tree unavailable. Any other exception, including a missing
    /// path, returns true so callers do not wait on it.
    /// </summary>
    public static bool IsDirectoryAvailable(string path)
    {
        try
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
            {
                if (!Directory.Exists(path)) return true;

                bool available = true;
                foreach (string subDirectory in Directory.GetDirectories(path))
                    available = available && IsDirectoryAvailable(subDirectory);
                foreach (string file in Directory.GetFiles(path))
                    available = available && IsDirectoryAvailable(file);
                return available;
            }

            if (!File.Exists(path)) return true;

            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns true when path is writable. Otherwise the dialog depends on whether Program Files is
    /// writable, and the state becomes Error. A registry value ExpectAdminRelaunch of 1 under
    /// HKCU\Software\&lt;company&gt;\&lt;product&gt; skips the dialog and relaunches at once. Both
    /// failure paths return false so the caller stops.
    /// </summary>
    public bool CheckNeedsAdminRelaunch(string path, string action="dl")
    {
        if (!IsDirectoryWritable(path)) {
            DialogPopup.Type permsInfoType = DialogPopup.Type.NoWritePerms;
            if (!IsDirectoryWritable(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))
                permsInfoType = DialogPopup.Type.NoWritePermsRelaunch;
            // GetValue returns null when the key is missing and the default 0 when only the value
            // is missing; in both cases the comparison with 1 fails and the dialog is shown.
            if (permsInfoType == DialogPopup.Type.NoWritePermsRelaunch && (int?) Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + Application.companyName+ @"\" + Application.productName, "ExpectAdminRelaunch", 0) == 1) {
                RelaunchAsAdmin(game, action);
                return false;
            }
            PopupsManager.Dialog.Show(permsInfoType, () => RelaunchAsAdmin(game, action));
            errorCode = Localization.getPopup("noWritePermsState");
            state = State.Error;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Climbs to the nearest existing ancestor, so a game folder not yet created is tested through
    /// its parent; a file path is replaced by its folder. Writability is tested by creating a
    /// randomly named file that is deleted when closed.
    /// </summary>
    public static bool IsDirectoryWritable(string path)
    {
        while (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path) && !string.IsNullOrEmpty(path)) {
            path = Path.GetDirectoryName(path);
        }
        if ((File.GetAttributes(path) & FileAttributes.Directory) != FileAttributes.Directory) {
            path = new FileInfo(path).Directory.FullName;
        }
        try
        {
            using (File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch(IOException)
        {
            return false;
        }
        catch (Exception)
        {
            // If another error occurs, let the normal workflow take its course
            return true;
        }
    }
    
    /// <summary>
    /// Builds a cmd line that waits up to 5 seconds on a named signal and then starts this
    /// executable with "-g=" and "--auto-" plus the action. The runas verb asks Windows for
    /// elevation. The current instance then closes itself so the elevated copy can take over.
    /// </summary>
    public static void RelaunchAsAdmin(Game g, string action="auto-dl")
    {
        // With no game selected, a fixed fallback name is passed instead.
        string gName = g == Game.Nothing ? "Rentavex" : g.ToString();
        string cmd = "waitfor RentavexNeedsToShutDownFirst /t 5 || start \"\" \""+Process.GetCurrentProcess().MainModule.FileName+"\" -g="+gName+" --auto-"+action;
        
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = "cmd";
        startInfo.Arguments = "'/C "+cmd;
        startInfo.Verb = "runas";
        startInfo.UseShellExecute = true;
        startInfo.RedirectStandardOutput = false;
        startInfo.RedirectStandardError = false;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        
        Debug.Log("Relaunching with cmd: "+cmd);
        Process.Start(startInfo);
        WindowManager.CloseConfirmed(); // hop, on degage
    }
}
