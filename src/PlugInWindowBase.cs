/*
 * Hosts a plugin browser inside a dockable view of the host application. It lists plugins as
 * toggle buttons, shows the quick presets of the clicked plugin with rendered thumbnails, animates
 * the thumbnail under the mouse or in the selection, and stores favorites per plugin pool in a
 * settings file. Fill_AllPlugIns and Create_PluginList build the buttons, and PluginButton_Click
 * fills itemSource and queues thumbnail renders on the Dispatcher. Each queued operation is kept
 * in asyncOperations so CancelPendingThumbRequest can abort it. A one-shot timer drives the
 * animation by posting frame updates back to the UI thread. SetupBitmap must run before any
 * rendering, because cx and cy start at 0 and a zero-size bitmap cannot be created.
 */
using ScriptPortal.MediaSoftware.Skins;
using ScriptPortal.Vegas;
using ScriptPortal.Vegas.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace ScriptPortal.Vegas.TransitionWPF
{
    /// <summary>
    /// Derived windows supply DoSearch, the one-argument ThumbnailGenerator and the favorites and
    /// toggle hooks. This class keeps the shared state that links preset lists, thumbnails, drag
    /// start and animation.
    /// </summary>
    public class PlugInWindowBase : UserControl, INotifyPropertyChanged
    {
        // Shell object properties
        [DllImport("shell32", EntryPoint = "SHGetFileInfo")]
        private static extern int SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint flags);

        /// <summary>
        /// GetIcon calls this after turning the icon into a BitmapSource, releasing the icon handle
        /// that SHGetFileInfo returns when SHGFI_ICON is set.
        /// </summary>
        [DllImport("user32", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Sequential layout with fixed-length in-place character buffers of 260 and 80, so
        /// Marshal.SizeOf gives the byte size SHGetFileInfo expects in cbFileInfo; GetIcon reads
        /// only hIcon from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        // Attributes
        private const UInt32 FILE_ATTRIBUTE_READONLY = 0x00000001;
        /// <summary>
        /// Passed as dwFileAttributes, these matter only together with SHGFI_USEFILEATTRIBUTES,
        /// where the shell takes the attributes from here instead of from the file on disk; GetIcon
        /// combines NORMAL with DIRECTORY when asked.
        /// </summary>
        private const UInt32 FILE_ATTRIBUTE_HIDDEN = 0x00000002;
        private const UInt32 FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        private const UInt32 FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const UInt32 FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        private const UInt32 FILE_ATTRIBUTE_DEVICE = 0x00000040;
        private const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const UInt32 FILE_ATTRIBUTE_TEMPORARY = 0x00000100;
        private const UInt32 FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
        private const UInt32 FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const UInt32 FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
        private const UInt32 FILE_ATTRIBUTE_OFFLINE = 0x00001000;
        private const UInt32 FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000;
        private const UInt32 FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;
        private const UInt32 FILE_ATTRIBUTE_VIRTUAL = 0x00010000;


        // Flags
        private const uint SHGFI_ICON = 0x000000100;     // get icon
        /// <summary>
        /// GetIcon ORs SHGFI_ICON with SHGFI_USEFILEATTRIBUTES and optionally SHGFI_SMALLICON;
        /// SHGFI_LARGEICON is zero, so a large icon is what comes back whenever the small flag is
        /// absent.
        /// </summary>
        private const uint SHGFI_DISPLAYNAME = 0x000000200;     // get display name
        private const uint SHGFI_TYPENAME = 0x000000400;     // get type name
        private const uint SHGFI_ATTRIBUTES = 0x000000800;     // get attributes
        private const uint SHGFI_ICONLOCATION = 0x000001000;     // get icon location
        private const uint SHGFI_EXETYPE = 0x000002000;     // return exe type
        private const uint SHGFI_SYSICONINDEX = 0x000004000;     // get system icon index
        private const uint SHGFI_LINKOVERLAY = 0x000008000;     // put a link overlay on icon
        private const uint SHGFI_SELECTED = 0x000010000;     // show icon in selected state
        private const uint SHGFI_ATTR_SPECIFIED = 0x000020000;     // get only specified attributes
        private const uint SHGFI_LARGEICON = 0x000000000;     // get large icon
        private const uint SHGFI_SMALLICON = 0x000000001;     // get small icon
        private const uint SHGFI_OPENICON = 0x000000002;     // get open icon
        private const uint SHGFI_SHELLICONSIZE = 0x000000004;     // get shell size icon
        private const uint SHGFI_PIDL = 0x000000008;     // pszPath is a pidl
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;   // use passed dwFileAttribute

        /// <summary>
        /// Default is an empty string; WPF runs the change callback only when the stored value
        /// actually differs, so assigning the same text twice searches once.
        /// </summary>
        public static readonly DependencyProperty SearchFieldTextProperty = DependencyProperty.Register("SearchFieldText", typeof(string), typeof(PlugInWindowBase), new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(SearchFieldText_Changed)));

        /// <summary>
        /// The property is registered on PlugInWindowBase, so obj is always this class or a
        /// subclass and the cast succeeds; the callback only forwards to the virtual DoSearch.
        /// </summary>
        private static void SearchFieldText_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PlugInWindowBase ctrl = obj as PlugInWindowBase;
            ctrl.DoSearch();
        }

        /// <summary>
        /// The text box handlers below assign this, which is the path from typing to DoSearch.
        /// </summary>
        public string SearchFieldText
        {
            get { return this.GetValue(SearchFieldTextProperty) as string; }
            set { this.SetValue(SearchFieldTextProperty, value); }
        }

        /// <summary>
        /// Set only by the three-argument constructor; SplitterWidth and the icon path properties
        /// dereference it, so they throw when the parameterless constructor was used.
        /// </summary>
        protected Vegas myVegas = null;
        protected Project project = null;

        protected List<string> thirdPartyGroups = new List<string>();
        protected List<string> favoritedPlugins = new List<string>();

        /// <summary>
        /// Presets of the plugin loaded last. PluginButton_Click clears and refills it and binds it
        /// to the preset list. Several handlers find entries by preset name read from the visual
        /// tree, so duplicate names always resolve to the first match.
        /// </summary>
        protected ObservableCollection<PresetItem> itemSource = new ObservableCollection<PresetItem>();

        protected List<PluginButton> allPlugIns = new List<PluginButton>();
        protected List<PluginButton> thirdPartyPlugIns = new List<PluginButton>();

        /// <summary>
        /// Recorded with GetPosition(null), relative to the window root, matching what
        /// OutsideDragDistance(Point) measures against.
        /// </summary>
        protected Point m_dragStartPoint;
        /// <summary>
        /// Set on mouse down over a preset or plugin button; AddPresetToSelectedTrack applies the
        /// preset at its Index.
        /// </summary>
        protected PresetItem selectedPresetItem = null;

        /// <summary>
        /// Focus events of this view are subscribed in the constructor and removed again in
        /// Dispose.
        /// </summary>
        private readonly DockableControl parentWPFHolderView;

        /// <summary>
        /// Chooses which favorites file LoadFavorites reads and SaveFavorites later writes.
        /// </summary>
        private readonly VIDEOPLUGINPOOLCONTEXT context;

        /// <summary>
        /// LoadFavorites sets the file path on this object, so SaveFavorites writes to the right
        /// file only after LoadFavorites has run once.
        /// </summary>
        private readonly XmlSettings FavoritesSettings = new XmlSettings();
        private readonly StringListSetting myFavoritesSetting = new StringListSetting("Favorites");

        /// <summary>
        /// UniqueID of the plugin whose presets are loaded. PluginButton_Click rebuilds the preset
        /// list only when the clicked ID differs, so resetting it to an empty string forces the
        /// next click to reload.
        /// </summary>
        protected string lastID = "";
        /// <summary>
        /// True while an input method composition is open; it keeps TextChanged from pushing
        /// half-composed text into the search.
        /// </summary>
        private bool _imeFlag = false;

        /// <summary>
        /// A System.Timers.Timer fires on a pool thread. AutoReset is turned off in the
        /// constructor, so every tick must re-arm the timer itself after the UI-thread update has
        /// run, and ticks never overlap. The const interval can be used here even though it is
        /// declared further down.
        /// </summary>
        private Timer animTimer = new Timer(msAnimTimer); // in milliseconds
        /// <summary>
        /// Frame counter shared by whichever thumbnail is animating; ResetThumbnail puts it back to
        /// 0 on hover or selection changes.
        /// </summary>
        private long ixAnimPos = 0;
        /// <summary>
        /// Frames 0 to 49 are drawn and 50 to 54 hold the last frame. At 55 the direction flips, so
        /// one pass takes 55 ticks, about 1.8 s at 33 ms per tick.
        /// </summary>
        private readonly long cAnimIter = 50; // number of steps to cycle through
        private readonly long cPauseIter = 5; // pause when  reach end of cycle. Then reverse.
        /// <summary>
        /// StackPanels of the hovered and the selected preset; when both are set, the hovered one
        /// is animated.
        /// </summary>
        protected object animObjectMouseHover = null;
        protected object animObjectSel = null;
        /// <summary>
        /// Passed to AnimatePlugin and flipped after each pass plus pause, so the preview plays
        /// forward and then back.
        /// </summary>
        private bool mixBtoA = false;
        private const double msAnimTimer = 33.0;
        /// <summary>
        /// Kept by the focus handlers; OnTimedEvent posts frames only while focused or while a
        /// preset is hovered.
        /// </summary>
        private bool hasFocus = false;

        /// <summary>
        /// Pixel size of rendered thumbnails, set by SetupBitmap; both stay 0 until it runs.
        /// </summary>
        protected int cx = 0, cy = 0;

        /// <summary>
        /// SetupBitmap creates bmp and sets pixelFormat and rectangle to the same cx by cy size.
        /// </summary>
        protected System.Drawing.Bitmap bmp;
        protected BitmapData bmpData;
        protected PixelFormat pixelFormat;
        protected System.Drawing.Rectangle rectangle;

        /// <summary>
        /// Toggled by the filter button handlers and cleared when the popup closes; it decides
        /// whether a press is swallowed.
        /// </summary>
        private bool pupDataOpen = false;

        /// <summary>
        /// Every thumbnail request and deferred preset selection queued on the Dispatcher is
        /// recorded here, so CancelPendingThumbRequest can abort the ones not yet run. Finished
        /// operations stay until the next cancel pass removes them.
        /// </summary>
        protected List<System.Windows.Threading.DispatcherOperation> asyncOperations = new List<System.Windows.Threading.DispatcherOperation>();

        #region Properties

        /// <summary>
        /// These brushes are plain auto properties without change notification; InitSkins fills
        /// them from the host skin, so bindings see only values set before they first read them.
        /// </summary>
        public Brush ColorBG { get; set; }

        public Brush ColorD { get; set; }

        public Brush ColorM { get; set; }

        public Brush ColorL { get; set; }

        public Brush ColorEdge { get; set; }

        public Brush ColorHover { get; set; }

        public Brush ColorFocus { get; set; }

        public Brush ColorText { get; set; }

        public Brush ColorTextGrey { get; set; }

        public Brush NormalColor { get; set; }

        public Brush HoverColor { get; set; }

        public Brush PressColor { get; set; }

        public Brush TextColor { get; set; }

        public Brush SelectedColor { get; set; }

        public Brush HighlightTextColor { get; set; }

        public Brush GrayTextColor { get; set; }

        public Brush BorderLineColor { get; set; }

        public Brush BackgroundColor { get; set; }

        /// <summary>
        /// Copies the alpha, red, green and blue bytes one to one, with no colour-space change.
        /// </summary>
        private System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Host splitter width in unscaled units; the int cast truncates, e.g. 9 at scale 2.0 gives
        /// 4.5 and returns 4.
        /// </summary>
        public int SplitterWidth
        {
            get
            {
                return (int)(myVegas.UIGetSplitterWidth() / myVegas.UIScaleFactor());
            }
        }

        /// <summary>
        /// Theme and scale are read on every get. A dark theme at scale 1.5 yields
        /// FavoriteOn_2x_dark.png, and exactly 2.0 still gets the 2x image because the test is
        /// strictly greater.
        /// </summary>
        public string FavoriteOnIcon
        {
            get
            {
                string iconPath;
                if (myVegas.UIIsLiteInterface())
                {
                    // Scale above 2 picks the 4x image, above 1 the 2x image, otherwise the 1x
                    // image.
                    iconPath = myVegas.UIScaleFactor() > 2 ? "Resources/FavoriteOn_4x_lite.png" : myVegas.UIScaleFactor() > 1 ? "Resources/FavoriteOn_2x_lite.png" : "Resources/FavoriteOn_lite.png";
                }
                else
                {
                    iconPath = myVegas.UIScaleFactor() > 2 ? "Resources/FavoriteOn_4x_dark.png" : myVegas.UIScaleFactor() > 1 ? "Resources/FavoriteOn_2x_dark.png" : "Resources/FavoriteOn_dark.png";
                }
                return iconPath;
            }
        }

        /// <summary>
        /// Same selection as FavoriteOnIcon; a lite theme at scale 1.0 returns
        /// FavoriteOff_lite.png.
        /// </summary>
        public string FavoriteOffIcon
        {
            get
            {
                string iconPath;
                if (myVegas.UIIsLiteInterface())
                {
                    iconPath = myVegas.UIScaleFactor() > 2 ? "Resources/FavoriteOff_4x_lite.png" : myVegas.UIScaleFactor() > 1 ? "Resources/FavoriteOff_2x_lite.png" : "Resources/FavoriteOff_lite.png";
                }
                else
                {
                    iconPath = myVegas.UIScaleFactor() > 2 ? "Resources/FavoriteOff_4x_dark.png" : myVegas.UIScaleFactor() > 1 ? "Resources/FavoriteOff_2x_dark.png" : "Resources/FavoriteOff_dark.png";
                }
                return iconPath;
            }
        }

        /// <summary>
        /// Same theme and scale buckets; a dark theme at scale 3.0 yields SearchIcon_4x_dark.png.
        /// </summary>
        public string SearchIcon
        {
            get
            {
                string iconPath;
                if (myVegas.UIIsLiteInterface())
                {
                    iconPath = myVegas.UIScaleFactor() > 2 ? "Resources/SearchIcon_4x_lite.png" : myVegas.UIScaleFactor() > 1 ? "Resources/SearchIcon_2x_lite.png" : "Resources/SearchIcon_lite.png";
                }
                else
                {
                    iconPath = myVegas.UIScaleFactor() > 2 ? "Resources/SearchIcon_4x_dark.png" : myVegas.UIScaleFactor() > 1 ? "Resources/SearchIcon_2x_dark.png" : "Resources/SearchIcon_dark.png";
                }
                return iconPath;
            }
        }

        /// <summary>
        /// Builds two brush sets from the current skin colours and publishes the second set into
        /// this control's Resources under fixed keys for the XAML to look up. It must run before
        /// those keys are resolved. A static lookup made earlier does not see the brushes.
        /// </summary>
        protected void InitSkins()
        {
            BackgroundColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlLightLight));
            NormalColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlLight));
            HoverColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlDark));
            PressColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlDarkDark));
            TextColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.Highlight));
            HighlightTextColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.HighlightText));
            GrayTextColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.GrayText));
            BorderLineColor = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlLightLight));

            // Second palette, ordered from darkest (ColorBG) through ColorD and ColorM to lightest
            // (ColorL); this set is the one published as resources.
            ColorBG = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlDarkDark));
            ColorD = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlDark));
            ColorM = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlLight));
            ColorL = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlLightLight));
            ColorEdge = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ControlLight));
            ColorHover = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ButtonHighlight));
            ColorFocus = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.HighlightText));
            ColorText = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.ButtonText));
            ColorTextGrey = new SolidColorBrush(GetWPFColor(ScriptPortal.MediaSoftware.Skins.Skins.Colors.GrayText));

            // The keys HoverColor, FocusColor and TextColor hold ColorHover, ColorFocus and
            // ColorText, not the same-named properties above, so XAML using these keys gets the
            // second palette.
            Resources["ColorBG"] = ColorBG;
            Resources["ColorD"] = ColorD;
            Resources["ColorM"] = ColorM;
            Resources["ColorL"] = ColorL;
            Resources["ColorEdge"] = ColorEdge;
            Resources["HoverColor"] = ColorHover;
            Resources["FocusColor"] = ColorFocus;
            Resources["TextColor"] = ColorText;
            Resources["TextColorGrey"] = ColorTextGrey;

            // The scrollbar keys reuse the same brush instances; changing one brush object changes
            // every key that shares it.
            Resources["ScrollbarColor"] = ColorL;
            Resources["ScrollbarHoverColor"] = ColorHover;
            Resources["ScrollbarBackgroundColor"] = ColorD;
            Resources["ScrollbarForegroundColor"] = ColorD;
            Resources["ScrollArrowColor"] = ColorText;
        }

        #endregion Properties

        // Common constructor to be used by derived classes and this class
        public PlugInWindowBase()
        {
        }

        /// <summary>
        /// The parameterless constructor leaves the host, project and view null and never attaches
        /// the timer handler, so only this constructor gives a working window.
        /// </summary>
        public PlugInWindowBase(Vegas vegas, DockableControl view, VIDEOPLUGINPOOLCONTEXT context)
        {
            myVegas = vegas;
            project = myVegas.Project;
            parentWPFHolderView = view;
            // Dispose removes these with newly created delegates; that works because delegate
            // equality compares target and method.
            parentWPFHolderView.SetFocusHandler += new EventHandler(this.OnSetFocusHandler);
            parentWPFHolderView.KillFocusHandler += new EventHandler(this.OnKillFocusHandler);
            this.context = context;
            // Elapsed runs on a pool thread, which is why OnTimedEvent only posts its work to the
            // Dispatcher instead of touching controls.
            animTimer.Elapsed += new ElapsedEventHandler((sender, e) => OnTimedEvent(sender, e));
            animTimer.AutoReset = false;
        }

        /// <summary>
        /// On regaining focus the animation timer restarts. Every preset whose thumbnail was never
        /// generated is queued again through the one-argument ThumbnailGenerator at Input priority.
        /// </summary>
        protected void OnSetFocusHandler(object sender, EventArgs args)
        {
            hasFocus = true;
            if (animTimer != null)
            {
                animTimer.Enabled = true;
            }

            if (itemSource != null)
            {
                // Cancelling first keeps repeated focus changes from piling up duplicate requests
                // for the same preset.
                CancelPendingThumbRequest();
                foreach (PresetItem presetItem in itemSource)
                {
                    // PlugIn is assigned by the two-argument ThumbnailGenerator, so a null PlugIn
                    // marks a preset whose thumbnail has not been rendered yet.
                    if (presetItem != null && presetItem.PlugIn == null)
                    {
                        asyncOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() => ThumbnailGenerator(presetItem))));
                    }
                }
            }
        }

        /// <summary>
        /// Losing focus always stops the timer. Queued thumbnails are cancelled only when
        /// MS.IsWindowVisible returns false for the parent window's handle, so they keep rendering
        /// while the window is still shown.
        /// </summary>
        protected void OnKillFocusHandler(object sender, EventArgs args)
        {
            hasFocus = false;
            if (animTimer != null)
            {
                animTimer.Enabled = false;
            }

            if (parentWPFHolderView != null && parentWPFHolderView.ParentWindow != null && !MS.IsWindowVisible(parentWPFHolderView.ParentWindow.Handle))
            {
                CancelPendingThumbRequest();
            }
        }

        #region Preview handlers

        /// <summary>
        /// Pushes the box text into SearchFieldText, which runs DoSearch. While a composition is
        /// open this returns early; the composed result reaches the search through
        /// OnPreviewTextInput and the next TextChanged.
        /// </summary>
        protected void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // IME sets the TextComposition events when active
            if (_imeFlag)
            {
                return;
            }

            var textbox = sender as System.Windows.Controls.TextBox;
            SearchFieldText = textbox.Text;
        }

        /// <summary>
        /// Preview input arrives before the new characters are inserted, so the text read here is
        /// the text before this input. The TextChanged that follows, with the flag now cleared,
        /// pushes the updated text.
        /// </summary>
        protected void OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            _imeFlag = false;
            var textbox = sender as System.Windows.Controls.TextBox;
            SearchFieldText = textbox.Text;
        }

        /// <summary>
        /// A non-empty composition string at start means an input method is composing, so the flag
        /// is set and TextChanged pauses.
        /// </summary>
        protected void OnPreviewTextInputStart(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // IME is active
            if (e.TextComposition.CompositionText.Length != 0)
            {
                _imeFlag = true;
                return;
            }

            _imeFlag = false;
        }

        /// <summary>
        /// An empty composition string on update means the composition ended or was cancelled, so
        /// searching resumes.
        /// </summary>
        protected void OnPreviewTextInputUpdate(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Composition complete
            if (e.TextComposition.CompositionText.Length == 0)
            {
                _imeFlag = false;
            }
        }

        #endregion Preview handlers

        /// <summary>
        /// Exact, case-sensitive match against a fixed list rebuilt on every call; presets of
        /// listed IDs always render at Background priority in PluginButton_Click.
        /// </summary>
        internal bool IsNotSlowPlugin(string pluginID)
        {
            List<string> slow_ids = new List<string>() { "{Svfx:de.magix:Colorization}", "{Svfx:de.magix:StyleTransfer}", "{Svfx:de.magix:Upscale}", "{Svfx:de.magix:MotionBlur}" };

            return !slow_ids.Contains(pluginID);
        }

        #region Helper Functions

        /// <summary>
        /// Selects the clicked plugin button and, when it is a different plugin, reloads its quick
        /// presets into itemSource with placeholder thumbnails. It then queues a real render for
        /// each preset. With a search text it also queues selection of the first preset whose name
        /// contains it.
        /// </summary>
        protected void PluginButton_Click(System.Windows.Controls.TextBlock m_Info, object sender, VIDEOPLUGINPOOLCONTEXT pluginType, System.Windows.Controls.ListView presetListView, System.Windows.Controls.ListView pluginListView, string searchText = null)
        {
            PluginButton button = sender as PluginButton;
            string key = button.UniqueID;

            // Renders queued for the previous plugin would fill items that are about to be
            // cleared, so they are aborted first.
            if (lastID != key)
            {
                CancelPendingThumbRequest();
            }
            // Leaves exactly the buttons whose UniqueID equals the key checked, and makes the
            // matching one the list's selected item.
            foreach (PluginButton b in pluginListView.Items)
            {
                // First uncheck all buttons
                b.IsChecked = key == b.UniqueID;
                if ((bool)b.IsChecked)
                {
                    pluginListView.SelectedItem = b;
                }
            }

            // Clicking the plugin that is already loaded keeps its presets and rendered thumbnails
            // and skips straight to the search selection.
            if (lastID != key)
            {
                // Both animation targets belong to the old preset list and are dropped before it
                // is cleared.
                animObjectMouseHover = null;
                animObjectSel = null;

                lastID = key;
                itemSource.Clear();
                PlugInNode plugin = null;
                // The default label sits with the VideoFX case, so any unlisted pool value
                // searches the video effects.
                switch (pluginType)
                {
                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS:
                        plugin = myVegas.Transitions.FindChildByUniqueID(key);
                        break;

                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_VIDEOFX:
                    default:
                        plugin = myVegas.VideoFX.FindChildByUniqueID(key);
                        break;

                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_GENERATORS:
                        plugin = myVegas.Generators.FindChildByUniqueID(key);
                        break;

                    case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_COMPOSITORS:
                        plugin = myVegas.VideoCompositeFX.FindChildByUniqueID(key);
                        break;
                }

                // An exception anywhere in loading ends it silently; presets added before it stay
                // in itemSource.
                try
                {
                    if (plugin != null)
                    {
                        m_Info.Text = plugin.Info;

                        // The placeholder is the shell icon for a path ending in .mp4. With
                        // SHGFI_USEFILEATTRIBUTES the file need not exist. One image is shared by
                        // every preset until its own render replaces it.
                        BitmapImage logo = null;
                        BitmapSource source = GetIcon(@"C:\blah.mp4", false, false);
                        if (source != null)
                        {
                            PixelFormat pxformat = PixelFormat.Format32bppRgb;
                            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(cx, cy, pxformat))
                            {
                                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, cx, cy);
                                BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, pxformat);
                                // Int32Rect.Empty copies the whole icon into a buffer of Height
                                // times Stride bytes. At cx 100 that is 400 by 60, 24000 bytes,
                                // and the icon rows land at the start of each bitmap row.
                                source.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
                                bitmap.UnlockBits(data);
                                logo = Bitmap2BitmapImage(bitmap);
                            }
                        }

                        for (int i = 0; i < plugin.QuickPresetCount; i++)
                        {
                            PresetItem item = new PresetItem
                            {
                                PresetName = plugin.QuickPresetName(i),
                                PlugInName = key,
                                PlugInUniqueID = key,
                                Index = i,
                                Thumbnail = logo
                            };
                            // The first 12 presets of a plugin not on the slow list render at
                            // Input priority and the rest at Background. With 20 presets, 0 to 11
                            // come first and 12 to 19 later; every preset of a slow plugin waits
                            // at Background.
                            var priority = IsNotSlowPlugin(key) && i < 12 ? DispatcherPriority.Input : DispatcherPriority.Background;
                            // item is a fresh local in each iteration, so each queued lambda
                            // renders its own preset.
                            asyncOperations.Add(Dispatcher.BeginInvoke(priority, new System.Action(() => ThumbnailGenerator(item, pluginType))));
                            itemSource.Add(item);
                        }
                    }

                    // Reassigned to the same collection each time; its change notifications keep
                    // the list view in step as items are added.
                    presetListView.ItemsSource = itemSource;
                }
                catch (Exception)
                {
                }
            }

            // The selection is deferred through the Dispatcher and tracked like thumbnail
            // requests, so a later cancel also drops it. Index 0 is selected first, so a search
            // with no matching name still selects the first preset.
            if (!string.IsNullOrEmpty(searchText) && presetListView.Items.Count > 0)
            {
                asyncOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
                {
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        presetListView.SelectedIndex = 0;
                        for (int i = 0; i < presetListView.Items.Count; i++)
                        {
                            PresetItem pi = presetListView.Items[i] as PresetItem;
                            // Case-insensitive substring test: a search for blur matches a preset
                            // named Soft Blur.
                            if (pi.PresetName.ToLowerInvariant().Contains(searchText.ToLowerInvariant()))
                            {
                                presetListView.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                })));
            }
        }

        /// <summary>
        /// Looks up the plugin node for the pool and stores it on the preset, which marks it as
        /// generated. It initialises that node at the preset's index and renders one frame at
        /// amount into a cx by cy ARGB bitmap, which becomes the preset's Thumbnail.
        /// </summary>
        protected void ThumbnailGenerator(PresetItem presetItem, VIDEOPLUGINPOOLCONTEXT pluginType, string message = "")
        {
            double amount = 0.5;
            switch (pluginType)
            {
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_COMPOSITORS:
                    presetItem.PlugIn = myVegas.VideoCompositeFX.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_VIDEOFX:
                    presetItem.PlugIn = myVegas.VideoFX.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    // Only video effects take the render position from a percent preference;
                    // amount is a double, so 75 becomes 0.75, while the other pools stay at 0.5.
                    amount = myVegas.GetPreference(TPreferenceIntType.VideoPluginBrowserAmountDuringPreview);
                    amount = amount / 100;
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_GENERATORS:
                    presetItem.PlugIn = myVegas.Generators.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS:
                    presetItem.PlugIn = myVegas.Transitions.FindChildByUniqueID(presetItem.PlugInUniqueID);
                    break;

                // An unknown pool returns before PlugIn is assigned, so the preset stays eligible
                // for later generation.
                default:
                    return;
            }

            PixelFormat pxformat = PixelFormat.Format32bppArgb;
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(cx, cy, pxformat))
            {
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, cx, cy);
                BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, pxformat);
                // The plugin writes straight into the locked pixel buffer through Scan0, so
                // rendering must happen between LockBits and UnlockBits; false keeps the forward
                // mix for the still thumbnail.
                presetItem.PlugIn.InitPlugin(presetItem.Index, (int)pluginType);
                presetItem.PlugIn.AnimatePlugin(amount, data.Scan0, cx, cy, false);
                bitmap.UnlockBits(data);
                // The conversion encodes the bitmap into a separate image, which lets the using
                // block dispose the GDI bitmap right after.
                presetItem.Thumbnail = Bitmap2BitmapImage(bitmap);
            }
        }

        /// <summary>
        /// Sets IsFavorited on the first button with the given ID and does nothing when the
        /// collection has none.
        /// </summary>
        protected void SyncList(ObservableCollection<PluginButton> listPluginButtons, string uniqueID, bool isFavorited)
        {
            if (!listPluginButtons.Any(plugin => plugin.UniqueID.Equals(uniqueID)))
            {
                return;
            }
            PluginButton pluginButton = listPluginButtons.First(plugin => plugin.UniqueID.Equals(uniqueID));

            if (pluginButton != null)
            {
                pluginButton.IsFavorited = isFavorited;
            }
        }

        /// <summary>
        /// Builds buttons for the listed IDs, in list order, that exist in the dictionary. Each
        /// one's group is also written into slot 1 of the shared dictionary entry, so entries need
        /// at least two slots. Unknown IDs and per-ID exceptions are skipped without stopping the
        /// loop.
        /// </summary>
        protected void Create_PluginList(System.Windows.RoutedEventHandler clickEvent, Dictionary<string, string[]> allPluginsDictionary, List<string> listPluginID, string groupName, string buttonExtensionName, ref ObservableCollection<PluginButton> listPluginButtons)
        {
            int index = 0;

            foreach (string ID in listPluginID)
            {
                try
                {
                    if (allPluginsDictionary.ContainsKey(ID))
                    {

                        PluginButton button = new PluginButton();
                        button.Group = groupName;
                        allPluginsDictionary[ID][1] = groupName;
                        // Drops VEGAS and collapses doubled spaces: VEGAS Soft Blur gives Soft
                        // Blur, and Foo VEGAS Bar gives Foo Bar.
                        button.Content = allPluginsDictionary[ID][0].Replace("VEGAS", "").Replace("  "," ").Trim();
                        // The running index counts only created buttons, so a prefix of Fav gives
                        // Fav0, Fav1 and so on with no gaps.
                        button.Name = buttonExtensionName + (index++).ToString();
                        button.UniqueID = ID;
                        button.Click += clickEvent;
                        listPluginButtons.Add(button);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        /// <summary>
        /// Builds one button per usable node of root into the full list. OFX nodes outside the
        /// VEGAS group also get a copy in the third-party list, and their groups are recorded once
        /// each in first-seen order. Names are registered in the shared dictionary as a Name and
        /// empty Group pair.
        /// </summary>
        protected void Fill_AllPlugIns(System.Windows.RoutedEventHandler clickEvent, Dictionary<string, string[]> allPluginsDictionary, ref ObservableCollection<PluginButton> listPluginButtonsAll, ref ObservableCollection<PluginButton> listPluginButtonsThirdParty, ref ObservableCollection<string> listThirdPartyGroups, PlugInNode root)
        {
            // Sorting ignores the VEGAS word, so VEGAS Glow sorts under G among third-party names.
            List<PlugInNode> sortedPlugInList = root.OrderBy(si => si.Name.Replace("VEGAS", "")).ToList();

            for (int i = 0; i < sortedPlugInList.Count; i++)
            {
                PlugInNode plugin = sortedPlugInList[i];
                if (plugin.UniqueID == "{Svfx:com.vegascreativesoftware:colorgrading}")    // Hidden as internal only
                {
                    continue;
                }
                if (!Appgrade.IsVegasPro()) // Hide plugs from MS
                {
                    if (plugin.UniqueID == "{56122D6B-4FD1-481A-8700-3F79603E2D1C}" ||
                        plugin.UniqueID == "{929DBBC0-641E-4887-BB4E-1A0CC2697101}" ||
                        plugin.UniqueID == "{0065ED0E-1232-42BF-A455-133867EE9A4A}" ||
                        plugin.UniqueID == "{Svfx:com.sonycreativesoftware:smart_upscale}" ||
                        plugin.UniqueID == "{Svfx:com.sonycreativesoftware:smart_zoom}")
                    {
                        continue;
                    }
                }

                // Fixed-size plugins never get a button.
                if (plugin.IsFixedSize)
                {
                    continue;
                }

                // The first registration of an ID wins; a later node with the same ID does not
                // update the stored name.
                if (!allPluginsDictionary.ContainsKey(plugin.UniqueID))
                {
                    allPluginsDictionary.Add(plugin.UniqueID, new string[] { plugin.Name, "" });// Name, Group
                }

                PluginButton button = new PluginButton();
                // VEGAS names drop the VEGAS prefix and its space, e.g. VEGAS Glow shows Glow;
                // every other name is kept whole in the ThirdParty group. The index i counts
                // skipped nodes too, so button names can have gaps.
                if (plugin.Name.Contains("VEGAS"))
                {
                    try
                    {
                        button.Group = "VEGAS";
                        button.Content = plugin.Name.Replace("VEGAS ", "");
                        button.Name = "PluginsAllButton" + i.ToString();
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    button.Group = "ThirdParty";
                    button.Content = plugin.Name;
                    button.Name = "PluginsAllButton" + i.ToString();
                }

                button.SetNode(plugin);
                button.UniqueID = plugin.UniqueID;
                button.Click += clickEvent;
                listPluginButtonsAll.Add(button);

                // Without a group, the first word of the name is used, so Acme Glow falls in group
                // Acme.
                if (plugin.IsOFX)
                {
                    string group = "";
                    if (plugin.Group == null)
                    {
                        string[] words = plugin.Name.Split(' ');
                        group = words.Length > 0 ? words[0].Trim() : "Unknown";
                    }
                    else
                    {
                        group = plugin.Group;
                    }

                    if (!group.Contains("VEGAS"))
                    {
                        // This also changes the group of the button already in the full list; the
                        // third-party list gets its own copy, with its own Click handler.
                        button.Group = group;
                        PluginButton thirdPartyButton = new PluginButton(button);
                        thirdPartyButton.Click += clickEvent;
                        listPluginButtonsThirdParty.Add(thirdPartyButton);

                        // The group list holds each name once, in the order groups first appear in
                        // the sorted plugins.
                        if (!listThirdPartyGroups.Contains(group))
                        {
                            listThirdPartyGroups.Add(group);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// The render size follows the host scale in three buckets and keeps a 5:3 shape. Scale 1.0
        /// gives 100 by 60, 1.5 gives 200 by 120, and 2.5 gives 400 by 240.
        /// </summary>
        protected void SetupBitmap()
        {
            double ratio = 1.0;
            Vegas.COM.GetScaleFactor(out ratio);
            cx = 100 * (ratio > 2.0 ? 4 : ratio > 1.0 ? 2 : 1);
            cy = 60 * (ratio > 2.0 ? 4 : ratio > 1.0 ? 2 : 1);
            pixelFormat = PixelFormat.Format32bppArgb;
            bmp = new System.Drawing.Bitmap(cx, cy, pixelFormat);
            rectangle = new System.Drawing.Rectangle(0, 0, cx, cy);
        }
        
        /// <summary>
        /// Reads favorites from a per-edition, per-pool settings file under the roaming application
        /// data folder. Each stored ID is resolved against the full button list; a hit checks the
        /// original and appends a copy to the returned list, in stored order. IDs with no button
        /// are dropped, and a missing file or setting yields an empty list.
        /// </summary>
        protected ObservableCollection<PluginButton> LoadFavorites(ObservableCollection<PluginButton> listPluginButtonsAll)
        {
            ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();

            string userSettingsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            userSettingsPath = Path.Combine(userSettingsPath, "VEGAS");

            if (Appgrade.IsVegasPro())
            {
                userSettingsPath = Path.Combine(userSettingsPath, "VEGAS Pro");
            }
            else if (Appgrade.IsVMSPE())
            {
                userSettingsPath = Path.Combine(userSettingsPath, "Movie Studio Platinum");
            }
            else
            {
                userSettingsPath = Path.Combine(userSettingsPath, "Movie Studio");
            }

            userSettingsPath = Path.Combine(userSettingsPath, "Favorite PlugIns");

            // A pool value outside these four cases leaves the path at the Favorite PlugIns folder
            // itself.
            switch (context)
            {
                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS:
                    userSettingsPath = Path.Combine(userSettingsPath, "FavoritedTransitions.settings");
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_VIDEOFX:
                    userSettingsPath = Path.Combine(userSettingsPath, "FavoritedVideoFX.settings");
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_GENERATORS:
                    userSettingsPath = Path.Combine(userSettingsPath, "FavoritedGenerators.settings");
                    break;

                case VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_COMPOSITORS:
                    userSettingsPath = Path.Combine(userSettingsPath, "FavoritedCompositors.settings");
                    break;
            }

            FavoritesSettings.SettingsFile = userSettingsPath;

            try
            {
                // Load failures such as a missing file are ignored, leaving whatever the settings
                // object held before.
                FavoritesSettings.Load();
            }
            catch (Exception)
            {
                // No file found
            }

            if (FavoritesSettings.GetSetting(myFavoritesSetting))
            {
                foreach (string favoriteUniqueID in myFavoritesSetting.Value)
                {
                    try
                    {
                        PluginButton pluginButton = listPluginButtonsAll.FirstOrDefault(plugin => plugin.UniqueID.Equals(favoriteUniqueID));
                        if (pluginButton != null)
                        {
                            pluginButton.IsChecked = true;
                            listPluginButtonsFavorites.Add(new PluginButton(pluginButton));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return listPluginButtonsFavorites;
        }
        
        /// <summary>
        /// Writes the IDs in the given order as a fresh list that replaces the stored one. It uses
        /// the file path set by LoadFavorites, and save errors are ignored.
        /// </summary>
        public void SaveFavorites(ObservableCollection<PluginButton> listPluginButtonsFavorites)
        {
            StringListSetting favoritesStringList = new StringListSetting("Favorites");
            foreach (PluginButton plugin in listPluginButtonsFavorites)
            {
                favoritesStringList.Value.Add(plugin.UniqueID);
            }

            FavoritesSettings.SetSetting(favoritesStringList);
            try
            {
                FavoritesSettings.Save();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Escape cancels the drag, and holding either the left or the right button keeps it going.
        /// Releasing both drops. The event is marked handled so WPF's default decision does not
        /// override this.
        /// </summary>
        protected void QueryContinueDragHandler(object source, QueryContinueDragEventArgs e)
        {
            e.Handled = true;
            if (e.EscapePressed)
            {
                e.Action = DragAction.Cancel;
            }
            else
            {
                e.Action = DragAction.Drop;
                if ((e.KeyStates & DragDropKeyStates.LeftMouseButton) != 0)
                {
                    e.Action = DragAction.Continue;
                }
                else if ((e.KeyStates & DragDropKeyStates.RightMouseButton) != 0)
                {
                    e.Action = DragAction.Continue;
                }
            }
        }
        
        /// <summary>
        /// True when either axis strictly exceeds the system minimum; with a minimum of 4, a move
        /// of 4 by 1 is not yet a drag but 5 by 0 is.
        /// </summary>
        public static bool OutsideDragDistance(Vector diff)
        {
            return Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance;
        }
        
        /// <summary>
        /// Measures from the current mouse position relative to the window root, so previousPoint
        /// must have been taken the same way, as m_dragStartPoint is.
        /// </summary>
        public static bool OutsideDragDistance(Point previousPoint)
        {
            Point newPoint = Mouse.GetPosition(null);
            Vector diff = previousPoint - newPoint;
            return OutsideDragDistance(diff);
        }
        
        #endregion Helper Functions

        #region Thumbnail Size

        /// <summary>
        /// Default display size is 120 by 72, a 5:3 shape. The setters do not raise
        /// PropertyChanged; OnMouseWheel writes the fields and notifies by itself.
        /// </summary>
        private double m_ThumbnailWidth = 120;

        public double ThumbnailWidth
        {
            get
            {
                return this.m_ThumbnailWidth;
            }
            set
            {
                this.m_ThumbnailWidth = value;
            }
        }

        private double m_ThumbnailHeight = 72;

        public double ThumbnailHeight
        {
            get
            {
                return this.m_ThumbnailHeight;
            }
            set
            {
                this.m_ThumbnailHeight = value;
            }
        }

        /// <summary>
        /// Clamps v into the range, assuming min is not greater than max.
        /// </summary>
        private double Limit(double v, double min, double max)
        {
            if (v < min)
            {
                return min;
            }
            else if (v > max)
            {
                return max;
            }
            else
            {
                return v;
            }
        }

        #endregion Thumbnail Size

        /// <summary>
        /// Runs on every SearchFieldText change; the base class does nothing.
        /// </summary>
        protected virtual void DoSearch()
        {
        }

        /// <summary>
        /// Hides buttons whose text lacks the target, ignoring case; an empty target matches
        /// everything because IndexOf returns 0. All children must be PluginButtons, since the loop
        /// casts each one.
        /// </summary>
        protected void SearchCategory(StackPanel source, string target)
        {
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;
            foreach (PluginButton button in source.Children)
            {
                if (button.Content.ToString().IndexOf(target, comparison) >= 0)
                {
                    button.Visibility = Visibility.Visible;
                }
                else
                {
                    if (button.IsChecked == true)
                    {
                        // Hiding the checked plugin also unloads its presets, and clearing lastID
                        // makes the next click on it reload them.
                        lastID = "";
                        button.IsChecked = false;
                        // The walk assumes a fixed tree: four parents up is the group Grid, and
                        // its child 2 is a ScrollViewer whose content's first child is the preset
                        // ListView. Any other layout makes a cast yield null and the code throws.
                        DependencyObject parent = VisualTreeHelper.GetParent(source);                               // Actual stack panel and the buttons
                        DependencyObject parent2 = VisualTreeHelper.GetParent(parent);                              // Scroll Viewer
                        DependencyObject parent3 = VisualTreeHelper.GetParent(parent2);                             // Grid
                        DependencyObject parent4 = VisualTreeHelper.GetParent(parent3);                             // Group Grid
                        DependencyObject child = VisualTreeHelper.GetChild(parent4, 2);                             // Scroller
                        DependencyObject content = (child as System.Windows.Controls.ScrollViewer).Content as DependencyObject;
                        var presetListView = VisualTreeHelper.GetChild(content, 0) as System.Windows.Controls.ListView;
                        itemSource.Clear();
                        presetListView.ItemsSource = null;

                        // Empties the first Label among the children of the Grid that holds the
                        // tab control.
                        var tabItem = (parent4 as Grid).Parent as TabItem;
                        var tabControl = tabItem.Parent as TabControl;
                        var gParent = tabControl.Parent as Grid;
                        var gdlabels = gParent.Children.OfType<Label>();
                        if (gdlabels.Count() > 0)
                        {
                            gdlabels.ToList()[0].Content = "";
                        }
                    }
                    button.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Both are set by OnTabSelected to the plugin and preset lists of the tab just selected.
        /// </summary>
        public ListView _listViewPlugins { get; set; }

        public ListView _listViewPresets { get; set; }

        /// <summary>
        /// Acts only on the TabItem's own Selected event, not on one that bubbles up from a list
        /// item selected inside the tab.
        /// Assumes the tab's Grid has the plugin ScrollViewer at child 0 and the preset
        /// ScrollViewer at child 2.
        /// </summary>
        protected void OnTabSelected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != sender)
            {
                return;
            }

            bool buttonClicked = false;
            // Clearing lastID means the Click raised below reloads presets even when the same
            // plugin was already checked.
            lastID = "";

            var item = sender as TabItem;

            Grid tab = (Grid)item.Content;

            ScrollViewer pluginScrollViewer = (ScrollViewer)tab.Children[0];
            _listViewPlugins = (ListView)pluginScrollViewer.Content;

            DockPanel presetDockPanel = (DockPanel)((ScrollViewer)tab.Children[2]).Content;
            _listViewPresets = ScriptPortal.Vegas.UI.Helper.FindChild<ListView>(presetDockPanel, "");

            // Re-clicks the checked plugin in the tab; with none checked it clicks the first one,
            // and an empty tab clears the Label instead.
            foreach (ToggleButton button in _listViewPlugins.Items)
            {
                if (button.IsChecked == true)
                {
                    button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    buttonClicked = true;
                    break;
                }
            }

            if (!buttonClicked)
            {
                if (_listViewPlugins.Items.Count > 0)
                {
                    ToggleButton firstItem = (ToggleButton)_listViewPlugins.Items[0];
                    firstItem.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    firstItem.IsChecked = true;
                }
                else
                {
                    var tabControl = item.Parent as TabControl;
                    var parent = tabControl.Parent as Grid;
                    Label l = ScriptPortal.Vegas.UI.Helper.FindChild<Label>(parent, "");
                    if (l != null)
                    {
                        l.Content = "";
                    }
                }
            }
        }

        /// <summary>
        /// Ctrl plus wheel resizes thumbnails, and without Ctrl the event passes on. The step is
        /// integer math: a delta of 120 adds 16, 60 adds 8, and 7 adds 0. Width is clamped to 100
        /// to 220 and height is 3/5 of it, so 120 grows to 136 by 81.6. Handled is set so the list
        /// does not also scroll.
        /// </summary>
        protected void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                double change = ThumbnailWidth + (e.Delta * 16 / 120);
                double target = Limit(change, 100, 220);
                double targetHeight = target * 3.0 / 5.0;

                if (target != m_ThumbnailWidth)
                {
                    m_ThumbnailWidth = target;
                    m_ThumbnailHeight = targetHeight;
                    NotifyPropertyChanged("ThumbnailWidth");
                    NotifyPropertyChanged("ThumbnailHeight");
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Adds the effect to every selected event on every video track, sets the selected preset
        /// by its Index and opens the effect UI. One undo block is created lazily on the first
        /// selected event, so all additions form one undo step. With nothing selected, no block is
        /// created.
        /// </summary>
        protected void AddPresetToSelectedTrack(PlugInNode fxPlugin, string undoTitle)
        {
            UndoBlock undo = null;
            foreach (Track track in project.Tracks)
            {
                if (track.MediaType == MediaType.Video)
                {
                    foreach (VideoEvent videoEvent in track.Events)
                    {
                        if (videoEvent.Selected)
                        {
                            try
                            {
                                if (undo == null)
                                {
                                    undo = new UndoBlock(project, undoTitle);
                                }

                                Effect fx = videoEvent.Effects.AddEffect(fxPlugin);
                                fx.Preset = fx.Presets[selectedPresetItem.Index].Name;
                                videoEvent.OpenVideoEffectUI();
                            }
                            catch (Exception)
                            {
                                // The break leaves only the current track's event loop; the
                                // remaining tracks are still processed.
                                break;
                            }
                        }
                    }
                }
            }
            if (undo != null)
            {
                // Disposing the undo block is what closes the single undo step opened above.
                undo.Dispose();
            }
        }

        /// <summary>
        /// Records the drag start and finds the pressed preset by the name in child 2 of its
        /// StackPanel. The template order is image, progress bar, then text.
        /// </summary>
        protected void Preset_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            m_dragStartPoint = e.GetPosition(null);
            selectedPresetItem = null;
            StackPanel dragSource = sender as StackPanel;

            TextBlock presetText = VisualTreeHelper.GetChild(dragSource, 2) as TextBlock;
            if (presetText != null)
            {
                string presetName = presetText.Text;
                selectedPresetItem = itemSource.ToList().Find(p => p.PresetName == presetName);
            }
        }

        /// <summary>
        /// Up and Down move the selection and clamp it at both ends; other keys are left to the
        /// list and to keyboard navigation. With an empty list the index ends at -1 and nothing is
        /// clicked. Up and Down are marked handled, so the ScrollViewer never scrolls by itself.
        /// </summary>
        protected void ScrollViewer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Down && e.Key != Key.Up)
            {
                return;
            }

            ScrollViewer sv = sender as ScrollViewer;
            // The ScrollViewer must sit inside a ListView's template, since the list is reached
            // through TemplatedParent.
            ListView lv = sv.TemplatedParent as ListView;

            int index = lv.SelectedIndex;
            // With no selection the index starts from 0, so Down selects item 1 and Up selects
            // item 0.
            if (index < 0)
            {
                index = 0;
            }

            if (e.Key == Key.Down)
            {
                index++;
            }
            else if (e.Key == Key.Up)
            {
                index--;
            }
            if (index < 0)
            {
                index = 0;
            }
            if (index >= lv.Items.Count)
            {
                index = lv.Items.Count - 1;
            }

            // Only PluginButton items are clicked; any other item type is skipped, though the key
            // is still handled.
            PluginButton button = index >= 0 ? lv.Items[index] as PluginButton : null;
            if (button != null)
            {
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                button.IsChecked = true;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Hook for derived classes, called first on every plugin button press; the base does
        /// nothing.
        /// </summary>
        protected virtual void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
        }

        protected virtual void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The sender is the Grid inside a PluginButton's template. A hit on an Image counts as a
        /// press on the favorite star and goes to PluginFavorites_MouseDown with null args.
        /// Otherwise the drag start is recorded and the first preset in itemSource is chosen, so
        /// dragging a plugin applies that preset. Handled is set so the button does not process the
        /// press itself.
        /// </summary>
        protected void PluginButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Grid source = sender as Grid;
            PluginButton pluginButton = source.TemplatedParent as PluginButton;

            ToggleButton_Click(pluginButton, e);

            IInputElement element = source.InputHitTest(e.GetPosition(source));
            Image star = element as Image;

            if (star != null)
            {
                PluginFavorites_MouseDown(star, null);
            }
            else if (star == null && itemSource.Count > 0)
            {
                m_dragStartPoint = e.GetPosition(null);
                selectedPresetItem = itemSource.ToList()[0];
            }

            e.Handled = true;
        }

        /// <summary>
        /// Restores the text colour and still thumbnail of the previously selected preset and
        /// highlights the new one. The new one becomes the selected animation target and has its
        /// thumbnail generated if still missing. Items without a generated container are skipped.
        /// </summary>
        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ListView lv = sender as ListView;

                if (e.RemovedItems.Count > 0)
                {
                    ListViewItem previousItem = (ListViewItem)lv.ItemContainerGenerator.ContainerFromItem(e.RemovedItems[0]);
                    if (previousItem != null)
                    {
                        ContentPresenter cp = FindVisualChild<ContentPresenter>(previousItem);
                        if (cp != null)
                        {
                            DataTemplate dt = cp.ContentTemplate;
                            if (dt != null)
                            {
                                StackPanel sp = (StackPanel)dt.FindName("m_PresetStackPanel", cp);
                                if (sp != null)
                                {
                                    TextBlock tb = FindVisualChild<TextBlock>(sp);
                                    if (tb != null)
                                    {
                                        tb.Foreground = TextColor;
                                    }
                                    ResetThumbnail(sp);
                                }
                            }
                        }
                    }
                }

                ListViewItem item = (ListViewItem)lv.ItemContainerGenerator.ContainerFromItem(e.AddedItems[0]);

                if (item != null)
                {
                    ContentPresenter cp = FindVisualChild<ContentPresenter>(item);
                    if (cp != null)
                    {
                        DataTemplate dt = cp.ContentTemplate;
                        if (dt != null)
                        {
                            StackPanel sp = (StackPanel)dt.FindName("m_PresetStackPanel", cp);
                            if (sp != null)
                            {
                                TextBlock tb = FindVisualChild<TextBlock>(sp);
                                if (tb != null)
                                {
                                    tb.Foreground = PressColor;
                                }
                                animObjectSel = sp;

                                CheckForForcingThumbnailGeneration(animObjectSel as StackPanel);

                                // While a preset is hovered the timer is already running for it,
                                // so it is re-enabled only when nothing is hovered.
                                if (animObjectMouseHover == null)
                                {
                                    // Restart animation
                                    if (animTimer != null)
                                    {
                                        animTimer.Enabled = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The hovered preset restarts from frame 0 on its still thumbnail and is queued for
        /// rendering if never generated. The timer starts even without focus, because OnTimedEvent
        /// also posts frames for a hovered preset.
        /// </summary>
        protected void PresetItem_MouseEnter(object sender, MouseEventArgs e)
        {
            animObjectMouseHover = sender;
            ResetThumbnail(animObjectMouseHover as StackPanel);
            CheckForForcingThumbnailGeneration(animObjectMouseHover as StackPanel);

            animTimer.Enabled = true;
        }

        /// <summary>
        /// Leaving restores the still thumbnail. The timer stops only when no preset is selected;
        /// otherwise it goes on animating the selected one.
        /// </summary>
        protected void PresetItem_MouseLeave(object sender, MouseEventArgs e)
        {
            animObjectMouseHover = null;
            ResetThumbnail(sender as StackPanel);
            if (animObjectSel == null)
            {
                // Stop animation
                animTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Resets the shared frame counter to 0, sets the progress bar to 0/49 = 0 and puts the
        /// stored thumbnail back into the Image. It relies on the same child order: image, progress
        /// bar, text.
        /// </summary>
        private void ResetThumbnail(StackPanel sp)
        {
            ixAnimPos = 0;

            ProgressBar pr = VisualTreeHelper.GetChild(sp, 1) as ProgressBar;
            if (pr != null)
            {
                pr.Value = (double)ixAnimPos / (cAnimIter - 1);
                pr.Refresh();
            }

            TextBlock presetText = VisualTreeHelper.GetChild(sp, 2) as TextBlock;
            if (presetText != null)
            {
                string presetName = presetText.Text;
                PresetItem item = itemSource.ToList().Find(p => p.PresetName == presetName);
                if (item != null)
                {
                    Image img = VisualTreeHelper.GetChild(sp, 0) as Image;
                    if (img != null)
                    {
                        img.Source = item.Thumbnail;
                    }
                }
            }
        }

        /// <summary>
        /// Queues generation at Input priority through the one-argument overload, but only for a
        /// found preset whose PlugIn is still null.
        /// </summary>
        private void CheckForForcingThumbnailGeneration(StackPanel sp)
        {
            TextBlock presetText = VisualTreeHelper.GetChild(sp, 2) as TextBlock;
            if (presetText != null)
            {
                string presetName = presetText.Text;
                PresetItem preset = itemSource.ToList().Find(p => p.PresetName == presetName);
                if (preset != null && preset.PlugIn == null)
                {
                    asyncOperations.Add(Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() => ThumbnailGenerator(preset))));
                }
            }
        }

        /// <summary>
        /// Nulling the timer makes a tick already in flight, and any update it posted, find null
        /// and stop re-arming. Both focus handlers are removed from the view.
        /// </summary>
        public void Dispose()
        {
            animTimer.Enabled = false;
            animTimer.Dispose();
            animTimer = null;
            parentWPFHolderView.SetFocusHandler -= new EventHandler(this.OnSetFocusHandler);
            parentWPFHolderView.KillFocusHandler -= new EventHandler(this.OnKillFocusHandler);
        }

        /// <summary>
        /// Runs on a pool thread. If neither focus nor hover holds, nothing is posted and the timer
        /// is not re-armed, so animation stops until a handler enables it again. A selected preset
        /// therefore animates only while the window has focus.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            System.Action updateAnim = () =>
            {
                if (animTimer != null)
                {
                    if (animObjectMouseHover != null || animObjectSel != null)
                    {
                        // Ticks 0 to 49 draw frames; 50 to 54 only advance the counter, holding
                        // the last frame as a pause.
                        if (ixAnimPos < cAnimIter)
                        {
                            if (animObjectMouseHover != null)
                            {
                                UpdateThumbnail(animObjectMouseHover);
                            }
                            else if (animObjectSel != null)
                            {
                                UpdateThumbnail(animObjectSel);
                            }
                        }

                        ixAnimPos++;

                        // At 55 the counter restarts at 0 and the mix direction flips for the next
                        // pass.
                        if (ixAnimPos >= cAnimIter + cPauseIter)
                        {
                            mixBtoA = !mixBtoA;
                            ixAnimPos = 0; // reset
                        }
                    }
                    // Re-arming inside the UI-thread action keeps one tick from starting before
                    // the previous frame is drawn. With no target it still re-arms, ticking idly
                    // every 33 ms.
                    animTimer.Enabled = true;
                }
            };
            if (animTimer != null && (hasFocus || animObjectMouseHover != null))
            {
                Dispatcher.BeginInvoke(updateAnim);
            }
        }

        /// <summary>
        /// Converts the frame counter to a 0 to 1 position: 0 gives 0, 24 gives about 0.49 and 49
        /// gives 1.0. The preset is reached three visual parents above the StackPanel, which must
        /// be the ListBoxItem holding it. Rendering happens only when the preset's plugin is set
        /// and can animate.
        /// </summary>
        private void UpdateThumbnail(object obj)
        {
            double ratio = (double)ixAnimPos / (cAnimIter - 1);

            StackPanel sp = obj as StackPanel;
            if (sp != null)
            {
                DependencyObject cp = VisualTreeHelper.GetParent(sp);
                if (cp != null)
                {
                    DependencyObject pp = VisualTreeHelper.GetParent(cp);
                    if (pp != null)
                    {
                        ListBoxItem lbox = VisualTreeHelper.GetParent(pp) as ListBoxItem;
                        if (lbox != null)
                        {
                            PresetItem p = lbox.Content as PresetItem;

                            if (p != null && p.PlugIn != null && p.PlugIn.CanAnimate())
                            {
                                PixelFormat pxformat = PixelFormat.Format32bppArgb;
                                // A new bitmap per frame, disposed once the image is converted,
                                // since the conversion no longer needs it.
                                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(cx, cy, pxformat);
                                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, cx, cy);
                                BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, pxformat);
                                p.PlugIn.AnimatePlugin(ratio, data.Scan0, cx, cy, mixBtoA);
                                bitmap.UnlockBits(data);

                                Image imgToUpdate = VisualTreeHelper.GetChild(sp, 0) as Image;
                                if (imgToUpdate != null)
                                {
                                    imgToUpdate.Source = Bitmap2BitmapImage(bitmap);
                                }

                                bitmap.Dispose();
                                ProgressBar pr = VisualTreeHelper.GetChild(sp, 1) as ProgressBar;
                                if (pr != null)
                                {
                                    pr.Value = ratio;
                                }
                            }
                        }
                    }
                }
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised only for ThumbnailWidth and ThumbnailHeight, from OnMouseWheel.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion INotifyPropertyChanged Members

        // For casting conversion, from System.Drawing.Bitmap to System.Windows.Media.ImageSource for WPF Image ctrl etc
        protected BitmapImage Bitmap2BitmapImage(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // The bitmap is encoded into the stream and the stream rewound so the decoder
                // reads from the start.
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream at once, so the image stays valid
                // after the using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }

        // from : http://social.msdn.microsoft.com/forums/en-US/wpf/thread/f5dc0a81-80ce-4836-97e5-da47e4a11c1f
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // Depth-first in child order, returning the first match; children of a matching node
            // are not searched, and null comes back when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        #region Resizable grid

        /// <summary>
        /// Nearest ancestor of type T, never the child itself; null when the root is reached
        /// without a match.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null)
            {
                return null;
            }

            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                return FindVisualParent<T>(parentObject);
            }
        }

        #endregion Resizable grid

        #region PopUp Callbacks

        // Solve the toggle close issue
        private void FilterToggleButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The first press marks the popup open and passes through. A press while marked open
            // clears the flag and is swallowed, so the toggle button never receives it.
            if (pupDataOpen == false)
            {
                pupDataOpen = true;
            }
            else
            {
                pupDataOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The key version flips the same flag but never swallows the key.
        /// </summary>
        private void FilterToggleButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (pupDataOpen == false)
            {
                pupDataOpen = true;
            }
            else
            {
                pupDataOpen = false;
            }
        }

        /// <summary>
        /// Resetting here makes the next press after any close count as opening again.
        /// </summary>
        protected void PupData_PopupClosed(object sender, EventArgs e)
        {
            pupDataOpen = false;
        }

        /// <summary>
        /// The sender must be the Popup that holds the command binding; closing it raises
        /// PupData_PopupClosed.
        /// </summary>
        protected void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var pupData = sender as Popup;
            pupData.IsOpen = false;
        }

        #endregion PopUp Callbacks

        /// <summary>
        /// Called from the focus and hover paths with only the preset; the base does nothing, so
        /// those requests render nothing unless a subclass overrides it.
        /// </summary>
        protected virtual void ThumbnailGenerator(PresetItem newItem)
        {
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries not yet visited. Finished and aborted
        /// operations are dropped, and pending ones are aborted. One already executing cannot be
        /// aborted and stays listed for the next pass.
        /// </summary>
        protected void CancelPendingThumbRequest()
        {
            if (asyncOperations != null && asyncOperations.Count > 0)
            {
                for (int i = asyncOperations.Count - 1; i >= 0; i--)
                {
                    DispatcherOperation op = asyncOperations[i];
                    if (op.Status == DispatcherOperationStatus.Completed || op.Status == DispatcherOperationStatus.Aborted)
                    {
                        asyncOperations.RemoveAt(i);
                    }
                    else
                    {
                        if (op.Abort())
                        {
                            asyncOperations.RemoveAt(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With SHGFI_USEFILEATTRIBUTES the shell works from the path's extension and the given
        /// attributes, so the path need not exist. A result of 0 means failure and returns null. On
        /// success the icon handle is destroyed after the BitmapSource is made.
        /// </summary>
        public BitmapSource GetIcon(string path, bool smallIcon, bool isDirectory)
        {
            uint flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES;
            if (smallIcon)
            {
                flags |= SHGFI_SMALLICON;
            }

            uint flags2 = FILE_ATTRIBUTE_NORMAL;
            if (isDirectory)
            {
                flags2 |= FILE_ATTRIBUTE_DIRECTORY;
            }

            SHFILEINFO shfi = new SHFILEINFO();
            int result = SHGetFileInfo(path, flags2, out shfi, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), flags);

            if (result != 0)
            {
                BitmapSource img = Imaging.CreateBitmapSourceFromHIcon(shfi.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                DestroyIcon(shfi.hIcon);
                return img;
            }

            return null;
        }
    }
}
