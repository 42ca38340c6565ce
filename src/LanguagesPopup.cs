using UnityEngine;

/// <summary>
/// The languages popup: one LanguageButton per language
/// </summary>
public class LanguagesPopup : MonoBehaviour
{
    public void Show()
    {
        gameObject.SetActive(true);
        PopupsManager.OnPopupOpened();
    }

    public void Cancel()
    {
        gameObject.SetActive(false);
        PopupsManager.OnPopupClosed();
    }
}
