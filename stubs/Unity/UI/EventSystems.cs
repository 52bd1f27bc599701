// Stand-in for UnityEngine.EventSystems: UIBehaviour base, EventSystem selection, input module and raycaster bases.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static EventSystem cur;
        public static EventSystem current { get => cur != null ? cur : null; set => cur = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>
        /// Only Awake sets current; Unity updates it in OnEnable and OnDisable.
        /// </summary>
        void Awake() { if (cur == null) cur = this; }
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public abstract class BaseRaycaster : UIBehaviour { }
}
