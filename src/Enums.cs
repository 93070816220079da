namespace TORLANO;

/// <summary>
/// Enumerations shared by the game's classes.
/// </summary>
public static class Enums {
    /// <summary>
    /// State of a route queued with PathFinder.CreateRouteAsync().
    /// </summary>
    public enum PathFinderStatus { Busy, NoRouteFound, Completed }
}
