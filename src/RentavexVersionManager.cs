/*
 * Checks the launcher's own build against online version data, sets a state from the result, and
 * downloads and starts a new installer when asked. Initialize resets the fields and starts
 * getOnlineVersionData, which waits on OnlineDataRetriever, keeps the entry for Game.Nothing and
 * passes it to SetStateWithOnlineData to choose Updated, Obsolete or Unsupported. DownloadUpdate
 * then starts DownloadRoutine, which checks disk space and write permission, streams the file to
 * fullPath and ends in Downloaded or an error state; Install runs that file and closes the window.
 * Every assignment through state fires updateStateCallback, and Update pins downloadPercentage to
 * 0 or 100 for states without progress. The installer path is stored in PlayerPrefs so that Start
 * can delete it on a later launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Ionic.Zip;
using Microsoft.Win32;
using Debug = UnityEngine.Debug;

public class RentavexVersionManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the instance that woke last; other code reaches the manager through this
    /// field.
    /// </summary>
    public static RentavexVersionManager instance;

    /// <summary>
    /// Backing field; assigning it directly skips updateStateCallback, so code here always assigns
    /// through state.
    /// </summary>
    public State _state = State.Connecting;
    public State state
    {
        get { return _state; }
        set
        {
            _state = value;
            // Fires on every assignment, even when the value is unchanged, so listeners refresh on
            // each set.
            updateStateCallback.Invoke(value);
        }
    }
    public StateEvent updateStateCallback = new StateEvent();

    public OnlineDataGame onlineData;
    public Version currentVersion = new Version(0);

    public bool checkDone;

    public UnityEvent updateDownloadDataCallback;
    public SelfUpdaterUI UI => PopupsManager.SelfUpdater;
    public float downloadPercentage
    {
        get => UI.downloadPercentage;
        set
        {
            UI.downloadPercentage = value;
            // Listeners hear about progress only while a download is running or finished (canClose
            // false); in other states the value changes silently.
            if (!canClose) updateDownloadDataCallback.Invoke();
        }
    }
    /// <summary>
    /// Example: downloadBytes 15,728,640 gives 15,728,640 / 1024 / 1024 = 15, shown as 15.0.
    /// </summary>
    public float downloadMBytes => Round.RoundToDecimals(downloadBytes / 1024f / 1024f, 1);

    public string errorCode;

    public bool downloadingSetup;
    public UnityWebRequest downloadUWR;
    public int downloadBytes;
    public bool setupDownloaded;

    public string setupName;
    /// <summary>
    /// The installer goes in an "app" folder beside the data folder, named after the last path
    /// segment of the download URL.
    /// </summary>
    public string fullPath => Directory.GetParent(Application.dataPath).FullName + "/app/" + setupName;
    
    public long freeSpace => UpdaterManager.gameDrive.AvailableFreeSpace;
    public DateTime downloadStart;
    public TimeSpan timeRemaining;

    /// <summary>
    /// Closing is blocked while a download runs and after it finishes, until the installer is
    /// started.
    /// </summary>
    public bool canClose => state != State.Downloading && state != State.Downloaded;

    /// <summary>
    /// Starts the retriever unless it has already obtained data or is still connecting, waits until
    /// it leaves Connecting, then maps its result onto this manager's state.
    /// </summary>
    IEnumerator getOnlineVersionData()
    {
        if (OnlineDataRetriever.state != OnlineDataRetriever.State.Obtained)
        {
            if (OnlineDataRetriever.state != OnlineDataRetriever.State.Connecting)
                OnlineDataRetriever.Initialize();
            yield return new WaitUntil(() => OnlineDataRetriever.state != OnlineDataRetriever.State.Connecting);
        }

        switch (OnlineDataRetriever.state)
        {
            case OnlineDataRetriever.State.NoConnexion:
                state = State.NoConnexion;
                break;

            case OnlineDataRetriever.State.Obtained:
                // Game.Nothing selects the launcher's own entry in the downloaded data.
                OnlineDataGame data = OnlineData.Get(Game.Nothing);
                if (data == null)
                {
                    errorCode = "Rentavex build not found on the downloaded data.";
                    state = State.Error;
                    downloadPercentage = 0;
                    yield break;
                }

                onlineData = data;

                if (onlineData.downloadMeta == null)
                {
                    // When size metadata has not arrived yet, a one-shot handler re-fires the
                    // state callback on the first "downloadMeta" update. It then removes itself
                    // through the captured variable, which is why the variable is given an empty
                    // delegate first.
                    UnityAction<string> updateDownloadMeta = (type) => { };
                    updateDownloadMeta += (type) => {
                        if (type == "downloadMeta")
                        {
                            updateStateCallback.Invoke(state);
                            onlineData.onDataUpdate -= updateDownloadMeta;
                        }
                    };
                    onlineData.onDataUpdate += updateDownloadMeta;
                }

                // Set before the state is chosen, so Start skips Initialize once a check has
                // already completed.
                checkDone = true;
                SetStateWithOnlineData(true);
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

    void DownloadUpdate()
    {
        // An empty URL (SetStateWithOnlineData clears it for unsupported versions) restarts the
        // check instead of downloading.
        if (onlineData.URL.Trim() == "")
        {
            Debug.Log("Trying to download an update for the Rentavex Launcher: updateURL is empty");
            Initialize();
            // Initialize has just cleared onlineData, so this call only reinitializes
            // UpdaterManagers in KLUnsupported and finds no auto-download to start while
            // Connecting.
            SetStateWithOnlineData();
            return;
        }

        state = State.Downloading;

        // This URL value opens a web page instead of downloading, then resets the manager through
        // ConfirmCancel.
        if (onlineData.URL == "cl.fr")
        {
            Application.OpenURL("http://" + ((Localization.language == "fr") ? "www" : "en") + ".launcher-site.example/game/download.cl");
            ConfirmCancel();
            return;
        }

        // state has already been set to Downloading above, so a repeated call still re-fires the
        // state callback before this guard returns.
        if (downloadingSetup)
        {
            Debug.LogWarning("Download called more than once");
            return;
        }

        downloadingSetup = true;

        Debug.Log("Starting download from: " + onlineData.URL + "\nto: memory");

        // Example: a URL ending in /files/setup.exe?x=1 gives "setup.exe", since LocalPath drops
        // the query string.
        setupName = Path.GetFileName(new Uri(onlineData.URL).LocalPath);
        StartCoroutine(DownloadRoutine(onlineData.URL, fullPath));
    }

    public IEnumerator DownloadRoutine(string url, string path)
    {
        // Fetches size metadata first if it is unknown; if it is still null, the free-space check
        // is skipped and the download goes ahead.
        if (onlineData.downloadMeta == null)
            yield return StartCoroutine(OnlineDataRetriever.GetBuildMeta(url, (buildMeta) =>
            {
                onlineData.downloadMeta = buildMeta;
            }));

        if (onlineData.downloadMeta == null)
        {
            Debug.LogError("Couldn't obtain build size before starting the download.");
        }
        else
        {
            Debug.Log($"Download size = {Round.RoundToDecimals(onlineData.downloadMeta.GetSize() / 1024f / 1024f, 2)}MB / " +
                $"free space = {Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2)}MB");

            // freeSpace is read again on each pass, so freeing disk space and choosing try again
            // leaves the loop; closing the popup counts as trying again, and cancel ends in Error.
            while (onlineData.downloadMeta.GetSize() > freeSpace)
            {
                int returnFromPopup = 0;
                PopupsManager.Dialog.Show(DialogPopup.Type.NoFreeSpaceKL, $"{Round.RoundToDecimals(onlineData.downloadMeta.GetSize() / 1024f / 1024f, 2)}\n" +
                    $"{Round.RoundToDecimals(freeSpace / 1024f / 1024f, 2)}\n{Round.RoundToDecimals((onlineData.downloadMeta.GetSize() - freeSpace) / 1024f / 1024f, 2)}" +
                    $"\n{UpdaterManager.gameDrive.VolumeLabel}",
                    () => { returnFromPopup = 1; }, new OptionButton("tryAgain", DialogPopup.green,
                        PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = 1; }), OptionButton.TextMode.FirstToUpper, true),
                    new OptionButton("cancel", DialogPopup.red, PopupsManager.Dialog.CreateButtonAction(() => { returnFromPopup = -1; }),
                        OptionButton.TextMode.FirstToUpper, true));

                // Suspends the coroutine until a button or the close action sets returnFromPopup.
                yield return new WaitWhile(() => returnFromPopup == 0);

                if (returnFromPopup == -1)
                {
                    Debug.LogError($"Not enough space on the disk (required {onlineData.downloadMeta.GetSize()}, available {freeSpace})");
                    errorCode = Localization.getPopup("notEnoughSpace");
                    state = State.Error;
                    yield break;
                }
            }
        }

        // False means a relaunch or a permissions popup has taken over, so nothing is downloaded.
        if (!CheckNeedsAdminRelaunch(path)) yield break;

        UnityWebRequest uwr = new UnityWebRequest(url);
        downloadUWR = uwr;
        uwr.downloadHandler = new DownloadHandlerFile(path);

        // Stored before the request is sent, so a later launch deletes the file even if this run
        // stops mid-download.
        PlayerPrefs.SetString("SetupDelete", path);

        downloadStart = DateTime.Now;

        uwr.SendWebRequest();
        while (!uwr.isDone)
        {
            downloadBytes = (int)uwr.downloadedBytes;
            // Progress is truncated to a whole percent, e.g. 0.437 becomes 43.
            downloadPercentage = (int)(uwr.downloadProgress * 100);
            // If metadata is still missing, the expected size is taken from the running response.
            if (onlineData.downloadMeta == null) onlineData.downloadMeta = OnlineDataRetriever.ManuallySetCachedSize(uwr);
            CalculateRemainingTime();
            yield return null;
        }

        yield return new WaitForSeconds(2);

        downloadBytes = (int)uwr.downloadedBytes;
        downloadPercentage = (int)(uwr.downloadProgress * 100);

        if (onlineData.downloadMeta == null) onlineData.downloadMeta = OnlineDataRetriever.ManuallySetCachedSize(uwr);
        Debug.Log($"Download finished at: {downloadPercentage}% {downloadBytes / 1024 / 1024}MB ({downloadBytes} bytes) / " +
            $"{(onlineData.downloadMeta == null ? "???" : (onlineData.downloadMeta.GetSize() / 1024 / 1024))}MB ({(onlineData.downloadMeta == null ? "???" : onlineData.downloadMeta.GetSize())} bytes) after {(DateTime.Now - downloadStart).ToHMSString()}");
        // Code 0 means no HTTP response arrived; it is treated as a lost connection and the
        // retriever is reset so the next check reconnects.
        if (uwr.responseCode == 0)
        {
            OnlineDataRetriever.Reset();
            errorCode = "HTTP 0/Assumming disconnexion";
            Debug.LogError($"Error on downloading setup (Rentavex) {errorCode}");
            state = State.NoConnexion;
        }
        else if (uwr.result == UnityWebRequest.Result.ProtocolError)
        {
            errorCode = $"HTTP {uwr.responseCode}/{(System.Net.HttpStatusCode)uwr.responseCode}";
            Debug.LogError($"Error on downloading setup (Rentavex) {errorCode}");
            OnlineDataRetriever.LogResponseHeaders(uwr);
            state = State.Error;
        }
        else if (uwr.result == UnityWebRequest.Result.ConnectionError)
        {
            errorCode = uwr.error;
            Debug.LogError($"Error on downloading setup (Rentavex) {errorCode}");
            OnlineDataRetriever.LogResponseHeaders(uwr);
            state = State.Error;
        }
        else if (onlineData.downloadMeta != null && downloadBytes != onlineData.downloadMeta.GetSize() && onlineData.downloadMeta.GetSize() > 0)
        {
            PopupsManager.Dialog.Show(DialogPopup.Type.Info, "downloadIncomplete");
            errorCode = Localization.getUpdaterManager("dlErrIncomplete");
            Debug.LogError($"Error on downloading setup (Rentavex) {Localization.getUpdaterManager("dlErrIncomplete", "en")}");
            state = State.Error;
        }
        else
        {
            Debug.Log("Download completed");
            downloadPercentage = 100;
            state = State.Downloaded;
            Debug.Log($"Downloading finished: bytes written: {downloadBytes / 1024 / 1024}MB ({downloadBytes} bytes) / {(onlineData.downloadMeta == null ? "???" : onlineData.downloadMeta.GetSize() / 1024 / 1024)}MB ({(onlineData.downloadMeta == null ? "???" : onlineData.downloadMeta.GetSize())} bytes)");

            // Cleared only on success; failure paths leave downloadingSetup set until Initialize
            // resets it.
            downloadingSetup = false;
            setupDownloaded = true;
        }
    }

    /// <summary>
    /// Extrapolates linearly from bytes received so far: 20 s elapsed with 25 MB of 100 MB gives an
    /// 80 s total and 60 s remaining. Below 5% or without a known size it reports zero.
    /// </summary>
    public void CalculateRemainingTime()
    {
        if (downloadPercentage >= 5 && onlineData.downloadMeta != null)
        {
            double elapsedSeconds = (DateTime.Now - downloadStart).TotalSeconds;
            double estimatedTotalSeconds = elapsedSeconds * onlineData.downloadMeta.GetSize() / downloadBytes;
            double remainingSeconds = estimatedTotalSeconds - elapsedSeconds;
            timeRemaining = TimeSpan.FromSeconds(remainingSeconds);
        }
        else
        {
            timeRemaining = new TimeSpan();
        }
    }

    /// <summary>
    /// Check if the program needs to be relaunched as admin to write on the path or run actions
    /// </summary>
    /// <param name="path">The path to check for writing perms</param>
    /// <returns>True if no relaunch is needed</returns>
    public bool CheckNeedsAdminRelaunch(string path, string action = "dl")
    {
        // An unwritable target shows the plain permissions popup, or the relaunch variant when
        // Program Files is also unwritable.
        if (!UpdaterManager.IsDirectoryWritable(path))
        {
            DialogPopup.Type requestPerms = DialogPopup.Type.NoWritePerms;

            if (!UpdaterManager.IsDirectoryWritable(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))
                requestPerms = DialogPopup.Type.NoWritePermsRelaunch;

            // With the relaunch variant and ExpectAdminRelaunch equal to 1 under the per-product
            // key, the app relaunches as admin without asking; a missing key or value never equals
            // 1, so the popup is shown instead.
            if (requestPerms == DialogPopup.Type.NoWritePermsRelaunch && (int?)Registry.GetValue($@"HKEY_CURRENT_USER\Software\{Application.companyName}\{Application.productName}",
                "ExpectAdminRelaunch", 0) == 1)
            {
                UpdaterManager.RelaunchAsAdmin(Game.Nothing, action);
                return false;
            }
            else
            {
                // The popup's confirm action performs the relaunch; meanwhile the manager shows
                // Error with the localized permissions message.
                PopupsManager.Dialog.Show(requestPerms, () => { UpdaterManager.RelaunchAsAdmin(Game.Nothing, action); });
                errorCode = Localization.getPopup("noWritePermsState");
                state = State.Error;
                return false;
            }
        }

        return true;
    }

    public void Install()
    {
        string language = Localization.language.ToLower();
        // /SILENT is added only for builds not marked encrypted; the language code is passed in
        // lower case, then the launcher window closes.
        Process.Start(fullPath, "/SP- " + ((onlineData.encrypted) ? "" : "/SILENT ") + "/NORESTART /LANG=" + language);
        WindowManager.CloseConfirmed();
    }

    void Awake()
    {
        instance = this;
        // currentVersion is parsed from the application version and compared with the online
        // numbers in SetStateWithOnlineData.
        currentVersion = Version.CreateFromFullNumber(Application.version);

        // When launched to auto-download the launcher itself, the updater UI is shown at once.
        if (WindowManager.commandLineSettings.game == Game.Nothing && WindowManager.commandLineSettings.autoDownload)
        {
            UI.Show();
        }
    }

    void Start()
    {
        if (!checkDone) Initialize();

        if (PlayerPrefs.HasKey("SetupDelete"))
        {
            try
            {
                // The key is removed only after a successful delete, so a failed delete is retried
                // on the next launch.
                File.Delete(PlayerPrefs.GetString("SetupDelete"));
                PlayerPrefs.DeleteKey("SetupDelete");
            }
            catch (Exception e)
            {
                Debug.Log($"Couldn't delete an installer previously created: {PlayerPrefs.GetString("SetupDelete")}\n{e.Message}");
            }
        }
    }

    /// <summary>
    /// Stops every coroutine on this component, including a running DownloadRoutine, and aborts its
    /// request before clearing the download flags and starting a fresh check.
    /// </summary>
    public void Initialize()
    {
        StopAllCoroutines();
        state = State.Connecting;
        onlineData = null;
        checkDone = false;
        if (downloadUWR != null) downloadUWR.Abort();
        downloadingSetup = setupDownloaded = false;
        downloadBytes = 0;
        StartCoroutine(getOnlineVersionData());
    }

    public void Refresh()
    {
        // Ignored during a download so a refresh cannot abort it; otherwise the retriever is reset
        // so fresh data is fetched.
        if (state != State.Downloading)
        {
            OnlineDataRetriever.Reset();
            Initialize();
        }
    }

    /// <summary>
    /// Keeps the progress bar consistent with states that have no live progress: empty for
    /// failures, obsolete and unsupported, full for updated, maintenance and downloaded.
    /// </summary>
    void Update()
    {
        if (downloadPercentage != 0 && (state == State.NoConnexion || state == State.Obsolete || state == State.Unsupported))
        {
            downloadPercentage = 0;
        }
        else if (downloadPercentage != 100 && (state == State.Updated || state == State.MaintenanceMode))
        {
            downloadPercentage = 100;
        }
        else if (downloadPercentage != 0 && state == State.Error)
        {
            downloadPercentage = 0;
        }
        else if (downloadPercentage != 100 && state == State.Downloaded)
        {
            downloadPercentage = 100;
        }
    }

    public class StateEvent : UnityEvent<State> { }

    public enum State { NoConnexion, Connecting, Updated, Obsolete, Downloading, Downloaded, Error, Unsupported, MaintenanceMode };

    /// <summary>
    /// Checks the unsupported-version list first, then compares against the latest and earliest
    /// supported numbers; both Unsupported paths return before the auto-download step.
    /// </summary>
    public void SetStateWithOnlineData(bool showPopup = false)
    {
        if (onlineData != null)
        {
            if (onlineData.unsupVer != null)
                foreach (UnsupVerData unsupVersion in onlineData.unsupVer)
                {
                    if (unsupVersion.version == currentVersion)
                    {
                        if (unsupVersion.includeRentavex)
                        {
                            onlineData.URL = ""; //Clear the URL so no downloads start
                        }

                        // Every UpdaterManager in the scene is reinitialized after the launcher is
                        // found unsupported.
                        UpdaterManager[] updaterManagers = FindObjectsByType<UpdaterManager>(FindObjectsSortMode.None);
                        foreach (UpdaterManager updaterManager in updaterManagers)
                        {
                            updaterManager.Initialize();
                        }

                        state = State.Unsupported;
                        if (showPopup) UI.Show();
                        return;
                    }
                }

            // Example: current 1.2, latest 1.3, earliest supported 1.1 gives Obsolete; earliest
            // supported 1.3 gives Unsupported. A latest number of 0 counts as Updated.
            if (onlineData.curVerNum <= currentVersion || onlineData.curVerNum == new Version(0))
            {
                state = State.Updated;
            }
            else
            if (onlineData.earSupVerNum <= currentVersion)
            {
                state = State.Obsolete;
                if (showPopup) UI.Show();
            }
            else
            {
                UpdaterManager[] updaterManagers = FindObjectsByType<UpdaterManager>(FindObjectsSortMode.None);
                foreach (UpdaterManager updaterManager in updaterManagers)
                {
                    updaterManager.Initialize();
                }

                state = State.Unsupported;
                if (showPopup) UI.Show();
                return;
            }
        }

        if (state != State.Unsupported) //Update translations for messages about game updater
        {
            UpdaterManager[] updaterManagers = FindObjectsByType<UpdaterManager>(FindObjectsSortMode.None);
            foreach (UpdaterManager updaterManager in updaterManagers)
            {
                // Only managers stuck in KLUnsupported are reinitialized once the launcher is no
                // longer unsupported.
                if (updaterManager.state == UpdaterManager.State.KLUnsupported) updaterManager.Initialize();
            }
        }

        if (WindowManager.commandLineSettings.autoDownload && WindowManager.commandLineSettings.game == Game.Nothing)
        {
            if (state == State.Updated || state == State.Obsolete)
            {
                if (!string.IsNullOrEmpty(onlineData.URL))
                {
                    DownloadUpdate();
                    // The flag is cleared once the download starts, so later calls, such as
                    // UpdateTranslations, do not start it again.
                    WindowManager.commandLineSettings.autoDownload = false;
                }
            }
        }
    }

    public void SafePopup(string msg)
    {
        // Closes the language popup first, if it is open, before showing the message.
        if (PopupsManager.Languages.gameObject.activeSelf) PopupsManager.Languages.Cancel();

        PopupsManager.Dialog.Show(DialogPopup.Type.Info, msg);
    }

    public static void UpdateRentavex() => Application.OpenURL("http://" + ((Localization.language == "fr") ? "www" : "en") + ".launcher-site.example/game/download.cl");

    public void UpdateTranslations()
    {
        // Re-running state selection makes listeners rebuild their messages in the current
        // language.
        SetStateWithOnlineData();
    }

    public void UpdateInternet()
    {
        WindowManager.CallRefresh();
    }

    public void StartDownload()
    {
        DownloadUpdate();
    }

    public void CancelDownload()
    {
        // Cancelling only shows a confirmation; ConfirmCancel runs if the user confirms.
        PopupsManager.Dialog.Show(DialogPopup.Type.CancelDownload, ConfirmCancel);
    }

    public void ConfirmCancel()
    {
        if (downloadUWR != null) downloadUWR.Abort();
        StopAllCoroutines();
        // After aborting, the version check restarts from Connecting with the download flags
        // cleared.
        Initialize();
    }
}
