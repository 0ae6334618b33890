// Stand-in for the UnityEngine.Rendering enums.
namespace UnityEngine.Rendering;

public enum IndexFormat { UInt16, UInt32 }
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
