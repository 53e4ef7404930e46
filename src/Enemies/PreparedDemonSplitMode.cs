/*
 * Declares three split mode values; VerticalLeftRight is the zero default.
 */
using DorviNix.Audio;
using DorviNix.Combat;
using DorviNix.Player;
using UnityEngine;

namespace DorviNix.Enemies
{
    public enum PreparedDemonSplitMode
    {
        VerticalLeftRight,
        HorizontalLowerUpper,
        DiagonalRightLeft,
    }
}
