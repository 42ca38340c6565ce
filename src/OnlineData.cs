/*
 * Holds downloaded per-game data and a static registry of it keyed by game. Most OnlineDataGame
 * properties forward to an OnlineDataGamePlatform entry chosen by the compile-time constant
 * OnlineData.PlatformCurrent. When that entry is missing, getters return fallbacks such as
 * Version(0), null, "" or false, and setters silently drop the value. Populate
 * platformDependentData before reading or writing any forwarded property.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

[System.Serializable]
public class OnlineDataGame {


	// Platform dependent Data
	public bool anyPlatformAvailable;
	/// <summary>
	/// Only the entry under OnlineData.PlatformCurrent is reached through the forwarding
	/// properties. Entries for other platforms are stored but only reachable through this
	/// dictionary directly.
	/// </summary>
	public Dictionary<Platform, OnlineDataGamePlatform> platformDependentData = new Dictionary<Platform, OnlineDataGamePlatform>();

    public Version curVerNum {
        get {
            // A new Version(0) is built on each call, so changing the returned object is not
            // stored anywhere. The other version property returns null in the same case.
            if (currentPlatform == null) return new Version(0);
            return currentPlatform.curVerNum;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.curVerNum = value;
            }
        }
    }
    public Version earSupVerNum {
        get {
            if (currentPlatform == null) return null;
            return currentPlatform.earSupVerNum;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.earSupVerNum = value;
            }
        }
    }
    public UnsupVerData[] unsupVer {
        get {
            if (currentPlatform == null) return null;
            return currentPlatform.unsupVer;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.unsupVer = value;
            }
        }
    }
    public string URL {
        get {
            // The fallback here is an empty string rather than null, so callers can test it with
            // string methods without a null check.
            if (currentPlatform == null) return "";
            return currentPlatform.URL;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.URL = value;
            }
        }
    }
    public TreeFile downloadMeta {
        get {
            if (currentPlatform == null) return null;
            return currentPlatform.downloadMeta;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.downloadMeta = value;
            }
        }
    }
    public bool encrypted {
        get {
            if (currentPlatform == null) return false;
            return currentPlatform.encrypted;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.encrypted = value;
            }
        }
    }

    public string versionIcon {
        get {
            if (currentPlatform == null) return null;

            return currentPlatform.versionIcon;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.versionIcon = value;
            }
        }
    }
    public Sprite versionIconSpr {

        get {
            if (currentPlatform == null) return null;

            return currentPlatform.versionIconSpr;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.versionIconSpr = value;
            }
        }
    }
    public string versionLogo {
        get {
            if (currentPlatform == null) return null;

            return currentPlatform.versionLogo;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.versionLogo = value;
            }
        }
    }
    public Sprite versionLogoSpr {
        get {
            if (currentPlatform == null) return null;

            return currentPlatform.versionLogoSpr;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.versionLogoSpr = value;
            }
        }
    }

    /// <summary>
    /// The lookup is repeated on every access with no caching. Adding the platform entry later
    /// takes effect on the next property read.
    /// </summary>
    public OnlineDataGamePlatform currentPlatform {
        get {
            if (!platformDependentData.ContainsKey (OnlineData.PlatformCurrent)) return null;

            return platformDependentData[OnlineData.PlatformCurrent];
        }
    }

    public KnownIssuesList knownIssues {
        get {
            if (currentPlatform == null) return null;
            return currentPlatform.knownIssues;
        }
        set {
            if (currentPlatform != null) {
                currentPlatform.knownIssues = value;
            }
        }
    }

	// Game data 

	// Trailer
	public string trailerID;
	public Sprite trailerPic;
	public string trailerListID;

    /// <summary>
    /// Starting from an empty delegate means the event can be invoked with no subscribers without a
    /// null check.
    /// </summary>
    public UnityAction<string> onDataUpdate = delegate { };
}

[System.Serializable]
public class OnlineDataGamePlatform {
	// Version
	public Version curVerNum = new Version (0);
	public Version earSupVerNum;
	public UnsupVerData[] unsupVer;

	// Zip
	public string URL = "";
	public TreeFile downloadMeta;
	public bool encrypted;
	
	// Version-related media
	public string versionIcon;
	public Sprite versionIconSpr;
	public string versionLogo;
	public Sprite versionLogoSpr;

    // Known Issues
    public KnownIssuesList knownIssues = new KnownIssuesList();
}

[System.Serializable]
public class UnsupVerData {
	public Version version;
	public bool includeRentavex;
}

public class OnlineData {

	/// <summary>
	/// Because this is a const, every currentPlatform lookup resolves to the Win entry.
	/// </summary>
	public const Platform PlatformCurrent = Platform.Win;

	//Game data
	static Dictionary<Game, OnlineDataGame> gamesData;
	/// <summary>
	/// The dictionary is created lazily on the first call. A second Set for the same game replaces
	/// the stored object, so the last call wins.
	/// </summary>
	public static void Set (Game game, OnlineDataGame odg) {
		if (gamesData == null) gamesData = new Dictionary<Game, OnlineDataGame> ();
		if (!gamesData.ContainsKey (game)) { gamesData.Add (game, odg); return; }

		gamesData[game] = odg;
	}
	/// <summary>
	/// Returns null in two cases: before any Set, and for a game that was never registered.
	/// </summary>
	public static OnlineDataGame Get (Game game) {
		if (gamesData == null) return null;
		if (!gamesData.ContainsKey (game)) return null;
		return gamesData[game];
	}
	/// <summary>
	/// Empties the registry but keeps the dictionary instance. Before the first Set this does
	/// nothing.
	/// </summary>
	public static void Clear () {
		if (gamesData != null) gamesData.Clear ();
	}

}
