// Stand-in for UnityEngine.Events (UnityEvent, UnityAction) and UnityEngine.EventSystems.UIBehaviour.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent : Il2CppObjectBase
    {
        List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        /// <summary>
        /// Calls only listeners added in code; a UnityEvent also calls the persistent listeners set
        /// in the Inspector.
        /// </summary>
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : Il2CppObjectBase
    {
        List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    // Components deriving from this get a RectTransform when added.
    public abstract class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }
}
