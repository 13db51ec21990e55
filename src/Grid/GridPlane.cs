namespace BetterHammer.Grid
{
    /// <summary>
    /// The surface the build grid is drawn on: the ground, the top or bottom of a piece, or a wall facing
    /// along X or Z. None where the aim fits none of them.
    /// </summary>
    internal enum GridPlane
    {
        None,
        Terrain,
        Floor,
        Ceiling,
        WallX,
        WallZ
    }
}
