// Stand-in for part of the Unity engine: UnityEngine.EventSystems' EventSystem (the current one, the selected object, whether the pointer is over UI).
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The scene's event system: <see cref="current"/> is the one set last, or else the first
    /// active and enabled one in the scene. The pointer is
    /// over UI only when the host says so (<see cref="pointerOverUI"/>); nothing is selected
    /// unless something calls <see cref="SetSelectedGameObject"/>.
    /// </summary>
    public class EventSystem : MonoBehaviour
    {
        static EventSystem s_Current;

        public static EventSystem current
        {
            get
            {
                if (s_Current == null || !s_Current.isActiveAndEnabled)
                {
                    s_Current = null;
                    foreach (var go in GameObject.All)
                    {
                        var system = go.GetComponent<EventSystem>();
                        if (system != null && system.isActiveAndEnabled)
                        {
                            s_Current = system;
                            break;
                        }
                    }
                }

                return s_Current;
            }
            set => s_Current = value;
        }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>Host: whether the pointer is over a UI element (false by default, so pointer input reaches the scene).</summary>
        public bool pointerOverUI { get; set; }

        public bool IsPointerOverGameObject() => pointerOverUI;

        public bool IsPointerOverGameObject(int pointerId) => pointerOverUI;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
