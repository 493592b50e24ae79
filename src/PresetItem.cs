using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace ScriptPortal.Vegas.TransitionWPF
{
    /// <summary>
    /// A preset in a panel's preset list. The thumbnail is replaced once it is rendered, after the
    /// item is shown, so it raises PropertyChanged.
    /// </summary>
    public class PresetItem : INotifyPropertyChanged
    {
        private BitmapImage thumbnail = null;

        public event PropertyChangedEventHandler PropertyChanged;

        public string PresetName { get; set; }

        public string PlugInName { get; set; }

        public string PlugInUniqueID { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// Null until the thumbnail has been rendered.
        /// </summary>
        public PlugInNode PlugIn { get; set; }

        public BitmapImage Thumbnail
        {
            get
            {
                return thumbnail;
            }
            set
            {
                thumbnail = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Thumbnail"));
            }
        }
    }
}
