/*
 * Stand-in for Unity's UI (UnityEngine.UI and UnityEngine.EventSystems, with CanvasGroup and the
 * Animator it triggers): graphics (Image, RawImage, Text), Selectable with explicit or automatic
 * navigation and the event system's selection, layout components and event triggers. Selectable's
 * OnMove and Image's sprite setter are real methods that Harmony can patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Animator : Behaviour
    {
        public readonly List<string> Triggers = new List<string>();
        /// <summary>
        /// Each call adds the name to the list again and ResetTrigger removes only one copy. In
        /// Unity a trigger is a single parameter that is either set or not, so setting it twice has
        /// the same effect as setting it once.
        /// </summary>
        public void SetTrigger(string name) { Triggers.Add(name); }
        public void ResetTrigger(string name) { Triggers.Remove(name); }
    }

    public static class ComponentParentExtensions
    {
        /// <summary>
        /// includeInactive is ignored here, so inactive parents are always searched. In Unity,
        /// passing false skips components on inactive GameObjects.
        /// </summary>
        public static T GetComponentInParent<T>(this Component c, bool includeInactive)
        {
            for (Transform t = c.transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel }

    public class UIBehaviour : MonoBehaviour { }
    public class BaseEventData { public BaseEventData(EventSystem es) { } }
    public class AxisEventData : BaseEventData { public MoveDirection moveDir; public AxisEventData(EventSystem es) : base(es) { } }
    public class PointerEventData : BaseEventData { public PointerEventData(EventSystem es) : base(es) { } }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This only records the object. Unity's SetSelectedGameObject also sends OnDeselect to the
        /// old selection and OnSelect to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject go) { currentSelectedGameObject = go; }
        void OnEnable() { if (current == null) current = this; }

        /// <summary>The host's mouse click on a selectable: swallowed when a raycast-target graphic under a raycaster
        /// sits on a canvas sorted above the target's; else a Button's onClick runs and a menu selectable is submitted.</summary>
        public void Click(Selectable target)
        {
            int own = SortOf(target);
            foreach (UnityEngine.UI.Graphic g in Object.FindObjectsOfType<UnityEngine.UI.Graphic>())
                if (g.raycastTarget && g.GetComponentInParent<GraphicRaycaster>() != null && SortOf(g) > own) return;
            if (target is Button button) button.onClick.Invoke();
            if (target is MenuSelectable menu) menu.OnSubmit(new BaseEventData(this));
        }

        static int SortOf(Component c) { Canvas canvas = c.GetComponentInParent<Canvas>(); return canvas != null ? canvas.sortingOrder : int.MinValue; }
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent { }
        public class Entry { public EventTriggerType eventID; public TriggerEvent callback = new TriggerEvent(); }
        public List<Entry> triggers = new List<Entry>();
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour { }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        Sprite current;
        public Sprite sprite { get => current; [MethodImpl(MethodImplOptions.NoInlining)] set => current = value; }
        public Material material { get; set; }
        public Texture mainTexture => current != null ? current.texture : null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnDidApplyAnimationProperties() { }
    }

    public class RawImage : MaskableGraphic { public Texture texture { get; set; } }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public sealed class Font : Object { }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IEventSystemHandler
    {
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public bool interactable { get; set; } = true;

        /// <summary>
        /// Here OnSelect is called directly with null event data, even when no EventSystem exists.
        /// In Unity, Select does nothing without an event system, and OnSelect comes from
        /// SetSelectedGameObject.
        /// </summary>
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); OnSelect(null); }
        public virtual void OnSelect(BaseEventData eventData) { }

        /// <summary>Moves the selection along the navigation, or to the next active sibling row.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            Navigation n = navigation;
            // Unity's automatic navigation picks the nearest selectable in the direction by
            // position, and Horizontal mode ignores Up and Down. Here any mode other than None
            // steps through hierarchy order on Up or Down, Left and Right do nothing unless
            // navigation is explicit, and MoveDirection.None with explicit navigation falls
            // through to selectOnRight.
            if (n.mode == Navigation.Mode.Explicit)
                next = eventData.moveDir == MoveDirection.Up ? n.selectOnUp : eventData.moveDir == MoveDirection.Down ? n.selectOnDown
                     : eventData.moveDir == MoveDirection.Left ? n.selectOnLeft : n.selectOnRight;
            else if (n.mode != Navigation.Mode.None && (eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down))
            {
                var all = transform.root.GetComponentsInChildren<Selectable>().Where(s => s.interactable).ToList();
                int i = all.IndexOf(this) + (eventData.moveDir == MoveDirection.Up ? -1 : 1);
                if (i >= 0 && i < all.Count) next = all[i];
            }
            if (next != null && next.isActiveAndEnabled) next.Select();
        }
    }
    public interface IEventSystemHandler { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class LayoutGroup : UIBehaviour { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public sealed class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }
    public sealed class ContentSizeFitter : UIBehaviour { }
}
