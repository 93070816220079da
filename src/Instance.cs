using Urho;

namespace TORLANO;

/// <summary>
/// An object in a room. Its box runs from Position - Size to Position + Size.
/// </summary>
public class Instance {
    /// <summary>
    /// Centre of the instance.
    /// </summary>
    public Vector3 Position;
    /// <summary>
    /// Half the instance's extent on each axis.
    /// </summary>
    public Vector3 Size;
}
