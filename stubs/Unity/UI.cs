// Stand-in for the Unity engine's events (UnityEngine.Events), UI (UnityEngine.UI) and TextMesh Pro (TMPro).
// Nothing is drawn: the components keep what the scripts give them; HostConsole prints it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // Instantiate gives each copy its own event, with the listeners the original had
        internal abstract UnityEventBase Clone();
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToList()) a(); }

        internal override UnityEventBase Clone()
        {
            UnityEvent copy = (UnityEvent)MemberwiseClone();
            copy.listeners = new List<UnityAction>(listeners);
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToList()) a(arg0); }

        internal override UnityEventBase Clone()
        {
            UnityEvent<T0> copy = (UnityEvent<T0>)MemberwiseClone();
            copy.listeners = new List<UnityAction<T0>>(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public float fillAmount = 1;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            disabledColor = new Color32(200, 200, 200, 128)
        };
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;

        // As the event system sees it: interactable, and no parent CanvasGroup refusing interaction
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup cg = t.GetComponent<CanvasGroup>();
                if (cg != null && !cg.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A click from the event system: nothing when inactive or not interactable; an exception is logged
        public void OnPointerClick()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            try { onClick.Invoke(); }
            catch (System.Exception e) { Debug.LogException(e); }
        }
    }

    public abstract class LayoutGroup : Behaviour { }

    public class HorizontalLayoutGroup : LayoutGroup { }

    public class CanvasGroup : Behaviour
    {
        public bool interactable = true;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";

        // Nothing is laid out: a width in proportion to the text
        public float preferredWidth => text.Length * 10f;

        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
    }
}
