// Stand-in for the host editor's API: its skins. The skin colours are the system colours of the
// same names (ButtonText is the system ControlText, the colour of button text).
using System.Drawing;

namespace ScriptPortal.MediaSoftware.Skins
{
    public static class Skins
    {
        public static class Colors
        {
            public static Color ControlLightLight => SystemColors.ControlLightLight;

            public static Color ControlLight => SystemColors.ControlLight;

            public static Color ControlDark => SystemColors.ControlDark;

            public static Color ControlDarkDark => SystemColors.ControlDarkDark;

            public static Color WindowText => SystemColors.WindowText;

            public static Color Highlight => SystemColors.Highlight;

            public static Color HighlightText => SystemColors.HighlightText;

            public static Color GrayText => SystemColors.GrayText;

            public static Color ButtonHighlight => SystemColors.ButtonHighlight;

            public static Color ButtonText => SystemColors.ControlText;
        }
    }
}
