/*
 * Two side values; Left is zero, the default value.
 */
namespace DorviNix.Dialogue
{
    public enum DialogueSpeakerSide
    {
        Left,
        Right,
    }
}
