// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, StandaloneInputModule, ISubmitHandler, event data)
// (see README): EventSystem.current is the first enabled one; it keeps the selected object, and its input
// module sends Submit (legacy button) to the selected object's ISubmitHandler.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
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

    public class StandaloneInputModule : BaseInputModule
    {
        public string submitButton = "Submit";

        /// <summary>Submit goes to the selected object's handlers, as in Unity.</summary>
        public override void Process()
        {
            EventSystem es = GetComponent<EventSystem>();
            GameObject selected = es != null ? es.currentSelectedGameObject : null;
            if (selected == null)
            {
                return;
            }
            if (Input.ButtonKeys.ContainsKey(submitButton) && Input.GetButtonDown(submitButton))
            {
                ExecuteEvents.Execute<ISubmitHandler>(selected, new BaseEventData(es), (h, d) => h.OnSubmit(d));
            }
        }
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

        /// <summary>The first enabled system (each leaves the list in OnDisable, which destroy also sends).</summary>
        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public GameObject firstSelectedGameObject;

        public GameObject currentSelectedGameObject => m_Selected;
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
            m_Selected = selected;
        }
    }
}
