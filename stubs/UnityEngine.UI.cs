// Stand-in for Unity UI, its EventSystems and UnityEvents: the components and values that ZenbeFen sets, held as set; no layout or
// drawing is done here. A button's onClick can be invoked.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _calls = new();

        public void AddListener(Action call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (Action call in _calls.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class PointerEventData
    {
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    /// <summary>Null unless the host sets one; the stand-in host raycasts no UI, so the pointer is never over a UI object.</summary>
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public bool IsPointerOverGameObject() => false;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform) transform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
        }

        public Sprite sprite;
        public Sprite overrideSprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite;
        public Sprite pressedSprite;
        public Sprite selectedSprite;
        public Sprite disabledSprite;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
        }

        public Transition transition = Transition.ColorTint;
        /// <summary>
        /// This starts as all-zero colours with a multiplier of 0, where Unity starts a Selectable
        /// with its default block: white normal colour and a multiplier of 1.
        /// </summary>
        public ColorBlock colors;
        public SpriteState spriteState;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            BottomToTop,
        }

        public Direction direction;
        public RectTransform handleRect;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Elastic,
            Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
        }

        public RectTransform viewport;
        public RectTransform content;
        public bool horizontal = true;
        public MovementType movementType;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandHeight = true;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize,
        }

        public FitMode verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
