/*
 * Shows one action button at a time from a fixed set of child buttons, with Previous and Next
 * arrows cycling through those currently enabled. Each enum value is matched to a child object by
 * name the first time the set is used. Switch flips a button's enabled flag, and AfterSwitch,
 * ShowPrev, ShowNext, Set and CheckButtons then keep one enabled button visible and show the
 * arrows only when more than one is enabled. UpdateTranslations relabels every button, and the
 * Pause label reads "resume" while downloads are paused.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine;
using Translations;

public class OptionsCarrousel : MonoBehaviour
{
    public enum Buttons { Install, Update, Repair, CleanUpdate, Reinstall, Uninstall, Pause, Cancel }
    public Button Previous;
    public Button Next;

    private Dictionary<Buttons, ButtonData> _buttons;
    /// <summary>
    /// Built on first access: each value maps to a child named after it plus "Button", such as
    /// Install to "InstallButton", and starts hidden and disabled.
    /// </summary>
    private Dictionary<Buttons, ButtonData> buttons
    {
        get
        {
            if (_buttons == null)
            {
                _buttons = new Dictionary<Buttons, ButtonData>();
                foreach (Buttons b in System.Enum.GetValues(typeof(Buttons)))
                {
                    _buttons.Add(b, new ButtonData(b, this.transform));
                }
            }
            return _buttons;
        }
    }
    /// <summary>
    /// Counts enabled flags rather than visible objects, and is recomputed on every read.
    /// </summary>
    private int activeButtons
    {
        get
        {
            int actives = 0;
            foreach (ButtonData button in buttons.Values)
            {
                if (button.active) { actives++; }                
            }
            return actives;
        }
    }
    /// <summary>
    /// Stepping starts from this value's integer position in the enum.
    /// </summary>
    public Buttons curButton;

    private class ButtonData
    {
        public Buttons button;
        public Button ui;
        public TMP_Text text;
        public bool active;

        public ButtonData(Buttons button, Transform uiParent)
        {
            this.button = button;
            ui = uiParent.Find(button.ToString() + "Button").GetComponent<Button>();
            text = ui.GetComponentInChildren<TMP_Text>();
            active = false;
            ui.gameObject.SetActive(false);
        }

        public ButtonData(Buttons button, Button ui)
        {
            this.button = button;
            this.ui = ui;
            text = ui.GetComponentInChildren<TMP_Text>();
            active = false;
            this.ui.gameObject.SetActive(false);
        }

        public void UpdateTranslations()
        {
            string id = button.ToString().ToLower();
            if(button == Buttons.Pause && UpdaterManager.pauseDownloads) { id = "resume"; }
            // Ids known to the updater text table use its localization; all others fall back to
            // generic text.
            if (UpdaterManagerTexts.Instance.rowIDs.Contains(id))
                text.text = Localization.getUpdaterManager(id);
            else
                text.text = Localization.getGeneric(id);
        }
    }

    /// <summary>
    /// The arrows stay hidden until two or more buttons are enabled.
    /// </summary>
    void Awake()
    {
        Previous.gameObject.SetActive(false);
        Next.gameObject.SetActive(false);
    }

    public void UpdateTranslations()
    {
        foreach (ButtonData button in buttons.Values)
        {
            button.UpdateTranslations();
        }
    }

    public void SwitchInstall(bool b) { Switch(Buttons.Install, b); }
    public void SwitchUpdate(bool b) { Switch(Buttons.Update, b); }
    public void SwitchRepair(bool b) { Switch(Buttons.Repair, b); }
    public void SwitchCleanUpdate(bool b) { Switch(Buttons.CleanUpdate, b); }
    public void SwitchReinstall(bool b) { Switch(Buttons.Reinstall, b); }
    public void SwitchUninstall(bool b) { Switch(Buttons.Uninstall, b); }
    public void SwitchPause(bool b) { Switch(Buttons.Pause, b); }
    public void SwitchCancel(bool b) { Switch(Buttons.Cancel, b); }
    public void Switch(Buttons but, bool b)
    {
        // A repeat call with the same state returns early, so the carousel is not reshuffled.
        if (buttons[but].active == b) { return; }
        buttons[but].active = b;
        AfterSwitch(buttons[but], b);
    }

    void AfterSwitch(ButtonData but, bool action)
    {
        Previous.gameObject.SetActive(activeButtons > 1);
        Next.gameObject.SetActive(activeButtons > 1);
        // When this is the only enabled button, both stepping loops wrap back to it, so together
        // the two calls just make it visible.
        if (action && activeButtons == 1)
        {
            curButton = but.button;
            ShowPrev();
            ShowNext();
        }
        // After a disable, stepping forward moves the current position to the next enabled button
        // and shows that button.
        if (!action && activeButtons != 0)
        {
            ShowNext();
        }
        CheckButtons();
    }

    public void ShowPrev()
    {
        buttons[curButton].ui.gameObject.SetActive(false);
        // With nothing enabled, the current button stays hidden and curButton is unchanged.
        if (activeButtons <= 0) { return; }
        Buttons startButton = curButton;
        // Walks backwards with wraparound: from Install (0) it tries Cancel (7), then Pause (6),
        // and so on until it finds an enabled button or gets back to the start.
        int n = (int)curButton;
        do
        {
            n--;
            if (n < 0) { n = buttons.Count - 1; }
        } while (!buttons[(Buttons)n].active && n != (int)startButton);
        curButton = (Buttons)n;
        buttons[curButton].ui.gameObject.SetActive(true);

        CheckButtons();
    }

    public void ShowNext()
    {
        buttons[curButton].ui.gameObject.SetActive(false);
        if (activeButtons <= 0) { return; }
        Buttons startButton = curButton;
        int n = (int)curButton;
        do
        {
            n++;
            // Forward wraparound: after Cancel (7) comes Install (0).
            if (n == buttons.Count) { n = 0; }
        } while (!buttons[(Buttons)n].active && n != (int)startButton);
        curButton = (Buttons)n;
        buttons[curButton].ui.gameObject.SetActive(true);

        CheckButtons();
    }

    public void Set(Buttons but, bool force = false)
    {
        buttons[curButton].ui.gameObject.SetActive(false);
        // With force set, the target is enabled and shown even when no other button is enabled.
        if (activeButtons <= 0 && !force) { return; }
        curButton = (Buttons)Mathf.Clamp((int)but, 0, buttons.Count);
        if (force) { buttons[curButton].active = true; }
        if (buttons[curButton].active) { buttons[curButton].ui.gameObject.SetActive(true); }

        CheckButtons();
    }

    public void CheckButtons()
    {

        bool hasVisible = false;
        foreach (ButtonData button in buttons.Values)
        {
            // Hides any visible button whose flag is off and notes whether an enabled button is
            // still on screen.
            if (button.ui.gameObject.activeSelf && !buttons[button.button].active)
            {
                button.ui.gameObject.SetActive(false);
            }
            else if (button.ui.gameObject.activeSelf)
            {
                hasVisible = true;
            }
        }

        Previous.gameObject.SetActive(activeButtons > 1);
        Next.gameObject.SetActive(activeButtons > 1);


        // If buttons are enabled but none is visible, the first enabled one in enum order is shown
        // through Set.
        if (!hasVisible && activeButtons > 0)
        {
            foreach (ButtonData button in buttons.Values)
            {
                if (button.active)
                {
                    Set(button.button);
                    return; //pretty important! otherwise CheckButtons gets called multiple times
                }
            }
        }
    }

}
