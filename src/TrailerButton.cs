/*
 * Mirrors the updater's current online data: Reload shows the trailer picture, or hides the button
 * when there is none, and OnClick opens a YouTube video, or else a playlist, by the IDs in that
 * data.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the current game's trailer picture (hidden without one); a click opens the trailer
/// </summary>
[RequireComponent(typeof(Image))]
public class TrailerButton : MonoBehaviour
{
    public UpdaterManager updaterManager;

    OnlineDataGame onlineData => updaterManager.onlineData;

    public void Reload()
    {
        Sprite pic = onlineData != null ? onlineData.trailerPic : null;
        GetComponent<Image>().sprite = pic;
        gameObject.SetActive(pic != null);
    }

    public void OnClick()
    {
        // A video ID wins over a playlist ID; with neither, or with no online data, a click does
        // nothing.
        if (onlineData == null) return;
        if (!string.IsNullOrEmpty(onlineData.trailerID))
            Application.OpenURL("https://www.youtube.com/watch?v=" + onlineData.trailerID);
        else if (!string.IsNullOrEmpty(onlineData.trailerListID))
            Application.OpenURL("https://www.youtube.com/playlist?list=" + onlineData.trailerListID);
    }
}
