namespace ScriptPortal.Vegas.TransitionWPF
{
    /// <summary>
    /// The payload of a preset dragged to the host's timeline, serialised with XmlSerializer.
    /// </summary>
    public class PluginInfo
    {
        public plugin[] Plugins;

        public class plugin
        {
            /// <summary>
            /// The kind of plug-in, e.g. "Video FX".
            /// </summary>
            public string Type;

            public string Name;

            public string UniqueID;

            public int PresetIndex;

            public plugin()
            {
            }

            public plugin(string type, string name, string uniqueID, int presetIndex)
            {
                Type = type;
                Name = name;
                UniqueID = uniqueID;
                PresetIndex = presetIndex;
            }
        }
    }
}
