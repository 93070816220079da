using System;
using System.Collections.Generic;
using Urho;

namespace TORLANO;

/// <summary>
/// A room of the game and the instances in it.
/// </summary>
public class Room {
    /// <summary>
    /// The instances in this room.
    /// </summary>
    public List<Instance> Instances = new();

    /// <summary>
    /// The instances whose box overlaps min..max (touching counts), of the given type (or a type derived from it when includeChildTypes is true), except exceptionInstances.
    /// </summary>
    public List<Instance> InstancesAtPlace( Vector3 min, Vector3 max, Type type, List<Instance> exceptionInstances, bool includeChildTypes ) {
        List<Instance> found = new();
        foreach ( Instance instance in Instances ) {
            Type instanceType = instance.GetType();
            if ( instanceType != type && !( includeChildTypes && instanceType.IsSubclassOf( type ) ) ) { continue; }
            if ( exceptionInstances.Contains( instance ) || !overlaps( instance, min, max ) ) { continue; }
            found.Add( instance );
        }
        return found;
    }

    /// <summary>
    /// Whether the instance is in this room and its box overlaps min..max (touching counts).
    /// </summary>
    public bool InstanceAtPlace( Vector3 min, Vector3 max, Instance instance ) {
        return Instances.Contains( instance ) && overlaps( instance, min, max );
    }

    private bool overlaps( Instance instance, Vector3 min, Vector3 max ) {
        Vector3 instanceMin = instance.Position - instance.Size;
        Vector3 instanceMax = instance.Position + instance.Size;
        return instanceMin.X <= max.X && instanceMax.X >= min.X
            && instanceMin.Y <= max.Y && instanceMax.Y >= min.Y
            && instanceMin.Z <= max.Z && instanceMax.Z >= min.Z;
    }
}
