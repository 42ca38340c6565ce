using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The settings popup; holds the custom build form (Ctrl+Alt+C): a build URL downloaded for the current game as a Custom version
/// </summary>
public class SettingsPopup : MonoBehaviour
{
    public TMP_Text title;
    public TMP_Text descr;
    public TMP_InputField urlField;
    public Button confirmButton;
    public Button cancelButton;

    void Awake()
    {
        confirmButton.onClick.AddListener(ConfirmCustomBuild);
        cancelButton.onClick.AddListener(Cancel);
    }

    /// <param name="fromSettings">True when opened from the settings page</param>
    public void ShowCustomBuildPopup(bool fromSettings)
    {
        Debug.Log("Custom build popup opened" + (fromSettings ? " from the settings" : ""));
        gameObject.SetActive(true);
        PopupsManager.OnPopupOpened();
        urlField.text = "";
        UpdateTranslations();
    }

    public void Cancel()
    {
        gameObject.SetActive(false);
        PopupsManager.OnPopupClosed();
    }

    public void UpdateTranslations()
    {
        title.text = Localization.getSettings("customBuild_title");
        descr.text = Localization.getSettings("customBuild_descr");
        confirmButton.GetComponentInChildren<TMP_Text>().text = Localization.getSettings("customBuild_confirm");
        cancelButton.GetComponentInChildren<TMP_Text>().text = Localization.getSettings("customBuild_cancel");
    }

    /// <summary>
    /// Hands the current game's updater online data for the custom build (a zip, a .meta file or a folder ending with /) and downloads it
    /// </summary>
    public void ConfirmCustomBuild()
    {
        string url = urlField.text.Trim();
        UpdaterManager updaterManager = FindFirstObjectByType<UpdaterManager>();
        if (url == "" || updaterManager == null || updaterManager.canClose != 0) return;
        Cancel();

        // The custom build gets online data of its own: the sheets' data stays as it is for when it's cancelled
        OnlineDataGame odg = new OnlineDataGame();
        odg.platformDependentData.Add(OnlineData.PlatformCurrent, new OnlineDataGamePlatform());

        odg.curVerNum = Version.Custom;
        odg.URL = url;
        Debug.Log("Custom build for " + updaterManager.game + ": " + url);

        updaterManager.onlineData = odg;
        updaterManager.StateDownloading();
    }
}
