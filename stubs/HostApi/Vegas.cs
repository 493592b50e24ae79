// Stand-in for the host editor's API: the host object that creates the panels. It is not the host;
// it holds the plug-in pools read from a plug-in list file, a project and plain stored settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ScriptPortal.Vegas
{
    public enum TPreferenceBOOLType
    {
        HardwareAccelerationVideoScopes,
        PREFERENCE_BOOL_HARDWARE_ACCELERATION,
        UseHardwareAccelerationForVideoFX,
        VFX_CACHE_AIPLUGINS_THUMB_BMP,
        VFX_USE_HIGHRES_THUMBNAIL
    }

    public enum TPreferenceIntType
    {
        VideoPluginBrowserAmountDuringPreview
    }

    /// <summary>
    /// The plug-in pools. The short names are the same pools as the long ones.
    /// </summary>
    public enum VIDEOPLUGINPOOLCONTEXT
    {
        VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS = 0,
        VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_VIDEOFX = 1,
        VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_GENERATORS = 2,
        VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_COMPOSITORS = 3,
        VIDEOFX = VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_VIDEOFX,
        VIDEO_GENERATOR = VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_GENERATORS,
        VIDEO_EVENT_VIDEOCOMPOSITE = VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_COMPOSITORS
    }

    public class Transport
    {
        public Timecode CursorPosition { get; set; } = new Timecode("00:00:00.000");
    }

    public class Vegas
    {
        /// <summary>
        /// English texts of the keys the panels ask for; any other key is answered with itself.
        /// </summary>
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            { "TransitionWPF.SearchText", "Search" },
            { "TransitionWPF.Filter", "Filter" },
            { "TransitionWPF.ShowAll", "All" },
            { "TransitionWPF.3DEffects", "3D Effects" },
            { "TransitionWPF.Reveals", "Reveals" },
            { "TransitionWPF.Wipes", "Wipes" },
            { "TransitionWPF.Fades", "Fades" },
            { "TransitionWPF.LoopAndPeel", "Loop and Peel" },
            { "TransitionWPF.ThirdParty", "Third Party" },
            { "TransitionWPF.Favorites", "Favorites" },
            { "VideoFXWPF.AIML", "AI" },
            { "VideoFXWPF.Creative", "Creative" },
            { "VideoFXWPF.Color", "Color" },
            { "VideoFXWPF.Utility", "Utility" },
            { "VideoFXWPF.Blur", "Blur" },
            { "VideoFXWPF.Light", "Light" },
            { "VideoFXWPF.360", "360" },
            { "VideoFXWPF.VideoFXWPFTitle", "Add Video FX" },
            { "MediaGeneratorWPF.{Svfx:com.ellanix:titlesandtext}", "Titles and Text" },
            { "MediaGeneratorWPF.Add Media", "Add Media" }
        };

        /// <summary>
        /// The UI scale, shared by UIScaleFactor and COM.GetScaleFactor.
        /// </summary>
        public static double ScaleFactor { get; set; } = 1.0;

        public Dictionary<TPreferenceBOOLType, bool> BoolPreferences { get; } = new Dictionary<TPreferenceBOOLType, bool>();

        public Dictionary<TPreferenceIntType, int> IntPreferences { get; } = new Dictionary<TPreferenceIntType, int>
        {
            { TPreferenceIntType.VideoPluginBrowserAmountDuringPreview, 50 }
        };

        public int SplitterWidth { get; set; } = 4;

        public bool LiteInterface { get; set; } = false;

        public Project Project { get; } = new Project();

        public Transport Transport { get; } = new Transport();

        public PlugInNode Transitions { get; }

        public PlugInNode VideoFX { get; }

        public PlugInNode Generators { get; }

        public PlugInNode VideoCompositeFX { get; }

        /// <summary>
        /// Reads the four pools from a plug-in list: a Pool element per pool, named Transitions,
        /// VideoFX, Generators or VideoCompositeFX, holding its PlugIn elements.
        /// </summary>
        public Vegas(string plugInListFile)
        {
            XElement root = XDocument.Load(plugInListFile).Root;
            Transitions = LoadPool(root, "Transitions");
            VideoFX = LoadPool(root, "VideoFX");
            Generators = LoadPool(root, "Generators");
            VideoCompositeFX = LoadPool(root, "VideoCompositeFX");
        }

        private static PlugInNode LoadPool(XElement root, string name)
        {
            XElement pool = root.Elements("Pool").FirstOrDefault(p => (string)p.Attribute("Name") == name);
            return new PlugInNode(pool == null ? Enumerable.Empty<XElement>() : pool.Elements("PlugIn"));
        }

        public static string LRZ(string key)
        {
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }

        public bool GetPreference(TPreferenceBOOLType type)
        {
            bool value;
            return BoolPreferences.TryGetValue(type, out value) && value;
        }

        public int GetPreference(TPreferenceIntType type)
        {
            int value;
            return IntPreferences.TryGetValue(type, out value) ? value : 0;
        }

        public int UIGetSplitterWidth()
        {
            return SplitterWidth;
        }

        public double UIScaleFactor()
        {
            return ScaleFactor;
        }

        public bool UIIsLiteInterface()
        {
            return LiteInterface;
        }

        public static class COM
        {
            public static void GetScaleFactor(out double ratio)
            {
                ratio = ScaleFactor;
            }
        }
    }
}
