/*
 * Two layout values; Fullscreen is zero, so it is the default.
 */
namespace DorviNix.UI
{
    public enum DorviNixSettingsPanelLayout
    {
        Fullscreen,
        Compact,
    }
}
