/*
 * Fills a layout with one tab button per game and wires each tab to the caller's callback and to
 * RefreshButtonsAppearence. With at most one game it hides itself, and selection styling relies on
 * a sprite cached statically from the first tab image that has one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine.Events;

public class GameTabController : MonoBehaviour
{
    public GameObject prefab;
    public GameObject prefabFill;
    public LayoutGroup layout;
	private CanvasGroup _cg;
    public List<Button> buttons;
	
	private static Sprite tabBack;

    public CanvasGroup cg {
		get {
			if (_cg == null) {
				_cg = GetComponent<CanvasGroup>();
			}
			return _cg;
		}
		set {
			_cg = value;
		}
	}

    public void Setup(List<string> activeGames, UnityAction<string> buttonAction)
    {
        if(activeGames.Count > 1)
        {
            gameObject.SetActive(true);

            foreach(string s in activeGames)
            {
                // Filler and tab each move one place back, so the layout's last child stays last;
                // fillers start once the layout holds more than one child.
                if(layout.transform.childCount > 1) {
					GameObject fill = Instantiate(prefabFill, layout.transform);
					fill.name = prefabFill.name;
					fill.SetActive(true);
					fill.transform.SetSiblingIndex(fill.transform.GetSiblingIndex() - 1);
				}
				
				GameObject tab = Instantiate(prefab, layout.transform);
				tab.name = s;
                TMP_Text text = tab.GetComponentInChildren<TMP_Text>();
                // Splits camel case: "MyGameName" becomes "My Game Name", and a capital run such
                // as "ABCDef" becomes "ABC Def".
                text.text = Regex.Replace(Regex.Replace(s, @"(\P{Ll})(\P{Ll}\p{Ll})", "$1 $2"), @"(\p{Ll})(\P{Ll})", "$1 $2");

                Button b = tab.GetComponent<Button>();
                b.onClick.AddListener(delegate { buttonAction(s); RefreshButtonsAppearence(s); });
                buttons.Add(b);

                tab.transform.SetSiblingIndex(tab.transform.GetSiblingIndex() - 1);
                tab.SetActive(true);
            }

			// Toggling the layout between forced canvas updates makes it recompute positions for
			// the newly added children.
			layout.enabled = false;
			Canvas.ForceUpdateCanvases();
            layout.enabled = true;
			Canvas.ForceUpdateCanvases();
        }
        else
        {
            gameObject.SetActive(false);
        }
        
        if (activeGames.Count > 0) RefreshButtonsAppearence(activeGames[0]);
    }

	public void RefreshButtonsAppearence(string s)
	{
		foreach (Button button in buttons)
		{
			Image img = button.GetComponent<Image>();
			// The cache is static, so every instance shares the sprite taken from the first Image
			// found with one.
			if (tabBack == null && img.sprite != null) {
				tabBack = img.sprite;
			}
			// The tab named s gets its target graphic disabled and the cached sprite; every other
			// tab gets its graphic enabled and no sprite.
			button.targetGraphic.enabled = button.gameObject.name != s;
			img.sprite = (button.gameObject.name != s) ? null : tabBack;
		}
	}

    public void RefreshAvailability(bool onOff)
    {
        cg.interactable = onOff;
    }
}
