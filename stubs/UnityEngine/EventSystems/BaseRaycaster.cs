// Stand-in for the Unity engine: BaseRaycaster, what the EventSystem asks for the UI under the pointer.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    // The EventSystem itself reads the mouse and keyboard; the module only has to be there.
    public class StandaloneInputModule : BaseInputModule
    {
    }
}
