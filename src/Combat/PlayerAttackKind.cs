/*
 * Lists five attack kinds as plain values with no behavior.
 */
namespace DorviNix.Combat
{
    public enum PlayerAttackKind
    {
        HorizontalLeftToRight,
        HorizontalRightToLeft,
        VerticalTopDown,
        ChestThrust,
        DiagonalRightLeft,
    }
}
