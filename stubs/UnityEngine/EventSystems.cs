// Stand-in for the Unity engine (UnityEngine): the event-system types the code derives from, and
// the click dispatch an EventSystem would do: a left click asks every active raycaster for hits and
// sends OnPointerClick to the pointer-click handlers on the first hit's object.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public Vector2 position { get; internal set; }
        public int clickCount { get; internal set; }
        public InputButton button { get; internal set; }

        /// <summary>Sends this frame's mouse-up clicks, at Input's screen position, to the raycast hits.</summary>
        internal static void Dispatch()
        {
            foreach (var e in Input.events.Where(e => e.type == EventType.MouseUp).ToList())
            {
                var data = new PointerEventData { position = new Vector2(e.screenPosition.x, Screen.height - e.screenPosition.y), clickCount = e.clickCount, button = (InputButton)e.button };
                var hits = new List<RaycastResult>();
                foreach (var r in PlayerLoop.components.OfType<BaseRaycaster>().Where(r => r.isActiveAndEnabled).ToList()) r.Raycast(data, hits);
                var target = hits.FirstOrDefault().gameObject;
                if (target != null) foreach (var h in target.components.OfType<IPointerClickHandler>().ToList()) h.OnPointerClick(data);
            }
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public float distance;
        public int index;
        public Vector2 screenPosition;
        public Vector3 worldPosition;
    }
}

namespace UnityEngine.UI
{
    /// <summary>The code imports this namespace and uses nothing from it.</summary>
    internal static class Imported { }
}
