namespace TORLANO;

/// <summary>
/// The game's global state.
/// </summary>
public static class Game {
    /// <summary>
    /// The room being played, which PathFinder tests its nodes against.
    /// </summary>
    public static Room CurrentRoom;
}
