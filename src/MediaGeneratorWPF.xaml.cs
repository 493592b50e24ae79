/*
 * Shows the host's video generator plug-ins as toggle buttons in tabbed lists: All, third-party,
 * Creative, Titles and Text, Utility and Favorites. The constructor calls LoadAllPlugins first.
 * That call passes the shared allPluginsDictionary and node tree to Fill_AllPlugIns and sets up
 * the search filter. The category loaders then pass the same dictionary to Create_PluginList.
 * Every button's Click goes to ToggleButton_Click, which hands the selection to the base window's
 * PluginButton_Click. Favorites are cloned buttons that are matched to the other lists by UniqueID
 * and saved whenever that collection changes. A selected preset becomes timeline media either by
 * double-click, which adds events directly, or by drag, which packs an XML description into a
 * DataObject.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Specialized;

namespace ScriptPortal.Vegas.TransitionWPF
{
    public partial class MediaGeneratorWPF : PlugInWindowBase
    {
        /// <summary>
        /// Static, so every instance of this window shares it. Keys are plugin UniqueIDs;
        /// PluginFilter reads element [1] of each value as the category text to search.
        /// </summary>
        private readonly static Dictionary<string, String[]> allPluginsDictionary = new Dictionary<string, String[]>();

        /// <summary>
        /// Every event created by AddMediaToSelectedTrack gets this fixed ten-second length.
        /// </summary>
        private readonly Timecode eventDuration = new Timecode("00:00:10.000");

        /// <summary>
        /// Each tab's ListView is bound to one of these collections, and each one is sorted by
        /// button Content.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsAll = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsCreative = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsTitlesAndText = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsUtility = new ObservableCollection<PluginButton>();
        /// <summary>
        /// Holds clones made in PluginFavorites_MouseDown, not the buttons shown in the other tabs,
        /// so entries are matched by UniqueID rather than by reference.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();

        /// <summary>
        /// Bound to m_List1. The Group_Checked and Group_Unchecked handlers compare a CheckBox's
        /// Content against PluginButton.Group.
        /// </summary>
        public ObservableCollection<String> listThirdPartyGroups = new ObservableCollection<string>();

        public MediaGeneratorWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEO_GENERATOR)
        {
            InitializeComponent();
            SetupSkins();
            SetupStrings();
            SetupBitmap();

            //Always, show all plugins must be loaded!
            LoadAllPlugins();

            // The category loaders run after LoadAllPlugins, so they receive the dictionary that
            // was already passed to Fill_AllPlugIns.
            LoadCreativePlugins();
            LoadTitlesAndTextPlugins();
            LoadUtilityPlugins();

            // Runs once every category list exists. It re-syncs the favourite flags across all
            // tabs and attaches Click to the restored favourite buttons.
            UpdateAllTabsAfterLoadingFavorites();
            // Subscribed only here because LoadAllPlugins replaces listPluginButtonsFavorites with
            // a new instance. Attaching earlier would hook the discarded collection, and later
            // adds or removes would not be saved.
            listPluginButtonsFavorites.CollectionChanged += OnCollectionChanged;

            // The search box gets preview, start and update text-composition handlers, so
            // input-method composition reaches the base handlers as well as ordinary typed text.
            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add or remove in Favorites persists the whole list at once, so toggling a star
            // needs no separate save call.
            SaveFavorites(listPluginButtonsFavorites);
        }

        private void UpdateAllTabsAfterLoadingFavorites()
        {
            //Sync the favorite status of the plugins in each tab
            if (listPluginButtonsFavorites.Count > 0)
            {
                foreach (PluginButton item in listPluginButtonsFavorites)
                {
                    // SyncFavoriteStatus only queues work on the dispatcher, so the flags change
                    // after the constructor returns.
                    SyncFavoriteStatus(item.UniqueID, true);
                    // The restored copies carry no Click handler of their own.
                    item.Click += ToggleButton_Click;
                }
            }
        }

        private void LoadUtilityPlugins()
        {
            List<String> pluginList = new List<string> {
                    "{Svfx:com.ellanix:testpattern}"                    
            };
            // The ID list picks which generators appear in this tab. The "VEGAS//Utility" and
            // style-key strings are passed through to Create_PluginList.
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, pluginList, "VEGAS//Utility", "PluginsUtilityButton", ref listPluginButtonsUtility);

            m_Utilities_category.ItemsSource = listPluginButtonsUtility;
            // Sorting on Content orders the buttons by the text they display.
            m_Utilities_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void LoadTitlesAndTextPlugins()
        {
            List<String> pluginList = new List<string> {
                "{02FD3B60-986B-11D4-9F6F-00485481BD31}",
                "{Svfx:com.ellanix:titlesandtext}",
                "{53FC0B44-BD58-4716-A90F-3EB43168DE81}",
                "{0FE8789D-0C47-442A-AFB0-0DAF97669317}",
            };
            // Same pattern as the utility tab, using four generator IDs and the TitlesAndText
            // category string.
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, pluginList, "VEGAS//TitlesAndText", "PluginsTitlesAndTextButton", ref listPluginButtonsTitlesAndText);

            m_TitlesAndText_category.ItemsSource = listPluginButtonsTitlesAndText;
            m_TitlesAndText_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        private void LoadCreativePlugins()
        {
            List<String> pluginList = new List<string> {
                   "{Svfx:com.ellanix:checkerboard}",
                   "{Svfx:com.ellanix:noisetexture}",
                   "{Svfx:com.ellanix:solidcolor}",
                   "{8B5DEABC-53BD-49F6-9803-367478307A59}"
            };

            // Same pattern again, with the Creative category string and button style.
            Create_PluginList(ToggleButton_Click, allPluginsDictionary, pluginList, "VEGAS//Creative", "PluginsCreativeButton", ref listPluginButtonsCreative);

            m_CreativeGraphic_category.ItemsSource = listPluginButtonsCreative;
            m_CreativeGraphic_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));
        }

        public void OnLoad(object sender, RoutedEventArgs e)
        {
            
            // Clearing the selection and then setting it again makes the tab raise its selection
            // change even when All was already selected.
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;

            // The host's hardware-acceleration preference sets WPF's process-wide render mode.
            // When the preference is off, WPF renders in software.
            bool hwAccel = this.myVegas.GetPreference(TPreferenceBOOLType.PREFERENCE_BOOL_HARDWARE_ACCELERATION);
            System.Windows.Media.RenderOptions.ProcessRenderMode = hwAccel ?
                System.Windows.Interop.RenderMode.Default :
                System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        private string LRZ(string id)
        {
            // Prefixes the key with this window's name. For example, LRZ("Add Media") looks up
            // "MediaGeneratorWPF.Add Media".
            return Vegas.LRZ(String.Format("MediaGeneratorWPF.{0}", id));
        }

        private void SetupSkins()
        {
            InitSkins();
        }

        private void SetupStrings()
        {
            // Most captions reuse keys from the TransitionWPF and VideoFXWPF windows. Only m_item2
            // goes through this window's prefixed LRZ.
            m_SearchDefault.Text = Vegas.LRZ("TransitionWPF.SearchText");
            m_BtnDropDown.Content = Vegas.LRZ("TransitionWPF.Filter");
            m_TabAll.Header = Vegas.LRZ("TransitionWPF.ShowAll");
            m_item1.Header = Vegas.LRZ("VideoFXWPF.Creative");
            // The plugin ID itself serves as the key, giving
            // "MediaGeneratorWPF.{Svfx:com.ellanix:titlesandtext}".
            m_item2.Header = LRZ("{Svfx:com.ellanix:titlesandtext}");
            m_item3.Header = Vegas.LRZ("VideoFXWPF.Utility");
            m_3rdPartyTab.Header = Vegas.LRZ("TransitionWPF.ThirdParty");
            m_FavoriteTab.Text = Vegas.LRZ("TransitionWPF.Favorites");
        }

        public void LoadAllPlugins()
        {
            PlugInNode node = myVegas.Generators;
            // Fills the All list, the third-party list and the group names from the host's
            // generator node tree in one pass.
            Fill_AllPlugIns(ToggleButton_Click, allPluginsDictionary, ref listPluginButtonsAll, ref listPluginButtonsThirdParty, ref listThirdPartyGroups, node);

            m_All_category.ItemsSource = listPluginButtonsAll;
            m_All_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            //Filter Text contains in Preset
            CollectionView viewAllPlugins = (CollectionView)CollectionViewSource.GetDefaultView(m_All_category.ItemsSource);
            // The predicate only runs again when the view is refreshed, which
            // SearchBox_TextChanged does after every edit.
            viewAllPlugins.Filter = PluginFilter;

            // When a search filters out every button, this clears the preset list and info text.
            // Without it, they would keep showing the last plugin.
            viewAllPlugins.CurrentChanged += (sender, args) => All_CollectionView_Changed(sender, args);

            //3rd Party
            m_3rdParty_category.ItemsSource = listPluginButtonsThirdParty;
            m_3rdParty_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            // The third-party tab is hidden either when Appgrade.IsVMSHD() is true or when no
            // third-party generator was found.
            if (Appgrade.IsVMSHD() || listPluginButtonsThirdParty.Count == 0)
            {
                m_3rdPartyTab.Visibility = Visibility.Collapsed;
            }

            //Favorites
            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            // Bound after the assignment above, so the ListView shows the loaded collection and
            // not the one created with the field.
            m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            m_Favorites_category.Items.SortDescriptions.Add(new SortDescription("Content", ListSortDirection.Ascending));

            if (listPluginButtonsFavorites.Count > 0)
            {
                foreach (PluginButton item in listPluginButtonsFavorites)
                {
                    // Marks the loaded favourites in the lists filled so far. The constructor
                    // repeats this once the category lists exist.
                    SyncFavoriteStatus(item.UniqueID, true);
                }
            }

            if (listThirdPartyGroups.Count > 0)
            {
                // m_List1 stays unbound when no third-party groups exist.
                m_List1.ItemsSource = listThirdPartyGroups;
            }
        }

        private void All_CollectionView_Changed(object sender, EventArgs args)
        {
            // Counts the items left visible after filtering, not the size of the source
            // collection.
            if (m_All_category.Items.Count == 0)
            {
                m_All_presetitems.ItemsSource = null;
                m_Info.Text = "";
            }
        }

        //This predicate filter the list of ViewAllPlugins by PlugIn-Name or PlugIn-Category or by Search text. (Show All)
        private bool PluginFilter(object plugin)
        {
            // If the search term is null, then don't filter.
            if (String.IsNullOrEmpty(m_Search_TextBox.Text))
            {
                // Return true so every item remains in the collection.
                return true;
            }

            //Details of the current PlugIn
            PluginButton plugInButton = plugin as PluginButton;

            //Text to find in the PlugIn      
            string search = m_Search_TextBox.Text.ToLower();

            // Find Text in PlugIn Button Content filter
            bool result = plugInButton.Content.ToString().ToLower().Contains(search);
            // The search runs in three stages, name, then category, then quick-preset names, and
            // stops at the first match. All comparisons are lowercased. For example, "bar" matches
            // a button reading "Color Bars".
            if (result) { return true; }

            // The node is only needed for the quick-preset stage below.
            PlugInNode node = plugInButton.GetNode();

            //Find the Text in PlugIn Category filter
            try
            {
                // A UniqueID missing from the dictionary, or a value with fewer than two elements,
                // throws here. The catch then skips only this stage.
                string category = allPluginsDictionary[plugInButton.UniqueID][1].ToLower();
                result = category.Contains(search);
                if (result) { return true; }
            }
            catch (System.Exception)
            {
                //skip the filter condition
            }

            //Find Text in Quick Presets
            int count = node.QuickPresetCount;
            // A plugin also stays visible when any of its quick presets contains the search text.
            for (int i = 0; i < count; i++)
            {
                if (node.QuickPresetName(i).ToLower().Contains(search))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Showing a group sets each matching button's Visibility directly. It does not refresh the
        /// collection view, so filtering and counts are unaffected.
        /// </summary>
        private void Group_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox item = sender as CheckBox;
            string group = item.Content.ToString();

            foreach (PluginButton plugin in listPluginButtonsThirdParty)
            {
                if (plugin.Group == group)
                {
                    plugin.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Collapses every third-party button in the unchecked group. Buttons from other groups
        /// keep their state.
        /// </summary>
        private void Group_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox item = sender as CheckBox;
            string group = item.Content.ToString();

            foreach (PluginButton plugin in listPluginButtonsThirdParty)
            {
                if (plugin.Group == group)
                {
                    plugin.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only on a left-button double-click while a preset is selected. Other clicks
            // leave the timeline alone.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2 && selectedPresetItem != null)
            {
                // In an empty project, a video track is created and selected in its own undo step.
                // This gives AddMediaToSelectedTrack a target.
                if (project.Tracks.Count == 0)
                {
                    using (UndoBlock undoBlock = new UndoBlock(project, LRZ("Add Media")))
                    {
                        project.AddVideoTrack();
                        project.Tracks[0].Selected = true;
                    }
                }
                AddMediaToSelectedTrack();
            }
        }

        /// <summary>
        /// Each selected video track receives its own event at the cursor, inside its own undo
        /// block. With no track selected, nothing is added.
        /// </summary>
        private void AddMediaToSelectedTrack()
        {
            foreach (Track track in project.Tracks)
            {
                if (track.MediaType == MediaType.Video && track.Selected == true)
                {
                    using (UndoBlock undo = new UndoBlock(project, LRZ("Add Media")))
                    {
                        Timecode timecode = myVegas.Transport.CursorPosition;

                        string plugInUniqueID = selectedPresetItem.PlugInUniqueID;
                        // Bare IDs are wrapped in braces for FindChildByUniqueID. For example,
                        // "Svfx:com.ellanix:solidcolor" becomes "{Svfx:com.ellanix:solidcolor}".
                        if (!plugInUniqueID.Contains("{"))
                        {
                            plugInUniqueID = "{" + plugInUniqueID + "}";
                        }
                        PlugInNode plugInNode = myVegas.Generators.FindChildByUniqueID(plugInUniqueID);
                        if (plugInNode != null)
                        {
                            // The selected item's Index is used as a position in the plugin's
                            // preset list to get the preset name for the new media.
                            string presetName = plugInNode.Presets[selectedPresetItem.Index].Name;

                            Media media = new Media(plugInNode, presetName);
                            if (media != null)
                            {
                                VideoEvent videoEvent = new VideoEvent(timecode, eventDuration);
                                if (videoEvent != null)
                                {
                                    // The event is placed on the track first. The take built from
                                    // the media's first stream is attached afterwards, and then
                                    // the generator's settings UI opens.
                                    track.Events.Add(videoEvent);

                                    Take take = new Take(media.Streams[0]);
                                    if (take != null)
                                    {
                                        videoEvent.Takes.Add(take);
                                    }

                                    videoEvent.OpenMediaGeneratorUI();
                                }
                            }
                        }
                    }
                }
            }
        }

        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            if (selectedPresetItem == null)
                return;

            Point mousePos = e.GetPosition(null);
            Vector diff = m_dragStartPoint - mousePos;

            // A drag starts only after the pointer leaves the drag threshold around
            // m_dragStartPoint, so a plain click on a preset does not begin one.
            if (OutsideDragDistance(diff))
            {
                if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
                {
                    DataObject dragObject = new DataObject();

                    //Prepare data object
                    string plugInUniqueID = selectedPresetItem.PlugInUniqueID;
                    if (!plugInUniqueID.Contains("{"))
                    {
                        plugInUniqueID = "{" + plugInUniqueID + "}";
                    }
                    String path = "META:\\Video Generator\\";
                    String suffix = "[" + selectedPresetItem.Index.ToString() + "]";

                    // Counts up from the pool size until a name is unused. For example, with 3
                    // pool entries and preset index 2, the first try is "META:\Video
                    // Generator\{id} (4)[2]".
                    int counter = project.MediaPool.Count;
                    string name;
                    do
                    {
                        counter++;
                        name = path + plugInUniqueID + " (" + counter + ")" + suffix;
                    } while (project.MediaPool.Contains(name));

                    PluginInfo info = new PluginInfo();
                    info.Plugins = new PluginInfo.plugin[1];
                    // The payload carries a single plugin entry: the generated name, the braced ID
                    // and the preset index.
                    info.Plugins[0] = new PluginInfo.plugin("Media Generator", name, plugInUniqueID, selectedPresetItem.Index);

                    var serializer = new XmlSerializer(typeof(PluginInfo));
                    using (var stream = new MemoryStream())
                    {
                        // The XML is written as UTF-16 because of Encoding.Unicode.
                        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = System.Text.Encoding.Unicode }))
                        {
                            serializer.Serialize(writer, info);
                        }

                        // These two zero bytes add one UTF-16 null character after the XML text.
                        stream.WriteByte(0x00);
                        stream.WriteByte(0x00);

                        dragObject.SetData("com.ellanix.vegas.Plugins", stream);

                        // The query handler is attached only while DoDragDrop runs. DoDragDrop
                        // blocks until the drop ends, and the handler is removed straight after.
                        DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                        DragDrop.DoDragDrop(this, dragObject, DragDropEffects.Copy);
                        DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                    }
                }
            }
        }

        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            Image favImage = sender as Image;

            if (favImage != null)
            {
                Grid favItem = favImage.Parent as Grid;
                // The star image sits in a Grid inside the button's template, so the button is
                // reached through the Grid's TemplatedParent.
                PluginButton currentPlugin = favItem.TemplatedParent as PluginButton;

                //Toggle favorite
                currentPlugin.IsFavorited = !currentPlugin.IsFavorited;

                // The lookup goes by UniqueID because the Favorites tab holds clones. Clicking the
                // star on a clone inside the Favorites tab therefore removes that same clone.
                PluginButton existPlugin = listPluginButtonsFavorites.FirstOrDefault(item => item.UniqueID.Equals(currentPlugin.UniqueID));

                //Add or Remove from Favorite List
                if (existPlugin == null)
                {
                    PluginButton clonedButton = new PluginButton(currentPlugin);
                    clonedButton.Click += new RoutedEventHandler(ToggleButton_Click);

                    // This add fires CollectionChanged, which saves the favourites. The remove
                    // below does the same.
                    listPluginButtonsFavorites.Add(clonedButton);

                    SyncFavoriteStatus(currentPlugin.UniqueID, true);
                }
                else
                {
                    listPluginButtonsFavorites.Remove(existPlugin);
                    SyncFavoriteStatus(currentPlugin.UniqueID, false);

                    //With no favourite left, nothing selects a plugin on that tab, so its preset
                    //list is cleared here
                    if (!this.listPluginButtonsFavorites.Any())
                    {
                        m_Favorites_presetitems.ItemsSource = null;
                    }
                }
            }
        }

        private void SyncFavoriteStatus(string uniqueID, bool isFavorited)
        {
            try
            {
                // The update is queued on the UI dispatcher and runs after the current handler
                // returns. The try covers only the queuing step; the lambda itself runs later,
                // outside it.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    SyncList(listPluginButtonsAll, uniqueID, isFavorited);
                    SyncList(listPluginButtonsCreative, uniqueID, isFavorited);
                    SyncList(listPluginButtonsTitlesAndText, uniqueID, isFavorited);
                    SyncList(listPluginButtonsUtility, uniqueID, isFavorited);
                    SyncList(listPluginButtonsThirdParty, uniqueID, isFavorited);
                    // Every tab's list, Favorites included, is updated so all copies of a plugin
                    // show the same star state.
                    SyncList(listPluginButtonsFavorites, uniqueID, isFavorited);
                }));
            }
            catch (Exception)
            {
            }
        }

        protected void ScrollViewer_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Up and Down are handled here; other keys such as Tab keep their usual meaning.
            if (e.Key != Key.Down && e.Key != Key.Up)
            {
                return;
            }

            ScrollViewer item = sender as ScrollViewer;
            ListView list = item.TemplatedParent as ListView;
            // With nothing selected, the index starts at 0. The first Down press therefore selects
            // index 1, and the first Up press selects index 0.
            int counter = list.SelectedIndex;

            if (counter < 0)
            {
                counter = 0;
            }

            if (e.Key == Key.Down)
            {
                counter++;
            }
            else if (e.Key == Key.Up)
            {
                counter--;
            }

            if (counter < 0)
            {
                counter = 0;
            }

            // The index is clamped to between 0 and Count - 1. An empty list ends at -1, so no
            // button is found.
            if (counter >= list.Items.Count)
            {
                counter = list.Items.Count - 1;
            }

            PluginButton plugin = counter >= 0 ? list.Items[counter] as PluginButton : null;
            if (plugin != null)
            {
                // Raising Click runs the same ToggleButton_Click path as a mouse click, then the
                // button is shown as checked.
                plugin.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                plugin.IsChecked = true;
            }
            // Marking the key handled keeps the ScrollViewer from also scrolling on Up or Down.
            e.Handled = true;
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Routed Click from buttons is forwarded to the base handler with the generator
            // context and this window's preset and plugin lists.
            PluginButton_Click(m_Info, sender, VIDEOPLUGINPOOLCONTEXT.VIDEO_GENERATOR, _listViewPresets, _listViewPlugins, SearchFieldText);

            PluginButton toggleBtn = sender as PluginButton;
            // Moves keyboard focus to the clicked button.
            toggleBtn.Focus();
        }

        /// <summary>
        /// Mouse-button overload required by the base class. It forwards exactly like the
        /// routed-event version above.
        /// </summary>
        protected override void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
            PluginButton_Click(m_Info, sender, VIDEOPLUGINPOOLCONTEXT.VIDEO_GENERATOR, _listViewPresets, _listViewPlugins, SearchFieldText);

            PluginButton toggleBtn = sender as PluginButton;
            toggleBtn.Focus();
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scroll = sender as ScrollViewer;

            // Holding Shift turns the wheel into horizontal scrolling. Delta is subtracted, so
            // wheeling up by 120 at offset 300 moves to 180.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                if (scroll != null)
                {
                    scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - e.Delta);
                }
            }
            else if (scroll != null)
            {
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
            }

            // Marking the wheel event handled stops child controls from scrolling as well.
            e.Handled = true;
        }

        override protected void ThumbnailGenerator(PresetItem newItem)
        {
            // Forwards to the base overload with the generator context and an empty string
            // argument.
            ThumbnailGenerator(newItem, VIDEOPLUGINPOOLCONTEXT.VIDEO_GENERATOR, "");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The base handler runs first. Refresh then re-runs PluginFilter over every button
            // with the new text.
            base.SearchBox_TextChanged(sender, e);
            //After filtering
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();

            //Set first item as default item
            m_TabAll.IsSelected = false;
            // Re-selecting the tab raises its selection change again.
            m_TabAll.IsSelected = true;
        }
    }
}
