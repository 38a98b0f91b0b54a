/*
 * Chooses whether to launch Avizo, and whether to launch it with or without its GUI.
 */
namespace Maps.Avizo2D.Plugin.Configuration
{
    public enum LaunchMode
    {
        NoLaunch,
        WithGUI,
        NoGUI
    }
}
