/*
 * Shows a modal dialog whose title, body and buttons are resolved from translation IDs or raw
 * text. The enum-based Show turns a dialog kind into text IDs, an option list, flags for automatic
 * Cancel/OK buttons and an Enter-key action, then calls the string-based Show. That Show stores
 * the state, notifies PopupsManager and calls UpdateTranslations, which resolves the texts and
 * rebuilds the button row from buttonPrefab. Cancel clears the state, hides the object and
 * notifies PopupsManager again, so every open is paired with a close.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using Translations;

public class DialogPopup : MonoBehaviour
{
    public RectTransform window;
    public TMP_Text title;
    public TMP_Text descr;
    public Transform buttonsContainer;
    public GameObject buttonPrefab;
    public Button closeButton;

    /// <summary>
    /// Replaced by whatever list Show receives, so later edits here change the caller's list too.
    /// </summary>
    private List<OptionButton> options = new List<OptionButton>();
    private string titleID;
    private string descrID;
    /// <summary>
    /// Runs when Enter is pressed; rebuilt on every string-based Show call.
    /// </summary>
    private UnityEvent enterAction;

    /// <summary>
    /// Each getter builds a new block: normal, highlighted and pressed shades of one hue, plus a
    /// shared grey for disabled.
    /// </summary>
    public static ColorBlock red
    {
        get
        {
            return ColorBlockFromColors(
                new Color32(135, 12, 12, 255),
                new Color32(173, 53, 53, 255),
                new Color32(221, 116, 116, 255),
                new Color32(152, 152, 152, 255));
        }
    }

    public static ColorBlock blue
    {
        get
        {
            return ColorBlockFromColors(
                new Color32(12, 120, 135, 255),
                new Color32(53, 172, 173, 255),
                new Color32(116, 221, 212, 255),
                new Color32(152, 152, 152, 255));
        }
    }

    public static ColorBlock green
    {
        get
        {
            return ColorBlockFromColors(
                new Color32(12, 135, 27, 255),
                new Color32(53, 173, 58, 255),
                new Color32(116, 221, 128, 255),
                new Color32(152, 152, 152, 255));
        }
    }

    /// <summary>
    /// True from Show until Cancel, which clears descrID.
    /// </summary>
    public bool isActive { get { return !string.IsNullOrEmpty(descrID); } }

    public enum Type
    {
        Nothing,
        QuitDownload,
        QuitInstall,
        Uninstall,
        CancelDownload,
        CancelInstall,
        InstallFinish,
        UninstallFinish,
        NoWritePerms,
        NoWritePermsRelaunch,
        WaitCloseGame,
        NoFreeSpaceDownload, 
        NoFreeSpaceInstall,
        NoFreeSpaceKL,
        Info,
        KnownIssues,
        CrashedInstall,
        About
        
    }

    /// <summary>
    /// Lets callers pass an action without a description; forwards an empty infoDescr.
    /// </summary>
    public void Show(Type type, UnityAction action, params OptionButton[] additionalOptions)
    { Show(type, "", action, additionalOptions); }

    /// <summary>
    /// Kinds that need an action or infoDescr log a warning and return without opening anything
    /// when it is missing.
    /// </summary>
    public void Show(Type type, string infoDescr = "", UnityAction action = null, params OptionButton[] additionalOptions)
    {
        switch (type)
        {
            case Type.QuitDownload:
            case Type.QuitInstall:
                // The quit button calls WindowManager.CloseConfirmed; hasCancel adds a Cancel
                // button, and Enter only closes the dialog.
                Show((type == Type.QuitDownload ? "quitDownloadingMSG" : "quitInstallingMSG"), "quitQuestion", new List<OptionButton>()
                {
                    new OptionButton("quit", red, 
                    CreateButtonAction(WindowManager.CloseConfirmed)
                    ,OptionButton.TextMode.FirstToUpper)
                }, true, false, Cancel);
                break;
            case Type.Uninstall:
                if(action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"Uninstall\" and no action argument is provided"); return; }
                Show("uninstallCheck", "uninstall", new List<OptionButton>()
                {
                    new OptionButton("uninstall", red, CreateButtonAction(action),OptionButton.TextMode.FirstToUpper)
                }, true, false, action);
                break;
            case Type.CancelDownload:
            case Type.CancelInstall:
                if (action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"" + type + "\" and no action argument is provided"); return; }
                Show((type == Type.CancelDownload ? "cancelDownload" : "cancelInstall"), "cancel", new List<OptionButton>()
                {
                    new OptionButton("yes", red, CreateButtonAction(action),OptionButton.TextMode.FirstToUpper),
                    new OptionButton("no", blue, CreateButtonAction(Cancel),OptionButton.TextMode.FirstToUpper)
                }, false, false, Cancel);
                break;
            case Type.InstallFinish:
            case Type.UninstallFinish:
                if (action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"" + type + "\" and no action argument is provided"); return; }
                // Only InstallFinish gets an extra button; UninstallFinish gets just the automatic
                // Cancel button, from hasCancel being true.
                Show(type == Type.InstallFinish ? "installFinish" : "uninstallFinish", type == Type.InstallFinish ? "update" : "uninstall", type == Type.InstallFinish ? new List<OptionButton>() {
                    new OptionButton("cancel", red, CreateButtonAction(action),OptionButton.TextMode.FirstToUpper)
                } : new List<OptionButton>(), 
                type == Type.UninstallFinish, false, action);
                break;
            case Type.WaitCloseGame:
                Show("waitingCloseGame", "", new List<OptionButton>() {
                    new OptionButton("cancel", blue, null)
                }, false, false);
                // Show re-enables the close button, so it has to be hidden afterwards; this also
                // stops Escape from closing the dialog, because Update checks that the button is
                // visible.
                closeButton.gameObject.SetActive(false);
                break;
            case Type.NoWritePerms:
                Show("noWritePermsGeneric", "noWritePerms", new List<OptionButton>() { }, true, false, Cancel);
                break;
            case Type.NoWritePermsRelaunch:
                if (action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"" + type + "\" and no action argument is provided"); return; }
                Show("noWritePermsRelaunch", "noWritePerms", new List<OptionButton>() {
                    new OptionButton("noWritePermsLaunchAdmin", green, CreateButtonAction(action),OptionButton.TextMode.FirstToUpper)
                }, true, false, action);
                break;
            case Type.NoFreeSpaceDownload:
            case Type.NoFreeSpaceInstall:
            case Type.NoFreeSpaceKL:
                if (action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"" + type + "\" and no action argument is provided"); return; }
                if (infoDescr == "") { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"" + type + "\" and no information is provided on infoDescr"); return; }
                // infoDescr must hold exactly four newline-separated parts: needed size, free
                // size, then the {sub} and {disk} values. For example, "5 GB\n2 GB\nX\nD:" passes,
                // and three parts are rejected.
                string[] infos = infoDescr.Split('\n');
                if (infos.Length != 4) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"" + type + "\" and an invalid information is provided on infoDescr"); return; }

                // The prefix makes UpdateTranslations show the already-localized text as is
                // instead of looking it up as an ID.
                string infoDescr2 = "untranslated_";
                // The key suffix is Install, Download, or Launcher for NoFreeSpaceKL.
                string s = Localization.getPopup("notEnoughSpace" + (type == Type.NoFreeSpaceInstall ? "Install" : type == Type.NoFreeSpaceDownload ? "Download" : "Launcher"))
                    .Replace("{needed}", infos[0])
                    .Replace("{free}", infos[1]);
                infoDescr2 = infoDescr2 + s + "\n" + Localization.getPopup("notEnoughSpaceFree").Replace("{sub}", infos[2]).Replace("{disk}", infos[3]);


                // Only the caller's additionalOptions become buttons; no Cancel or OK is added.
                Show(infoDescr2, "notEnoughSpace", new List<OptionButton>(additionalOptions), false, false, action);
                break;
            case Type.Info:
                if (infoDescr == "") { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"Info\" and no information is provided on infoDescr"); return; }
                // hasAccept adds an OK button that closes the dialog.
                Show(infoDescr, "", new List<OptionButton>(additionalOptions), false, true, Cancel);
                break;
            case Type.KnownIssues:
                if (infoDescr == "") { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"KnownIssues\" and no data is provided on infoDescr"); return; }
                if (action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"KnownIssues\" and no action argument is provided"); return; }
                // Line endings are normalized first, so that "\r\n" input splits the same way as
                // "\n".
                infoDescr = infoDescr.Replace("\r\n", "\n").Replace("\n\r", "\n");
                // The split makes at most three parts, so content keeps any further newlines.
                // "bug\nhigh\nText" gives type "bug", severity "high" and content "Text". With two
                // parts, "bug\nText" gives severity "unavailable" and content "Text".
                string[] infosKI = infoDescr.Split(new char[] { '\n' }, 3);
                string issueType = infosKI[0];
                string severity = infosKI.Length > 2 ? infosKI[1] : "unavailable";
                string content = infosKI[(infosKI.Length > 2 ? 2 : 1)];

                string contentBefore = Localization.getPopup("knownIssues_contentBefore");
                // Severity picks the closing text, for example "knownIssues_contentAfter_high".
                string contentAfter = Localization.getPopup("knownIssues_contentAfter_" + severity);

                // TextMeshPro rich-text tags that set the issue text apart as an indented,
                // highlighted block in its own font, with line-height changes spacing it from the
                // text around it.
                string markStart = "<line-height=150%>\r\n<line-height=100%><margin=5><mark=#FFFF00 padding=\"40,40,50,30\"><font=\"Primus SDF\">";
                string markEnd = "</font></mark></margin><line-height=150%>\r\n<line-height=100%>";

                // The title ID is built from the issue type, for example "knownIssues_titlebug",
                // so it only shows if such a row exists.
                Show("untranslated_" + contentBefore + markStart + content + markEnd + contentAfter, "knownIssues_title" + issueType, new List<OptionButton>() {
                    new OptionButton("knownIssues_changelog", green, CreateButtonAction(action), OptionButton.TextMode.DoNotModify),
                    new OptionButton("ok", blue, CreateButtonAction(Cancel),OptionButton.TextMode.FirstToUpper)
                }, false, false, Cancel);
                break;
            case Type.CrashedInstall:
                if (action == null) { Debug.LogWarning("DialogPopup.Show(Type type,string infoDescr = \"\",UnityAction action = null) error: \"type\" is \"CrashedInstall\" and no action argument is provided"); return; }
                Show("crashedInstallMsg", "crashedInstallTitle", new List<OptionButton>(additionalOptions), false, false, action);
                break;
            case Type.About:
                // The title is built here from the generic "title" text and the current version,
                // so it is marked untranslated to show as is.
                Show("about_content",
                    "untranslated_<u><b>" + Localization.getGeneric("title") + " " + RentavexVersionManager.instance.currentVersion.niceNumber() + "</b></u>\n[ build " + RentavexVersionManager.instance.currentVersion.num4.ToString() + " ]",
                    new List<OptionButton>(){
                new OptionButton("about_changelog", green, CreateButtonAction(() => { Application.OpenURL("https://changelog.example/document"); }), OptionButton.TextMode.DoNotModify),
                new OptionButton("ok", blue, CreateButtonAction(action),OptionButton.TextMode.FirstToUpper)
                    },
                    false, false, Cancel);
                break;
            // Nothing and any unlisted value only log; the dialog stays as it was.
            case Type.Nothing:
            default:
                Debug.LogWarning("DialogPopup.Show(Type type) error: \"type\" argument is invalid: " + type);
                break;
        }
    }

    public void Show(string _descrID, string _titleID = "", List<OptionButton> _options = null, bool hasCancel = false, bool hasAccept = false, UnityAction _enterAction = null)
    {
        // The object is activated before anything else, and PopupsManager is told of the open once
        // per call, even if the description later fails to resolve and Cancel closes it.
        gameObject.SetActive(true);
        titleID = _titleID;
        descrID = _descrID;
        options = _options;
        PopupsManager.OnPopupOpened();
        if (options == null) { options = new List<OptionButton>(); }
        // Null entries are dropped so the button loop never has to handle them.
        options.RemoveAll(item => item == null);
        if (hasCancel)
        {
            // Automatic buttons go after the caller's options, so they appear last in the row.
            options.Add(new OptionButton("cancel", blue, CreateButtonAction(Cancel), OptionButton.TextMode.FirstToUpper));
        }
        if (hasAccept)
        {
            options.Add(new OptionButton("ok", blue, CreateButtonAction(Cancel), OptionButton.TextMode.ToUpper));
        }

        enterAction = new UnityEvent();
        // The given action runs and the dialog then closes. Cancel is not registered twice when it
        // is itself the action.
        if(_enterAction != null)
        {
            enterAction.AddListener(_enterAction);
            if (_enterAction != Cancel)
            {
                enterAction.AddListener(Cancel);
            }
        }

        // Texts and buttons are rebuilt now, after all state is set.
        UpdateTranslations();

        // Re-enabled on every open, undoing the hiding done by WaitCloseGame.
        closeButton.gameObject.SetActive(true);
    }

    void Update()
    {
        // Escape closes only while the close button is visible.
        if (Keyboard.current[Key.Escape].wasPressedThisFrame && closeButton.gameObject.activeSelf)
        {
            Cancel();
        }
        if(Keyboard.current[Key.Enter].wasPressedThisFrame || Keyboard.current[Key.NumpadEnter].wasPressedThisFrame)
        {
            // Both Enter keys run the action stored by the last Show.
            enterAction.Invoke();
        }
    }

    /// <summary>
    /// Each ID is looked up in order: popup table, updater-manager table, generic table, then the
    /// "untranslated_" prefix. The first match wins, so a raw text that is also a table row ID
    /// shows the translation.
    /// </summary>
    public void UpdateTranslations()
    {
        if (!string.IsNullOrEmpty(titleID) && Popups.Instance.rowIDs.Contains(titleID))
        {
            // Translated titles are upper-cased; raw titles keep their case.
            title.text = Localization.getPopup(titleID).ToUpper();
            title.gameObject.SetActive(true);
        }
        else if (!string.IsNullOrEmpty(titleID) && UpdaterManagerTexts.Instance.rowIDs.Contains(titleID))
        {
            title.text = Localization.getUpdaterManager(titleID).ToUpper();
            title.gameObject.SetActive(true);
        }
        else if (!string.IsNullOrEmpty(titleID) && Generic.Instance.rowIDs.Contains(titleID))
        {
            title.text = Localization.getGeneric(titleID).ToUpper();
            title.gameObject.SetActive(true);
        }
        else if (!string.IsNullOrEmpty(titleID) && titleID.StartsWith("untranslated_"))
        {
            // Skips the 13 characters of "untranslated_".
            title.text = titleID.Substring(13);
            title.gameObject.SetActive(true);
        }
        else
        {
            title.gameObject.SetActive(false);
        }


        if (!string.IsNullOrEmpty(descrID) && Popups.Instance.rowIDs.Contains(descrID))
        {
            descr.text = Localization.getPopup(descrID);
        }
        else if (!string.IsNullOrEmpty(descrID) && UpdaterManagerTexts.Instance.rowIDs.Contains(descrID))
        {
            descr.text = Localization.getUpdaterManager(descrID);
        }
        else if (!string.IsNullOrEmpty(descrID) && Generic.Instance.rowIDs.Contains(descrID))
        {
            descr.text = Localization.getGeneric(descrID);
        }
        else if (!string.IsNullOrEmpty(descrID) && descrID.StartsWith("untranslated_"))
        {
            descr.text = descrID.Substring(13);
        }
        else
        {
            // A description that resolves nowhere closes the dialog instead of showing an empty
            // body; returning here also skips rebuilding the buttons.
            descr.text = "";
            Cancel();
            return;
        }

        HorizontalLayoutGroup layout = buttonsContainer.GetComponent<HorizontalLayoutGroup>();
        // The layout is disabled while children are removed and added, then re-enabled so it
        // arranges the final set once.
        layout.enabled = false;
        // GetComponentsInChildren includes the container itself, and the prefab is skipped, so it
        // stays as the template.
        foreach (Transform c in buttonsContainer.GetComponentsInChildren<Transform>())
        {
            if (c != buttonsContainer && c != buttonPrefab.transform)
            {
                Destroy(c.gameObject);
            }
        }

        foreach (OptionButton opt in options)
        {
            // The prefab copy is activated after Setup, so each button appears already configured.
            GameObject nb = Instantiate(buttonPrefab, buttonsContainer);
            nb.name = opt.textID;
            Button b = nb.GetComponent<Button>();
            opt.Setup(b);
            nb.SetActive(true);
        }

        layout.enabled = true;
    }

    public void Cancel()
    {
        titleID = "";
        descrID = "";
        // Clearing the IDs makes isActive false, and a fresh list drops the old options.
        options = new List<OptionButton>();
        gameObject.SetActive(false);
        PopupsManager.OnPopupClosed();
    }

    /// <summary>
    /// Every option's click event gets Cancel first, then the given action, so one click also
    /// closes the dialog.
    /// </summary>
    public Button.ButtonClickedEvent CreateButtonAction(UnityAction action)
    {
        return new Button.ButtonClickedEvent()
            .CreateEvent(Cancel)
            .CreateEvent(action);
    }

    public static ColorBlock ColorBlockFromColors(Color32 normal, Color32 highlighted, Color32 pressed, Color32 disabled)
    {
        // Starting from the default block keeps its color multiplier and fade duration; only the
        // four state colors change.
        ColorBlock cb = ColorBlock.defaultColorBlock;
        cb.normalColor = normal;
        cb.highlightedColor = highlighted;
        cb.pressedColor = pressed;
        cb.disabledColor = disabled;
        return cb;
    }
}
