/*
 * Shows RentavexVersionManager.instance's update state in a popup. Awake wires the four buttons to
 * the manager and subscribes to its state callback. UpdateTranslations rebuilds the texts and
 * picks the visible buttons from the state, version, percentage and error code. The texts refresh
 * only while the popup is active: on a state change, on a new percentage, or on Show.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The launcher's self-update popup: shows RentavexVersionManager's state and lets the user download and install the new setup
/// </summary>
public class SelfUpdaterUI : MonoBehaviour
{
    public TMP_Text title;
    public TMP_Text descr;
    public Image progressBar;
    public Button downloadButton;
    public Button cancelButton;
    public Button installButton;
    public Button closeButton;

    RentavexVersionManager manager => RentavexVersionManager.instance;

    /// <summary>
    /// The percentage lives in the progress bar's fillAmount (0 to 1): setting 42 stores 0.42, and
    /// reading gives 42 back.
    /// </summary>
    public float downloadPercentage
    {
        get
        {
            return progressBar.fillAmount * 100;
        }
        set
        {
            progressBar.fillAmount = value / 100f;
            if (gameObject.activeSelf) UpdateTranslations();
        }
    }

    /// <summary>
    /// As LauncherScene builds the popup inactive, Awake waits for the first Show, so the manager's
    /// state callback is not hooked before then.
    /// </summary>
    void Awake()
    {
        downloadButton.onClick.AddListener(manager.StartDownload);
        cancelButton.onClick.AddListener(manager.CancelDownload);
        installButton.onClick.AddListener(manager.Install);
        closeButton.onClick.AddListener(Cancel);
        manager.updateStateCallback.AddListener((RentavexVersionManager.State s) => { if (gameObject.activeSelf) UpdateTranslations(); });
    }

    public void Show()
    {
        gameObject.SetActive(true);
        PopupsManager.OnPopupOpened();
        UpdateTranslations();
    }

    public void Cancel()
    {
        gameObject.SetActive(false);
        PopupsManager.OnPopupClosed();
    }

    public void UpdateTranslations()
    {
        RentavexVersionManager.State state = manager.state;
        title.text = Localization.getRentavexUpdater("title");
        // The state's name picks the text ID: Downloading reads "state_Downloading". {perc} is
        // rounded to a whole number, so 42.6 becomes 43, and {ver} is empty without online data.
        descr.text = Localization.getRentavexUpdater("state_" + state)
            .Replace("{ver}", manager.onlineData != null ? manager.onlineData.curVerNum.niceNumber() : "")
            .Replace("{perc}", Round.RoundToDecimals(downloadPercentage, 0).ToString())
            .Replace("{code}", manager.errorCode);

        // Download shows for Obsolete or Unsupported, Cancel only while Downloading, and Install
        // once Downloaded; Close is never hidden here.
        downloadButton.gameObject.SetActive(state == RentavexVersionManager.State.Obsolete || state == RentavexVersionManager.State.Unsupported);
        cancelButton.gameObject.SetActive(state == RentavexVersionManager.State.Downloading);
        installButton.gameObject.SetActive(state == RentavexVersionManager.State.Downloaded);
        downloadButton.GetComponentInChildren<TMP_Text>().text = Localization.getRentavexUpdater("download");
        cancelButton.GetComponentInChildren<TMP_Text>().text = Localization.getRentavexUpdater("cancel");
        installButton.GetComponentInChildren<TMP_Text>().text = Localization.getRentavexUpdater("install");
        closeButton.GetComponentInChildren<TMP_Text>().text = Localization.getRentavexUpdater("close");
    }
}
