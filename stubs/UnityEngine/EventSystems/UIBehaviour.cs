// Stand-in for the Unity engine: UIBehaviour, the base of the uGUI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }
    }
}
