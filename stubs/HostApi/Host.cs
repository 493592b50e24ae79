// Stand-in for the host editor's API: the dock view a panel is docked in, the edition check, a
// window query and the settings file that keeps the favourites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Xml.Linq;

namespace ScriptPortal.Vegas
{
    public class DockableControl
    {
        public event EventHandler SetFocusHandler;

        public event EventHandler KillFocusHandler;

        /// <summary>
        /// The window the view is docked in, or null before it has one.
        /// </summary>
        public WindowInteropHelper ParentWindow { get; set; }

        public void RaiseSetFocus()
        {
            SetFocusHandler?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseKillFocus()
        {
            KillFocusHandler?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The host's edition check. The stand-in recognises no edition.
    /// </summary>
    public static class Appgrade
    {
        public static bool IsVegasPro()
        {
            return false;
        }

        public static bool IsVMSPE()
        {
            return false;
        }

        public static bool IsVMSHD()
        {
            return false;
        }
    }

    public static class MS
    {
        [DllImport("user32", EntryPoint = "IsWindowVisible")]
        public static extern bool IsWindowVisible(IntPtr hWnd);
    }

    public class StringListSetting
    {
        public string Name { get; }

        public List<string> Value { get; } = new List<string>();

        public StringListSetting(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Named string lists kept in the XML file SettingsFile.
    /// </summary>
    public class XmlSettings
    {
        private readonly Dictionary<string, List<string>> lists = new Dictionary<string, List<string>>();

        public string SettingsFile { get; set; }

        /// <summary>
        /// Throws when the file is missing or unreadable.
        /// </summary>
        public void Load()
        {
            XElement root = XDocument.Load(SettingsFile).Root;
            lists.Clear();
            foreach (XElement list in root.Elements("StringList"))
            {
                lists[(string)list.Attribute("Name")] = list.Elements("Item").Select(i => i.Value).ToList();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            XElement root = new XElement("Settings", lists.Select(l => new XElement("StringList", new XAttribute("Name", l.Key), l.Value.Select(v => new XElement("Item", v)))));
            new XDocument(root).Save(SettingsFile);
        }

        /// <summary>
        /// Fills the setting's Value from the list of its name; false when there is none.
        /// </summary>
        public bool GetSetting(StringListSetting setting)
        {
            List<string> values;
            if (!lists.TryGetValue(setting.Name, out values))
            {
                return false;
            }
            setting.Value.Clear();
            setting.Value.AddRange(values);
            return true;
        }

        public void SetSetting(StringListSetting setting)
        {
            lists[setting.Name] = new List<string>(setting.Value);
        }
    }
}
