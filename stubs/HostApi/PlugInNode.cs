// Stand-in for the host editor's API: a plug-in pool or one plug-in of it, read from the plug-in
// list. AnimatePlugin stands for the host's renderer: it draws a plain picture of the chosen preset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ScriptPortal.Vegas
{
    public class EffectPreset
    {
        public string Name { get; }

        public EffectPreset(string name)
        {
            Name = name;
        }
    }

    public class PlugInNode : IEnumerable<PlugInNode>
    {
        private readonly List<PlugInNode> children;
        private readonly XElement source;
        private int presetIndex = 0;

        public string Name { get; }

        public string UniqueID { get; }

        public string Info { get; }

        /// <summary>
        /// Null when the plug-in declares no group.
        /// </summary>
        public string Group { get; }

        public bool IsOFX { get; }

        public bool IsFixedSize { get; }

        public List<EffectPreset> Presets { get; }

        public int QuickPresetCount
        {
            get { return Presets.Count; }
        }

        /// <summary>
        /// A pool: its children are the given PlugIn elements.
        /// </summary>
        internal PlugInNode(IEnumerable<XElement> plugIns)
        {
            children = plugIns.Select(p => new PlugInNode(p)).ToList();
            Presets = new List<EffectPreset>();
        }

        /// <summary>
        /// One plug-in: attributes Name, UniqueID, Info, Group, OFX and FixedSize, and a Preset
        /// element per preset.
        /// </summary>
        private PlugInNode(XElement plugIn)
        {
            children = new List<PlugInNode>();
            source = plugIn;
            Name = (string)plugIn.Attribute("Name");
            UniqueID = (string)plugIn.Attribute("UniqueID");
            Info = (string)plugIn.Attribute("Info") ?? "";
            Group = (string)plugIn.Attribute("Group");
            IsOFX = (bool?)plugIn.Attribute("OFX") ?? false;
            IsFixedSize = (bool?)plugIn.Attribute("FixedSize") ?? false;
            Presets = plugIn.Elements("Preset").Select(p => new EffectPreset(p.Value)).ToList();
        }

        public string QuickPresetName(int index)
        {
            return Presets[index].Name;
        }

        /// <summary>
        /// Each call gives a node of its own for the plug-in, so the preset that InitPlugin
        /// chooses stays with the caller that chose it.
        /// </summary>
        public PlugInNode FindChildByUniqueID(string uniqueID)
        {
            PlugInNode child = children.FirstOrDefault(c => c.UniqueID == uniqueID);
            return child == null ? null : new PlugInNode(child.source);
        }

        /// <summary>
        /// Chooses the preset that the next AnimatePlugin calls draw.
        /// </summary>
        public void InitPlugin(int presetIndex, int poolType)
        {
            this.presetIndex = presetIndex;
        }

        public bool CanAnimate()
        {
            return true;
        }

        /// <summary>
        /// Fills the 32-bit cx×cy buffer: the preset's second colour sweeps over its first from
        /// the left up to the amount (0 to 1), and mixBtoA swaps the two colours. A buffer of -1
        /// asks only for the preset to be prepared, so nothing is written.
        /// </summary>
        public void AnimatePlugin(double amount, IntPtr buffer, int cx, int cy, bool mixBtoA)
        {
            if (buffer == new IntPtr(-1))
            {
                return;
            }

            int seed = UniqueID.Aggregate(presetIndex * 131, (hash, c) => hash * 31 + c);
            int colorA = unchecked((int)0xFF000000) | (seed & 0x00FFFFFF);
            int colorB = unchecked((int)0xFF000000) | (~seed & 0x00FFFFFF);
            if (mixBtoA)
            {
                int swap = colorA;
                colorA = colorB;
                colorB = swap;
            }

            int edge = (int)(Math.Max(0.0, Math.Min(1.0, amount)) * cx);
            int[] pixels = new int[cx * cy];
            for (int y = 0; y < cy; y++)
            {
                for (int x = 0; x < cx; x++)
                {
                    pixels[y * cx + x] = x < edge ? colorB : colorA;
                }
            }
            Marshal.Copy(pixels, 0, buffer, pixels.Length);
        }

        public IEnumerator<PlugInNode> GetEnumerator()
        {
            return children.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
