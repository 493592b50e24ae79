using System.Windows;
using System.Windows.Controls.Primitives;

namespace ScriptPortal.Vegas.TransitionWPF
{
    /// <summary>
    /// A plug-in in a panel's plug-in list, checked while its presets are shown.
    /// </summary>
    public class PluginButton : ToggleButton
    {
        public static readonly DependencyProperty IsFavoritedProperty = DependencyProperty.Register("IsFavorited", typeof(bool), typeof(PluginButton), new FrameworkPropertyMetadata(false));

        private PlugInNode node = null;

        public string UniqueID { get; set; }

        public string Group { get; set; }

        public bool IsFavorited
        {
            get { return (bool)this.GetValue(IsFavoritedProperty); }
            set { this.SetValue(IsFavoritedProperty, value); }
        }

        public PluginButton()
        {
        }

        /// <summary>
        /// A copy for another list. It carries no event handler; the caller attaches Click.
        /// </summary>
        public PluginButton(PluginButton button)
        {
            Content = button.Content;
            Name = button.Name;
            Group = button.Group;
            UniqueID = button.UniqueID;
            node = button.node;
            IsFavorited = button.IsFavorited;
            IsChecked = button.IsChecked;
        }

        public void SetNode(PlugInNode plugInNode)
        {
            node = plugInNode;
        }

        public PlugInNode GetNode()
        {
            return node;
        }
    }
}
