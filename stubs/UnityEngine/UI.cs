// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and TextMesh Pro
// (TMPro): the components and members the scripts use, no rendering. Written from the scripts' calls;
// not Unity's code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        public void Invoke() => m_Listeners.ToList().ForEach(listener => listener());
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);

        public void Invoke(T0 arg0) => m_Listeners.ToList().ForEach(listener => listener(arg0));
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;

        public static EventSystem current => s_Current != null ? s_Current : s_Current = FindObjectOfType<EventSystem>();

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>
        /// Selection only stores the object in this stub, unlike Unity, which also sends deselect
        /// and select events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => currentSelectedGameObject = selected;
    }

    public class StandaloneInputModule : UIBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        // The next selectable of the scene in the order it was built.
        public Selectable FindSelectableOnDown() => Engine.NextSelectable(this);
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class Toggle : Selectable
    {
        /// <summary>
        /// Setting isOn raises no event in this stub, unlike Unity's Toggle, which fires
        /// onValueChanged.
        /// </summary>
        public bool isOn { get; set; }
    }

    public class Slider : Selectable
    {
        private float m_Value;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => m_Value;
            // The value is not clamped to a minimum and maximum here, unlike Unity's Slider, which
            // clamps to its range (0 to 1 by default) before storing and notifying.
            set
            {
                if (m_Value != value)
                {
                    m_Value = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public class SliderEvent : UnityEvent<float>
        {
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData) => EventSystem.current?.SetSelectedGameObject(gameObject);
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TMP_Text : Graphic
    {
        public const float k_LineHeight = 20;

        public string text { get; set; } = "";

        // The line count times a fixed line height.
        public float preferredHeight => text.Length == 0 ? 0 : text.TrimEnd('\n').Split('\n').Length * k_LineHeight;
    }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : Selectable
    {
        public List<OptionData> options { get; } = new List<OptionData>();

        public TMP_Text captionText { get; private set; }

        internal override void OnAdded() => captionText = gameObject.AddComponent<TMP_Text>();

        public class OptionData
        {
            public OptionData(string text) => this.text = text;

            public string text { get; set; }
        }
    }
}
