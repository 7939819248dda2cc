// Stand-in for UnityEngine.EventSystems: UIBehaviour, the EventSystem's selection, event data and handler interfaces.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract class AbstractEventData
    {
        /// <summary>
        /// Use does nothing in this stub, unlike Unity, where it marks the event data as used.
        /// </summary>
        public virtual void Use() { }
    }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// This stub ignores the event system argument, unlike Unity's BaseEventData, which keeps
        /// it to reach the current input module and the selection.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    /// <summary>Keeps the selection; the first enabled EventSystem is the current one.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;
        internal bool alreadySelecting;

        static EventSystem() => StandIn.Loop.Resetting += systems.Clear;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            // In this stub, setting an EventSystem that is not in the enabled list silently does
            // nothing, unlike Unity, which logs an error for an unknown EventSystem.
            set { if (systems.Remove(value)) systems.Insert(0, value); }
        }

        public GameObject currentSelectedGameObject => selected;

        /// <summary>Sends OnDeselect to the old selection's handlers, then OnSelect to the new one's.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            alreadySelecting = true;
            try
            {
                if (selected == this.selected) return;
                var data = new BaseEventData(this);
                Dispatch.Execute<IDeselectHandler>(this.selected, h => h.OnDeselect(data));
                this.selected = selected;
                Dispatch.Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            }
            finally { alreadySelecting = false; }
        }

        internal override void EngineEnable() { if (!systems.Contains(this)) systems.Add(this); }
        internal override void EngineDisable() => systems.Remove(this);
    }

    /// <summary>Sends an event to the handlers of one object, or of the first object up the hierarchy that has one.</summary>
    internal static class Dispatch
    {
        static bool Valid(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        internal static bool Execute<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T handler) || !Valid(c)) continue;
                any = true;
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e, c); }
            }
            return any;
        }

        internal static GameObject Handler<T>(GameObject start) where T : class, IEventSystemHandler
        {
            for (Transform t = start != null ? start.transform : null; t != null; t = t.parent)
                foreach (Component c in t.gameObject.GetComponents<Component>())
                    if (c is T && Valid(c)) return t.gameObject;
            return null;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject start, Action<T> call) where T : class, IEventSystemHandler
        {
            GameObject handler = Handler<T>(start);
            Execute(handler, call);
            return handler;
        }
    }
}
