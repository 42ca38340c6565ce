/*
 * Holds what a dialog button shows and does, and applies it to a Button in Setup: name, colours,
 * interactability, click event and a label looked up by textID.
 */
using UnityEngine.UI;
using TMPro;
using Translations;

/// <summary>
/// A button of a DialogPopup: its text ID, colours and click action
/// </summary>
public class OptionButton
{
    public enum TextMode { FirstToUpper, ToUpper, DoNotModify }

    public string textID;
    public ColorBlock colors;
    public Button.ButtonClickedEvent onClick;
    public TextMode textMode;
    public bool interactable;

    public OptionButton(string textID, ColorBlock colors, Button.ButtonClickedEvent onClick, TextMode textMode = TextMode.FirstToUpper, bool interactable = true)
    {
        this.textID = textID;
        this.colors = colors;
        this.onClick = onClick;
        this.textMode = textMode;
        this.interactable = interactable;
    }

    public void Setup(Button button)
    {
        button.name = textID;
        button.colors = colors;
        button.interactable = interactable;
        // Setup replaces the button's whole onClick, dropping any listener already on it; a null
        // onClick gives an empty event, so a click then does nothing.
        button.onClick = onClick ?? new Button.ButtonClickedEvent();

        string text;
        // Tables are searched in the order Popups, UpdaterManagerTexts, Generic, so an ID found in
        // several takes the first. An ID in none is shown as is, minus an "untranslated_" prefix
        // (13 characters): "untranslated_OK" gives "OK".
        if (Popups.Instance.rowIDs.Contains(textID)) text = Localization.getPopup(textID);
        else if (UpdaterManagerTexts.Instance.rowIDs.Contains(textID)) text = Localization.getUpdaterManager(textID);
        else if (Generic.Instance.rowIDs.Contains(textID)) text = Localization.getGeneric(textID);
        else text = textID.StartsWith("untranslated_") ? textID.Substring(13) : textID;

        // DoNotModify has no case and keeps the text unchanged.
        switch (textMode)
        {
            case TextMode.FirstToUpper: text = text.FirstToUpper(); break;
            case TextMode.ToUpper: text = text.ToUpper(); break;
        }
        button.GetComponentInChildren<TMP_Text>().text = text;
    }
}
