using System;
using Urho;

namespace TORLANO;

/// <summary>
/// General helper methods.
/// </summary>
public static class Methods {
    /// <summary>
    /// Distance between two points on the X/Z plane; Y is ignored.
    /// </summary>
    public static float _2D_DistanceBetweenPoints( Vector3 a, Vector3 b ) {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return MathF.Sqrt( dx * dx + dz * dz );
    }
}
