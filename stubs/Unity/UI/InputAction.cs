// Stand-in for UnityEngine.InputSystem's InputAction (bindings and binding overrides) and the UnityEngine.InputSystem.UI input module.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path, overridePath;
    }

    /// <summary>
    /// Holds bindings only, with no Enable, phase or value, so unlike Unity the action never
    /// triggers.
    /// </summary>
    public class InputAction : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public string name;
        public List<InputBinding> bindings { get; } = new List<InputBinding>();
        public InputAction() { }
        public InputAction(string name = null, string binding = null) { this.name = name; if (binding != null) bindings.Add(new InputBinding { path = binding }); }
        public void ApplyBindingOverride(int bindingIndex, string path) { var b = bindings[bindingIndex]; b.overridePath = path; bindings[bindingIndex] = b; }
        public void RemoveAllBindingOverrides() { for (int i = 0; i < bindings.Count; i++) { var b = bindings[i]; b.overridePath = null; bindings[i] = b; } }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
