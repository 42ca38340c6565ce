/*
 * Stores localized known-issue texts grouped by version and drives a warning button that widens on
 * hover to show its label. KnownIssuesList maps each Version to its issues. Setup passes a list to
 * KnownIssuesManager, which drops issues with empty text, picks a shared type or Generic, and sets
 * the button label. Hover toggles open, and Update moves openProgress between 0 and 1 over
 * openTime seconds, resizing the button each frame. A click opens a dialog listing the issues,
 * with a changelog link.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[System.Serializable]
public class KnownIssue {
	public KnownIssuesManager.Type type;
	public Dictionary<string, string> description = new Dictionary<string, string>();

	public KnownIssue(KnownIssuesManager.Type type, Dictionary<string, string> description) {
		this.type = type;
		this.description = description;
	}

	/// <summary>
	/// Falls back to the first entry of Localization.languages when the current language has no
	/// text, then to a fixed marker string.
	/// </summary>
	public override string ToString() {
		if (description.ContainsKey(Localization.language)) {
			return description[Localization.language];
		}
		else if (description.ContainsKey(Localization.languages[0])) {
			return description[Localization.languages[0]];
		} else {
			return "NOT FOUND";
		}
	}
}

public class KnownIssuesList {
	Dictionary<Version, List<KnownIssue>> buildsList = new Dictionary<Version, List<KnownIssue>>();

	/// <summary>
	/// Creates the version's list on first use, so issues added for the same version accumulate in
	/// insertion order.
	/// </summary>
	public void Add(Version version, KnownIssue issue) {
		if (!buildsList.ContainsKey(version))
		{
			buildsList.Add(version, new List<KnownIssue>());
		}
		buildsList[version].Add(issue);
	}

	/// <summary>
	/// Returns null both for a null version, which also logs an error, and for a version with no
	/// issues, so callers must handle null.
	/// </summary>
	public List<KnownIssue> Get(Version version) {
		if (version == null) {
			Debug.LogError("Cannot return issues for \"null\" version");
			return null;
		}

		if (buildsList.ContainsKey(version)) {
			return buildsList[version];
		}
		return null;
	}
}

public class KnownIssuesManager : MonoBehaviour
{
	public enum Type {
		Generic,
		Softlock,
		Crash
	}
	public Type type = Type.Generic;
	public float openTime = 0.5f;

	public List<KnownIssue> issuesList = new List<KnownIssue>();

	public Button button;
	private RectTransform _buttonRT;
	public TMP_Text buttonText;
	public RectTransform textArea;
	public Image background;
	private RectTransform _backgroundRT;
	public Image warningIcon;
	private RectTransform _warningIconRT;

	private bool open = false;
	private float openProgress = 0;

	public Game game;
	public bool updateAvailable;

	private RectTransform buttonRT {
		get {
			if (_buttonRT == null) {
				_buttonRT = button.GetComponent<RectTransform>();
			}
			return _buttonRT;
		}
	}

	private RectTransform backgroundRT {
		get {
			if (_backgroundRT == null) {
				_backgroundRT = background.GetComponent<RectTransform>();
			}
			return _backgroundRT;
		}
	}

	private RectTransform warningIconRT {
		get {
			if (_warningIconRT == null) {
				_warningIconRT = warningIcon.GetComponent<RectTransform>();
			}
			return _warningIconRT;
		}
	}

	/// <summary>
	/// The arguments are stored even when the list is empty, but the method then returns without
	/// showing the object. On success the button starts collapsed, with open false and progress 0.
	/// </summary>
	public void Setup(Game game, bool updateAvailable, List<KnownIssue> issuesList) {
		this.game = game;
		this.updateAvailable = updateAvailable;
		this.issuesList = issuesList;

		if (issuesList == null || issuesList.Count == 0)
		{
			Debug.LogWarning("KnownIssuesManager.Setup skipped because an empty list of issues was passed.");
			return;
		}

		UpdateTranslations();

		gameObject.SetActive(true);

		OnHoverExit();
		openProgress = 0;
	}

	public void Hide() {
		game = Game.Nothing;
		updateAvailable = false;
		issuesList = null;
		gameObject.SetActive(false);
	}

	public void OnHoverEnter() {
		UpdateTranslations();
		buttonText.ForceMeshUpdate();
		open = true;
	}

	public void OnHoverExit() {
		open = false;
	}

	/// <summary>
	/// The dialog text is the type name, an availability word, then each filtered issue on its own
	/// line prefixed with "- ". Confirming opens the changelog link for the stored game.
	/// </summary>
	public void OnClick() {
		PopupsManager.Dialog.Show(DialogPopup.Type.KnownIssues, type.ToString()+"\n"+(updateAvailable ? "available" : "unavailable")+"\n- "+string.Join("\n- ", GetFilteredIssues()), delegate { Application.OpenURL(SideButton.GetCurrentLink(game, SideButton.TypeButton.Changelog)); });
	}

	void Update()
	{
		// With openTime 0.5 and a 0.02 s frame, progress moves 0.04 per frame, so a full open
		// takes about 25 frames. The clamp keeps progress within 0 to 1.
		if (open && openProgress < 1) {
			openProgress += Time.deltaTime / openTime;
			if (openProgress > 1) {
				openProgress = 1;
			}
			UpdateBackground();
		} else if (!open && openProgress > 0) {
			openProgress -= Time.deltaTime / openTime;
			if (openProgress < 0) {
				openProgress = 0;
			}
			UpdateBackground();
		}
	}

	public void UpdateBackground() {
		Vector2 buttonSizeDelta = buttonRT.sizeDelta;
		// At progress 0 the width is minus the text area width minus its x offset. At 1 it is
		// minus the text area width plus the label's preferred width, so the label fits when open.
		buttonSizeDelta.x = -textArea.sizeDelta.x - (textArea.anchoredPosition.x * (1 - openProgress)) + (buttonText.preferredWidth * openProgress);
		buttonRT.sizeDelta = buttonSizeDelta;
	}

	List<KnownIssue> GetFilteredIssues() {
		List<KnownIssue> filteredList = new List<KnownIssue>();

		if (issuesList != null)
		{
			foreach (KnownIssue issue in issuesList)
			{
				// Drops issues whose resolved text is empty. A missing translation yields "NOT
				// FOUND", so that issue is kept.
				if (!string.IsNullOrEmpty(issue.ToString()))
				{
					filteredList.Add(issue);
				}
			}
		}

		return filteredList;
	}

	public void UpdateTranslations() {
		List<KnownIssue> displayedIssues = GetFilteredIssues();

		// Hiding here also clears game, updateAvailable and issuesList.
		if (displayedIssues.Count <= 0)
		{
			Hide();
			return;
		}

		// Show if some issues are found
		if (!gameObject.activeSelf)
		{
			gameObject.SetActive(true);
			OnHoverExit();
			openProgress = 0;
		}

		// Use the issues' type if all issues share it, otherwise fall back to generic
		Type displayedType = displayedIssues[0].type;
		foreach (KnownIssue issue in displayedIssues)
		{
			if (issue.type != displayedType)
			{
				displayedType = Type.Generic;
				break;
			}
		}
		type = displayedType;
		// The label key is "knownIssues_button" followed by the type name, for example
		// "knownIssues_buttonCrash".
		buttonText.text = Localization.getPopup("knownIssues_button" + type.ToString());
	}
}
