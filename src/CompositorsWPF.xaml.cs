/*
 * A dockable window lists the video compositing plug-ins on All, Creative, Utility, Third-party
 * and Favorites tabs, and lets the user search, filter by third-party group, mark favorites and
 * drag a preset out as serialized XML. The constructor builds the All and Third-party lists first,
 * filling the static dictionary that is then passed to the Creative and Utility builders. It loads
 * Favorites before subscribing to their changes, so the restore does not trigger a save. Favorite
 * status is kept in step across all five collections by work queued on the dispatcher. Button
 * clicks and arrow-key moves both go to the base class's PluginButton_Click with the
 * video-composite context, while search edits re-run a name, description and preset-name filter
 * over the All list.
 */
namespace ScriptPortal.Vegas.TransitionWPF
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Text;
    using System.Xml.Serialization;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Input;
    using System.Windows.Data;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows.Controls.Primitives;
    
    public partial class CompositorsWPF : PlugInWindowBase
    {
        /// <summary>
        /// Backing collections for the tabs' lists. LoadAllPlugins replaces the Favorites instance,
        /// so its ItemsSource and its CollectionChanged handler must be attached to the new object;
        /// the constructor's order ensures this.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsAll          = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty   = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsCreative     = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsUtility      = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsFavorites    = new ObservableCollection<PluginButton>();
        
        /// <summary>
        /// Group names shown as checkboxes in m_List1. Group_Checked and Group_Unchecked match a
        /// checkbox's Content text against PluginButton.Group.
        /// </summary>
        public ObservableCollection<string> listThirdPartyGroups                = new ObservableCollection<string>();

        /// <summary>
        /// Static, so every instance of this window in the process shares it. It is keyed by
        /// plug-in UniqueID, and PluginFilter reads element 1 of each entry as the description
        /// text.
        /// </summary>
        private static readonly Dictionary<string, string[]> allPluginsDictionary = new Dictionary<string, string[]>();
        
        /// <summary>
        /// The order matters: LoadAllPlugins fills allPluginsDictionary and restores Favorites
        /// before the Creative and Utility lists are built and before saving on change is enabled.
        /// </summary>
        public CompositorsWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEO_EVENT_VIDEOCOMPOSITE)
        {
            // This call is required by the designer.
            InitializeComponent();
            
            // Setup the skins
            SetupSkins();

            // Setup the Strings
            SetupStrings();

            // Setup the bitmaps
            SetupBitmap();
             
            // load all plugins
            LoadAllPlugins();

            // setup checkboxes
            SetupFilterOptions();
            
            // load Creative and Utility plugins
            LoadCreativePlugins();
            // These run after LoadAllPlugins because both builders are handed the dictionary it
            // has just filled.
            LoadUtilityPlugins();
             
            // sync Favorites status across all tabs
            UpdateAllTabsAfterLoadingFavorites();
             
            // handle any future changes to the collection
            listPluginButtonsFavorites.CollectionChanged += OnCollectionChanged;

            // Setup the text input handlers
            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);
        }
        
        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add or remove persists the whole favorites list. Because the subscription is
            // made after loading, restoring favorites does not write them back.
            SaveFavorites(listPluginButtonsFavorites);
        }
        
        private void UpdateAllTabsAfterLoadingFavorites()
        {
            if (listPluginButtonsFavorites.Count > 0)
            {
                foreach (PluginButton pluginbutton in listPluginButtonsFavorites)
                {
                    // The sync is queued on the dispatcher, so it runs after the constructor
                    // returns, when the Creative and Utility lists also exist.
                    SyncFavoriteStatus(pluginbutton.UniqueID, true);
                    // The restored copies carry no Click handler of their own.
                    pluginbutton.Click += ToggleButton_Click;
                }
            }
        }
        
        private void LoadCreativePlugins()
        {
            List<string> pluginList = new List<string>();
            pluginList.Add("{A0EA25A6-851F-481D-ABE4-9359422497C2}");
            pluginList.Add("{784AC605-39D0-4AA0-9CEF-1BD943BA4442}");
            
            // Only the IDs listed above are offered for the Creative tab. Its buttons get the same
            // click handler as the buttons on the other tabs.
            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                pluginList,
                "VEGAS//Creative",
                "PluginsCreativeButton",
                ref listPluginButtonsCreative);

            m_Creative_category.ItemsSource = listPluginButtonsCreative;
            // Buttons are shown in ascending order of their Content text, as on every other tab.
            m_Creative_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }
        
        private void LoadUtilityPlugins()
        {
            List<string> pluginList = new List<string>();
            pluginList.Add("{Svfx:com.ellanix:bumpmap}");
            pluginList.Add("{Svfx:com.ellanix:layerdimensionality}");

            // Same pattern as LoadCreativePlugins, with the Utility IDs and button style.
            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                pluginList,
                "VEGAS//Utility",
                "PluginsUtilityButton",
                ref listPluginButtonsUtility);
                
			m_Utility_category.ItemsSource = listPluginButtonsUtility;
			m_Utility_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }
        
        public void OnLoad(object sender, RoutedEventArgs e)
        {
            // select 'All Tab' and populate it
            // by default no Plugin is selected
            // -->the Preset List is cleared
            // -->so we select 'All Tab' to enforce a Plugin selection and to fill the Preset list
            m_TabAll.IsSelected = false;
            // Clearing first guarantees a real change. Setting true on a tab that is already
            // selected raises no selection change.
            m_TabAll.IsSelected = true;
            
            bool hwAccelEnabled = myVegas.GetPreference(TPreferenceBOOLType.UseHardwareAccelerationForVideoFX);
            // ProcessRenderMode applies to every WPF window in the process, so the preference
            // switches all of them to software rendering when it is off.
            RenderOptions.ProcessRenderMode = hwAccelEnabled ? RenderMode.Default : RenderMode.SoftwareOnly;
        }

        private string LocalizeString(string id)
        {
            // Prefixes the resource key; for example, id "Title" looks up "CompositorsWPF.Title".
            return Vegas.LRZ(string.Format("CompositorsWPF.{0}", id));
        }

        private void SetupSkins()
        {
            InitSkins();
        }
        
        private void SetupStrings()
        {
            m_SearchDefault.Text        = Vegas.LRZ("TransitionWPF.SearchText");
            m_BtnDropDown.Content       = Vegas.LRZ("TransitionWPF.Filter");

            // Tabs
            m_TabAll.Header             = Vegas.LRZ("TransitionWPF.ShowAll");
            m_item0.Header              = Vegas.LRZ("VideoFXWPF.Creative");
            m_item2.Header              = Vegas.LRZ("VideoFXWPF.Utility");
            m_3rdPartyTab.Header        = Vegas.LRZ("TransitionWPF.ThirdParty");
            m_FavoriteTab.Text          = Vegas.LRZ("TransitionWPF.Favorites");
        }

        private void LoadAllPlugins()
        {
            PlugInNode compositorNode = myVegas.VideoCompositeFX;
            // Fills the All and Third-party button lists, the group names and the shared
            // dictionary from the compositor plug-in node.
            Fill_AllPlugIns(ToggleButton_Click, allPluginsDictionary, ref listPluginButtonsAll, ref listPluginButtonsThirdParty, ref listThirdPartyGroups, compositorNode);

            m_All_category.ItemsSource = listPluginButtonsAll;
            m_All_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
            // This is the same default view the ListView displays, so the filter hides items
            // there. SearchBox_TextChanged refreshes this view.
            ICollectionView view = CollectionViewSource.GetDefaultView(m_All_category.ItemsSource);
            view.Filter = PluginFilter;
            // The current item changes when filtering removes it, which lets
            // All_CollectionView_Changed clear the presets once nothing matches.
            view.CurrentChanged += (sender, args) => All_CollectionView_Changed(sender, args);
            
            m_3rdParty_category.ItemsSource = listPluginButtonsThirdParty;
            m_3rdParty_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            // The Third-party tab is hidden when IsVMSHD returns true or when no third-party
            // plug-ins were found.
            if (Appgrade.IsVMSHD() || (listPluginButtonsThirdParty.Count == 0))
            {
                m_3rdPartyTab.Visibility = Visibility.Collapsed;
            }

            // Favorites
            // load favorites plugin
            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            
            // sort it
            m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            m_Favorites_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
           
            // Marks each restored favorite as favorited on every tab. The marking is queued, so it
            // runs after this method.
            if (listPluginButtonsFavorites.Count > 0)
            {
                foreach (PluginButton item in listPluginButtonsFavorites)
                {
                    SyncFavoriteStatus(item.UniqueID, true);
                }
            }
           
            // Setup ThirdParty Groups
            if (listThirdPartyGroups.Count > 0)
            {
                // Only assigned when groups exist; SetupFilterOptions later assigns the same
                // collection unconditionally.
                m_List1.ItemsSource = listThirdPartyGroups;
            }
        }

        private void All_CollectionView_Changed(object sender, EventArgs args)
		{
	        // no preset selected if no plugin is selected
            if (m_All_category.Items.Count == 0)
            {
                // With the filtered list empty, the preset list and info text are cleared so they
                // don't describe a hidden plug-in.
                m_All_presetitems.ItemsSource = null;
        		m_Info.Text = "";
            }
		}

        /// <summary>
        /// The search is case-insensitive and stops at the first hit: plug-in name, then
        /// description, then each quick preset name. For example, "glow" keeps a plug-in whose
        /// preset is "Soft Glow", because "soft glow" contains it.
        /// </summary>
        private bool PluginFilter(object plugin)
        {
            // complete list
            if (string.IsNullOrEmpty(m_Search_TextBox.Text))
            {
                return true;
            }
            
            PluginButton item = plugin as PluginButton;
            string text = m_Search_TextBox.Text.ToLower();

            // search plugin name
            bool found =   item.Content.ToString().ToLower().Contains(text);
            if (found)
            {
                return true;
            }

            // PlugInNode
            PlugInNode p = item.GetNode();

            // search plugin description
            try
            {
                // A missing key or a shorter array throws here. The empty catch then lets the
                // search fall through to the preset names.
                string desc = allPluginsDictionary[item.UniqueID][1].ToLower();
                found = desc.Contains(text);
                if (found)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // search preset list
            int count = p.QuickPresetCount;
            // Walks the quick presets by index from 0 to QuickPresetCount minus 1.
            for (int i = 0; i < count; i++)
            {
                if (p.QuickPresetName(i).ToLower().Contains(text))
                {
                    return true;
                }
            }
            
            return false;
        }

        private void SetupFilterOptions()
        {
            m_List1.ItemsSource  = listThirdPartyGroups;
 
 			// Fix for dropdowns that open towards the top when initially clicking on the dropdown
 			m_BtnDropDown.IsChecked = true;
 			m_BtnDropDown.IsChecked = false;
        }

        private void Group_Checked(object sender, RoutedEventArgs e)
        {
            // Shows every third-party button whose Group equals the checkbox text; Group_Unchecked
            // collapses the same set.
            CheckBox cb = (CheckBox)sender;
            string groupname = cb.Content.ToString();
            foreach (PluginButton item in listPluginButtonsThirdParty)
            {
                if (item.Group == groupname)
                {
                    item.Visibility = Visibility.Visible;
                }
            }
        }

        private void Group_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            string groupname = cb.Content.ToString();
            foreach (PluginButton item in listPluginButtonsThirdParty)
            {
                if (item.Group == groupname)
                {
                    item.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        protected void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag can only start after a preset has been selected, the mouse has moved beyond
            // the drag distance and the left button is still held.
            if (selectedPresetItem == null)
            {
                return;
            }

            // Get the current mouse position
            Point mousePos = e.GetPosition(null);
            Vector diff = m_dragStartPoint - mousePos;

            if (OutsideDragDistance(diff) &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                DataObject dragData = new DataObject();

                string pluginId = selectedPresetItem.PlugInUniqueID;
                // Wraps a bare ID in braces; for example, "ABC" becomes "{ABC}". An ID already
                // containing "{" is left unchanged.
                if (!pluginId.Contains("{"))
                    pluginId = "{" + pluginId + "}";

                // create the PluginInfo Object
                PluginInfo pluginInfo = new PluginInfo();
                pluginInfo.Plugins = new PluginInfo.plugin[1];
                // One plug-in entry: the fixed category label, the ID in both ID fields, and the
                // preset's Index.
                pluginInfo.Plugins[0] = new PluginInfo.plugin(
                    "Video Composite FX",
                    pluginId,
                    pluginId,
                    selectedPresetItem.Index);

                // serialize the Object
                XmlSerializer serializer = new XmlSerializer(typeof(PluginInfo));
                using (Stream serializedDataStream = new MemoryStream())
                {
                    // The XML is written as UTF-16 to match the two-byte terminator appended
                    // below.
                    XmlWriter writer = XmlWriter.Create(serializedDataStream,
                      new XmlWriterSettings() { Encoding = Encoding.Unicode });
                    serializer.Serialize(writer, pluginInfo);
                    
                    // This is for Unicode
                    serializedDataStream.WriteByte(0x00);
                    serializedDataStream.WriteByte(0x00);

                    // The two zero bytes form one UTF-16 null character that ends the text. The
                    // stream itself is handed to the data object under this format name.
                    dragData.SetData("com.ellanix.vegas.Plugins", serializedDataStream);
                    
                    // DoDragDrop blocks until the drop ends. The query handler is therefore
                    // attached only for this drag, and the stream stays open until the using block
                    // closes.
                    DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                    DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy);
                    DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                }
            }
        }

        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            Image iconImage     = (Image)sender;
            Grid grid           = iconImage.Parent as Grid;
            // The favorite icon sits in a Grid inside the button's template, so the button is that
            // Grid's templated parent.
            PluginButton pluginButton = grid.TemplatedParent as PluginButton;

            // The flag is toggled on the clicked button immediately. The other tabs catch up
            // through SyncFavoriteStatus.
            pluginButton.IsFavorited = !pluginButton.IsFavorited; 

            // Membership is decided by UniqueID, not by object, because the Favorites tab holds
            // copies.
            PluginButton existingPluginButton = listPluginButtonsFavorites.FirstOrDefault(item => item.UniqueID.Equals(pluginButton.UniqueID));
            if (existingPluginButton == null)
            {
                // A copy is added rather than the original, since a WPF element can have only one
                // visual parent. The copy gets its own Click handler.
                PluginButton clonedButton = new PluginButton(pluginButton);
                clonedButton.Click += new RoutedEventHandler(ToggleButton_Click);

                listPluginButtonsFavorites.Add(clonedButton);
                SyncFavoriteStatus(pluginButton.UniqueID, true); 
            }
            else
            {
                listPluginButtonsFavorites.Remove(existingPluginButton);
                SyncFavoriteStatus(pluginButton.UniqueID, false);
                 
                // When the last favorite is removed, the Favorites preset list is cleared as well.
                if (listPluginButtonsFavorites.Count() == 0)
                {
                    m_Favorites_presetitems.ItemsSource = null;
                }
            }
        }
        
        /// <summary>
        /// Queues the update with BeginInvoke so it runs on the UI thread after the current
        /// handler. It sets the flag on matching UniqueIDs in all five lists.
        /// </summary>
        private void SyncFavoriteStatus(string uniqueID, bool isFavorited)
        {
            try
            {
                // Use Dispatcher to marshal the call to the main UI thread
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Synchronize Favorite status for All Tabs
                    SyncList(listPluginButtonsAll, uniqueID, isFavorited);
                    SyncList(listPluginButtonsCreative, uniqueID, isFavorited);
                    SyncList(listPluginButtonsUtility, uniqueID, isFavorited);
                    SyncList(listPluginButtonsThirdParty, uniqueID, isFavorited);
                    SyncList(listPluginButtonsFavorites, uniqueID, isFavorited);
                }));
            }
            catch (Exception)
            {
            }
        }

        protected void ScrollViewer_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys, such as Tab, are left to the list and to keyboard navigation.
            if (e.Key != Key.Down && e.Key != Key.Up)
                return;

            ScrollViewer scrollviewer = sender as ScrollViewer;
            ListView listView = scrollviewer.TemplatedParent as ListView;

            // Example: with SelectedIndex 3 in a 4-item list, Down gives 4, which is clamped to 3;
            // Up gives 2. An empty list clamps to -1, so no button is chosen.
            int newIndex = listView.SelectedIndex;
            if (newIndex < 0)
                newIndex = 0;

            if (e.Key == Key.Down)
            {
                newIndex++;
            }
            else if (e.Key == Key.Up)
            {
                newIndex--;
            }
            
            // ensure that incrementing or decrementing newIndex doesn't result in invalid value.
            if (newIndex < 0)
                newIndex = 0;
                
            if (newIndex >= listView.Items.Count)
                newIndex = listView.Items.Count - 1;
                
            PluginButton button = newIndex >= 0 ? listView.Items[newIndex] as PluginButton : null;
            if (button != null)
            {
                // raise new selection
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Raising Click runs the same selection path a mouse click would, and checking the
                // button shows it as selected.
                button.IsChecked = true;
            }
            
            // The arrow key is handled, so the ScrollViewer never scrolls on arrow keys itself.
            e.Handled = true;
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Loads the clicked plug-in's presets and info through the base handler, then moves
            // keyboard focus to the button so the arrow keys keep working.
            PluginButton_Click(m_Info, sender, VIDEOPLUGINPOOLCONTEXT.VIDEO_EVENT_VIDEOCOMPOSITE, _listViewPresets, _listViewPlugins, SearchFieldText);
            ((PluginButton)sender).Focus();
        }
        
        /// <summary>
        /// This mouse-button overload does the same work as the routed-event version above.
        /// </summary>
        protected override void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
            PluginButton_Click(m_Info, sender, VIDEOPLUGINPOOLCONTEXT.VIDEO_EVENT_VIDEOCOMPOSITE, _listViewPresets, _listViewPlugins, SearchFieldText);
            ((PluginButton)sender).Focus();
        }

	    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	    {
            ScrollViewer scrollviewer = sender as ScrollViewer;
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // With Shift held, the wheel scrolls sideways. A Delta of 120 moves the offset
                // back by 120, so rolling up scrolls left.
                scrollviewer.ScrollToHorizontalOffset(scrollviewer.HorizontalOffset - e.Delta);
            }
            else
            {
                scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            }
            // Marking the event handled stops the default scroll and keeps parent scroll viewers
            // from also scrolling.
            e.Handled = true;
        }

        protected override void ThumbnailGenerator(PresetItem newItem)
        {
            // Fixes the video-composite context for thumbnails generated by the base class.
            ThumbnailGenerator(newItem, VIDEOPLUGINPOOLCONTEXT.VIDEO_EVENT_VIDEOCOMPOSITE, "");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            base.SearchBox_TextChanged(sender, e);
            // Re-runs PluginFilter over the All list with the new text. Deselecting and then
            // reselecting the All tab forces a fresh selection so the preset list is repopulated.
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;
        }
    }
}
