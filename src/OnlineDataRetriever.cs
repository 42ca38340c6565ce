/*
 * Fetches the list of games and their per-platform builds from a remote source, stores it in
 * OnlineData, and then loads the images and build metadata that go with it. Initialize or Reset
 * starts getOnlineVersionData. That coroutine first reads a one-digit operation mode, then either
 * stops in maintenance, loads JSON from the main source, or loads a CSV sheet from the fallback
 * source; any failure on the main source also drops to the fallback. Progress and outcome are
 * exposed through the static state and downloadPercentage, whose setters fire Unity events on
 * every assignment. Images and build metadata share per-URL caches, where a null entry marks a
 * request still in flight. All coroutines run on WindowManager.instance, because this class has no
 * base class that could run them.
 */
using SimpleJSON;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// All members are static, so one load, one state and one set of caches are shared by every caller.
/// </summary>
public class OnlineDataRetriever
{
    //Links
    public const string fallbackVersionControl = "2AOtI906Toe393N-9Oy4UUtNhxJO4L328p0y9yQm7mqd"; //Encrypted
    /// <summary>
    /// Decoded with Decrypt.Xor in checkBasicMode to locate the sheet whose text starts with the
    /// operation-mode digit.
    /// </summary>
    public const string modeControl = "?jHrRITa;x\u0012Ljq<nu]O\u007FABM)Or|_~\u0014`KT\u0006aj~u9glwh."; //Encrypted
    /// <summary>
    /// Decoded with Decrypt.Rotate by -14 and trimmed in fallbackGetKnownIssues.
    /// </summary>
    public const string knownIssues = "55KENvYR9CjofElwBgmwROcpqsnzplc30FlmoHPMEK8O"; //Encrypted


    /// <summary>
    /// Every assignment, even of the same value, invokes updateStateCallback with the new value, so
    /// listeners must tolerate repeats. Only this class can set it.
    /// </summary>
    public static State state
    {
        get { return _state; }
        private set
        {
            _state = value;
            updateStateCallback.Invoke(value);
        }
    }
    /// <summary>
    /// Stays NoConnexion until the first run changes it.
    /// </summary>
    private static State _state = State.NoConnexion;
    public class StateEvent : UnityEvent<State> { }
    public static StateEvent updateStateCallback = new StateEvent();
    /// <summary>
    /// Operation mode. -1 means not read yet, or the last check got no HTTP response. -2 means the
    /// check failed or the reply had no leading digit. 0, or -1 after a check, routes to the main
    /// JSON source; 1 and above route to the fallback CSV, and 2 to maintenance. The value survives
    /// between runs, so only Reset or an earlier failure forces a new check.
    /// </summary>
    static sbyte basicMode = -1;

    private static string versionControl
    {
        // Decoded again on every read; the result is used directly as the main source URL.
        get { return Decrypt.Xor("f\u007Fneo$\u0010#wy,+Gz*`h4E|l5ei|Seu&.jBs*pqi"); }
    }

    /// <summary>
    /// Set by LoadOnlineDataFromJSON when any entry is missing or malformed; getOnlineVersionData
    /// reads it after the load to decide whether to switch to the fallback. LoadOnlineDataFromCSV
    /// clears it but never sets it.
    /// </summary>
    static bool dataFormatError = false;

    private static float _downloadPercentage;

    /// <summary>
    /// Progress of the current list download on a 0–100 scale; the setter fires
    /// updateDownloadPercentageCallback, which happens every frame while a download runs.
    /// </summary>
    public static float downloadPercentage
    {
        get { return _downloadPercentage; }
        private set
        {
            _downloadPercentage = value;
            updateDownloadPercentageCallback.Invoke();
        }
    }

    public static UnityEvent updateDownloadPercentageCallback = new UnityEvent();

    /// <summary>
    /// MaintenanceMode comes from mode 2. Error comes from a failed mode check or from a fallback
    /// failure that still got a response. NoConnexion is also the state after the fallback got no
    /// response at all.
    /// </summary>
    public enum State
    {
        NoConnexion,
        Connecting,
        Obtained,
        Error,
        MaintenanceMode,
    }

    /// <summary>
    /// Text of the most recent failure from any request in this class, such as "HTTP 404/NotFound".
    /// It is overwritten by the next failure, never cleared.
    /// </summary>
    public static string errorCode;

    /// <summary>
    /// Reset and retry connexion
    /// </summary>
    public static void Reset()
    {
        // A run in progress is left alone, so calling Reset during a download does nothing instead
        // of clearing data mid-load.
        if (state == State.Connecting)
            return;

        // Clearing the data and setting basicMode to -1 before Initialize makes the next run
        // re-read the operation mode and fill OnlineData again.
        OnlineData.Clear();
        state = State.NoConnexion;
        basicMode = -1;

        Initialize();
    }
    /// <summary>
    /// Initiate connexion and start retrieving data
    /// </summary>
    public static void Initialize()
    {
        // This guard works because getOnlineVersionData sets state to Connecting before its first
        // yield, and Unity runs a coroutine up to its first yield inside StartCoroutine. A second
        // call right after the first therefore already sees Connecting.
        if (state == State.Connecting)
            return;

        StartCoroutine(getOnlineVersionData());
    }

    /// <summary>
    /// Reports its result only through basicMode and errorCode, so callers must wait for it to
    /// finish before reading basicMode.
    /// </summary>
    static IEnumerator checkBasicMode()
    {
        UnityWebRequest req = new UnityWebRequest(Online.GoogleDrive.GetSheetDownloadLink(Decrypt.Xor(modeControl), "0"));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SendWebRequest();
        while (!req.isDone)
            yield return null;

        //Connexion error
        if (req.responseCode == 0)
        {
            // A response code of 0 means no HTTP response arrived. basicMode goes back to -1
            // rather than -2, so getOnlineVersionData does not stop with Error and tries the main
            // source instead.
            errorCode = "HTTP 0/Assuming no connexion";
            Debug.LogError("Error on checking mode: " + errorCode);
            basicMode = -1;
            yield break;
        }
        else if (req.result == UnityWebRequest.Result.ProtocolError)
        {
            // Formats the status as number and enum name, for example 503 becomes "HTTP
            // 503/ServiceUnavailable".
            errorCode = "HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode);
            Debug.LogWarning("Error on checking mode: " + errorCode);
            LogResponseHeaders(req);
            
            // -2 makes getOnlineVersionData stop with State.Error.
            basicMode = -2;
            yield break;

        }
        else if (req.result == UnityWebRequest.Result.ConnectionError)
        {
            errorCode = req.error;
            Debug.LogWarning("Error on checking mode: " + errorCode);
            LogResponseHeaders(req);
            
            basicMode = -2;
            yield break;
        }


        // Trimmed so leading whitespace or newlines do not hide the digit.
        string response = req.downloadHandler.text.Trim();

        //Not text received
        if(response.Length >= 1)
        {
            //Not number
            if (!sbyte.TryParse(response[0].ToString(), out basicMode))
            {
                // Only the first character is parsed. "2" and "2 maintenance" both give 2, "x" or
                // "-1" give -2, and "12" gives 1.
                basicMode = -2;
                yield break;
            }
        }
        else
        {
            // An empty reply is treated as an error rather than as mode 0.
            basicMode = -2;
            yield break;
        }

        //Valid
        yield break;
    }
    /// <summary>
    /// Resets progress and marks Connecting, reads the mode if it is not known, then branches to
    /// maintenance, the fallback, or the main source. It sets the final state itself only on the
    /// main-source success path.
    /// </summary>
    static IEnumerator getOnlineVersionData()
    {
        downloadPercentage = 0;
        state = State.Connecting;

        // The mode is fetched only when unknown (-1) or after a failed check (-2); a mode read in
        // an earlier run is reused.
        if (basicMode < 0)
        {
            yield return StartCoroutine(checkBasicMode());

            //Error
            if (basicMode == -2)
            {
                Debug.Log("Error on reading operation mode");
                state = State.Error;
                yield break;
            }
        }
            
        // Mode 2 is tested before the >= 1 branch; otherwise maintenance would be routed to the
        // fallback source.
        if (basicMode == 2)
        {
            Debug.LogWarning("Maintenance mode activated");
            state = State.MaintenanceMode;
            yield break;
        }
        else if(basicMode >= 1)
        {
            // Started without waiting; the fallback coroutine resets progress and sets the final
            // state itself.
            StartCoroutine(fallbackGetOnlineVersionData());
            yield break;
        }
        else
        {
            // Reached for mode 0, and for -1 when the mode check got no response.
            UnityWebRequest req = new UnityWebRequest(versionControl);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SendWebRequest();
            while (!req.isDone)
            {
                // downloadProgress runs from 0 to 1, so 0.35 shows as 35.
                downloadPercentage = req.downloadProgress * 100;
                yield return null;
            }
            // Set to 100 once the loop ends, whatever progress was last reported.
            downloadPercentage = 100;

            //Connexion error
            if (req.responseCode == 0)
            {
                // Any failure on the main source moves on to the fallback; state stays Connecting
                // until the fallback finishes.
                errorCode = "HTTP 0/Assuming no connexion";
                Debug.LogWarning("Error on downloading data from main server " + errorCode + "\nUsing fallback server");
                StartCoroutine(fallbackGetOnlineVersionData());
                yield break;
            }
            else if (req.result == UnityWebRequest.Result.ProtocolError)
            {
                errorCode = "HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode);
                Debug.LogWarning("Error on downloading data from main server " + errorCode + "\nUsing fallback server");
                LogResponseHeaders(req);
                StartCoroutine(fallbackGetOnlineVersionData());
                yield break;
                
            }
            else if (req.result == UnityWebRequest.Result.ConnectionError)
            {
                errorCode = req.error;
                Debug.LogWarning("Error on downloading data from main server " + errorCode + "\nUsing fallback server");
                LogResponseHeaders(req);
                StartCoroutine(fallbackGetOnlineVersionData());
                yield break;
            }
            // The JSON loader is awaited so dataFormatError is final before it is checked. Entries
            // that did parse are already in OnlineData, and the fallback load calls OnlineData.Set
            // again for the games it reads.
            yield return StartCoroutine(LoadOnlineDataFromJSON(JSON.Parse(req.downloadHandler.text)));
            if(dataFormatError)
            {
                // Awaited here, and the yield break keeps the Obtained assignment below from
                // replacing the state that the fallback sets.
                yield return StartCoroutine(fallbackGetOnlineVersionData());
                yield break;
            }
        }

        // Reached only after a JSON load with no format error.
        state = State.Obtained;
        Debug.Log("### Online data from main server");
    }
    /// <summary>
    /// Unlike the main path, failures here end the run: no response sets NoConnexion, and any other
    /// failure sets Error.
    /// </summary>
    static IEnumerator fallbackGetOnlineVersionData()
    {
        downloadPercentage = 0;
        state = State.Connecting;

        // The stored identifier is decoded and trimmed before the download link is built.
        UnityWebRequest req = new UnityWebRequest(Online.GoogleDrive.GetSheetDownloadLink(Decrypt.Rotate(fallbackVersionControl, -11).Trim(), "0"));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SendWebRequest();
        while (!req.isDone)
        {
            downloadPercentage = req.downloadProgress * 100;
            yield return null;
        }

        //Connexion error
        if (req.responseCode == 0)
        {
            errorCode = "HTTP 0/Assuming no connexion";
            Debug.LogError("Error on downloading data " + errorCode);
            state = State.NoConnexion;
            yield break;
        }
        else if (req.result == UnityWebRequest.Result.ProtocolError)
        {
            errorCode = "HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode);
            Debug.LogError("Error on downloading data " + errorCode);
            LogResponseHeaders(req);
            state = State.Error;
            yield break;
            
        }
        else if (req.result == UnityWebRequest.Result.ConnectionError)
        {
            errorCode = req.error;
            Debug.LogError("Error on downloading data " + errorCode);
            LogResponseHeaders(req);
            state = State.Error;
            yield break;
        }

        // The CSV loader is awaited, so Obtained is set only after every game has been stored;
        // known issues, images and metadata are still loading in the background at that point.
        yield return StartCoroutine(LoadOnlineDataFromCSV(CSVReader.New(req.downloadHandler.text)));

        downloadPercentage = 100;
        state = State.Obtained;
        Debug.Log("### Online data from fallback server");
    }
    /// <summary>
    /// Downloads the known-issues sheet and attaches its entries to games already in OnlineData. It
    /// is started only at the end of LoadOnlineDataFromCSV, so a successful main-source load does
    /// not fetch known issues.
    /// </summary>
    static IEnumerator fallbackGetKnownIssues()
    {
        UnityWebRequest req = new UnityWebRequest(Online.GoogleDrive.GetSheetDownloadLink(Decrypt.Rotate(knownIssues, -14).Trim(), "0"));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SendWebRequest();
        while (!req.isDone)
            yield return null;

        //Connexion error
        if (req.responseCode == 0)
        {
            errorCode = "HTTP 0/Assuming no connexion";
            Debug.LogError("Error on downloading known issues data " + errorCode);
            // Unlike the two branches below, a missing response here also sets the global state to
            // NoConnexion, replacing whatever state the list load left.
            state = State.NoConnexion;
            yield break;
        }
        else if (req.result == UnityWebRequest.Result.ProtocolError)
        {
            errorCode = "HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode);
            Debug.LogError("Error on downloading known issues data " + errorCode);
            LogResponseHeaders(req);
            yield break;
            
        }
        else if (req.result == UnityWebRequest.Result.ConnectionError)
        {
            errorCode = req.error;
            Debug.LogError("Error on downloading known issues data " + errorCode);
            LogResponseHeaders(req);
            yield break;
        }
        yield return StartCoroutine(LoadKnownIssuesFromCSV(CSVReader.New(req.downloadHandler.text)));
    }

    /// <summary>
    /// Parse retrieved data from JSON and store it in the OnlineData class
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private static IEnumerator LoadOnlineDataFromJSON(JSONNode data)
    {
        // The input is an array of game objects, each with "game" and a non-empty "Versions" array
        // of per-platform objects carrying "platform", "curVerNum" and "URL". The flag is cleared
        // first so only this load's problems count.
        dataFormatError = false;

        // An empty array counts as a format error, so the caller switches to the fallback.
        if (data.AsArray.Count == 0)
            dataFormatError = true;

        foreach (KeyValuePair<string, JSONNode> versionData in data.AsArray)
        {
            JSONNode versionDataArray = versionData;

            // A malformed game entry is skipped and never stored, but the other entries still
            // load, so OnlineData can be partly filled when the fallback starts.
            if (!versionDataArray.HasKey("game") || !versionDataArray.HasKey("Versions"))
            {
                dataFormatError = true;
                continue;
            }

            if (versionDataArray["Versions"].AsArray.Count == 0)
            {
                dataFormatError = true;
                continue;
            }

            //Setup
            Game thisGame = Game.Nothing;
            // The parse result is ignored; the game name is matched case-insensitively.
            System.Enum.TryParse(versionDataArray["game"].Value, true, out thisGame);

            OnlineDataGame odg = new OnlineDataGame();

            

            
            foreach (KeyValuePair<string, JSONNode> platformVersionDataValue in versionDataArray["Versions"].AsArray)
            {
                JSONNode platformVersionData = platformVersionDataValue;

                // A missing key skips only this platform; the rest of the game still loads.
                if (!platformVersionData.HasKey("platform") || !platformVersionData.HasKey("curVerNum") || !platformVersionData.HasKey("URL"))
                {
                    dataFormatError = true;
                    continue;
                }



                // Entries for Game.Nothing must also carry "earSupVerNum" and "unsupVer", which
                // only they read below.
                if (thisGame == Game.Nothing)
                {
                    if (!platformVersionData.HasKey("earSupVerNum") || !platformVersionData.HasKey("unsupVer"))
                    {
                        dataFormatError = true;
                        continue;
                    }
                }



                //Platform parsing
                Platform platform = Platform.Win;
                // Platform names are matched case-insensitively; an unknown name skips the
                // platform and marks a format error.
                if (!System.Enum.TryParse(platformVersionData["platform"].Value, true, out platform))
                {
                    dataFormatError = true;
                    continue;
                }

                //Data parsing
                OnlineDataGamePlatform game = new OnlineDataGamePlatform();

                // Normalizes the version text, for example " 1,2,3, " is trimmed to "1,2,3" and
                // then becomes "1.2.3".
                string curVerNum = platformVersionData["curVerNum"].Value.Trim().Trim(',').Replace(",", ".");
                game.curVerNum = Version.CreateFromFullNumber(curVerNum);


                game.URL = platformVersionData["URL"].Value.Trim().Trim(',');

                // TryParse writes false when "encrypted" is missing or not a boolean.
                bool.TryParse(platformVersionData["encrypted"], out game.encrypted);

                // An absent key leaves the field unchanged, an explicit JSON null stores null, and
                // any other value is trimmed.
                if(platformVersionData.HasKey("versionIcon"))
                    game.versionIcon = platformVersionData["versionIcon"].IsNull ? null : platformVersionData["versionIcon"].Value.Trim();

                if(platformVersionData.HasKey("versionLogo"))
                    game.versionLogo = platformVersionData["versionLogo"].IsNull ? null : platformVersionData["versionLogo"].Value.Trim();




                // The game counts as available as soon as one platform has a usable version and a
                // non-blank URL.
                if(!Version.IsUnavailable(game.curVerNum) && !string.IsNullOrWhiteSpace(game.URL))
                    odg.anyPlatformAvailable = true;



                //Game only
                if (thisGame == Game.Nothing)
                {
                    // An explicit null keeps earSupVerNum null; other values get the same comma
                    // normalization as curVerNum.
                    game.earSupVerNum = platformVersionData["earSupVerNum"].IsNull ? null : Version.CreateFromFullNumber(platformVersionData["earSupVerNum"].Value.Trim().Trim(',').Replace(",", "."));



                    //Unsupported versions
                    if (platformVersionData.HasKey("unsupVer"))
                    {
                        if (!platformVersionData["unsupVer"].IsNull)
                        {
                            List<UnsupVerData> uvdList = new List<UnsupVerData>();

                            // Array items may take three forms. One is an object with "version"
                            // and "includeRentavex"; another is an object with only "version",
                            // where a leading "!" sets includeRentavex; the last is a bare string
                            // under the same "!" rule. An item that matches none of these still
                            // adds a default UnsupVerData.
                            if (platformVersionData["unsupVer"].IsArray)
                            {
                                foreach (KeyValuePair<string, JSONNode> uv in platformVersionData["unsupVer"])
                                {
                                    JSONNode uvData = uv;

                                    UnsupVerData uvd = new UnsupVerData();

                                    if (uvData.HasKey("version") && uvData.HasKey("includeRentavex"))
                                    {
                                        uvd.version = Version.CreateFromFullNumber(uvData["version"]);
                                        bool.TryParse(uvData["includeRentavex"], out uvd.includeRentavex);
                                    }
                                    else if (uvData.HasKey("version"))
                                    {
                                        uvd.version = Version.CreateFromFullNumber(uvData["version"].Value.TrimStart('!'));
                                        uvd.includeRentavex = uvData["version"].Value.StartsWith("!");
                                    }
                                    else if (uvData.IsString)
                                    {
                                        uvd.version = Version.CreateFromFullNumber(uvData.Value.TrimStart('!'));
                                        uvd.includeRentavex = uvData.Value.StartsWith("!");
                                    }

                                    uvdList.Add(uvd);
                                }
                            }
                            else if(platformVersionData["unsupVer"].IsString)
                            {
                                // A single string lists versions separated by ';'. For example
                                // "1.0;!1.1" gives 1.0 with includeRentavex false and 1.1 with it
                                // true.
                                foreach (string uv in platformVersionData["unsupVer"].Value.Split(';'))
                                {
                                    UnsupVerData uvd = new UnsupVerData();
                                    uvd.version = Version.CreateFromFullNumber(uv.TrimStart('!'));
                                    uvd.includeRentavex = uv.StartsWith("!");
                                    uvdList.Add(uvd);
                                }
                            }

                            game.unsupVer = uvdList.ToArray();
                        }
                    }
                }



                // Each platform may appear only once per game, because Dictionary.Add throws on a
                // repeated key.
                odg.platformDependentData.Add(platform, game);
            }


            if (versionDataArray.HasKey("trailerID"))
                odg.trailerID = versionDataArray["trailerID"].IsNull ? null : versionDataArray["trailerID"].Value.Trim();

            if (versionDataArray.HasKey("trailerListID"))
                odg.trailerListID = versionDataArray["trailerListID"].IsNull ? null : versionDataArray["trailerListID"].Value.Trim();

            // The thumbnail loads in the background. Its callback stores the sprite and raises
            // onDataUpdate with "trailerPic" so views can refresh when it arrives.
            StartCoroutine(GetTrailerThumb(odg.trailerID, spr =>
            {
                odg.trailerPic = spr;
                odg.onDataUpdate.Invoke("trailerPic");
            }));

            //Post-process (external builders)
            yield return StartCoroutine(PostProcessExternalBuildersData(odg));


            //Platform-independent

            StartCoroutine(GetVersionIcon(thisGame, odg, spr =>
            {
                // Icon, logo and build metadata are started without waiting, after the
                // post-process step; each arrives later through onDataUpdate with its own key.
                odg.versionIconSpr = spr;
                odg.onDataUpdate.Invoke("versionIcon");
            }));
            StartCoroutine(GetVersionLogo(thisGame, odg, spr =>
            {
                odg.versionLogoSpr = spr;
                odg.onDataUpdate.Invoke("versionLogo");
            }));
            StartCoroutine(GetBuildMeta(odg.URL, downloadMeta =>
            {
                odg.downloadMeta = downloadMeta;
                odg.onDataUpdate.Invoke("downloadMeta");
            }));



            // The game is stored even when some of its platforms were skipped.
            OnlineData.Set(thisGame, odg);
        }
        
    }

    /// <summary>
    /// Each column of the sheet is one game version, and its cells are addressed by a field ID plus
    /// a platform suffix. Every platform of the enum gets an entry, with defaults filling missing
    /// cells, so this path never sets dataFormatError.
    /// </summary>
    private static IEnumerator LoadOnlineDataFromCSV(CSVReader csvReader)
    {
        dataFormatError = false;

        List<OnlineDataGame> odgs = new List<OnlineDataGame>();

        foreach (string version in csvReader.GetSimpleColumns())
        {
            //Setup
            Game thisGame = Game.Nothing;
            // The game name is the column ID up to the first '_', so "LyokoConquerors_beta" is
            // parsed as "LyokoConquerors".
            System.Enum.TryParse(version.Split('_', 2)[0], true, out thisGame);

            OnlineDataGame odg = new OnlineDataGame();

            odg.trailerID = csvReader.SafeParse("trailerID", version, "", false);
            odg.trailerListID = csvReader.SafeParse("trailerListID", version, "", false);

            StartCoroutine(GetTrailerThumb(odg.trailerID, spr =>
            {
                odg.trailerPic = spr;
                odg.onDataUpdate.Invoke("trailerPic");
            }));

            foreach (Platform platform in System.Enum.GetValues(typeof(Platform)))
            {
                // A platform named Win gives ".win". Every platform name needs at least three
                // letters, or Substring throws.
                string idBase = "." + platform.ToString().ToLower().Substring(0, 3);

                //Data parsing
                OnlineDataGamePlatform game = new OnlineDataGamePlatform();

                // Missing cells take the given defaults, and the version text is normalized as in
                // the JSON loader.
                string curVerNum = csvReader.SafeParse("curVerNum" + idBase, version, "9999.9999.9999.9999", false).Trim().Trim(',').Replace(",", ".");
                game.curVerNum = Version.CreateFromFullNumber(curVerNum);

                game.earSupVerNum = Version.CreateFromFullNumber(csvReader.SafeParse("earSupVerNum" + idBase, version, "9999.9999.9999.9999", false).Trim().Trim(',').Replace(",", "."));

                game.URL = csvReader.SafeParse("URL" + idBase, version, "", false).Trim().Trim(',');

                bool.TryParse(csvReader.SafeParse("encrypted" + idBase, version, "False", true), out game.encrypted);

                game.versionIcon = csvReader.SafeParse("versionIcon" + idBase, version, "", false).Trim();

                game.versionLogo = csvReader.SafeParse("versionLogo" + idBase, version, "", false).Trim();




                if (!Version.IsUnavailable(game.curVerNum) && !string.IsNullOrWhiteSpace(game.URL))
                    odg.anyPlatformAvailable = true;



                //unsupVer syntax: {version}
                //unsupVer syntax: {version};{version};{version};{!version};...
                //unsupVer syntax in general: {separated versions}

                List<UnsupVerData> uvdList = new List<UnsupVerData>();
                // "1.0;!1.1" yields two pieces. An empty cell yields one empty piece, which the
                // check below skips, leaving unsupVer an empty array.
                string[] unsupVer = csvReader.SafeParse("unsupVer" + idBase, version, "", false).Trim().Split(';');
                
                foreach (string item in unsupVer)
                {
                    if(!string.IsNullOrEmpty(item))
                    {
                        UnsupVerData uvd = new UnsupVerData();
                        uvd.includeRentavex = item.StartsWith("!");
                        // A leading "!" sets includeRentavex and is removed before the version is
                        // parsed.
                        uvd.version = Version.CreateFromFullNumber(uvd.includeRentavex ? item.Substring(1) : item);
                        uvdList.Add(uvd);
                    }
                }
                game.unsupVer = uvdList.ToArray();


                // Every platform of the enum is added here, so indexing platformDependentData by
                // any platform succeeds for games loaded this way.
                odg.platformDependentData.Add(platform, game);
            }

            //Post-process (external builders)
            yield return StartCoroutine(PostProcessExternalBuildersData(odg));

            //Platform-independent

            StartCoroutine(GetVersionIcon(thisGame, odg, spr =>
            {
                odg.versionIconSpr = spr;
                odg.onDataUpdate.Invoke("versionIcon");
            }));
            StartCoroutine(GetVersionLogo(thisGame, odg, spr =>
            {
                odg.versionLogoSpr = spr;
                odg.onDataUpdate.Invoke("versionLogo");
            }));

            StartCoroutine(GetBuildMeta(odg.URL, downloadMeta =>
            {
                odg.downloadMeta = downloadMeta;
                odg.onDataUpdate.Invoke("downloadMeta");
            }));



            // Stored before LoadKnownIssuesFromCSV runs, because that loader looks games up
            // through OnlineData.Get.
            OnlineData.Set(thisGame, odg);

            odgs.Add(odg);
        }

        // Started only after every column is stored, because the known-issues loader needs each
        // game and its platforms in place.
        StartCoroutine(fallbackGetKnownIssues());
    }
    /// <summary>
    /// Each row holds a "game", a newline-separated "builds" list of "platform/build" entries, a
    /// "type" and one "descr_" column per language. The issue is added to every listed build of
    /// that game.
    /// </summary>
    private static IEnumerator LoadKnownIssuesFromCSV(CSVReader csvReader)
    {
        List<OnlineDataGame> changedOdgs = new List<OnlineDataGame>();

        // Nothing is loaded when the sheet is empty or its first cell starts with "Notfound: " or
        // "Error: ".
        if (csvReader.lines.Count < 1 || csvReader.lines[0].items[0].StartsWith("Notfound: ") || csvReader.lines[0].items[0].StartsWith("Error: "))
            yield break;

        foreach (CSVLine line in csvReader.lines)
        {
            // Skips the header row, whose ID cell is "ID".
            if (line.ID == "ID")
                continue;

            Game game = Game.Nothing;
            System.Enum.TryParse(csvReader.GetCell(line, csvReader.GetColumnIDIndex("game")), true, out game);

            // "\r\n" and "\n\r" are turned into '\n' before splitting, so "win/1.2\r\nlin/1.3"
            // gives two entries.
            string[] buildNumbers = csvReader.GetCell(line, csvReader.GetColumnIDIndex("builds")).Replace("\r\n", "\n").Replace("\n\r", "\n").Split('\n');

            KnownIssuesManager.Type type = KnownIssuesManager.Type.Generic;
            System.Enum.TryParse(csvReader.GetCell(line, csvReader.GetColumnIDIndex("type")), true, out type);

            Dictionary<string, string> descrTranslated = new Dictionary<string, string>();
            // Only languages in Localization.languages that have a matching "descr_" column get a
            // description.
            foreach (string lang in Localization.languages)
            {
                if (csvReader.GetColumns().Contains("descr_" + lang))
                    descrTranslated.Add(lang, csvReader.GetCell(line, csvReader.GetColumnIDIndex("descr_" + lang)));
            }

            KnownIssue issue = new KnownIssue(type, descrTranslated);
            
            foreach (string buildNumber in buildNumbers)
            {
                //platform/{bn}

                string[] split = buildNumber.Split(new char[] { '/' }, 2);

                // Entries without a '/' are skipped. Only the first '/' splits, so the build part
                // may contain more of them.
                if (split.Length != 2)
                    continue;

                string platformStr = split[0].Trim().ToLower();
                // "lin" is widened to "linux" before the case-insensitive enum match; other short
                // forms must match a platform name as written.
                if(platformStr == "lin")
                    platformStr = "linux";
                string bn = split[1].Trim().ToLower();

                Platform platform = Platform.Win;
                if (!System.Enum.TryParse(platformStr, true, out platform))
                    continue;

                Version version = Version.CreateFromFullNumber(bn);

                OnlineDataGame odg = OnlineData.Get(game);
                // This needs OnlineData.Get to return the game with an entry for this platform.
                // One KnownIssue instance is shared by every build the row lists.
                odg.platformDependentData[platform].knownIssues.Add(version, issue);
                changedOdgs.Add(odg);
            }
        }

        // A game appears once per matched build, so its "knownIssues" event can fire several
        // times.
        foreach (OnlineDataGame changedOdg in changedOdgs)
            changedOdg.onDataUpdate.Invoke("knownIssues");
    }



    /// <summary>
    /// Build metadata per URL; a key with a null value means a fetch for that URL is in progress.
    /// </summary>
    private static Dictionary<string, TreeFile> metasCache = new Dictionary<string, TreeFile>();
    /// <summary>
    /// Holds the in-flight request per URL, so a later caller can tell whether a pending entry's
    /// request has already finished.
    /// </summary>
    private static Dictionary<string, UnityWebRequest> uwrCache = new Dictionary<string, UnityWebRequest>();

    public static IEnumerator PostProcessExternalBuildersData(OnlineDataGame odg)
    {
        yield break;
    }
/// <summary>
/// Gets the metadata for a build URL once and shares it: the first caller fetches, and later
/// callers wait on the pending entry and receive the same TreeFile. A URL ending in "/" gets
/// "build.meta" appended and is downloaded with GET. Any other URL gets a HEAD request, whose size
/// and date headers become a one-file TreeFile.
/// </summary>
public static IEnumerator GetBuildMeta(string updateURL, UnityAction<TreeFile> onFinished)
    {
        // Empty URLs and these keywords are not fetched, and onFinished is not called for them.
        if (string.IsNullOrEmpty(updateURL) || updateURL.ToLower() == "cl.fr" || updateURL.ToLower() == "immubuild" || updateURL.ToLower() == "cloudbuild")
            yield break;



        //Build.meta fetch

        if(metasCache == null)
            metasCache = new Dictionary<string, TreeFile>();

        //... using cache
        if(updateURL.EndsWith("/"))
            updateURL += "build.meta";

        // Cache hit, either finished or still pending.
        if (metasCache.ContainsKey(updateURL))
        {
            bool wasCancelled = false;

            //...but another request started on this url before (so wait to avoid duplicate requests on the same url): let the latter do its job
            if (onFinished != null)
            {
                // A null entry means a fetch is pending. If the recorded request has already
                // finished without storing a value, both entries are dropped and wasCancelled lets
                // this call fetch afresh. Otherwise the call waits until the entry is filled or
                // removed; if it was removed, no callback follows.
                if (metasCache[updateURL] == null)
                {
                    if(uwrCache.ContainsKey(updateURL) && uwrCache[updateURL].isDone)
                    {
                        uwrCache.Remove(updateURL);
                        metasCache.Remove(updateURL);
                        wasCancelled = true;
                        //also rerun this function
                    }
                    else
                        // ... and wait for the reponse from the prior request
                        yield return new WaitWhile(() => metasCache.ContainsKey(updateURL) && metasCache[updateURL] == null);
                }


                //After success


                if (metasCache.ContainsKey(updateURL))
                    onFinished.Invoke(metasCache[updateURL]);
            }

            // Without a callback, a cached or pending URL returns at once and starts no second
            // fetch.
            if (!wasCancelled)
                yield break;
        }

        //... from scratch
        metasCache.Add(updateURL, null);



        //Other functions may call this before getting a value; make them know that the answer is still pending

        UnityWebRequest req = new UnityWebRequest(updateURL);
        // Registering the request lets a later caller detect a finished request whose entry was
        // never filled.
        uwrCache.Add(updateURL, req);

        // URLs that ended with "/" now end with "build.meta", so they take this branch too.
        if (updateURL.EndsWith(".meta"))
        {
            req.method = UnityWebRequest.kHttpVerbGET;
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SendWebRequest();

            while (!req.isDone)
                yield return null;



            // On failure both entries are removed, so waiters stop waiting and the next call
            // retries; this caller gets null.
            if (req.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError("Meta size request error: HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode) + " (on url: " + updateURL + ")");
                LogResponseHeaders(req);

                    metasCache.Remove(updateURL);

                uwrCache.Remove(updateURL);

                onFinished?.Invoke(null);
                yield break;
            }
            else if (req.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.LogError("Meta size request error: " + req.error + " (on url: " + updateURL + ")");
                LogResponseHeaders(req);

                    metasCache.Remove(updateURL);

                uwrCache.Remove(updateURL);

                onFinished?.Invoke(null);
                yield break;
            }



            // TreeFile is built from the downloaded text.
            TreeFile downloadMeta = new TreeFile(req.downloadHandler.text);

                metasCache[updateURL] = downloadMeta;
        }
        else
        {
            // HEAD fetches only headers, so the build itself is not downloaded just to learn its
            // size.
            req.method = UnityWebRequest.kHttpVerbHEAD;
            req.SendWebRequest();

            while (!req.isDone)
                yield return null;



            if (req.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError("Size request error: HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode) + " (on url: " + updateURL + ")");
                LogResponseHeaders(req);

                    metasCache.Remove(updateURL);

                uwrCache.Remove(updateURL);

                onFinished?.Invoke(null);
                yield break;
            }
            else if (req.result == UnityWebRequest.Result.ConnectionError)
            {
                Debug.LogError("Size request error: " + req.error + " (on url: " + updateURL + ")");
                LogResponseHeaders(req);

                    metasCache.Remove(updateURL);

                uwrCache.Remove(updateURL);

                onFinished?.Invoke(null);
                yield break;
            }



            long size;
            // A missing or unparsable header leaves size at 0 and modTime at DateTime.MinValue.
            long.TryParse(req.GetResponseHeader("Content-Length"), out size);

            System.DateTime modTime;
            System.DateTime.TryParse(req.GetResponseHeader("Last-Modified"), out modTime);

            //Alter TreeFile from scratch
            TreeFile downloadMeta = new TreeFile(new List<FileMetadata>() { new FileMetadata(updateURL, FileMetadata.Type.File, modTime, null, size) });

                metasCache[updateURL] = downloadMeta;
        }

        // On success the request is dropped, but the metadata stays cached for later calls.
        uwrCache.Remove(updateURL);

        if (onFinished != null)
            onFinished.Invoke(metasCache.ContainsKey(updateURL) ? metasCache[updateURL] : null);
    }

    /// <summary>
    /// Returns null both for unknown URLs and for fetches still pending. The key must match
    /// exactly, including any appended "build.meta".
    /// </summary>
    public static TreeFile GetCachedMeta(string updateURL)
    {
        if (metasCache == null)
            metasCache = new Dictionary<string, TreeFile>();

        if(metasCache.ContainsKey(updateURL))
            return metasCache[updateURL];
        
        return null;
    }
    /// <summary>
    /// Stores or replaces the entry directly; storing null makes GetBuildMeta treat the URL as
    /// pending.
    /// </summary>
    public static void ManuallySetCachedMeta(string updateURL, TreeFile downloadMeta)
    {
        if (metasCache == null)
            metasCache = new Dictionary<string, TreeFile>();

        if (metasCache.ContainsKey(updateURL))
            metasCache[updateURL] = downloadMeta;
        else
            metasCache.Add(updateURL, downloadMeta);
    }

    /// <summary>
    /// Builds the same one-file TreeFile as the HEAD branch of GetBuildMeta from a finished
    /// request's headers, and caches it under req.url, replacing any earlier entry.
    /// </summary>
    public static TreeFile ManuallySetCachedSize(UnityWebRequest req)
    {
        if (metasCache == null)
            metasCache = new Dictionary<string, TreeFile>();

        long size = 0;
        long.TryParse(req.GetResponseHeader("Content-Length"), out size);


        System.DateTime modTime = System.DateTime.MinValue;
        System.DateTime.TryParse(req.GetResponseHeader("Last-Modified"), out modTime);

        TreeFile downloadMeta = new TreeFile(new List<FileMetadata>() { new FileMetadata(req.url, FileMetadata.Type.File, modTime, null, size) });

        if (metasCache.ContainsKey(req.url))
            metasCache[req.url] = downloadMeta;
        else
            metasCache.Add(req.url, downloadMeta);

        return downloadMeta;
    }


    /// <summary>
    /// With no explicit versionIcon, the file name is derived from the game name and the first two
    /// version numbers. For example, game Foo at 1.4 gives "LOGO_foo_14X.png", and LyokoConquerors
    /// uses "lc". A 404 on that derived name is not logged. Nothing is fetched when the game is
    /// Nothing or the version is unavailable.
    /// </summary>
    public static IEnumerator GetVersionIcon(Game game, OnlineDataGame odg, UnityAction<Sprite> onFinished)
    {
        string relLinkAuto = game == Game.Nothing || Version.IsUnavailable(odg.curVerNum) ? null : (game == Game.LyokoConquerors) ? "https://media-cdn.example/versionLogos/LOGO_lc_" + odg.curVerNum.num1.ToString() + odg.curVerNum.num2.ToString() + "X.png" : "https://media-cdn.example/versionLogos/LOGO_" + game.ToString().ToLower() + "_" + odg.curVerNum.num1.ToString() + odg.curVerNum.num2.ToString() + "X.png";
        
        bool isRelLink = string.IsNullOrEmpty(odg.versionIcon);
        yield return StartCoroutine(GetImage(isRelLink ? relLinkAuto : odg.versionIcon, onFinished, skip404: isRelLink));
    }
    /// <summary>
    /// Follows the same rule as GetVersionIcon, but with the "TITLE_" prefix and the versionLogo
    /// field.
    /// </summary>
    public static IEnumerator GetVersionLogo(Game game, OnlineDataGame odg, UnityAction<Sprite> onFinished)
    {
        string relLinkAuto = game == Game.Nothing || Version.IsUnavailable(odg.curVerNum) ? null : (game == Game.LyokoConquerors) ? "https://media-cdn.example/versionLogos/TITLE_lc_" + odg.curVerNum.num1.ToString() + odg.curVerNum.num2.ToString() + "X.png" : "https://media-cdn.example/versionLogos/TITLE_" + game.ToString().ToLower() + "_" + odg.curVerNum.num1.ToString() + odg.curVerNum.num2.ToString() + "X.png";
        
        bool isRelLink = string.IsNullOrEmpty(odg.versionLogo);
        yield return StartCoroutine(GetImage(isRelLink ? relLinkAuto : odg.versionLogo, onFinished, skip404: isRelLink));
    }

    /// <summary>
    /// Builds a thumbnail image address from the trailer ID; nothing happens for an empty ID.
    /// </summary>
    public static IEnumerator GetTrailerThumb(string trailerID, UnityAction<Sprite> onFinished)
    {
        if (!string.IsNullOrEmpty(trailerID))
            yield return StartCoroutine(GetImage("https://i.ytimg.com/vi/" + trailerID + "/mqdefault.jpg", onFinished));
    }

    /// <summary>
    /// Uses the same pending rule as metasCache: a null value means the image is still downloading.
    /// </summary>
    private static Dictionary<string, Sprite> imagesCache = new Dictionary<string, Sprite>();

    /// <summary>
    /// Downloads each image once per URL and turns it into a sprite. "-" is treated like an empty
    /// URL and skips the fetch. Callers that arrive while the same URL is downloading wait and
    /// reuse the sprite.
    /// </summary>
    public static IEnumerator GetImage(string imageURL, UnityAction<Sprite> onFinished, bool skip404 = false)
    {
        if (string.IsNullOrEmpty(imageURL) || imageURL == "-")
            yield break;



        if(imagesCache == null)
            imagesCache = new Dictionary<string, Sprite>();

        //... using cache
        if (imagesCache.ContainsKey(imageURL))
        {
            //...but another request started on this url before (so wait to avoid duplicate requests on the same url): let the latter do its job
            if (onFinished != null)
            {
                // Waits until the first download stores a sprite or removes the entry on failure;
                // after a failure this caller gets no callback.
                if (imagesCache[imageURL] == null)
                    // ... and wait for the reponse from the prior request
                    yield return new WaitWhile(() => imagesCache.ContainsKey(imageURL) && imagesCache[imageURL] == null);

                //After success


                if (imagesCache.ContainsKey(imageURL))
                    onFinished.Invoke(imagesCache[imageURL]);
            }

            // A hit without a callback simply returns.
            yield break;
        }

        //... from scratch
        imagesCache.Add(imageURL, null);



        //Other functions may call this before getting a value; make them know that the answer is still pending

        UnityWebRequest req = new UnityWebRequest(imageURL);
        req.downloadHandler = new DownloadHandlerTexture();
        req.SendWebRequest();
        while (!req.isDone)
            yield return null;


        if (req.result == UnityWebRequest.Result.ProtocolError)
        {
            // skip404 only silences the log for a 404; the entry is still removed and onFinished
            // is not called.
            if(!(req.responseCode == 404 && skip404))
            {
                Debug.LogError("Get image error: HTTP " + req.responseCode.ToString() + "/" + ((HttpStatusCode)req.responseCode) + " (on url: " + imageURL + ")");
                LogResponseHeaders(req);
            }


                // Removing the entry lets waiters stop and lets a later call retry the URL.
                imagesCache.Remove(imageURL);
        }
        else if (req.result == UnityWebRequest.Result.ConnectionError)
        {
            Debug.LogError("Get image error: " + req.error + " (on url: " + imageURL + ")");
            LogResponseHeaders(req);


                imagesCache.Remove(imageURL);
        }
        else
        {
            Texture2D texture = ((DownloadHandlerTexture)req.downloadHandler).texture;

            // The sprite covers the whole texture, pivots at its center and uses 100 pixels per
            // unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100.0f);

                // Stored before the callback, so waiters polling the cache pick up the same
                // sprite.
                imagesCache[imageURL] = sprite;

            if (onFinished != null)
                onFinished.Invoke(sprite);
        }
    }

    /// <summary>
    /// Logs all response headers as one entry with one tab-separated name and value per line. It
    /// does nothing when there is no request or no headers.
    /// </summary>
    public static void LogResponseHeaders(UnityWebRequest req)
    {
        if (req == null || req.GetResponseHeaders() == null)
            return;

        string log = "Response Headers:";

        foreach (KeyValuePair<string, string> kvp in req.GetResponseHeaders())
            log += "\n\t" + kvp.Key + ":\t" + kvp.Value;

        Debug.Log(log);
    }



    /// <summary>
    /// Every coroutine here runs on WindowManager.instance, so that instance must exist before
    /// Initialize. The coroutines stop if its GameObject is deactivated or destroyed.
    /// </summary>
    private static Coroutine StartCoroutine(IEnumerator enumerator)
    {
        return WindowManager.instance.StartCoroutine(enumerator);
    }
}
