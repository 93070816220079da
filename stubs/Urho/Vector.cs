// Stand-in for the Urho engine's Vector2 and Vector3, which no package registry here serves.
// It holds only the members this project calls.
using System;

namespace Urho;

/// <summary>
/// A point or direction on a plane.
/// </summary>
public struct Vector2 : IEquatable<Vector2> {
    public float X, Y;

    /// <summary>
    /// The vector (0, 0).
    /// </summary>
    public static readonly Vector2 Zero = new( 0, 0 );

    public Vector2( float x, float y ) {
        X = x;
        Y = y;
    }

    public static Vector2 operator +( Vector2 a, Vector2 b ) => new( a.X + b.X, a.Y + b.Y );
    public static bool operator ==( Vector2 a, Vector2 b ) => a.Equals( b );
    public static bool operator !=( Vector2 a, Vector2 b ) => !a.Equals( b );

    public bool Equals( Vector2 other ) => X == other.X && Y == other.Y;
    public override bool Equals( object obj ) => obj is Vector2 other && Equals( other );
    public override int GetHashCode() => HashCode.Combine( X, Y );
    public override string ToString() => $"{X} {Y}";
}

/// <summary>
/// A point or direction in space.
/// </summary>
public struct Vector3 {
    public float X, Y, Z;

    public Vector3( float x, float y, float z ) {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 operator +( Vector3 a, Vector3 b ) => new( a.X + b.X, a.Y + b.Y, a.Z + b.Z );
    public static Vector3 operator -( Vector3 a, Vector3 b ) => new( a.X - b.X, a.Y - b.Y, a.Z - b.Z );
    public static Vector3 operator *( Vector3 a, float b ) => new( a.X * b, a.Y * b, a.Z * b );
}
