/*
 * Shows the host's video transition plug-ins as buttons in a dockable WPF window, grouped into an
 * "all" list, fixed category tabs, a third-party tab and a favorites tab. From that window the
 * user can search, show or hide third-party groups, mark favorites and drag a preset out. The
 * constructor builds everything in a fixed order: skins and localized strings, then LoadAllPlugins
 * (which also restores favorites), then the category lists, and only then the favorite marking and
 * the save hook. Favorites live in listPluginButtonsFavorites, and every change to it is written
 * out through SaveFavorites. SyncFavoriteStatus copies the favorite flag onto the matching buttons
 * in every other list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using ScriptPortal.Vegas;

namespace ScriptPortal.Vegas.TransitionWPF
{
    public partial class TransitionWPF : PlugInWindowBase
    {       
        /// <summary>
        /// Favorites must be restored before the CollectionChanged hook is attached, because
        /// LoadAllPlugins replaces listPluginButtonsFavorites with a new instance. A handler
        /// attached earlier would sit on the discarded collection, and restoring favorites would
        /// otherwise trigger a needless save.
        /// </summary>
        public TransitionWPF(Vegas vegas, DockableControl view)
            : base(vegas, view, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS)
        {
            InitializeComponent();
            SetupSkins();
            SetupStrings();
            SetupBitmap();

            LoadAllPlugins();
            Load3DEffectPlugins();
            LoadRevealsPlugins();
            LoadWipesPlugins();
            LoadFadesPlugins();
            LoadLoopAndPeelPlugins();           
            UpdateAllTabsAfterLoadingFavorites();

            listPluginButtonsFavorites.CollectionChanged += OnCollectionChanged;

            // Hooks the preview, start and update stages of text composition on the search box, so
            // multi-step input such as IME composition reaches the handlers as well as plain
            // typing.
            TextCompositionManager.AddPreviewTextInputHandler(m_Search_TextBox, OnPreviewTextInput);
            TextCompositionManager.AddTextInputStartHandler(m_Search_TextBox, OnPreviewTextInputStart);
            TextCompositionManager.AddTextInputUpdateHandler(m_Search_TextBox, OnPreviewTextInputUpdate);
        }

        /// <summary>
        /// Static, so it is shared by every window instance and keeps its entries for the life of
        /// the process. It is keyed by plug-in unique ID, and PluginFilter reads element [1] of
        /// each array as extra searchable text.
        /// </summary>
        static private readonly Dictionary<string, string[]> allPluginsDictionary = new Dictionary<string, string[]>();

        public ObservableCollection<PluginButton> listPluginButtonsAll = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsThirdParty = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtons3DEffect = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsReveals = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsWipes = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsFades = new ObservableCollection<PluginButton>();
        public ObservableCollection<PluginButton> listPluginButtonsLoopAndPeel = new ObservableCollection<PluginButton>();
        /// <summary>
        /// This initial instance is replaced in LoadAllPlugins by the collection that LoadFavorites
        /// returns.
        /// </summary>
        public ObservableCollection<PluginButton> listPluginButtonsFavorites = new ObservableCollection<PluginButton>();
        public ObservableCollection<string> listThirdPartyGroups = new ObservableCollection<string>();

        /// <summary>
        /// Saves the whole favorites collection on every add or remove, so the stored list always
        /// matches what the tab shows.
        /// </summary>
        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SaveFavorites(listPluginButtonsFavorites);
        }

        /// <summary>
        /// Runs after every category list has been filled, so the favorite flag reaches buttons in
        /// all tabs. The restored favorite buttons are also given the same click handling as the
        /// originals.
        /// </summary>
        private void UpdateAllTabsAfterLoadingFavorites() {
            if (listPluginButtonsFavorites.Count > 0)
            {
                foreach (PluginButton button in listPluginButtonsFavorites)
                {
                    SyncFavoriteStatus(button.UniqueID, true);
                    // The restored copies carry no Click handler of their own.
                    button.Click += ToggleButton_Click;
                }
            }
        }

        /// <summary>
        /// Each category loader follows one pattern: a fixed list of unique IDs is turned into
        /// buttons by Create_PluginList, using a group label and a button name. The view is then
        /// sorted by Content, so the tab shows the buttons alphabetically by text whatever order
        /// the ID list uses.
        /// </summary>
        private void LoadLoopAndPeelPlugins()
        {
            List<string> list = new List<string>()
            {
                "{Svfx:com.vegascreativesoftware:pageloop}",
                "{Svfx:com.vegascreativesoftware:pagepeel}",
                "{Svfx:com.vegascreativesoftware:pageroll}"
            };

            // The collection is passed by ref, so Create_PluginList may fill it or replace the
            // instance; ItemsSource is bound only afterwards so it binds the final collection.
            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                list,
                "VEGAS//LoopAndPeel",
                "PluginsLoopAndPeelButton",
                ref listPluginButtonsLoopAndPeel);

            this.m_LoopAndPeel_category.ItemsSource = listPluginButtonsLoopAndPeel;
            this.m_LoopAndPeel_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadFadesPlugins()
        {
            List<string> list = new List<string>()
            {
                "{Svfx:com.vegascreativesoftware:crosseffect}",
                "{Svfx:com.vegascreativesoftware:dissolve}",
                "{Svfx:com.vegascreativesoftware:flash}",
                "{Svfx:de.magix:WarpFlowTransition}",
            };

            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                list,
                "VEGAS//Fades",
                "PluginsFadesButton",
                ref listPluginButtonsFades);

            this.m_Fades_category.ItemsSource = listPluginButtonsFades;
            this.m_Fades_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void LoadWipesPlugins()
        {
            List<string> list = new List<string>()
            {
                "{Svfx:com.vegascreativesoftware:clockwipe}",
                "{Svfx:com.vegascreativesoftware:linearwipe}",
                "{Svfx:com.vegascreativesoftware:push}",
                "{Svfx:com.vegascreativesoftware:slide}",
            };

            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                list,
                "VEGAS//Wipes",
                "PluginsWipesButton",
                ref listPluginButtonsWipes);

            this.m_Wipes_category.ItemsSource = listPluginButtonsWipes;
            this.m_Wipes_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }
        private void LoadRevealsPlugins()
        {
            List<string> list = new List<string>()
            {
                "{Svfx:com.vegascreativesoftware:barndoor}",
                "{E97A8331-D099-440D-AAC5-9B7CC856AE9F}",
                "{Svfx:com.vegascreativesoftware:iris}",
                "{5856937C-3603-4378-83CF-889423820F39}",
                "{Svfx:com.vegascreativesoftware:spiral}",
                "{Svfx:com.vegascreativesoftware:split}",
                "{Svfx:com.vegascreativesoftware:squeeze}",
                "{Svfx:com.vegascreativesoftware:starwipe}",
                "{Svfx:com.vegascreativesoftware:swap}",
                "{BF8EF6DA-4ED5-4F9C-B549-919490F88B2F}",
                "{Svfx:com.vegascreativesoftware:zoom}",
            };

            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                list,
                "VEGAS//Reveals",
                "PluginsRevealsButton",
                ref listPluginButtonsReveals);

            this.m_Reveals_category.ItemsSource = listPluginButtonsReveals;
            this.m_Reveals_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void Load3DEffectPlugins()
        {
            List<string> list = new List<string>()
            {
                "{C843A552-AAEB-411C-8481-CF4C52A336E3}",
                "{F4D82040-D40F-44AD-BB24-6AAB29DC21F1}",
                "{573FA5A1-F314-4539-9BB1-77FA92D4E7CD}",
                "{E38B2B4A-BA99-4F67-B533-1997297850DD}",
            };

            Create_PluginList(
                ToggleButton_Click,
                allPluginsDictionary,
                list,
                "VEGAS//3DEffect",
                "Plugins3DEffectButton",
                ref listPluginButtons3DEffect);

            this.m_3DEffect_category.ItemsSource = listPluginButtons3DEffect;
            this.m_3DEffect_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));
        }

        public static bool completed = false;
        public static int count = 0;

        /// <summary>
        /// Setting IsSelected to false and then true forces a selection change even when the All
        /// tab is already selected, so its content is refreshed on load. ProcessRenderMode applies
        /// to every WPF window in the process: software-only rendering is used when the host's
        /// video-scopes hardware acceleration preference is off.
        /// </summary>
        public void OnLoad(object sender, RoutedEventArgs e)
        {
            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;
            RenderOptions.ProcessRenderMode = (myVegas.GetPreference(TPreferenceBOOLType.HardwareAccelerationVideoScopes) ? RenderMode.Default : RenderMode.SoftwareOnly);
        }

        /// <summary>
        /// Prefixes every resource key with the window's name, so LRZ("Filter") looks up
        /// "TransitionWPF.Filter".
        /// </summary>
        private string LRZ(string id)
        {
            return Vegas.LRZ($"TransitionWPF.{id}");
        }
        private void SetupSkins()
        {
            InitSkins();
        }

        private void SetupStrings()
        {
            this.m_SearchDefault.Text = LRZ("SearchText");
            this.m_BtnDropDown.Content = LRZ("Filter");

            this.m_item0.Header = LRZ("3DEffects");
            this.m_item1.Header = LRZ("Reveals");
            this.m_item2.Header = LRZ("Wipes");
            this.m_item3.Header = LRZ("Fades");
            this.m_item4.Header = LRZ("LoopAndPeel");
            this.m_3rdPartyTab.Header = LRZ("ThirdParty");
            this.m_FavoriteTab.Text = LRZ("Favorites");
            this.m_TabAll.Header = LRZ("ShowAll");
        }

        /// <summary>
        /// Walks the host's transitions node once to fill the all list, the third-party list and
        /// the third-party group names together. It then attaches the search filter, hides the
        /// third-party tab for that edition or when the list is empty, and restores favorites
        /// matched against the all list.
        /// </summary>
        public void LoadAllPlugins()
        {
            PlugInNode transitions = myVegas.Transitions;

            Fill_AllPlugIns(
            ToggleButton_Click,
                allPluginsDictionary,
                ref listPluginButtonsAll,
                ref listPluginButtonsThirdParty,
                ref listThirdPartyGroups,
                transitions);

            this.m_All_category.ItemsSource = listPluginButtonsAll;
            this.m_All_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            // The default view is the one the ItemsControl displays, because ItemsSource is the
            // collection itself. Setting Filter here is what makes the search apply to the visible
            // list, and a Refresh on this view re-runs PluginFilter.
            CollectionView filterView = (CollectionView)CollectionViewSource.GetDefaultView(m_All_category.ItemsSource);
            filterView.Filter = PluginFilter;
            // CurrentChanged fires when filtering changes the current item, and it is used here to
            // clear the preset panel once the search leaves nothing.
            filterView.CurrentChanged += (sender, args) => All_CollectionView_Changed(sender, args);

            this.m_3rdParty_category.ItemsSource = listPluginButtonsThirdParty;
            this.m_3rdParty_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            if (Appgrade.IsVMSHD() || (listPluginButtonsThirdParty.Count == 0))
                this.m_3rdPartyTab.Visibility = Visibility.Collapsed;

            listPluginButtonsFavorites = LoadFavorites(listPluginButtonsAll);
            this.m_Favorites_category.ItemsSource = listPluginButtonsFavorites;
            this.m_Favorites_category.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", System.ComponentModel.ListSortDirection.Ascending));

            if (listPluginButtonsFavorites.Count > 0)
                foreach (PluginButton button in listPluginButtonsFavorites)
                {
                    SyncFavoriteStatus(button.UniqueID, true);
                }

            if (listThirdPartyGroups.Count > 0)
                this.m_List1.ItemsSource = listThirdPartyGroups;

        }

        /// <summary>
        /// Acts only when the filter has emptied the list. Otherwise the preset panel and info text
        /// stay as they are.
        /// </summary>
        private void All_CollectionView_Changed(object sender, EventArgs args)
        {
            if (this.m_All_category.Items.Count != 0)
                return;

            this.m_All_presetitems.ItemsSource = null;
            this.m_Info.Text = "";
        }
        /// <summary>
        /// Keeps an item if the lower-cased search text appears in any of three places, checked in
        /// this order: the button text, the second string stored for its ID in
        /// allPluginsDictionary, or any quick preset name. For example, typing "IRIS" becomes
        /// "iris" and keeps a button whose text contains "Iris". An empty search keeps every item.
        /// </summary>
        private bool PluginFilter(object plugin)
        {
            if (string.IsNullOrEmpty(this.m_Search_TextBox.Text))
                return true;

            PluginButton button = plugin as PluginButton;

            string searchText = this.m_Search_TextBox.Text.ToLower();

            if (button.Content.ToString().ToLower().Contains(searchText))
                return true;

            PlugInNode plugInNode = button.GetNode();            

            // A missing dictionary key or a shorter array throws here, and the throw is swallowed
            // so the check falls through to the preset names.
            try
            {
                if (allPluginsDictionary[button.UniqueID][1].ToLower().Contains(searchText))
                {
                    return true;
                }
            }
            catch (Exception) { }

            // Each quick preset name is read from the node by index, from 0 to QuickPresetCount -
            // 1. A plug-in with no presets skips the loop and is filtered out.
            for (int j = 0; j < plugInNode.QuickPresetCount; j++)
                {
                    if (plugInNode.QuickPresetName(j).ToLower().Contains(searchText))
                    {
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Refresh re-runs PluginFilter over every item in the All view. Reselecting the All tab
        /// then switches to it so the results are visible.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            base.SearchBox_TextChanged(sender, e);
            CollectionViewSource.GetDefaultView(m_All_category.ItemsSource).Refresh();

            m_TabAll.IsSelected = false;
            m_TabAll.IsSelected = true;
        }

        /// <summary>
        /// Shows a group by setting each matching button's Visibility rather than filtering the
        /// collection. A group is matched by the check box's text being equal to the button's
        /// Group.
        /// </summary>
        private void Group_Checked(object sender, RoutedEventArgs e)
        {
            string groupName = (sender as CheckBox).Content.ToString();

            foreach (PluginButton button in listPluginButtonsThirdParty)
            {
                if (button.Group == groupName)
                {
                    button.Visibility = Visibility.Visible;
                }
            }
        }

        private void Group_Unchecked(object sender, RoutedEventArgs e)
        {
            string groupName = (sender as CheckBox).Content.ToString();

            foreach (PluginButton button in listPluginButtonsThirdParty)
            {
                if (button.Group == groupName)
                {
                    button.Visibility = Visibility.Collapsed;
                }
            }
            // Hiding buttons can leave gaps in the panel, so the panel is refreshed and its layout
            // updated after collapsing.
            m_3rdParty_category.Refresh();
            m_3rdParty_category.UpdateLayout();
        }

        /// <summary>
        /// A drag starts only when a preset is selected, the left button is held, and the pointer
        /// has moved past the drag threshold from m_dragStartPoint.
        /// </summary>
        private void Preset_MouseMove(object sender, MouseEventArgs e)
        {
            if (selectedPresetItem == null)
                return;

            Point point = e.GetPosition(null);

            if (OutsideDragDistance(m_dragStartPoint - point) && (e.LeftButton == MouseButtonState.Pressed))
            {
                DataObject transitionObject = new DataObject();
                string uniqueID = selectedPresetItem.PlugInUniqueID;
                // Braces are added to IDs that lack them, so "abc" is sent as "{abc}", matching
                // the braced IDs used elsewhere.
                if (!uniqueID.Contains("{")) { uniqueID = "{" + uniqueID + "}"; }
                PluginInfo pluginInfo = new PluginInfo();
                pluginInfo.Plugins = new PluginInfo.plugin[1];
                pluginInfo.Plugins[0] = new PluginInfo.plugin(
                    "Vegas Transition",
                    uniqueID,
                    uniqueID,
                    selectedPresetItem.Index);
                // The single plug-in entry is serialized as UTF-16 XML into memory under the
                // host's plug-in clipboard format.
                XmlSerializer pluginSerializer = new XmlSerializer(typeof(PluginInfo));
                using (Stream stream = new MemoryStream())
                {
                    XmlWriter xmlWriter = XmlWriter.Create(stream, new XmlWriterSettings
                    {
                        Encoding = Encoding.Unicode
                    });
                    pluginSerializer.Serialize(xmlWriter, pluginInfo);
                    // The two zero bytes append one UTF-16 null character after the XML text.
                    stream.WriteByte(0);
                    stream.WriteByte(0);
                    transitionObject.SetData("com.vegascreativesoftware.vegas.Plugins", stream);
                    // DoDragDrop blocks until the drop finishes or is cancelled. The
                    // QueryContinueDrag handler is therefore attached only for the length of this
                    // drag, and the stream is disposed after the drop.
                    DragDrop.AddQueryContinueDragHandler(this, QueryContinueDragHandler);
                    DragDrop.DoDragDrop(this, transitionObject, DragDropEffects.Copy);
                    DragDrop.RemoveQueryContinueDragHandler(this, QueryContinueDragHandler);
                }
            }
        }

        /// <summary>
        /// The sender is the star image inside the button's template, and the owning PluginButton
        /// is reached through its parent Grid's TemplatedParent. The favorites list holds clones
        /// matched by UniqueID. If no clone exists, one is added with its own click handler;
        /// otherwise the clone is removed. Each add or remove fires CollectionChanged, which saves
        /// the list.
        /// </summary>
        protected override void PluginFavorites_MouseDown(object sender, RoutedEventArgs e)
        {
            Grid grid = (sender as Image).Parent as Grid;

            PluginButton pluginButton = grid.TemplatedParent as PluginButton;

            pluginButton.IsFavorited = !pluginButton.IsFavorited;

            PluginButton favoritedButton = listPluginButtonsFavorites.FirstOrDefault(item => item.UniqueID.Equals(pluginButton.UniqueID));

            if (favoritedButton == null)
            {
                PluginButton clonedButton = new PluginButton(pluginButton);
                clonedButton.Click += ToggleButton_Click;
                listPluginButtonsFavorites.Add(clonedButton);
                SyncFavoriteStatus(pluginButton.UniqueID, true);
            }
            else
            {
                listPluginButtonsFavorites.Remove(favoritedButton);
                SyncFavoriteStatus(pluginButton.UniqueID, false);
                // With the last favorite gone, the favorites preset panel is cleared so it does
                // not keep showing presets of a removed button.
                if (listPluginButtonsFavorites.Count() == 0)
                    this.m_Favorites_presetitems.ItemsSource = null;
            }


        }


        /// <summary>
        /// The update is queued on the dispatcher and runs later on the UI thread. Every list is
        /// walked, including the favorites list itself, so copies and originals carry the same
        /// flag.
        /// </summary>
        private void SyncFavoriteStatus(String uniqueID, bool isFavorited)
        {
            try
            {
                Dispatcher.BeginInvoke((Action)(() =>
            {
                SyncList(listPluginButtonsAll, uniqueID, isFavorited);
                SyncList(listPluginButtons3DEffect, uniqueID, isFavorited);
                SyncList(listPluginButtonsReveals, uniqueID, isFavorited);
                SyncList(listPluginButtonsWipes, uniqueID, isFavorited);
                SyncList(listPluginButtonsFades, uniqueID, isFavorited);
                SyncList(listPluginButtonsLoopAndPeel, uniqueID, isFavorited);
                SyncList(listPluginButtonsThirdParty, uniqueID, isFavorited);
                SyncList(listPluginButtonsFavorites, uniqueID, isFavorited);

            }));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles the routed Click event. Its partner below handles mouse-button events, and both
        /// pass the transitions context to the shared click logic. Focus is then moved to the
        /// clicked button so keyboard input follows it.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            PluginButton_Click(
                m_Info,
                sender,
                VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS, 
                _listViewPresets, 
                _listViewPlugins, 
                SearchFieldText);

            ((PluginButton)sender).Focus();
        }
        private void Preset_DoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        protected override void ToggleButton_Click(object sender, MouseButtonEventArgs e)
        {
            PluginButton_Click(
                m_Info,
                sender,
                VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS, 
                _listViewPresets, 
                _listViewPlugins,
                SearchFieldText);
            ((PluginButton)sender).Focus();
        }

        /// <summary>
        /// With either Shift key held the wheel scrolls horizontally. Delta is subtracted so that
        /// rolling away from the user moves toward the start: a Delta of 120 lowers the offset by
        /// 120. Marking the event handled stops outer scroll viewers from scrolling too.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollview = sender as ScrollViewer;

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                scrollview.ScrollToHorizontalOffset(scrollview.HorizontalOffset - e.Delta);
            }
            else
            {
                scrollview.ScrollToVerticalOffset(scrollview.VerticalOffset - e.Delta);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Forwards thumbnail creation with the transitions context and an empty string as the
        /// third argument.
        /// </summary>
        protected override void ThumbnailGenerator(PresetItem newItem)
        {
            ThumbnailGenerator(newItem, VIDEOPLUGINPOOLCONTEXT.VIDEOPLUGINPOOLCONTEXT_VIDEOPLUGINPOOLCONTEXT_TRANSITIONS, "");
        }
    }
}
