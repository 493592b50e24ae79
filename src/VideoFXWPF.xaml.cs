/*
 * Builds the Video FX browser window: it turns the host's Video FX plugin tree into clickable
 * plugin buttons for an All list, a third-party list and several category lists, and binds each
 * list to its control sorted by button content. The constructor's order matters: LoadAllPlugins
 * runs first because it fills the All list the category loads also rely on, it replaces the
 * favorites collection with the saved one, and only after that is the save-on-change handler
 * attached. Clicking a button goes through the base PluginButton_Click, which fills the info text
 * and preset lists. A preset can then be dragged out as serialized plugin data or double-clicked
 * onto the selected track. The search box filters the All view by button name, by the stored
 * description, or by quick preset names. Favorites are separate copies of buttons, and their star
 * state is pushed back into every list through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
namespace ScriptPortal.Vegas.TransitionWPF
{
    public partial class VideoFXWPF : PlugInWindowBase

    {
        /// <summary>
        /// Holds every Video FX plugin button produced by Fill_AllPlugIns; it feeds the All tab and
        /// is the only list the search filter applies to.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsAll = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsAi = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsCreative = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsColor = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsUtility = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsBlur = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsLight = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtons360 = new ObservableCollection<PluginButton>();

        /// <summary>
        /// This empty instance is replaced inside LoadAllPlugins by the collection LoadFavorites
        /// returns, so anything bound to the field before then would keep pointing at the discarded
        /// instance.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();

        /// <summary>
        /// Group names collected for third-party plugins; they are bound to the group filter list
        /// only when there is at least one.
        /// </summary>
        public ObservableCollection<string> listThirdPartyGroups = new ObservableCollection<string>();

        /// <summary>
        /// Static, so one table is shared by every instance of this window; it is handed to
        /// Fill_AllPlugIns and to each Create_PluginList call, and PluginFilter reads element 1 of
        /// an entry as searchable description text.
        /// </summary>
        private static readonly Dictionary<string, string[]> allPluginsDictionary = new Dictionary<string, string[]>();

        public VideoFXWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOFX)
        {
            InitializeComponent();

            SetupSkins();
            SetupStrings();
            SetupBitmap();

            // LoadAllPlugins must come first because it fills the All list and replaces the
            // favorites collection that the later steps read.
            LoadAllPlugins();
            LoadAiPlugins();
            LoadCreativePlugins();
            LoadColorPlugins();
            LoadUtilityPlugins();
            LoadBlurPlugins();
            LoadLightPlugins();
            Load360Plugins();

            // Runs after all category lists exist, so the favorite marks it queues find buttons to
            // update in each of them.
            UpdateAllTabsAfterLoadingFavorites();

            // Attached only after the saved favorites are in place, so restoring them does not
            // save them again, and so the handler is on the collection instance that
            // LoadAllPlugins installed.
            listPluginButtonsFavorites.CollectionChanged += OnCollectionChanged;

            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);
        }

        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add or remove rewrites the whole favorites store; one star click causes exactly
            // one save.
            SaveFavorites(listPluginButtonsFavorites);
        }

        /// <summary>
        /// Marks each restored favorite as starred in every list and gives each restored copy the
        /// same click behaviour as the buttons it copies.
        /// </summary>
        private void UpdateAllTabsAfterLoadingFavorites()
        {
            if (listPluginButtonsFavorites.Count > 0)
            {
                foreach (PluginButton item in listPluginButtonsFavorites)
                {
                    SyncFavoriteStatus(item.UniqueID, true);
                    // The restored copies carry no Click handler of their own.
                    item.Click += ToggleButton_Click;
                }
            }
        }

        /// <summary>
        /// Every category loader follows the same pattern: a fixed list of plugin unique IDs is
        /// handed to Create_PluginList together with a group label and a name string, and the
        /// resulting buttons are bound to that tab's control.
        /// </summary>
        private void Load360Plugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:com.belrinor.ofx.vr.stabilization}");
            UniqueIDTable.Add("{Svfx:de.belrinor:stereographicProjectionOCL}");
            UniqueIDTable.Add("{Svfx:com.belrinor.ofx.vr.dual.stich}");
            UniqueIDTable.Add("{Svfx:com.magixsoftware:panorotation}");

            // The ID order here does not set display order; the sort description added below
            // orders the buttons alphabetically by Content.
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//360", "Plugins360Button", ref listPluginButtons360);
            m_360_category.ItemsSource = listPluginButtons360;
            m_360_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadLightPlugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:filllightvelvetmatter}");
            UniqueIDTable.Add("{56122D6B-4FD1-481A-8700-3F79603E2D1C}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:glow}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:lensflare}");
            UniqueIDTable.Add("{1EF9E213-8361-48F6-9911-7221ED1DBC4A}");
            UniqueIDTable.Add("{929DBBC0-641E-4887-BB4E-1A0CC2697101}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:starburstvelvetmatter}");
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//Light", "PluginsLightButton", ref listPluginButtonsLight);
            m_Light_category.ItemsSource = listPluginButtonsLight;
            m_Light_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadBlurPlugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:chromablur}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:defocusvelvetmatter}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:gaussianblur}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:linearblur}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:quickblur}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:radialblur}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:sharpen}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:unsharpmask}");
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//Blur", "PluginsBlurButton", ref listPluginButtonsBlur);
            m_Blur_category.ItemsSource = listPluginButtonsBlur;
            m_Blur_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadUtilityPlugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:bzmasking}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:blackrestore}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:broadcastcolors}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:chromakeyer}");
            UniqueIDTable.Add("{Svfx:de.belrinor:DenoisingNLM}");
            UniqueIDTable.Add("{Svfx:de.belrinor:FlickerReducer}");
            UniqueIDTable.Add("{Svfx:de.belrinor:LensCorrection}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:levels}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:maskgenerator}");
            UniqueIDTable.Add("{Svfx:de.belrinor:MotionTracker}");
            UniqueIDTable.Add("{Svfx:com.sonycreativesoftware:smart_upscale}");
            UniqueIDTable.Add("{Svfx:com.sonycreativesoftware:smart_zoom}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:Filters.Stereoscopic3DAdjust}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:timecode}");
            UniqueIDTable.Add("{Svfx:de.belrinor:Stabilize}");
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//Utility", "PluginsUtilityButton", ref listPluginButtonsUtility);
            m_Utility_category.ItemsSource = listPluginButtonsUtility;
            m_Utility_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadColorPlugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:blackandwhite}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:brightnessandcontrast}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:channelblend}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:colorbalance}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:colorcorrector}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:colorcorrectorsecondary}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:colorcurves}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:colormatch}");
            UniqueIDTable.Add("{300F2F5F-D7C7-48BE-B796-90FC740B654E}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:hsladjust}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:invert}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:labadjust}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:lutfilter}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:saturationadjust}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:sepia}");
            UniqueIDTable.Add("{0065ED0E-1232-42BF-A455-133867EE9A4A}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:whitebalance}");
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//Color", "PluginsColorButton", ref listPluginButtonsColor);
            m_Color_category.ItemsSource = listPluginButtonsColor;
            m_Color_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadAiPlugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:de.belrinor:Colorization}");
            UniqueIDTable.Add("{Svfx:de.belrinor:StyleTransfer}");
            UniqueIDTable.Add("{Svfx:de.belrinor:Upscale}");
            UniqueIDTable.Add("{Svfx:de.belrinor:MotionBlur}");
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//Ai", "PluginsAiButton", ref listPluginButtonsAi);
            m_Ai_category.ItemsSource = listPluginButtonsAi;
            m_Ai_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadCreativePlugins()
        {
            List<String> UniqueIDTable = new List<string>();
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:addnoise}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:autolooks}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:blackbarfill}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:border}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:bumpmapfilter}");
            // Colorization and StyleTransfer also appear in the Ai list, so the same plugin gets a
            // button in two tabs; SyncFavoriteStatus keeps both stars in step because it walks
            // every list.
            UniqueIDTable.Add("{Svfx:de.belrinor:Colorization}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:convolutionkernel}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:cookiecutter}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:crop}");
            UniqueIDTable.Add("{F4205AB4-E8C1-468F-9AD2-4FEB8DF04538}");
            UniqueIDTable.Add("{D9A65BA3-0D06-11D2-9AAC-00A0C99B12C5}");
            UniqueIDTable.Add("{B78CBE2C-9292-4C7C-9682-5D8A71CC984B}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:layerdimensionality}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:median}");
            UniqueIDTable.Add("{Svfx:de.belrinor:MeshWarp}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:minandmax}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:mirror}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:newsprint}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:pictureinpicture}");
            UniqueIDTable.Add("{C8E20570-4059-4EDF-9CAE-EEF966DF3B19}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:pixelate}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:radialpixelate}");
            UniqueIDTable.Add("{Svfx:de.belrinor:TimeWarp}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:spherize}");
            UniqueIDTable.Add("{Svfx:de.belrinor:StyleTransfer}");
            UniqueIDTable.Add("{B3A8C4CF-E5AD-4B2F-A603-2F0FCB3B546E}");
            UniqueIDTable.Add("{C3062BE8-E69D-11D1-9AA9-00A0C99B12C5}");
            UniqueIDTable.Add("{B892D510-9487-4022-B261-738123B55E47}");
            UniqueIDTable.Add("{Svfx:com.vegascreativesoftware:vignette}");
            UniqueIDTable.Add("{EC1A2314-0C38-11D2-9AAC-00A0C99B12C5}");
            
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, UniqueIDTable, "VEGAS//Creative", "PluginsCreativeButton", ref listPluginButtonsCreative);
            m_Creative_category.ItemsSource = listPluginButtonsCreative;
            m_Creative_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        /// <summary>
        /// Reselects the All tab, optionally runs two specific AI plugins through their presets,
        /// and sets the process-wide WPF render mode from a preference.
        /// </summary>
        public void OnLoad(object sender, RoutedEventArgs e)
        {
            // Setting false then true raises a selection change even when the All tab was already
            // selected, so its content is shown afresh on load.
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;

            // Only when this preference is on are these two plugins looked up; a plugin that is
            // not installed returns null and is skipped.
            if (myVegas.GetPreference(TPreferenceBOOLType.VFX_CACHE_AIPLUGINS_THUMB_BMP))
            {
                PlugInNode plugIn = myVegas.VideoFX.FindChildByUniqueID("{Svfx:de.belrinor:Colorization}");
                if (plugIn != null)
                {
                    CacheToDiskThumbnailGenerator(plugIn);
                }

                PlugInNode plugIn2 = myVegas.VideoFX.FindChildByUniqueID("{Svfx:de.belrinor:StyleTransfer}");
                if (plugIn2 != null)
                {
                    CacheToDiskThumbnailGenerator(plugIn2);
                }
            }

            bool useHighResThumbnail = myVegas.GetPreference(TPreferenceBOOLType.VFX_USE_HIGHRES_THUMBNAIL);
            // RenderOptions.ProcessRenderMode applies to the whole process, not just this window:
            // the high-res preference allows hardware rendering, otherwise everything renders in
            // software.
            RenderOptions.ProcessRenderMode = useHighResThumbnail ? System.Windows.Interop.RenderMode.Default : System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        /// <summary>
        /// Initializes and animates the plugin once for each of its presets, using the window's cx
        /// and cy as the size; the first exception ends the loop and is discarded, so later presets
        /// are simply not processed.
        /// </summary>
        private void CacheToDiskThumbnailGenerator(PlugInNode plugIn)
        {
            try
            {
                // count is the preset index passed to InitPlugin, so it follows the foreach order
                // of plugIn.Presets: the first preset is 0, the second 1, and so on.
                int count = 0;
                foreach (EffectPreset preset in plugIn.Presets)
                {
                    plugIn.InitPlugin(count, (int)VIDEOPLUGINPOOLCONTEXT.VIDEOFX);
                    plugIn.AnimatePlugin(1, new IntPtr(-1), cx, cy, false);
                    count++;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up a string under this window's key prefix; for example LRZ("Blur") looks up
        /// "VideoFXWPF.Blur", while the shared texts in SetupStrings use "TransitionWPF." keys
        /// directly.
        /// </summary>
        private string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("VideoFXWPF.{0}", id));
        }

        private void SetupSkins()
        {
            InitSkins();
        }

        private void SetupStrings()
        {
            m_SearchDefault.Text = Vegas.LRZ("TransitionWPF.SearchText");
            m_BtnDropDown.Content = Vegas.LRZ("TransitionWPF.Filter");
            m_TabAll.Header = Vegas.LRZ("TransitionWPF.ShowAll");
            m_item_Ai.Header = LRZ("AIML");
            m_item0.Header = LRZ("Creative");
            m_item1.Header = LRZ("Color");
            m_item2.Header = LRZ("Utility");
            m_item3.Header = LRZ("Blur");
            m_item4.Header = LRZ("Light");
            m_item5.Header = LRZ("360");
            m_3rdPartyTab.Header = Vegas.LRZ("TransitionWPF.ThirdParty");
            m_FavoriteTab.Text = Vegas.LRZ("TransitionWPF.Favorites");
        }

        private void LoadAllPlugins()
        {
            // Video FX root bin
            PlugInNode plugInRootNode = myVegas.VideoFX;
            // Walks the Video FX root node and fills the All list, the third-party list and the
            // group names through ref parameters, receiving the shared dictionary that the
            // category loads use afterwards.
            Fill_AllPlugIns(ToggleButton_Click, allPluginsDictionary, ref listPluginButtonsAll, ref listPluginButtonsThirdParty, ref listThirdPartyGroups, plugInRootNode);
            m_All_category.ItemsSource = listPluginButtonsAll;
            m_All_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            // The search filter is set on the default view of the All list, which is the same view
            // SearchBox_TextChanged refreshes; the other tabs are never filtered.
            var collectionViewAll = (CollectionView)CollectionViewSource.GetDefaultView(m_All_category.ItemsSource);
            collectionViewAll.Filter = PluginFilter;
            // Fires as the current item of the filtered view changes, which lets the preset panel
            // be cleared once a search leaves nothing.
            collectionViewAll.CurrentChanged += (sender, args) => All_CollectionView_Changed(sender, args);

            m_3rdParty_category.ItemsSource = listPluginButtonsThirdParty;
            m_3rdParty_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            // ThirdParty-Tab
            if (Appgrade.IsVMSHD() || listPluginButtonsThirdParty.Count == 0)
            {
                // The third-party tab is hidden in the VMSHD edition, or whenever no third-party
                // buttons were found.
                m_3rdPartyTab.Visibility = Visibility.Collapsed;
            }

            // Favorites
            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            // This collection is the one LoadFavorites just returned, built against the All list;
            // the constructor hooks its change event afterwards.
            m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            m_Favorites_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            // Group-Filter
            if (listThirdPartyGroups.Count > 0)
            {
                // Left unbound when there are no groups, so the group filter list then shows
                // nothing.
                m_List1.ItemsSource = listThirdPartyGroups;
            }
        }

        private void All_CollectionView_Changed(object sender, EventArgs args)
        {
            // Items.Count counts only the items that pass the filter, so this clears the presets
            // and info text only when a search hides every plugin.
            if (m_All_category.Items.Count == 0)
            {
                m_All_presetitems.ItemsSource = null;
                m_Info.Text = "";
            }
        }

        /// <summary>
        /// Search predicate for the All view; an empty search keeps everything, and otherwise
        /// matching is case-insensitive substring matching tried in three steps. For example, the
        /// text "Blur" becomes "blur" and matches a button whose content contains "blur"; failing
        /// that, the plugin's stored description; failing that, any of its quick preset names.
        /// </summary>
        private bool PluginFilter(object plugin)
        {
            if (String.IsNullOrEmpty(m_Search_TextBox.Text))
                return true;

            PluginButton button = plugin as PluginButton;
            string criteria = m_Search_TextBox.Text.ToLower();

            bool filter = button.Content.ToString().ToLower().Contains(criteria);
            if (filter)
                return true;

            PlugInNode plugInNode = button.GetNode();
            int quickPresetCount = plugInNode.QuickPresetCount;

            try
            {
                // A missing dictionary key, or an entry with fewer than two strings, throws here;
                // the exception is swallowed so the search falls through to the quick preset
                // names.
                string allPluginDescriptions = allPluginsDictionary[button.UniqueID][1].ToLower();

                filter = allPluginDescriptions.Contains(criteria);
                if (filter)
                    return true;
            }
            catch (Exception)
            {
            }

            // Last step: the plugin matches when any of its quick presets has a name containing
            // the search text.
            for (int i = 0; i < quickPresetCount; i++)
            {
                if (plugInNode.QuickPresetName(i).ToLower().Contains(criteria))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Shows the third-party buttons whose Group equals the checkbox text; buttons of other
        /// groups keep whatever visibility they already had, so each group toggles on its own.
        /// </summary>
        private void Group_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            string group = box.Content.ToString();
            foreach (PluginButton button in listPluginButtonsThirdParty)
            {
                if (button.Group == group)
                {
                    button.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Counterpart of Group_Checked: collapses only the third-party buttons of the unchecked
        /// group.
        /// </summary>
        private void Group_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            string group = box.Content.ToString();

            foreach (PluginButton button in listPluginButtonsThirdParty)
            {
                if (button.Group == group)
                {
                    button.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Starts a drag of the selected preset only after the pointer has moved past the drag
        /// distance from m_dragStartPoint with the left button held; without a selected preset
        /// nothing happens.
        /// </summary>
        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            if (selectedPresetItem == null)
                return;

            // Get the current mouse position
            Point mousePos = e.GetPosition(null);
            // m_dragStartPoint must have been recorded in the same window coordinates
            // (GetPosition(null)) for this difference to mean anything.
            Vector dragDiff = m_dragStartPoint - mousePos;

            if (OutsideDragDistance(dragDiff) && e.LeftButton == MouseButtonState.Pressed)
            {
                DataObject dragData = new DataObject();
                String pluginId = selectedPresetItem.PlugInUniqueID;
                // The drag data always carries the ID in braces; an ID without any brace is
                // wrapped, for example "abc" becomes "{abc}".
                if (!pluginId.Contains("{"))
                {
                    pluginId = "{" + pluginId + "}";
                }
                PluginInfo info = new PluginInfo();
                info.Plugins = new PluginInfo.plugin[1];
                info.Plugins[0] = new PluginInfo.plugin("Video FX", pluginId, pluginId, selectedPresetItem.Index);
                XmlSerializer x = new XmlSerializer(typeof(PluginInfo));

                using (System.IO.Stream ms = new System.IO.MemoryStream())
                {
                    // The PluginInfo is written as UTF-16 XML into the stream that is placed on
                    // the drag data under the format name below.
                    var xmlTextWriter = System.Xml.XmlWriter.Create(ms, new XmlWriterSettings() { Encoding = System.Text.Encoding.Unicode });
                    x.Serialize(xmlTextWriter, info);
                    // Two zero bytes are one UTF-16 null character, written after the serialized
                    // XML.
                    ms.WriteByte(0);
                    ms.WriteByte(0);
                    dragData.SetData("com.vegascreativesoftware.vegas.Plugins", ms);
                    // DoDragDrop blocks until the drop ends, so the continue-drag handler is
                    // attached only for this one drag and removed straight afterwards instead of
                    // piling up over many drags.
                    DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                    DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy);
                    DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                }
            }
        }

        /// <summary>
        /// Adds the selected preset's plugin to the selected track, but only for a left
        /// double-click, only when the project has at least one track, and only when a preset is
        /// selected. Unlike the drag path, the ID is used as stored, without adding braces.
        /// </summary>
        protected void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2 || e.RoutedEvent == Control.MouseDoubleClickEvent)
                {
                    if (project.Tracks.Count > 0 && selectedPresetItem != null)
                    {
                        string pluginId = selectedPresetItem.PlugInUniqueID;

                        PlugInNode plugInNode = myVegas.VideoFX.FindChildByUniqueID(pluginId);
                        if (plugInNode != null)
                        {
                            AddPresetToSelectedTrack(plugInNode, LRZ("VideoFXWPFTitle"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The sender is the star image inside a plugin button's template, so the button is reached
        /// through Image, its parent Grid and that Grid's TemplatedParent.
        /// </summary>
        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            Image iconImage = sender as Image;
            Grid grid = iconImage.Parent as Grid;
            var pluginButton = grid.TemplatedParent as PluginButton;
            // The clicked button's own flag is flipped first; whether to add or remove is then
            // decided by matching UniqueID in the favorites list, not by this flag.
            pluginButton.IsFavorited = !pluginButton.IsFavorited;

            var favoritedButton = listPluginButtonsFavorites.FirstOrDefault(item => item.UniqueID.Equals(pluginButton.UniqueID));

            if (favoritedButton == null)
            {
                // The favorites tab shows its own copy of the button, which needs its own click
                // handler to behave like the original; the Add also triggers a save through
                // OnCollectionChanged.
                var clonedButton = new PluginButton(pluginButton);
                clonedButton.Click += ToggleButton_Click;
                listPluginButtonsFavorites.Add(clonedButton);
                SyncFavoriteStatus(pluginButton.UniqueID, true);
            }
            else
            {
                listPluginButtonsFavorites.Remove(favoritedButton);
                SyncFavoriteStatus(pluginButton.UniqueID, false);

                // When the last favorite is removed, the favorites preset panel is cleared so it
                // stops showing presets of a plugin that is no longer listed.
                if (listPluginButtonsFavorites.Count() == 0)
                {
                    m_Favorites_presetitems.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// Sets the favorite state of the plugin with this ID in every list, including third-party
        /// and favorites, so a button for the same plugin in several tabs shows the same star.
        /// </summary>
        private void SyncFavoriteStatus(string uniqueID, bool isFavorited)
        {
            try
            {
                // BeginInvoke queues the work on the UI thread and returns at once, so the lists
                // are updated after the caller has finished; the try covers only the queuing,
                // because the action itself runs later on the dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SyncList(listPluginButtonsAll, uniqueID, isFavorited);
                    SyncList(listPluginButtonsAi, uniqueID, isFavorited);
                    SyncList(listPluginButtonsCreative, uniqueID, isFavorited);
                    SyncList(listPluginButtonsColor, uniqueID, isFavorited);
                    SyncList(listPluginButtonsUtility, uniqueID, isFavorited);
                    SyncList(listPluginButtonsBlur, uniqueID, isFavorited);
                    SyncList(listPluginButtonsLight, uniqueID, isFavorited);
                    SyncList(listPluginButtons360, uniqueID, isFavorited);

                    SyncList(listPluginButtonsThirdParty, uniqueID, isFavorited);
                    SyncList(listPluginButtonsFavorites, uniqueID, isFavorited);
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Arrow keys move the selection one item and clamp it to the list, so Up on the first item
        /// and Down on the last stay put; on an empty list the index ends up at -1 and nothing is
        /// clicked.
        /// </summary>
        protected void ScrollViewer_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys, such as Tab, are left to the list and to keyboard navigation.
            if (e.Key != Key.Down && e.Key != Key.Up)
                return;

            ScrollViewer scrollViewer = sender as ScrollViewer;
            var listView = scrollViewer.TemplatedParent as ListView;

            // With nothing selected the start is 0, so Down selects index 1 and Up index 0; in a
            // list of 3 items, Down on index 2 gives 3, which is clamped back to 2.
            int selectedIndex = listView.SelectedIndex;
            if (selectedIndex < 0)
                selectedIndex = 0;

            if (e.Key == Key.Down)
                selectedIndex++;
            else if (e.Key == Key.Up)
                selectedIndex--;

            if (selectedIndex < 0)
                selectedIndex = 0;

            if (selectedIndex >= listView.Items.Count)
                selectedIndex = listView.Items.Count - 1;


            // The index is -1 here only when the list is empty, which is why it is checked before
            // indexing.
            PluginButton button = selectedIndex >= 0 ? listView.Items[selectedIndex] as PluginButton : null;
            if (button != null)
            {
                // Raising Click runs the same handler a mouse click would, so the info text and
                // presets follow keyboard selection; IsChecked then shows the button as chosen.
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                button.IsChecked = true;
            }

            // Marks every Up or Down press as handled, so the ScrollViewer's own arrow-key
            // scrolling does not also run.
            e.Handled = true;
        }

        /// <summary>
        /// Handler for the buttons' routed Click event; it fills the info text and preset lists
        /// through the base PluginButton_Click, passing the current search text, then gives the
        /// clicked button keyboard focus.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            this.PluginButton_Click(m_Info, sender, VIDEOPLUGINPOOLCONTEXT.VIDEOFX, _listViewPresets, _listViewPlugins, this.SearchFieldText);

            PluginButton clickedPluginButton = (PluginButton)sender;
            clickedPluginButton.Focus();
        }

        /// <summary>
        /// Mouse-button counterpart of the routed Click handler above; it does the same work with
        /// the same arguments.
        /// </summary>
        protected override void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
            this.PluginButton_Click(m_Info, sender, VIDEOPLUGINPOOLCONTEXT.VIDEOFX, _listViewPresets, _listViewPlugins, this.SearchFieldText);

            PluginButton clickedPluginButton = (PluginButton)sender;
            clickedPluginButton.Focus();
        }

        /// <summary>
        /// Scrolls the list item list
        /// </summary>
        /// <param name="sender">Must be a ScrollViewer object</param>
        /// <param name="e"></param>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))  //shift pressed?
            {
                // Do horizontal scrolling faster
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
            }
            else
            {
                // Do vertical scrolling faster 
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            }

            // Marking the wheel event handled stops the ScrollViewer from scrolling again by its
            // default amount after the manual offset change.
            e.Handled = true;
        }

        /// <summary>
        /// Makes thumbnail generation for a new preset always use the Video FX context and an empty
        /// string for the third argument.
        /// </summary>
        protected override void ThumbnailGenerator(PresetItem newItem)
        {
            ThumbnailGenerator(newItem, VIDEOPLUGINPOOLCONTEXT.VIDEOFX, "");
        }

        /// <summary>
        /// The base class handles the text change first; then the All view is refreshed, which runs
        /// PluginFilter on every button again with the new text.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            base.SearchBox_TextChanged(sender, e);
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();
            // Toggling the selection brings the All tab to the front even when it was already
            // selected, so the filtered results are what the user sees.
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;
        }
    }
}
