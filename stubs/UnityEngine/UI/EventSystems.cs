// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, input modules, handler interfaces, event data)
// (see README): EventSystem.current is the first enabled one; it keeps the selected object, and its input
// module sends Submit/Cancel (legacy buttons) to the selected object's ISubmitHandler/ICancelHandler.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentInputModule = eventSystem != null ? eventSystem.currentInputModule : null;
        }

        public BaseInputModule currentInputModule { get; }
        public GameObject selectedObject { get; set; }
        public bool used { get; private set; }
        public void Use() { used = true; }
        public void Reset() { used = false; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; } = 1;
        public float clickTime { get; set; }
        public int pointerId { get; set; } = -1;
        public GameObject pointerPress { get; set; }
        public GameObject pointerEnter { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }

    public abstract class PointerInputModule : BaseInputModule
    {
    }

    public class StandaloneInputModule : PointerInputModule
    {
        public string submitButton = "Submit";
        public string cancelButton = "Cancel";
        public string horizontalAxis = "Horizontal";
        public string verticalAxis = "Vertical";

        /// <summary>Submit/Cancel go to the selected object's handlers, as in Unity.</summary>
        public override void Process()
        {
            EventSystem es = GetComponent<EventSystem>();
            GameObject selected = es != null ? es.currentSelectedGameObject : null;
            if (selected == null)
            {
                return;
            }
            var data = new BaseEventData(es) { selectedObject = selected };
            if (Input.ButtonKeys.ContainsKey(submitButton) && Input.GetButtonDown(submitButton))
            {
                ExecuteEvents.Execute<ISubmitHandler>(selected, data, (h, d) => h.OnSubmit(d));
            }
            if (Input.ButtonKeys.ContainsKey(cancelButton) && Input.GetButtonDown(cancelButton))
            {
                ExecuteEvents.Execute<ICancelHandler>(selected, data, (h, d) => h.OnCancel(d));
            }
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        /// <summary>Calls the handler on every enabled component of the object that implements T.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null)
            {
                return false;
            }
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    functor(handler, eventData);
                    any = true;
                }
            }
            return any;
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        GameObject m_Selected;
        bool m_Selecting;

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                s_Systems.Remove(value);
                if (value != null) s_Systems.Insert(0, value);
            }
        }

        public GameObject firstSelectedGameObject;
        public bool sendNavigationEvents = true;
        public int pixelDragThreshold = 10;

        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting => m_Selecting;
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected virtual void OnEnable()
        {
            if (!s_Systems.Contains(this)) s_Systems.Add(this);
        }

        protected virtual void OnDisable()
        {
            s_Systems.Remove(this);
        }

        protected virtual void Start()
        {
            if (m_Selected == null && firstSelectedGameObject != null)
            {
                SetSelectedGameObject(firstSelectedGameObject);
            }
        }

        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }
            BaseInputModule module = currentInputModule;
            if (module != null && module.isActiveAndEnabled)
            {
                module.Process();
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        /// <summary>Deselects the old object (IDeselectHandler) and selects the new one (ISelectHandler).</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            if (selected == m_Selected)
            {
                return;
            }
            m_Selecting = true;
            try
            {
                ExecuteEvents.Execute<IDeselectHandler>(m_Selected, pointer, (h, d) => h.OnDeselect(d));
                m_Selected = selected;
                ExecuteEvents.Execute<ISelectHandler>(m_Selected, pointer, (h, d) => h.OnSelect(d));
            }
            finally
            {
                m_Selecting = false;
            }
        }

        /// <summary>Nothing is rendered, so no pointer is ever over a UI object.</summary>
        public bool IsPointerOverGameObject()
        {
            return false;
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return false;
        }
    }
}
