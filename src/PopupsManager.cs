/*
 * Gives static access to the scene's four popups through an instance found on first use. It keeps
 * a count of the open ones, recomputed from each popup's activeSelf on every open or close call,
 * and that count switches WindowManager's two drag areas.
 */
using UnityEngine;

/// <summary>
/// Static access to the scene's popups; keeps the window dragged from the popup background while one is open
/// </summary>
public class PopupsManager : MonoBehaviour
{
    private static PopupsManager _instance;
    public static PopupsManager instance {
        get {
            // Unity's bool test also treats a destroyed instance as missing, so it is looked up
            // again.
            if (!_instance)
                _instance = FindFirstObjectByType<PopupsManager>();
            return _instance;
        }
    }

    public DialogPopup dialog;
    public SettingsPopup settings;
    public SelfUpdaterUI selfUpdater;
    public LanguagesPopup languages;

    public static DialogPopup Dialog => instance.dialog;
    public static SettingsPopup Settings => instance.settings;
    public static SelfUpdaterUI SelfUpdater => instance.selfUpdater;
    public static LanguagesPopup Languages => instance.languages;

    public static int openPopups { get; private set; }

    public static void OnPopupOpened() => CountOpenPopups();
    public static void OnPopupClosed() => CountOpenPopups();

    public static bool AnyPopupOpen() => openPopups > 0;

    /// <summary>
    /// Recounting rather than incrementing keeps repeated or unmatched open and close calls from
    /// drifting; it relies on the popup already being shown or hidden, as each popup's Show and
    /// Cancel do.
    /// </summary>
    static void CountOpenPopups()
    {
        openPopups = 0;
        foreach (MonoBehaviour popup in new MonoBehaviour[] { Dialog, Settings, SelfUpdater, Languages })
            if (popup != null && popup.gameObject.activeSelf) openPopups++;

        if (WindowManager.instance == null) return;
        WindowManager.instance.popupBkgDrag.SetActive(openPopups > 0);
        WindowManager.instance.drag.SetActive(openPopups == 0);
    }
}
