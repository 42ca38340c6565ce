/*
 * Assembles the launcher's whole UI in code under a root GameObject that stays inactive while it
 * is built, so every component's references and button listeners are in place before any Awake
 * runs. Build makes the window managers, the header and the popups, then the game panel through
 * BuildGames, and activates the root last. Each Build* popup helper returns its component, which
 * Build stores in PopupsManager's fields. Child, Text and NewButton are the shared factories: each
 * new object is parented under the given one, labels are TextMeshPro, and buttons get an Image as
 * target graphic plus a label child.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Builds the launcher's scene as Unity loads it: the GameObjects with their components, fields and wired buttons,
/// under an inactive root that is then activated (Awake, OnEnable, then Start at the first frame).
/// </summary>
public static class LauncherScene
{
    public static GameObject Build()
    {
        GameObject root = new GameObject("Launcher");
        // Components added to an inactive object get no Awake or OnEnable until it becomes active,
        // so every field assigned below is set before those run.
        root.SetActive(false);

        // Window: the managers first, as UpdaterManager's Awake reads them
        GameObject managers = Child(root, "Managers");
        managers.AddComponent<Logger>();
        managers.AddComponent<Localization>();
        WindowManager window = managers.AddComponent<WindowManager>();
        RentavexVersionManager rentavex = managers.AddComponent<RentavexVersionManager>();

        GameObject discord = Child(root, "Discord");
        discord.AddComponent<DiscordController>();
        discord.AddComponent<DiscordRichPresence>();

        GameObject header = Child(root, "Header");
        // The background is a child of the root, not of the header, though WindowManager holds its
        // Image.
        window.background = Child(root, "Background").AddComponent<Image>();
        GameObject titleBar = Child(header, "TitleBar");
        titleBar.AddComponent<HorizontalLayoutGroup>();
        window.title = Text(titleBar, "Title");
        window.credits = Text(header, "Credits");
        window.drag = Child(header, "Drag");
        // Starts inactive while drag stays active, which is how PopupsManager sets the pair when
        // no popup is open.
        window.popupBkgDrag = Child(header, "PopupBackgroundDrag", false);
        window.minimize = NewButton(header, "MinimizeButton", "_", window.CallMinimize);
        window.close = NewButton(header, "CloseButton", "X", window.CallClose);

        ChannelController channel = header.AddComponent<ChannelController>();
        channel.changeTip = Text(header, "ChannelTip", "Switch channel");
        channel.channelTag = Child(header, "ChannelTag");
        // The tag's label is not kept; ChannelController gets only the tag object.
        Text(channel.channelTag, "ChannelTagText", "beta");

        // Popups (built before the games, which open them)
        GameObject popups = Child(root, "Popups");
        PopupsManager popupsManager = popups.AddComponent<PopupsManager>();
        popupsManager.dialog = BuildDialog(popups);
        popupsManager.selfUpdater = BuildSelfUpdater(popups);
        popupsManager.settings = BuildSettings(popups);
        popupsManager.languages = BuildLanguages(popups);
        // These lambdas resolve PopupsManager.Languages and Dialog only when clicked, through the
        // instance that FindFirstObjectByType finds then, not through the popupsManager variable
        // built here.
        NewButton(header, "LanguagesButton", "", () => PopupsManager.Languages.Show());
        NewButton(header, "AboutButton", "", () => PopupsManager.Dialog.Show(DialogPopup.Type.About));

        BuildGames(root);

        // Activation runs Awake on the active objects; the popups were created inactive, so
        // SelfUpdaterUI's and SettingsPopup's Awake, which add their button listeners, wait until
        // each popup is first shown.
        root.SetActive(true);
        return root;
    }

    static void BuildGames(GameObject root)
    {
        GameObject games = Child(root, "Games");
        // UpdaterManager sits on the Games object, and everything below is assigned to its fields
        // or wired to its methods.
        UpdaterManager updater = games.AddComponent<UpdaterManager>();

        GameObject tabs = Child(games, "GameTabs");
        tabs.AddComponent<CanvasGroup>();
        GameTabController tabController = tabs.AddComponent<GameTabController>();
        GameObject layout = Child(tabs, "TabsLayout");
        tabController.layout = layout.AddComponent<HorizontalLayoutGroup>();
        // The tab template is inactive, so it is never drawn itself; GameTabController receives it
        // as prefab, and TabFill likewise starts hidden.
        GameObject tab = Child(layout, "Tab", false);
        Image tabBack = tab.AddComponent<Image>();
        tabBack.sprite = Placeholder("tab");
        Button tabButton = tab.AddComponent<Button>();
        // The button tints the Highlight child's Image, not the tab's background Image beneath it.
        tabButton.targetGraphic = Child(tab, "Highlight").AddComponent<Image>();
        Text(tab, "Text");
        tabController.prefab = tab;
        tabController.prefabFill = Child(tabs, "TabFill", false);
        updater.gameSwitchTabs = tabController;

        updater.titleImage = Child(games, "TitleImage").AddComponent<Image>();
        updater.iconImage = Child(games, "IconImage").AddComponent<Image>();
        updater.gameDescription = Text(games, "GameDescription");
        updater.progressBar = Child(games, "ProgressBar").AddComponent<Image>();
        updater.progressBar.fillAmount = 0;
        GameObject loadIcon = Child(games, "LoadIcon");
        updater.loadIcon = loadIcon.AddComponent<Image>();
        loadIcon.AddComponent<Animator>();
        updater.refreshButton = NewButton(games, "RefreshButton", "", updater.UpdateInternet);
        updater.playButton = NewButton(games, "PlayButton", "", updater.Play);

        GameObject trailer = Child(games, "TrailerButton");
        // TrailerButton's RequireComponent(Image) makes this AddComponent add an Image as well,
        // the one whose sprite Reload sets.
        TrailerButton trailerButton = trailer.AddComponent<TrailerButton>();
        trailerButton.updaterManager = updater;
        trailer.AddComponent<Button>().onClick.AddListener(trailerButton.OnClick);
        updater.trailerButton = trailerButton;

        GameObject knownIssues = Child(games, "KnownIssues");
        KnownIssuesManager knownIssuesManager = knownIssues.AddComponent<KnownIssuesManager>();
        knownIssuesManager.button = NewButton(knownIssues, "KnownIssuesButton", "", knownIssuesManager.OnClick);
        // The only TMP_Text under the button is the KnownIssuesButtonText label that NewButton
        // created.
        knownIssuesManager.buttonText = knownIssuesManager.button.GetComponentInChildren<TMP_Text>();
        knownIssuesManager.textArea = (RectTransform)Child(knownIssues, "TextArea").transform;
        knownIssuesManager.background = Child(knownIssues, "KnownIssuesBackground").AddComponent<Image>();
        knownIssuesManager.warningIcon = Child(knownIssues, "WarningIcon").AddComponent<Image>();
        updater.knownIssuesButton = knownIssuesManager;

        GameObject options = Child(games, "Options");
        OptionsCarrousel carrousel = options.AddComponent<OptionsCarrousel>();
        // Shown by the carrousel (which finds them by these names) once the state allows them
        NewButton(options, "InstallButton", "", updater.StateDownloading).gameObject.SetActive(false);
        // Update and Reinstall share Install's StateDownloading, and CleanUpdate shares Repair's
        // StateDownloadingFromRepair, so within each group the buttons differ only by name.
        NewButton(options, "UpdateButton", "", updater.StateDownloading).gameObject.SetActive(false);
        NewButton(options, "RepairButton", "", updater.StateDownloadingFromRepair).gameObject.SetActive(false);
        NewButton(options, "CleanUpdateButton", "", updater.StateDownloadingFromRepair).gameObject.SetActive(false);
        NewButton(options, "ReinstallButton", "", updater.StateDownloading).gameObject.SetActive(false);
        NewButton(options, "UninstallButton", "", updater.Uninstall).gameObject.SetActive(false);
        NewButton(options, "PauseButton", "", updater.TogglePause).gameObject.SetActive(false);
        NewButton(options, "CancelButton", "", updater.Cancel).gameObject.SetActive(false);
        // Previous and Next stay active, unlike the option buttons above.
        carrousel.Previous = NewButton(options, "Previous", "<", carrousel.ShowPrev);
        carrousel.Next = NewButton(options, "Next", ">", carrousel.ShowNext);
        updater.optionsCarrousel = carrousel;
    }

    static DialogPopup BuildDialog(GameObject popups)
    {
        GameObject go = Child(popups, "Dialog", false);
        DialogPopup dialog = go.AddComponent<DialogPopup>();
        GameObject window = Child(go, "DialogWindow");
        dialog.window = (RectTransform)window.transform;
        dialog.title = Text(window, "DialogTitle");
        dialog.descr = Text(window, "DialogDescription");
        GameObject buttons = Child(window, "DialogButtons");
        buttons.AddComponent<HorizontalLayoutGroup>();
        dialog.buttonsContainer = buttons.transform;
        // The template gets no listener and is hidden at once; OptionButton.Setup replaces a
        // button's whole onClick anyway.
        dialog.buttonPrefab = NewButton(buttons, "DialogButton", "", null).gameObject;
        dialog.buttonPrefab.SetActive(false);
        dialog.closeButton = NewButton(window, "DialogClose", "X", dialog.Cancel);
        return dialog;
    }

    static SelfUpdaterUI BuildSelfUpdater(GameObject popups)
    {
        GameObject go = Child(popups, "SelfUpdater", false);
        SelfUpdaterUI ui = go.AddComponent<SelfUpdaterUI>();
        ui.title = Text(go, "UpdaterTitle");
        ui.descr = Text(go, "UpdaterDescription");
        ui.progressBar = Child(go, "UpdaterProgressBar").AddComponent<Image>();
        ui.progressBar.fillAmount = 0;
        // These buttons get no listener here; SelfUpdaterUI's Awake wires them to
        // RentavexVersionManager and to Cancel.
        ui.downloadButton = NewButton(go, "UpdaterDownload", "", null);
        ui.cancelButton = NewButton(go, "UpdaterCancel", "", null);
        ui.installButton = NewButton(go, "UpdaterInstall", "", null);
        ui.closeButton = NewButton(go, "UpdaterClose", "", null);
        return ui;
    }

    static SettingsPopup BuildSettings(GameObject popups)
    {
        GameObject go = Child(popups, "Settings", false);
        SettingsPopup settings = go.AddComponent<SettingsPopup>();
        settings.title = Text(go, "CustomBuildTitle");
        settings.descr = Text(go, "CustomBuildDescription");
        settings.urlField = Child(go, "CustomBuildUrl").AddComponent<TMP_InputField>();
        // SettingsPopup's Awake wires confirm and cancel, so no listener is added here.
        settings.confirmButton = NewButton(go, "CustomBuildConfirm", "", null);
        settings.cancelButton = NewButton(go, "CustomBuildCancel", "", null);
        return settings;
    }

    static LanguagesPopup BuildLanguages(GameObject popups)
    {
        GameObject go = Child(popups, "Languages", false);
        LanguagesPopup languages = go.AddComponent<LanguagesPopup>();
        // One button per entry of Localization.languages, each object named by its entry and given
        // a placeholder flag sprite named "flag_" plus that entry.
        foreach (string lang in Localization.languages)
        {
            GameObject flag = Child(go, lang);
            LanguageButton languageButton = flag.AddComponent<LanguageButton>();
            languageButton.language = lang;
            languageButton.SetFlag(Placeholder("flag_" + lang));
            flag.AddComponent<Button>().onClick.AddListener(languageButton.Clicked);
        }
        NewButton(go, "LanguagesClose", "X", languages.Cancel);
        return languages;
    }

    /// <summary>
    /// active sets only activeSelf: under the inactive root, nothing is active in the hierarchy
    /// until Build ends.
    /// </summary>
    static GameObject Child(GameObject parent, string name, bool active = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Adds TextMeshProUGUI on a new child and returns it as TMP_Text; the text defaults to empty.
    /// </summary>
    static TMP_Text Text(GameObject parent, string name, string text = "")
    {
        TMP_Text t = Child(parent, name).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>
    /// The label child is named after the button plus "Text", so PlayButton gets PlayButtonText; a
    /// null onClick adds no listener, and the button does nothing until one is added.
    /// </summary>
    static Button NewButton(GameObject parent, string name, string label, UnityAction onClick)
    {
        GameObject go = Child(parent, name);
        Button b = go.AddComponent<Button>();
        b.targetGraphic = go.AddComponent<Image>();
        Text(go, name + "Text", label);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    // Missing art: a blank placeholder
    static Sprite Placeholder(string name)
    {
        Texture2D texture = new Texture2D(64, 24) { name = name };
        // The sprite spans the whole 64×24 texture with its pivot at the centre, and the texture
        // carries the name passed in.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
