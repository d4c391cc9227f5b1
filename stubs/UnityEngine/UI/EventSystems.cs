// A stand-in for the Unity engine: the EventSystems part of Unity UI (UIBehaviour, EventSystem, input module,
// event data, EventTrigger and the handler interfaces). There is no pointer device: events arrive when code calls the
// handlers, or from the keyboard stand-in's `click <label>` line.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        // Every event system made, oldest first; the current one is the first that is still enabled (as in
        // Unity, where each one joins the list when enabled).
        static readonly List<EventSystem> s_All = new List<EventSystem>();

        public EventSystem() { s_All.Add(this); }

        public static EventSystem current
        {
            get
            {
                s_All.RemoveAll(e => e == null);
                foreach (var e in s_All) if (e.isActiveAndEnabled) return e;
                return null;
            }
        }

        public bool sendNavigationEvents { get; set; } = true;

        // The pointer stand-in: a left click on the active button whose text reads the label.
        internal static void Click(string label)
        {
            foreach (var button in FindObjectsByType<UI.Button>(FindObjectsSortMode.InstanceID))
            {
                var text = button.GetComponentInChildren<UI.Text>();
                if (text == null || text.text != label) continue;
                // The pointer enters the button before it clicks.
                var data = new PointerEventData(current) { button = PointerEventData.InputButton.Left };
                foreach (var trigger in button.GetComponents<EventTrigger>()) trigger.Raise(EventTriggerType.PointerEnter, data);
                button.OnPointerClick(data);
                return;
            }
            Debug.LogWarning("Input: no button reads " + label);
        }
    }

    // Reads no device: the stand-in has no pointer, and keyboard menus read Input themselves.
    public class StandaloneInputModule : UIBehaviour { }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6,
        Scroll = 7, UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12,
        BeginDrag = 13, EndDrag = 14, Submit = 15, Cancel = 16
    }

    // Holds the entries the game adds; the pointer stand-in raises their PointerEnter before it clicks.
    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        List<Entry> m_Delegates;

        public List<Entry> triggers
        {
            get => m_Delegates ??= new List<Entry>();
            set => m_Delegates = value;
        }

        internal void Raise(EventTriggerType id, BaseEventData data)
        {
            foreach (var entry in triggers) if (entry.eventID == id) entry.callback.Invoke(data);
        }
    }
}
