/*
 * Runs the launcher's borderless window: it sizes and places the window through Win32 calls, using
 * a size picked for the main display, and moves it when a drag handle is used. Updater managers
 * register here so the class can merge their states into one taskbar progress value and overlay
 * badge, decide whether the app keeps running in the background, and block quitting while any of
 * them is busy. Quits go through Close or through Unity's wantsToQuit hook into CheckQuit. Both
 * show a confirmation dialog unless nothing is busy, Left Shift is held, or CloseConfirmed has
 * already cancelled the work. While the window has focus, each frame redraws the title on modifier
 * key changes, triggers a scene-wide Refresh on F5 or on a timer, and watches two key sequences
 * that save or copy the log. Awake loads preferences, parses launch arguments and applies the
 * window rect.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using System.Runtime.InteropServices;
using System.IO;
using Debug = UnityEngine.Debug;
using Directory = System.IO.Directory;
using Application = UnityEngine.Application;
using Image = UnityEngine.UI.Image;

public class WindowManager: MonoBehaviour
{
	//########################################
	//            INSTANCE   
	//########################################
	public static WindowManager _instance;

	#region public static WindowManager instance;

	/// <summary>
	/// Looks up the scene's WindowManager the first time it is needed and caches it in the public
	/// static field. If that object is destroyed, Unity's overloaded bool test treats it as missing
	/// and the next call searches again.
	/// </summary>
	public static WindowManager instance {
        get{
            if(!_instance)
                _instance = FindFirstObjectByType<WindowManager>();
            return _instance;
        }
    }

	#endregion

	#region public TMP_Text title, credits; + Buttons minimize, close + GameObject drag, popupBkgDrag

	public TMP_Text title;
	public TMP_Text credits;
	public Button minimize, close;
	public GameObject drag, popupBkgDrag;

	#endregion

	#region public static int autoRefresh /!\ *!!*

	/// <summary>
	/// Auto-refresh period in minutes, read by Update. A value of 0 or less turns the timer off; F5
	/// still refreshes.
	/// </summary>
	public static int _autoRefresh = 10;
	public static int autoRefresh
	{
		get
		{
			return _autoRefresh;
		}
		set
		{
			_autoRefresh = value;
			// The setter writes to PlayerPrefs each time, so the assignment in Awake saves the
			// value it has just loaded back to the same key.
			PlayerPrefs.SetInt("AutoRefreshTime", value);
		}
	}
	/// <summary>
	/// Starts as DateTime.MinValue. With a positive period, the first focused Update therefore
	/// refreshes at once.
	/// </summary>
	private static DateTime lastRefresh;

	#endregion

	#region public static bool closeAfterPlay

	private static bool _closeAfterPlay = false; // /!\ change value by editing the PlayerPrefs (shortened code => " PlayerPrefs.GetInt('CloseAfterPlay') == 1 ")
	public static bool closeAfterPlay
	{
		get
		{
			return _closeAfterPlay;
		}
		set
		{
			// Setting this to true also turns off the Discord playing display, when that instance
			// exists; setting it to false leaves the display as it is.
			_closeAfterPlay = value;
			PlayerPrefs.SetInt("CloseAfterPlay", value ? 1 : 0);
			if(value && DiscordRichPresence.instance)
				DiscordRichPresence.instance.displayPlayingInfo = false;
		}
	}

	/// <summary>
	/// Filled by the argument loop in Awake; other code reads it afterwards.
	/// </summary>
	public static CommandLineSettings commandLineSettings { get; private set; } = new CommandLineSettings();
	
	#endregion

	#region public static bool windowHasFocus {}

	/// <summary>
	/// Written only by OnApplicationFocus. While false, Update returns early and finished downloads
	/// count toward taskbar progress.
	/// </summary>
	public static bool windowHasFocus { get; private set; } = true;

    #endregion	

	//########################################
	//            CLOSE-MIN-DRAG   
	//########################################
	
	#region public static void CloseConfirmed()

	private static bool skipCanClose = false;
	/// <summary>
	/// Cancels every UpdaterManager found in the scene, not only the registered ones. Each is
	/// cancelled by its canClose code: 1 cancels the download, 2 the installation, and any other
	/// non-zero value calls Cancel. A busy version-manager download is cancelled too. Setting
	/// skipCanClose then makes Close and the later wantsToQuit check pass.
	/// </summary>
	public static void CloseConfirmed()
	{
		if (!RentavexVersionManager.instance.canClose && RentavexVersionManager.instance.downloadingSetup)
			RentavexVersionManager.instance.CancelDownload();
		foreach (UpdaterManager um in FindObjectsByType<UpdaterManager>(FindObjectsSortMode.None))
		{
			if (um.canClose != 0)
			{
				if (um.canClose == 1)
					um.CancelDownload();
				else if (um.canClose == 2)
					um.CancelInstallation();
				else
					um.Cancel();
			}
		}
		skipCanClose = true;
		Close();
	}

	#endregion

	#region public static void Close(), static void Minimize()

	[DllImport("user32.dll")]
	static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
	[DllImport("user32.dll")]
	static extern IntPtr GetActiveWindow();

	/// <summary>
	/// Application.Quit raises wantsToQuit, which runs CheckQuit with the same three conditions, so
	/// a quit allowed here is also allowed there.
	/// </summary>
	public static void Close()
	{
		if (!CheckCanClose() && !Keyboard.current[Key.LeftShift].isPressed && !skipCanClose)
			PromptQuitPopup();
		else
			Application.Quit();
	}
	public static void Minimize()
	{
		ShowWindow(GetActiveWindow(), 2);
	}

	#endregion

	#region public bool CheckQuit()

	/// <summary>
	/// Hooked to Application.wantsToQuit in Awake. Returning false makes Unity cancel the quit, so
	/// window-close requests show the same prompt as the close button.
	/// </summary>
	public bool CheckQuit()
	{
		if (!CheckCanClose() && !Keyboard.current[Key.LeftShift].isPressed && !skipCanClose)
		{
			PromptQuitPopup();
			return false;
		}
		return true;
	}

	#endregion

	#region public static void PromptQuitPopup()

	/// <summary>
	/// Code 1 shows the download warning. Every other code shows the install warning, including 0,
	/// which occurs when only the version manager blocks the close.
	/// </summary>
	public static void PromptQuitPopup()
	{
		if (CantCloseCode() == 1)
			PopupsManager.Dialog.Show(DialogPopup.Type.QuitDownload, "");
		else
			PopupsManager.Dialog.Show(DialogPopup.Type.QuitInstall, "");
	}

	#endregion

	#region public void CallClose(), CallMinimize()

	public void CallClose()
	{
		Close();
	}
	public void CallMinimize()
	{
		Minimize();
	}

	#endregion

	#region public void OpenURL()

	public void OpenURL(string _url)
	{
		Application.OpenURL(_url);
	}

	#endregion

	//########################################
	//           CAN CLOSE MANAGER   
	//########################################

	#region public static void RegisterManager(UpdaterManager um)

	static List<UpdaterManager> ums = new List<UpdaterManager>();
	/// <summary>
	/// The Contains check keeps a manager from subscribing twice. Without it, each state change
	/// would fire duplicate taskbar updates. Managers are never removed from the list.
	/// </summary>
	public static void RegisterManager(UpdaterManager um)
	{
		if (!ums.Contains(um))
		{
			ums.Add(um);
			// Feeds each state change into the per-frame run-in-background decision that
			// LateUpdate applies.
			um.updateStateCallback.AddListener(s => RefreshRunInBackground(s));
			um.gameChangedCallback.AddListener(() => UpdateTaskBar());
			// The taskbar is redrawn on every state change except entry into Installing.
			um.updateStateCallback.AddListener(s => { if (s != UpdaterManager.State.Installing) UpdateTaskBar(); });
			um.updateDownloadDataCallback.AddListener(() => UpdateTaskBar());
			um.playStateChangedCallback.AddListener((b) => UpdateTaskBar());
		}
	}

	#endregion

	#region public static bool CheckCanClose()

	/// <summary>
	/// Busy means the version manager cannot close, or any registered manager has a non-zero
	/// canClose.
	/// </summary>
	public static bool CheckCanClose()
	{
		bool canClose = true;
		if (!RentavexVersionManager.instance.canClose)
			canClose = false;
		foreach (UpdaterManager um in ums)
			if (um.canClose != 0)
				canClose = false;
		return canClose;
	}

	#endregion

	#region public static int CantCloseCode()

	/// <summary>
	/// Returns the largest positive canClose among registered managers. For example, codes 1 and 2
	/// give 2. If none is positive, it returns 0.
	/// </summary>
	public static int CantCloseCode()
	{
		int code = 0;
		foreach (UpdaterManager um in ums)
			if (um.canClose != 0)
				if (um.canClose > code)
					code = um.canClose;
		
		return code;
	}

	#endregion

	//########################################
	//            UPDATE   
	//########################################

	#region public void UpdateTranslations()

	public void UpdateTranslations()
	{
		// Evaluates to true only when a Keyboard exists, Ctrl is held, and either Shift is held.
		// The version is then formatted with niceNumber(false).
		bool debug = Keyboard.current != null ? Keyboard.current[Key.LeftCtrl].isPressed || Keyboard.current[Key.RightCtrl].isPressed ? !Keyboard.current[Key.LeftShift].isPressed ? Keyboard.current[Key.RightShift].isPressed : true : false : false;
		if (title != null && RentavexVersionManager.instance)
		{
			title.text = Localization.getGeneric("title","") + " v." + RentavexVersionManager.instance.currentVersion.niceNumber(!debug);
			Canvas.ForceUpdateCanvases();
			// Turning the layout group off and on between forced canvas updates makes it rebuild
			// around the new title width.
			title.transform.parent.GetComponent<HorizontalLayoutGroup>().enabled = false;
			Canvas.ForceUpdateCanvases();
			title.transform.parent.GetComponent<HorizontalLayoutGroup>().enabled = true;
			Canvas.ForceUpdateCanvases();
		}
		if (credits != null)
			credits.text = Localization.getGeneric("credits", "");
	}

	#endregion

	#region private void CheckKeySequences()

	/// <summary>
	/// These count how many keys of each sequence have been matched so far.
	/// </summary>
	int logPos = 0;
	int logPos2 = 0;

	private void CheckKeySequences()
	{
		// Counters change only on frames with a key press, so idle frames do not break a sequence.
		if(Keyboard.current.anyKey.wasPressedThisFrame)
		{
			// A wrong key resets the counter to 0 rather than to 1. Pressing Up three times, for
			// example, fails at the third key, and the sequence must then be typed again from the
			// start.
			Key[] log = new Key[]
			{
				Key.UpArrow,
				Key.UpArrow,
				Key.DownArrow,
				Key.DownArrow,
				Key.LeftArrow,
				Key.RightArrow,
				Key.LeftArrow,
				Key.RightArrow,
				Key.B,
				Key.A
			};

			Key[] log_inv = new Key[]
			{
				Key.LeftArrow,
				Key.LeftArrow,
				Key.RightArrow,
				Key.RightArrow,
				Key.UpArrow,
				Key.DownArrow,
				Key.UpArrow,
				Key.DownArrow,
				Key.A,
				Key.B,
			};
			#region Downl_Log
			if(Keyboard.current[log[logPos]].wasPressedThisFrame)
			{
				logPos++;
				if(logPos >= log.Length)
				{
					logPos = 0;
					Logger.SaveLog();
					// Explorer's /select switch opens the folder with the log file highlighted.
					// The dialog link holds the same command, with double quotes swapped for pairs
					// of single quotes so it fits inside the link attribute.
					string processName = "explorer.exe";
					string args = "/select, \"{path}\"";
					args = args.Replace("{path}", Logger.logFilePath);
					PopupsManager.Dialog.Show(DialogPopup.Type.Info, "untranslated_<b><u>LOG SAVED TO DESKTOP</u></b>\n\nIt is likely that you had an error and the developers told you to do this.\n\nIf you haven't already, please contact them through Discord (channel <b>#rentavex-help</b> at <u><link=\"https://community.example/invite\">the community hub</link></u>)\n\nThe log is in your desktop, in the file <b><u><link=\"process_" + processName + " " + args.Replace("\"", "''") + "\">" + Logger.logFileName + "</link></u></b>.", null,
						new OptionButton[]
						{
							new OptionButton("untranslated_Show file in explorer", DialogPopup.green, Extensions.CreateEvent(new Button.ButtonClickedEvent(), new UnityAction(() =>
							{
								System.Diagnostics.Process.Start(processName, args);
							})), OptionButton.TextMode.FirstToUpper, true)
						});
				}
			}
			else
				logPos = 0;
			#endregion
			#region Copy_Log
			// This reverse sequence is tracked on its own counter, independent of the first, so
			// the two sequences do not interfere. Both arrays hold ten keys, so log.Length is also
			// the end of this sequence.
			if(Keyboard.current[log_inv[logPos2]].wasPressedThisFrame)
			{
				logPos2++;
				if(logPos2 >= log.Length)
				{
					logPos2 = 0;
					Logger.CopyLog();
					PopupsManager.Dialog.Show(DialogPopup.Type.Info, "untranslated_<b><u>LOG COPIED TO CLIPBOARD</u></b>\n\nIt is likely that you had an error and the developers told you to do this.\n\nIf you haven't already, please contact them through Discord (channel <b>#rentavex-help</b> at <u><link=\"https://community.example/invite\">the community hub</link></u>)\n\nThe log is <b>in your clipboard</b>, you just need to <b>paste it</b> to send it.", null,
						new OptionButton[]
						{
							new OptionButton("untranslated_Copy again", DialogPopup.green, Extensions.CreateEvent(new Button.ButtonClickedEvent(), new UnityAction(() =>
							{
								Logger.CopyLog();
							})), OptionButton.TextMode.FirstToUpper, true)
						});
				}
			}
			else
				logPos2 = 0;
			#endregion
		}

		// This combination is checked every focused frame, outside the key-press block. Holding
		// Shift cancels it.
		if(!Keyboard.current.shiftKey.isPressed && Keyboard.current.ctrlKey.isPressed && Keyboard.current.altKey.isPressed && Keyboard.current.cKey.wasPressedThisFrame)
			PopupsManager.Settings.ShowCustomBuildPopup(false);
	}

	#endregion

	#region private void Update()

	private void Update()
    {
		#region Update Translations
		// Nothing below runs while the window is unfocused, including F5, the auto-refresh timer
		// and the key sequences.
		if (!windowHasFocus)
			return;
		if (
			 Keyboard.current[Key.LeftCtrl].wasPressedThisFrame || Keyboard.current[Key.RightCtrl].wasPressedThisFrame
			 || Keyboard.current[Key.LeftShift].wasPressedThisFrame || Keyboard.current[Key.RightShift].wasPressedThisFrame
			 
			 || Keyboard.current[Key.LeftCtrl].wasReleasedThisFrame || Keyboard.current[Key.RightCtrl].wasReleasedThisFrame
			 || Keyboard.current[Key.LeftShift].wasReleasedThisFrame || Keyboard.current[Key.RightShift].wasReleasedThisFrame
		   )
			UpdateTranslations();
		#endregion
		#region Check key combinations
		// With autoRefresh set to 10, a refresh fires on the first frame after ten minutes have
		// passed since the last one. CallRefresh resets that clock.
		if (Keyboard.current[Key.F5].wasPressedThisFrame || (autoRefresh > 0 && DateTime.Now.Subtract(lastRefresh) > new TimeSpan(0, autoRefresh, 0)))
			CallRefresh();
		CheckKeySequences();
        #endregion
    }

	#endregion
	#region private void LateUpdate()

	private void LateUpdate()
	{
		#region Refresh RunInBackground
		// RefreshRunInBackground may be called several times per frame. Applying the result here,
		// once, lets a single active manager win over idle ones reported in the same frame.
		if (refreshRunInBackground)
		{
			Application.runInBackground = mustRunInBackground;
			mustRunInBackground = false;
			refreshRunInBackground = false;
		}
		#endregion
	}

	#endregion
	
	#region public static void RefreshRunInBackground(UpdaterManager.State state)

	/// <summary>
	/// These two flags carry state between the RefreshRunInBackground calls within a frame and the
	/// LateUpdate that consumes them.
	/// </summary>
	static bool refreshRunInBackground = false, mustRunInBackground = false;
	public static void RefreshRunInBackground(UpdaterManager.State state)
	{
		// Once any call in the frame sets mustRunInBackground true, later calls cannot clear it.
		// For example, Downloading followed by Idle still keeps running in the background.
		if (!refreshRunInBackground || (refreshRunInBackground && !mustRunInBackground))
			mustRunInBackground = 
			state == UpdaterManager.State.Connecting ||
			state == UpdaterManager.State.Downloading ||
			state == UpdaterManager.State.Installing;
		refreshRunInBackground = true;
	}

	#endregion

	#region public static void CallRefresh() {}

	/// <summary>
	/// Sends "Refresh" to every Transform, which means once per GameObject that FindObjectsByType
	/// returns. The message reaches all components on that object. DontRequireReceiver stops
	/// objects without the method from logging errors.
	/// </summary>
	public static void CallRefresh()
	{
		lastRefresh = DateTime.Now;
		foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsSortMode.None))
			transform.SendMessage("Refresh", SendMessageOptions.DontRequireReceiver);
	}

	#endregion
	#region public static void ResetFrameRate()

	/// <summary>
	/// Called from Awake to cap rendering at 30 frames per second.
	/// </summary>
	public static void ResetFrameRate()
	{
		Application.targetFrameRate = 30;
	}

	#endregion

	#region private void OnApplicationFocus(bool focus)

	private void OnApplicationFocus(bool focus)
	{
		// Regaining focus reapplies the border style, position and resolution. The title is
		// redrawn and the background color switched on both gain and loss of focus.
		if (focus)
			Setup();
		UpdateTranslations();
		background.color = focus ? new Color32(53, 53, 53, 255) : new Color32(18, 18, 18, 255);
		windowHasFocus = focus;
		UpdateTaskBar();
	}

	#endregion

	//########################################
	//            LOOK GUI   
	//########################################

	#region public Image background;

	public Image background;
    
	#endregion

	//########################################
	//           AWAKE - DRAG WINDOW   
	//########################################

	#region private void Awake()

	private void Awake()
	{
		// These go through the property setters, so they also run the side effects (PlayerPrefs
		// writes, the Discord flag).
		autoRefresh = PlayerPrefs.GetInt("AutoRefreshTime", 10);
		closeAfterPlay = PlayerPrefs.GetInt("CloseAfterPlay", 0) == 1;
		Application.wantsToQuit += CheckQuit;
		ResetFrameRate();

		// screenRect must be set before AwakeContinued calls Setup, or the window would be sized
		// from an empty rect.
		screenRect = defaultRect;

		// Element 0 is the executable path, so it is skipped.
		foreach(string arg in Environment.GetCommandLineArgs()[1..])
		{
			// Splitting at the first '=' only: "--game=X" gives base "--game" and parameter "X".
			// An argument without '=' has a null parameter.
			string baseArg = arg.Contains('=') ? arg.Split('=', 2)[0] : arg;
			string param = arg.Contains('=') ? arg.Split('=', 2)[1] : null;

			switch(baseArg)
			{
				case "-g":
				case "--game:":
				case "--game":
					// Enum.TryParse returns false for a null or unknown name. That case logs an
					// error and leaves the setting unchanged.
					if(Enum.TryParse(param, out Game game))
					{
						Debug.Log("Launch parameter: game: " + param);
						commandLineSettings.game = game;
						continue;
					}
					Debug.LogError("Launch parameter: unknown game: " + param);
					break;
				case "-a":
				case "--auto-dl":
				case "--auto-download":
					commandLineSettings.autoDownload = true;
					continue;
				case "--auto-uninst":
				case "--auto-uninstall":
					commandLineSettings.autoUninstall = true;
					continue;
				default:
					Debug.LogWarning("Unknown launch parameter: " + arg);
					continue;
			}
		}

		AwakeContinued();
    }

	#endregion
	#region private void Start()

	private void Start()
	{
		UpdateTranslations();
	}

	#endregion

	#region public Rect defaultRect { get; }

	/// <summary>
	/// The value default means the rect has not been computed yet. DragWindow resets it to this to
	/// force a new computation.
	/// </summary>
	private Rect _defaultRect;
	public Rect defaultRect {
		get
		{
			// The base size is 815×470. It is scaled by whole steps to fit within 75% of the
			// display: up by at most 4, or down by at most 2.
			if (_defaultRect == default)
			{
				//Calculate the optimal screen size
				int w = 815;
				int h = 470;
				int wP = 75;
				int hP = 75;
				int maxScale = 4;
				int minScale = 2;

				int width = 0, height = 0;

				Resolution pRes = new Resolution() { width = Screen.mainWindowDisplayInfo.width, height = Screen.mainWindowDisplayInfo.height, refreshRateRatio = Screen.mainWindowDisplayInfo.refreshRate };

				// Example: a 1920×1080 display gives 1440×810. The loop stops at scale 2 (1630 >
				// 1440), the decrement makes it 1, and the result is 815×470. On 3840×2160 (usable
				// 2880×1620), scale 3 fits, giving 2445×1410.
				if (pRes.width * (wP / 100f) >= w && pRes.height * (hP / 100f) >= h)
				{
					int scale = 1;
					for (scale = 1; pRes.width * (wP / 100f) >= scale * w && pRes.height * (hP / 100f) >= scale * h; scale++) { }
					scale--;
					scale = Mathf.Clamp(scale, 1, maxScale);
					width = w * scale;
					height = h * scale;
				}
				else
				{
					int scale = 1;
					// This branch runs when the base size does not fit. For example, 1024×600
					// gives 768×450: scale 1 passes both tests, scale 2 fails, and integer
					// division yields 407×235. If only one dimension is too small, such as
					// 1920×600, the loop exits at scale 1 and keeps 815×470.
					for (scale = 1; pRes.width * (wP / 100f) <= w / scale && pRes.height * (hP / 100f) <= h / scale; scale++) { }
					scale = Mathf.Clamp(scale, 1, minScale);
					width = w / scale;
					height = h / scale;
				}
				//Clamp between min and max
				width = Mathf.Clamp(width, w / minScale, w * maxScale);
				height = Mathf.Clamp(height, h / minScale, h * maxScale);
				// The window is centered on the display using integer halves. For example, 815×470
				// on 1920×1080 is placed at (553, 305).
				Rect resultRect = new Rect((pRes.width / 2) - (width / 2), (pRes.height / 2) - (height / 2), width, height);

				Debug.Log("Display size detected: " + pRes.width + "x" + pRes.height);
				Debug.Log("Launcher resolution set to: " + resultRect.width + "x" + resultRect.height);

				_defaultRect = resultRect;
			}
			return _defaultRect;
		}
	}

	#endregion

	#region GetProgress

	/// <summary>
	/// Returns a taskbar state, a current value and a maximum. Each busy item adds up to 100 points
	/// to the total, and the maximum is 100 times the number of items.
	/// </summary>
	private static (TaskbarProgressBarState, ulong, ulong) GetGlobalProgress()
	{
		TaskbarProgressBarState state		= TaskbarProgressBarState.Normal;
		ulong totalPercentage = 0;
		ulong downloading = 0;
		foreach(UpdaterManager u in ums)
		{
			if(u.state == UpdaterManager.State.Connecting)
			{
				downloading++;
				// Connecting and file-mode downloads count the full percentage. A regular download
				// counts half, and installing counts 50 plus half, so the two phases together
				// reach 100.
				totalPercentage += (ulong)u.downloadPercentage;
			}
			else if(u.updateMode == UpdaterManager.UpdateMode.Files && u.state == UpdaterManager.State.Downloading)
			{
				if(PopupsManager.Dialog.isActive && u.downloadPercentage == 0f)
					state = TaskbarProgressBarState.Paused;
				downloading++;
				totalPercentage += (ulong)u.downloadPercentage;
			}
			else if(u.state == UpdaterManager.State.Downloading)
			{
				if(PopupsManager.Dialog.isActive && u.downloadPercentage == 0f)
					state = TaskbarProgressBarState.Paused;
				downloading++;
				// The cast happens before the division. A value of 61.7 becomes 61, then 30.
				totalPercentage += (ulong)u.downloadPercentage / 2;
			}
			else if(u.state == UpdaterManager.State.Installing)
			{
				if(PopupsManager.Dialog.isActive && u.downloadPercentage == 0f)
					state = TaskbarProgressBarState.Paused;
				downloading++;
				totalPercentage += 50 + (ulong)u.downloadPercentage / 2;
			}
			else if(u.state == UpdaterManager.State.Downloaded)
			{
				// Finished downloads count as complete only while unfocused, so the taskbar shows
				// completion to a user who is away.
				if(!windowHasFocus)
				{
					downloading++;
					totalPercentage += 100;
				}
			}
			else if(u.state == UpdaterManager.State.Error)
			{
				downloading++;
				totalPercentage += 100;
				state = TaskbarProgressBarState.Error;
			}
		}

		// The version manager is checked last, so its Paused or Error state replaces whatever
		// state the loop set. Within the loop, too, the last assignment wins.
		if (
			RentavexVersionManager.instance.state == RentavexVersionManager.State.Downloading)
		{
			if(PopupsManager.Dialog.isActive && RentavexVersionManager.instance.downloadPercentage == 0f)
				state = TaskbarProgressBarState.Paused;
			downloading++;
			totalPercentage += (ulong)RentavexVersionManager.instance.downloadPercentage;
		}
		else if (
			RentavexVersionManager.instance.state == RentavexVersionManager.State.Downloaded)
		{
			downloading++;
			totalPercentage += 100;
		}
		else if (
			RentavexVersionManager.instance.state == RentavexVersionManager.State.Error)
		{
			downloading++;
			totalPercentage += 100;
			state = TaskbarProgressBarState.Error;
		}

		if (downloading == 0)
			return (TaskbarProgressBarState.NoProgress, 0, 1);
		// If every counted item is at 100, a full bar is returned.
		if (totalPercentage == downloading * 100)
			return (state, 1, 1);
		// Example: a download at 60 (counting 30) and an install at 40 (counting 70) give 100 of
		// 200. 100 × 0.9 gives 90, plus 5 is 95, so the value is 95/200. The offset of 5 keeps a
		// just-started bar visible.
		return (state, 5 + (ulong)(totalPercentage * 0.9f), downloading * 100);
	}
	
	/// <summary>
	/// Downloading or installing managers replace the badge, so the last one in registration order
	/// wins. A playing manager sets the badge only when none is set yet. It returns (null, "") when
	/// nothing qualifies.
	/// </summary>
	private static (Texture2D, string) GetGlobalBadge()
	{
		(Texture2D sprite, string text) pair = (null, "");
		foreach (UpdaterManager u in ums)
		{
			//Let the most recent update or install also handle the badge
			if (u.state == UpdaterManager.State.Downloading || u.state == UpdaterManager.State.Installing ||
				(u.isPlaying && pair.sprite == null))
				pair = (u.iconImage.sprite.texture, u.game.ToString());
		}
		return pair;
	}
	
	/// <summary>
	/// Called on focus changes and from the listeners added in RegisterManager. It recomputes the
	/// taskbar progress and overlay badge from scratch each time.
	/// </summary>
	public static void UpdateTaskBar()
	{
		var(state, curr, max) = GetGlobalProgress();
		WindowIconTools.SetProgress(state, curr, max);
		var(badge, text) = GetGlobalBadge();
		WindowIconTools.SetOverlayIcon(badge, text);
	}

	#endregion

	#region private void AwakeContinued()

	private void AwakeContinued()
	{
		Setup();
	}

	#endregion
	#region private void Setup()

	[DllImport("user32.dll")]
	static extern IntPtr SetWindowLong(IntPtr hwnd, int _nIndex, int dwNewLong);
	private const int GWL_STYLE = -16;

	//Set border...
	private const int WS_BORDER = 0x00000001;

	//Update Position
	[DllImport("user32.dll")]
	static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
	private const uint SWP_SHOWWINDOW = 0x0040;

	private Rect screenRect;

	private void Setup()
	{
		// GetActiveWindow returns the calling thread's active window, so this assumes the launcher
		// has focus, as it does in Awake and on focus gain.
		SetWindowLong(GetActiveWindow(), GWL_STYLE, WS_BORDER);
		SetWindowPos(GetActiveWindow(), 0, (int)screenRect.x, (int)screenRect.y, (int)screenRect.width, (int)screenRect.height, SWP_SHOWWINDOW);
		// Unity's windowed resolution is set to the same size as the Win32 window rect.
		Screen.SetResolution((int)screenRect.width, (int)screenRect.height, false);
	}

	#endregion

	/// <summary>
	/// Y is flipped against Screen.height so the mouse uses the same top-down axis as the Win32
	/// window coordinates.
	/// </summary>
	private Vector2 mousePosition => new Vector2(Mouse.current.position.ReadValue().x, Screen.height - Mouse.current.position.ReadValue().y);

	/// <summary>
	/// Records the grab point in window coordinates. DragWindow measures the mouse offset from this
	/// point.
	/// </summary>
	public void InitDrag()
	{
		initialMouseDif = mousePosition;
	}

	#region public void DragWindow()

	private Vector2 initialMouseDif = Vector2.zero, mouseDif = Vector2.zero;
	/// <summary>
	/// Starts as a zeroed struct, so the first drag always recomputes the window size for the
	/// current display.
	/// </summary>
	private DisplayInfo previousDisplay;
	
	public void DragWindow()
	{
		// When the window is on a display of a different size, the size is recomputed for that
		// display while the current position is kept.
		if (previousDisplay.width != Screen.mainWindowDisplayInfo.width || previousDisplay.height != Screen.mainWindowDisplayInfo.height)
		{
			_defaultRect = default;
			screenRect.width = defaultRect.width;
			screenRect.height = defaultRect.height;
			Debug.Log("Update window size: " + screenRect.width + "x" + screenRect.height);
			previousDisplay = Screen.mainWindowDisplayInfo;
		}

		mouseDif = mousePosition - initialMouseDif;
		// The window moves by half the mouse's offset from the grab point. For example, a mouse 20
		// px right of that point moves the window 10 px. As the window follows, the offset
		// shrinks.
		screenRect.x += 0.5f * mouseDif.x;
		screenRect.y += 0.5f * mouseDif.y;
		SetWindowPos(GetActiveWindow(), 0, (int)screenRect.x, (int)screenRect.y, (int)screenRect.width, (int)screenRect.height, SWP_SHOWWINDOW);
	}

	#endregion

	public void EndDrag()
	{
	}
}
