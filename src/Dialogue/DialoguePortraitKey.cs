/*
 * Four portrait keys as plain values; Galahad is zero.
 */
namespace DorviNix.Dialogue
{
    public enum DialoguePortraitKey
    {
        Galahad,
        Voice,
        Abbadon,
        HolyKing,
    }
}
