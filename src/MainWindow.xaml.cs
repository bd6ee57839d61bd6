/*
 * Plays MP4 and MOV clips from a playlist in a WPF window. While a clip plays, a one-second timer
 * shows the GPS position, speed, date and time for the current second and draws the car and its
 * recent trail on a map. Clips enter _arrPlayList from the open dialog or by drag and drop, and
 * the grid is rebound to that list. PlayNewMovie loads a clip, passes its path to GpsDataParser
 * and starts the timer; OnMovieOpened then sets the play state. The shared _iVideoMode gates most
 * handlers, and a custom font is registered when the window loads and removed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Drawing;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;

namespace ValnoRia
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// GDI call that makes a font file usable for this session; it returns the number of fonts
        /// added, and zero means failure.
        /// </summary>
        [DllImport("gdi32")]
        public static extern int AddFontResource(string lpFileName);

        /// <summary>
        /// Counterpart of AddFontResource, used when the window closes to release the font file.
        /// </summary>
        [DllImport("gdi32")]
        public static extern int RemoveFontResource(string lpFileName);

        /// <summary>
        /// Writes a key into the profile section that is named by the caller; InstallCustomFont
        /// uses it for the font registration entry.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WriteProfileString", SetLastError = true)]
        private static extern int WriteProfileString(string lpszSection, string lpszKeyName, string lpszString);



        /// <summary>
        /// Backing list for the playlist grid. The grid does not see changes to it until
        /// ItemsSource is set to null and then back to this list.
        /// </summary>
        List<FileListData> _arrPlayList = new List<FileListData>();
        private bool _is1stPlay = true;

        private DispatcherTimer _timer;
        /// <summary>
        /// Stays -1 while nothing has been opened or after the list empties. Remove keeps it
        /// pointing at the same clip when earlier rows are deleted.
        /// </summary>
        private int _iPlayIndexInList = -1;   //indicate which moviie are playing
        /// <summary>
        /// Holds the volume to restore on unmute. Muting and volume changes made while muted
        /// overwrite it before it is ever read.
        /// </summary>
        private double _fdVolume = 100.0;
        /// <summary>
        /// Its value is in milliseconds once a clip has opened, because OnMovieOpened sets Maximum
        /// to the clip's total milliseconds.
        /// </summary>
        private DragSlider _sld_seek = new DragSlider();
        private DragSlider _sld_vol = new DragSlider();
        /// <summary>
        /// Read only by OnMovieOpened, which then leaves the replacement clip paused instead of
        /// playing and clears the flag.
        /// </summary>
        private bool _needPause = false;  //switch video directly, need to play event get called.
        private int _iVideoMode; //0:stop, 1:play, 2:pause
        private int _iAudioMode; //0:sound, 1:mute
        /// <summary>
        /// True while the seek bar is held down, so OnTimer stops moving the thumb under the user's
        /// drag.
        /// </summary>
        private bool _isSeekLButtonDown = false;

        //For Gmap control
        private bool _isShowMap = false;
        private float _fMapZoom = 8f;
        /// <summary>
        /// Created in the constructor and added to gmap_grid; UpdateMapPosition replaces its
        /// markers on every tick.
        /// </summary>
        private GMap.NET.WindowsPresentation.GMapControl gmap;
        /// <summary>
        /// Counts calls to UpdateMapPosition since the last clip change, so every third call adds a
        /// fix to the trail.
        /// </summary>
        private int pointCount;

        /// <summary>
        /// Builds the two sliders and the map control in code, then starts with every transport
        /// button disabled until a clip opens.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because the named panels and buttons used below exist only after the
            // XAML is loaded.
            InitializeComponent();

            //init seek bar
            _sld_seek.Minimum = 0.0;
            // This maximum is temporary; OnMovieOpened replaces it with the clip length in
            // milliseconds.
            _sld_seek.Maximum = 180.0;
            // Passing true means the handler still fires after the slider has marked the mouse
            // press as handled. Without it, clicks on the track would never reach OnSeekMouseDown.
            _sld_seek.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnSeekMouseDown), true);
            _sld_seek.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnSeekMouseUp), true);
            seek_panel.Children.Add(_sld_seek);

            //init vol bar
            _sld_vol.Minimum = 0;
            // Volume is Value divided by Maximum, so the starting value of 18 out of 30 becomes a
            // player volume of 0.6.
            _sld_vol.Maximum = 30;
            _sld_vol.Value = 18;
            // Registered for handled events as well, for the same reason as the seek bar handlers.
            _sld_vol.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnVolMouseDown), true);
            _sld_vol.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnVolMouseUp), true);
            vol_panel.Children.Add(_sld_vol);


            //disable all buttons
            btn_prev.IsEnabled = false;
            // The transport buttons stay disabled until UpdateControls enables them after a clip
            // opens.
            btn_backward.IsEnabled = false;
            btn_forward.IsEnabled = false;
            btn_next.IsEnabled = false;
            btn_stop.IsEnabled = false;
            btn_snapshot.IsEnabled = false;
            btn_fullscrn.IsEnabled = false;
            btn_remove_file.IsEnabled = false;

            // Seeking is blocked until a clip is open and the slider range matches its length.
            _sld_seek.IsEnabled = false;

            //Init GMap control event
            this.gmap = new GMap.NET.WindowsPresentation.GMapControl();
            this.gmap.MapProvider = GMap.NET.MapProviders.GoogleMapProvider.Instance;
            // ServerOnly makes the map load tiles from the map server instead of using a local
            // cache.
            GMap.NET.GMaps.Instance.Mode = GMap.NET.AccessMode.ServerOnly;
            // Initial center and zoom only. The first GPS fix moves the map to the car and zooms
            // to 15.
            this.gmap.Position = new GMap.NET.PointLatLng(40.00, -74.00);
            this.gmap.DragButton = MouseButton.Left;
            this.gmap.MinZoom = 5;
            this.gmap.Zoom = 12;
            // Zoom is limited to the range 5 to 50; the first fix sets zoom 15, which is inside
            // this range.
            this.gmap.MaxZoom = 50;
            this.gmap.ShowCenter = true;
            this.gmap_grid.Children.Add(this.gmap);
        }

        //
        // Install Custom font for displaying SPEED
        //
        private int InstallCustomFont()
        {
            // Holds the count returned by AddFontResource; it stays 0 if the call throws.
            int iFontRet = 0;
            String szNewFontName = "DigifaceWide"; 
            string szNewFont = "DigifaceWide.ttf";

            // The font file is expected next to the executable, so the full path is the base
            // directory plus the file name.
            String appPath = AppDomain.CurrentDomain.BaseDirectory;

            // An exception from the native calls, for example a failed DLL load, is turned into a
            // return value of 0 instead of being thrown.
            try
            {
                iFontRet = AddFontResource(appPath + szNewFont);
                // Registers the font under a display name plus "(TrueType)", pointing at the file
                // name only.
                WriteProfileString("fonts", szNewFontName + "(TrueType)", szNewFont);
            }
            catch
            {
                // Callers ignore this result, so a failure only affects how the speed label looks.
                return 0;
            }

            return iFontRet;
        }

        //
        // Un-Install Custom font for displaying SPEED
        //
        private int UnInstallCustomFont()
        {
            // Must be the same path that InstallCustomFont passed to AddFontResource, or the font
            // is not released.
            string szNewFont = "DigifaceWide.ttf";
            String appPath = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                RemoveFontResource(appPath + szNewFont);
            }
            catch
            {
                return 0;
            }

            // Returns 1 whenever no exception is thrown, whatever RemoveFontResource reported.
            return 1;
        }

        //
        // Add .MP4 & .MOV files into play list
        //
        private void AddMovieFiles2List_PlayLastMovie()
        {
            // Uses the selected file only to find its folder, then adds every MP4 or MOV file in
            // that folder. Paths already in the list are skipped. If nothing is playing, it starts
            // the first entry added.
            OpenFileDialog open_moviefiles_dlg = new OpenFileDialog();
            open_moviefiles_dlg.Multiselect = true;
            open_moviefiles_dlg.Title = "Select Movie Files";
            open_moviefiles_dlg.Filter = "*.MP4,*.MOV|*.MP4;*.MOV";

            // ShowDialog returns null or false when the dialog is cancelled, and nothing changes
            // in that case.
            bool? fileRet = open_moviefiles_dlg.ShowDialog();
            if (fileRet != true)
            {
                return;
            }

            bool bContain;
            // The old count is also the index of the first appended entry, because new entries go
            // to the end of the list.
            int iLPItems = lst_movie_files.Items.Count;         //how many items in playlist
            string szFullFileName = open_moviefiles_dlg.FileName;      //1st file's full path.
            // Cutting at the last backslash leaves the folder of the first selected file, for
            // example C:\clips\a.mp4 gives C:\clips.
            int iStartPos = szFullFileName.LastIndexOf('\\');
            DirectoryInfo folder = new DirectoryInfo(szFullFileName.Remove(iStartPos));
         
            foreach (FileInfo file in folder.GetFiles())
            {
                bContain = false;

                String szCompareFullFileName = file.FullName;
                // Upper-casing the extension makes .mp4, .Mp4 and .MP4 all match.
                String szFileExt = file.Extension.ToUpper();
                if (szFileExt.Equals(".MP4") || szFileExt.Equals(".MOV"))
                {
                    // Duplicates are found by comparing full paths with an exact, case-sensitive
                    // string match.
                    for (int i = 0; i < lst_movie_files.Items.Count; i++)
                    {
                        //same file already presents in the play list
                        if( ((FileListData)lst_movie_files.Items[i]).strFileName.Equals(szCompareFullFileName))
                        {
                            bContain = true;
                            break;
                        }
                    }

                    //no the same file in the play list, create 1 new data class for adding
                    if (bContain == false)
                    {
                        FileListData newData = new FileListData();
                        newData.strFileName = szCompareFullFileName;
                        newData.strDate = file.LastWriteTime.ToString();
                        // Shows the size in mebibytes with one decimal: 5,242,880 bytes becomes
                        // "5.0M".
                        newData.strSize = (file.Length / (1024.0*1024.0)).ToString("f1") + "M";
                        _arrPlayList.Add(newData);
                    }
                }
            }
            // Clearing ItemsSource before setting it again forces the grid to re-read the list,
            // which has no change notification.
            lst_movie_files.ItemsSource = null;
            lst_movie_files.ItemsSource = this._arrPlayList;

            // With no clip playing, playback starts at the first new entry. If nothing was added,
            // the index equals the count and PlayNewMovie does nothing.
            if (_iVideoMode == 0)
            {
                PlayNewMovie(iLPItems);
            }
            else
            {
                // While a clip plays, the new entries are only queued, and Next is enabled again
                // if the current clip is no longer last.
                UpdateControls();
            }
        }

        //
        //Play the movie at index in current list 
        //
        private void PlayNewMovie(int index)
        {
            // Prev and Next rely on this check: an index of -1 or one past the end simply returns,
            // so playback stays stopped.
            if (index < 0 || index >= lst_movie_files.Items.Count)
            {
                return;
            }

            // Stops the running clip and timer only when a clip is open. Prev and Next set the
            // mode to 0 beforehand, so they skip this step.
            if (_iVideoMode == 1 || _iVideoMode == 2)
            {
                _timer.Stop();
                movie_player.Stop();
            }

            //select the new movie in playlist
            lst_movie_files.SelectedIndex = index;

            //get movie's full path in play list
            String szFullpath = ((FileListData)lst_movie_files.Items[index]).strFileName;

            // extract all GPS from every movie file that opens and store to searchable list: after
            // a removal, another clip can stand at the same index.
            GpsDataParser.ExtractGpsInfo(szFullpath);
            // Stored before the new source is set, so UpdateControls in OnMovieOpened sees the
            // correct index.
            _iPlayIndexInList = index;  //record new index.

            //re-init new movie seek position
            _sld_seek.Value = 0;
            // Resets the thumb and the player position before loading, so the new clip does not
            // start at the old clip's position.
            movie_player.Position = TimeSpan.FromSeconds(_sld_seek.Value);

            //open new movie
            movie_player.Source = new Uri(szFullpath);

            if (_is1stPlay == true)
            {
                _is1stPlay = false;
            }
            movie_player.SpeedRatio = 1;

            lbl_moviename.Content = szFullpath;

            movie_player.Play();
            // The button shows the pause style right away, but _iVideoMode stays 0 until
            // OnMovieOpened fires.
            btn_play_pause.Style = (Style)(this.FindResource("pause_style"));
            btn_play_pause.ApplyTemplate();
            btn_play_pause.ToolTip = "Pause";

            // The timer is created on the first play only, so _timer is null until then. OnBtnStop
            // checks for null; the pause and resume paths are reached only after a play.
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(1.0);  //1 sec
                _timer.Tick += new System.EventHandler(OnTimer);
            }

            // Clears the trail state, so the map route starts fresh for each clip.
            pointCount = 0;
            points.Clear();
            gpsData.Clear();

            _timer.Start();
        }

        //
        // Seek the movie
        //
        private void SeekMovie(double fdNewPos)
        {
            // The value is in milliseconds and is truncated to whole milliseconds: 90500.7 seeks
            // to 1:30.500.
            movie_player.Position = new TimeSpan(0, 0, 0, 0, (int)fdNewPos);
        }

        //
        // If playlist is empty, disable all controls
        //
        private void UpdateControls()
        {
            // Disables transport controls when stopped or empty; otherwise enables them, with Prev
            // and Next limited at the ends of the list.
            int iItems = lst_movie_files.Items.Count;

            if (iItems == 0 || _iVideoMode == 0)
            {
                // The play style is reset only when the list is empty. A plain stop sets the
                // button style in OnBtnStop.
                if (0 == iItems)
                {
                    //set button state to "play"
                    btn_play_pause.Style = (Style)(this.FindResource("play_style"));
                    btn_play_pause.ApplyTemplate();
                    btn_play_pause.ToolTip = "Play";
                }

                _sld_seek.IsEnabled = false;

                btn_prev.IsEnabled = false;
                btn_next.IsEnabled = false;
                btn_backward.IsEnabled = false;
                btn_forward.IsEnabled = false;
                btn_stop.IsEnabled = false;
                btn_snapshot.IsEnabled = false;
                btn_fullscrn.IsEnabled = false;
                // Remove stays enabled while stopped, as long as there is a row left to remove.
                btn_remove_file.IsEnabled = (iItems == 0) ? false : true;
            }
            else
            {
                _sld_seek.IsEnabled = true;


                // Prev is disabled at the first clip, and Next at the last: with 3 items and index
                // 2 playing, Next is off.
                btn_prev.IsEnabled = (_iPlayIndexInList == 0) ? false : true;
                btn_next.IsEnabled = (_iPlayIndexInList == (iItems - 1)) ? false : true;
                btn_backward.IsEnabled = true;
                btn_forward.IsEnabled = true;
                btn_stop.IsEnabled = true;
                btn_snapshot.IsEnabled = true;
                btn_fullscrn.IsEnabled = true;
                btn_remove_file.IsEnabled = true;
            }
        }

        //
        // When MainWindow Loadedd
        //
        private void MainWnd_Loaded(object sender, RoutedEventArgs e)
        {
            // Paired with UnInstallCustomFont in MainWnd_Closing, so the font is available only
            // while the window is open.
            InstallCustomFont();
        }

        //
        // Key event
        //
        private void MainWnd_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape only leaves full screen; it does nothing in a normal window.
            if (e.Key == Key.Escape)
            {
                if (WindowState == WindowState.Maximized)
                {
                    // These steps undo OnBtnFullScreen, and they match the layout computed in
                    // MainWnd_SizeChanged.
                    this.WindowStyle = WindowStyle.SingleBorderWindow;
                    this.WindowState = WindowState.Normal;
                    // Puts the player over the player grid: top offset 48, with the right and
                    // bottom margins equal to the size difference. For example, a 1000x700 work
                    // grid and a 640x480 player grid give (0,48,360,220).
                    this.movie_player_panel.Margin = new Thickness(0, 48,
                                                                   work_grid.ActualWidth - movie_player_grid.ActualWidth,
                                                                   work_grid.ActualHeight - movie_player_grid.ActualHeight);
                    movie_player.Width = movie_player_grid.ActualWidth;
                    movie_player.Height = movie_player_grid.ActualHeight;
                    work_grid.Visibility = Visibility.Visible;
                }
            }
        }

        //
        // Double click player to show fullscreen
        //
        private void OnMovieClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click is ignored while no clip is open.
            if (_iVideoMode == 0)
            {
                return;
            }

            // A double-click toggles between a borderless maximized window and the normal layout;
            // a single click does nothing.
            if (e.ClickCount == 2 && WindowState.Normal == this.WindowState)
            {
                this.WindowStyle = WindowStyle.None;
                this.WindowState = WindowState.Maximized;
                movie_player.Width = this.ActualWidth;
                movie_player.Height = this.ActualHeight;
                // Copies the window's own margin, and the work grid is collapsed so the player
                // fills the screen.
                movie_player_panel.Margin = this.Margin;
                work_grid.Visibility = Visibility.Collapsed;
            }
            else if (e.ClickCount == 2 && this.WindowState == WindowState.Maximized)
            {
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.WindowState = WindowState.Normal;
                this.movie_player_panel.Margin = new Thickness(0, 48,
                                                                work_grid.ActualWidth - movie_player_grid.ActualWidth,
                                                                work_grid.ActualHeight - movie_player_grid.ActualHeight);
                movie_player.Width = movie_player_grid.ActualWidth;
                movie_player.Height = movie_player_grid.ActualHeight;
                work_grid.Visibility = Visibility.Visible;
            }
        }

        //
        // When MainWindow closing
        //
        private void MainWnd_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Releases the font that was added in MainWnd_Loaded.
            UnInstallCustomFont();
        }

        //
        // Main Wnd changed
        //
        private void MainWnd_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //keep movie_player_panel's z-index is higher than work_grid's
            Panel.SetZIndex(movie_player_panel, 2);

            // Same margin calculation as in the restore code: the player panel sits on top of the
            // player grid's area.
            this.movie_player_panel.Margin = new Thickness(0, 48,
                                                   work_grid.ActualWidth - movie_player_grid.ActualWidth,
                                                   work_grid.ActualHeight - movie_player_grid.ActualHeight);
            movie_player.Width = movie_player_grid.ActualWidth;
            movie_player.Height = movie_player_grid.ActualHeight;

            // The map control is sized by hand to fill its grid on every resize.
            this.gmap.Width = this.gmap_grid.ActualWidth;
            this.gmap.Height = this.gmap_grid.ActualHeight;
        }

        //
        // Check if the drop is allow or not
        //
        private void OnDragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops are accepted, and they show the link cursor; any other data shows
            // no-drop.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Whether each dropped file is accepted is decided later in OnDrop by its
                // extension.
                e.Effects = System.Windows.DragDropEffects.Link;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }

        //
        // Drop event, process files
        //
        private void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            // Unlike the Open dialog, only the dropped paths are checked, not their folders.
            // Folders have no extension and are skipped.
            int iNewItems = 0;      // how many new items to be added into play list
            // The old count becomes the index of the first new entry when playback starts below.
            int iLPItems = lst_movie_files.Items.Count;

            string[] fileStrs = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

            // A drop with no paths changes nothing.
            if (fileStrs.Length == 0)
            {
                return;
            }

            bool bContain;

            for (int i = 0; i < fileStrs.Length; i++)
            {
                FileInfo file = new FileInfo(fileStrs[i]);
                if (null != file)
                {
                    bContain = false;
                    String szFileExt = file.Extension.ToUpper();
                    if (szFileExt.Equals(".MP4") || szFileExt.Equals(".MOV"))
                    {
                        for (int j = 0; j < lst_movie_files.Items.Count; j++)
                        {
                            //same file already presents in the play list
                            if (((FileListData)lst_movie_files.Items[j]).strFileName.Equals(fileStrs[i]))
                            {
                                bContain = true;
                                break;
                            }
                        }

                        //no the same file in the play list, create 1 new data class for adding
                        if (false == bContain)
                        {
                            FileListData newData = new FileListData();
                            newData.strFileName = fileStrs[i];
                            newData.strDate = file.LastWriteTime.ToString();
                            // Size in mebibytes with one decimal, formatted the same way as in the
                            // Open path.
                            newData.strSize = (file.Length / (1024.0 * 1024.0)).ToString("f1") + "M";
                            _arrPlayList.Add(newData);
                            iNewItems++;
                        }
                    }
                }
            }

            // If every dropped file was a duplicate or not a video, the list is not rebound and
            // playback is not touched.
            if (0 == iNewItems)
            {
                return;
            }

            // Rebinding is needed because the grid does not see items added to _arrPlayList.
            lst_movie_files.ItemsSource = null;
            lst_movie_files.ItemsSource = this._arrPlayList;

            // Starts the first dropped file only when nothing is playing. Otherwise the files are
            // queued and the controls updated, so Next is enabled past the playing clip.
            if (_iVideoMode == 0)
            {
                PlayNewMovie(iLPItems);
            }
            else
            {
                UpdateControls();
            }
        }

        //
        // Find Movie duration and set max value if seek bar
        //
        private void OnMovieOpened(object sender, EventArgs e)
        {
            // From here on, the seek bar is in milliseconds: a 2-minute clip gives a Maximum of
            // 120000.
            _sld_seek.Maximum = movie_player.NaturalDuration.TimeSpan.TotalMilliseconds;

            // This is the only place where a clip loaded by PlayNewMovie moves from mode 0 to 1,
            // or to 2 when _needPause is set.
            if (_needPause == false)
            {
                _iVideoMode = 1;
            }
            else
            {
                // The flag is cleared at once, so only the next clip that opens starts paused.
                _needPause = false;
                _iVideoMode = 2;
                movie_player.Pause();
                btn_play_pause.Style = (Style)(this.FindResource("play_style"));
                btn_play_pause.ApplyTemplate();
                btn_play_pause.ToolTip = "Play";
            }

            // Runs after the mode is set, so the transport buttons are enabled for the opened
            // clip.
            UpdateControls();
        }

        //
        // Movie ended, auto switch to next movie in playlist
        //
        private void OnMovieEnded(object sender, EventArgs e)
        {
            // Auto-advances through the Next logic. After the last clip, this stops playback.
            OnBtnNextMovie(null, null);
        }

        //
        // Menu -> Open
        //
        private void OnMenuOpen(object sender, RoutedEventArgs e)
        {
            // The menu item and the Add File button share the same open and append path.
            AddMovieFiles2List_PlayLastMovie();
        }


        //
        // Menu -> Exit
        //
        private void OnMenuExit(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        //
        // Set speed unit to MPH
        //
        private void OnMenuMph(object sender, RoutedEventArgs e)
        {
            // The two units act as a radio pair. OnTimer reads menu_mph on each tick, so a change
            // shows within a second.
            this.menu_mph.IsChecked = true;
            this.menu_kmh.IsChecked = false;
        }

        //
        // Set speed unit to KMH
        //
        private void OnMenuKmh(object sender, RoutedEventArgs e)
        {
            this.menu_mph.IsChecked = false;
            this.menu_kmh.IsChecked = true;
        }

        //
        // Show about window
        //
        private void OnMenuAbout(object sender, RoutedEventArgs e)
        {
            AboutWnd dlg = new AboutWnd();
            dlg.ShowDialog();
        }

        //
        // Play previous movie in play list
        //
        private void OnBtnPrevMovie(object sender, RoutedEventArgs e)
        {
            // Moving back from index 0 calls Stop and then PlayNewMovie(-1), which returns, so
            // playback ends instead of wrapping.
            int i = this._iPlayIndexInList;
            int iPl_size = lst_movie_files.Items.Count;       //how many items in play list

            if (iPl_size > 0)
            {
                // Setting mode 0 first makes PlayNewMovie skip its own stop step and load the new
                // source directly.
                _iVideoMode = 0;

                i--;
                if (i < 0)
                {
                    OnBtnStop(null, null);
                }

                PlayNewMovie(i);
            }
        }

        //
        // Play next movie in list
        //
        private void OnBtnNextMovie(object sender, RoutedEventArgs e)
        {
            // Moving past the last clip stops playback. PlayNewMovie then gets the list count and
            // returns without wrapping.
            int i = this._iPlayIndexInList;
            int iPl_size = lst_movie_files.Items.Count;       //how many items in play list

            if (iPl_size > 0)
            {
                _iVideoMode = 0;

                // With 4 items and index 3 playing, i becomes 4, which equals the size, so the
                // player stops.
                i++;
                if (i >= iPl_size)
                {
                    OnBtnStop(null, null);
                }

                PlayNewMovie(i);
            }
        }

        //
        // Backward certain time (10%)
        //
        private void OnBtnBackward(object sender, RoutedEventArgs e)
        {
            // Steps back one tenth of the clip length, clamped at 0. For a 60000 ms clip at 4000
            // ms the target is -2000, so it seeks to 0.
            if (_iVideoMode == 1 || _iVideoMode == 2)
            {
                double fdNewPos = _sld_seek.Value - (_sld_seek.Maximum / 10.0);
                _sld_seek.Value = (fdNewPos > 0) ? fdNewPos : 0;
                SeekMovie(_sld_seek.Value);
            }
        }

        //
        // Forward certain time (10%)
        //
        private void OnBtnForeward(object sender, RoutedEventArgs e)
        {
            // Steps forward one tenth of the clip length. A result past the end is set to 10 ms
            // before the end: 57000 plus 6000 in a 60000 ms clip gives 59990.
            if (_iVideoMode == 1 || _iVideoMode == 2)
            {
                double fdNewPos = _sld_seek.Value + (_sld_seek.Maximum / 10.0);
                _sld_seek.Value = ((fdNewPos > _sld_seek.Maximum)) ? (_sld_seek.Maximum - 10) : fdNewPos;
                SeekMovie(_sld_seek.Value);
            }
        }

        //
        // Play or pause
        //
        private void OnBtnPlayPause(object sender, RoutedEventArgs e)
        {
            // With nothing loaded, it replays the selected row if the list has items, or else
            // opens the file dialog.
            if (_iVideoMode == 0)
            {
                //check playlist, if it has item
                if (lst_movie_files.Items.Count > 0)
                {
                    // Uses the current selection; if no row is selected the index is -1 and
                    // PlayNewMovie returns.
                    PlayNewMovie(lst_movie_files.SelectedIndex);
                    return;
                }
                else
                {
                    AddMovieFiles2List_PlayLastMovie();
                }
            }
            else if (_iVideoMode == 1)
            {
                btn_play_pause.Style = (Style)(this.FindResource("play_style"));
                btn_play_pause.ApplyTemplate();
                btn_play_pause.ToolTip = "Play";

                movie_player.Pause();
                _iVideoMode = 2;
                // The timer stops while paused, so the GPS labels and map freeze at the last shown
                // second.
                _timer.Stop();
            }
            else
            {
                btn_play_pause.Style = (Style)(this.FindResource("pause_style"));
                btn_play_pause.ApplyTemplate();
                btn_play_pause.ToolTip = "Pause";

                movie_player.Play();
                // Resets the speed ratio to normal on resume; the timer is restarted so updates
                // continue.
                movie_player.SpeedRatio = 1;
                                
                _iVideoMode = 1;
                _timer.Start();
            }
        }

        //
        // Stop
        //
        private void OnBtnStop(object sender, RoutedEventArgs e)
        {
            // The timer may still be null if no clip has ever played, for example when Prev or
            // Next calls this path.
            if (_timer != null)
            {
                _timer.Stop();
            }

            // The mode is set to 0 before UpdateControls, so the transport buttons are disabled.
            _iVideoMode = 0;
            UpdateControls();

            movie_player.Stop();
            movie_player.SpeedRatio = 1;
            // Clearing Source unloads the clip, so a later play has to go through PlayNewMovie
            // again.
            movie_player.Source = null;
            _sld_seek.Value = 0;

            btn_play_pause.Style = (Style)(this.FindResource("play_style"));
            btn_play_pause.ApplyTemplate();
            btn_play_pause.ToolTip = "Play";
        }

        //
        // Sound/Mute
        //
        private void OnBtnSound(object sender, RoutedEventArgs e)
        {
            // Muting saves the current volume and sets the player to 0; unmuting restores the
            // saved level.
            if (_iAudioMode == 0)
            {
                btn_audio.Style = (Style)(this.FindResource("mute_style"));
                btn_audio.ApplyTemplate();
                btn_audio.ToolTip = "Play";

                // Saved here so that unmuting returns to the level in use before muting.
                _fdVolume = movie_player.Volume;
                movie_player.Volume = 0;
                _iAudioMode = 1;
            }
            else
            {
                btn_audio.Style = (Style)(this.FindResource("sound_style"));
                btn_audio.ApplyTemplate();
                btn_audio.ToolTip = "Mute";

                // May differ from the volume saved at mute time, because volume changes made while
                // muted update _fdVolume.
                movie_player.Volume = _fdVolume;
                _iAudioMode = 0;
            }
        }

        //
        // Snapshot to .png file
        //
        private void OnBtnSnapshot(object sender, RoutedEventArgs e)
        {
            // A snapshot needs a loaded clip; in mode 0 there is nothing to capture.
            if(_iVideoMode == 0)
            {
                return;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "(*.png)|*.png";

            // Suggests a file name stamped with the current time, down to ten-thousandths of a
            // second.
            string filename = saveFileDialog.FileName + "Bravitia_GPSPlayer_" + DateTime.Now.ToString("yyyy_MM_dd HH_mm_ss_ffff") + ".png";
            saveFileDialog.FileName = filename;

            bool? fileRet = saveFileDialog.ShowDialog();
            if (fileRet == true)
            {
                // FileMode.Create replaces a file with the same name.
                FileStream outStream = System.IO.File.Open(saveFileDialog.FileName, System.IO.FileMode.Create);
                // Captures the player at its on-screen size and 96 DPI, so the image matches what
                // is shown, not the video's native resolution.
                RenderTargetBitmap target = new System.Windows.Media.Imaging.RenderTargetBitmap((int)movie_player.ActualWidth, (int)movie_player.ActualHeight, 96, 96, PixelFormats.Pbgra32);

                target.Render(movie_player);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Interlace = PngInterlaceOption.Off;
                encoder.Frames.Add(BitmapFrame.Create(target));
                encoder.Save(outStream);

                outStream.Close();
            }
        }

        //
        // Set FullScreen mode
        //
        private void OnBtnFullScreen(object sender, RoutedEventArgs e)
        {
            // Enters the same full-screen layout as a double-click; Escape or another double-click
            // leaves it.
            if (_iVideoMode == 0)
            {
                return;
            }

            this.WindowStyle = WindowStyle.None;
            this.WindowState = WindowState.Maximized;
            movie_player.Width = this.ActualWidth;
            movie_player.Height = this.ActualHeight;
            movie_player_panel.Margin = this.Margin;
            work_grid.Visibility = Visibility.Collapsed;
        }

        //
        // Add file to play list
        //
        private void OnBtnAddFile(object sender, RoutedEventArgs e)
        {
            AddMovieFiles2List_PlayLastMovie();
        }

        //
        // Remove file from play list
        //
        private void OnBtnRemoveFile(object sender, RoutedEventArgs e)
        {
            // Nothing is removed without a selected row.
            if (lst_movie_files.SelectedIndex == -1)
            {
                return;
            }

            int iIndex;
            int iItems;

            // Removing the clip that is loaded stops it and loads a neighbour paused. Removing any
            // other row only adjusts the indexes.
            if (_iVideoMode != 0 && lst_movie_files.SelectedIndex == _iPlayIndexInList)
            {
                //remove current playing movie, stop 1st and play another
                OnBtnStop(null, null);
                // The index is still valid here, because OnBtnStop does not change
                // _iPlayIndexInList.
                _arrPlayList.RemoveAt(_iPlayIndexInList);
                lst_movie_files.ItemsSource = null;
                lst_movie_files.ItemsSource = this._arrPlayList;

                iItems = lst_movie_files.Items.Count;

                //check playlist, if it has item
                if (iItems > 0)
                {
                    // When the last clip was removed, the index moves to the new last one. With 4
                    // items and index 3 removed, it becomes 2.
                    if (_iPlayIndexInList >= iItems)
                    {
                        _iPlayIndexInList = iItems - 1;
                    }
                    // The flag makes OnMovieOpened pause the replacement instead of playing it.
                    _needPause = true;
                    lst_movie_files.SelectedIndex = _iPlayIndexInList;
                    PlayNewMovie(lst_movie_files.SelectedIndex);
                }
                else
                {
                    _iPlayIndexInList = -1;
                }
            }
            else
            {
                // The index is kept before rebinding, because rebinding can reset SelectedIndex.
                iIndex = lst_movie_files.SelectedIndex;
                _arrPlayList.RemoveAt(lst_movie_files.SelectedIndex);
                lst_movie_files.ItemsSource = null;
                lst_movie_files.ItemsSource = this._arrPlayList;

                iItems = lst_movie_files.Items.Count;

                //playlist still has item, select previous one
                if (iItems > 0)
                {
                    // The selection stays at the same position, or moves to the new last row if
                    // the removed row was last.
                    if (iIndex >= iItems)
                    {
                        iIndex = iItems - 1;
                    }
                    lst_movie_files.SelectedIndex = iIndex;

                    // Keeps the index on the same clip when an earlier row is removed: with index
                    // 3 playing and row 1 removed, it becomes 2.
                    if (iIndex < _iPlayIndexInList)
                    {
                        _iPlayIndexInList--;
                    }
                }
                else
                {
                    _iPlayIndexInList = -1;
                }
            }

            UpdateControls();
        }

        //
        // Double Click player list to play selected movie
        //
        private void OnDoubleClickFileList(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = null;
            // Double-clicking the clip that is already loaded does not restart it.
            if ((-1 == lst_movie_files.SelectedIndex) || (lst_movie_files.SelectedIndex == _iPlayIndexInList))
            {
                return;
            }

            //get row object
            row = lst_movie_files.ItemContainerGenerator.ContainerFromIndex(lst_movie_files.SelectedIndex) as DataGridRow;

            // ContainerFromIndex returns null if the row has not been generated, and then nothing
            // plays.
            if (row != null)
            {
                PlayNewMovie(lst_movie_files.SelectedIndex);
            }
        }

        //
        // Seek bar event
        //
        private void OnSeekMouseDown(object sender, MouseEventArgs e)
        {
            _isSeekLButtonDown = true;
            System.Windows.Point clickPos = e.GetPosition((UIElement)sender);
            // Maps the click position to milliseconds: x 150 on a 600-wide bar with a 120000
            // maximum gives 30000.
            _sld_seek.Value = clickPos.X / _sld_seek.ActualWidth * _sld_seek.Maximum;
            SeekMovie(_sld_seek.Value);
        }

        private void OnSeekMouseUp(object sender, MouseEventArgs e)
        {
            _isSeekLButtonDown = false;
            // Seeks again on release, using the value the slider has after the drag.
            SeekMovie(_sld_seek.Value);
        }

        //
        // Vol bar event
        //
        private void OnVolMouseDown(object sender, MouseEventArgs e)
        {            
            // Both mouse handlers send a volume update, so the level follows a press or release on
            // the bar.
            OnVolumeChanged(null, null);
        }

        private void OnVolMouseUp(object sender, MouseEventArgs e)
        {            
            OnVolumeChanged(null, null);
        }

        //
        // Volume bar changed
        //
        private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While muted, only the level to restore is updated, and the player stays silent.
            if (_iAudioMode == 1)
            {
                _fdVolume = _sld_vol.Value / _sld_vol.Maximum;
            }
            else
            {
                // Scales the slider to the player's 0 to 1 range: 18 out of 30 gives 0.6.
                movie_player.Volume = _sld_vol.Value / _sld_vol.Maximum;
            }
        }

        //
        // Timer
        //
        private void OnTimer(object sender, EventArgs e)
        {
            // Does nothing while paused or stopped, so the labels keep their last values.
            if (_iVideoMode == 1)
            {
                double fdCurPosition = movie_player.Position.TotalSeconds;

                //if not calmping sbar position, let sbar to go with the timer
                if (_isSeekLButtonDown == false)
                {
                    // The thumb follows playback in milliseconds, which matches the Maximum set in
                    // OnMovieOpened.
                    _sld_seek.Value = movie_player.Position.TotalMilliseconds;
                }

                //a movie without GPS records has nothing to show
                if (GpsDataParser.GpsEntryCount == 0)
                {
                    return;
                }

                //find GPS info of now position
                GPS_INFO gpsDataInfo = GpsDataParser.GetNextGpsData((int)(fdCurPosition + 0.5));

                float fSpeed;
                if (menu_mph.IsChecked == true)
                {
                    lbl_unit.Content = "MPH";
                    fSpeed = gpsDataInfo.fSpeed;
                }
                else
                {
                    lbl_unit.Content = "KMH";
                    // Scales the stored mph by 1.609344 to km/h. A stored 10.0 shows as 16.09.
                    fSpeed = gpsDataInfo.fSpeed * 1.609344f;
                }

                lbl_lat.Content = gpsDataInfo.fLatitude.ToString("F5");
                lbl_lon.Content = gpsDataInfo.fLongitude.ToString("F5");
                lbl_speed.Content = fSpeed.ToString("0.00");
                // Shows a two-digit year by subtracting 2000: a stored 2023 shows as 23.
                lbl_date.Content = string.Format("{0:D2}", gpsDataInfo.iDate_Month) + "/" + string.Format("{0:D2}", gpsDataInfo.iDate_Day) + "/" + string.Format("{0:D2}", gpsDataInfo.iDate_Year - 2000u);
                lbl_time.Content = string.Format("{0:D2}", gpsDataInfo.iTime_Hour) + ":" + string.Format("{0:D2}", gpsDataInfo.iTime_Min) + ":" + string.Format("{0:D2}", gpsDataInfo.iTime_Sec);

                // Passes longitude first; UpdateMapPosition builds its point with latitude first.
                UpdateMapPosition(gpsDataInfo.fLongitude, gpsDataInfo.fLatitude, gpsDataInfo);
            }
        }

        

        /// <summary>
        /// Every third fix is added here, and the list is cleared for each new clip.
        /// </summary>
        IList<GMap.NET.PointLatLng> points = new List<GMap.NET.PointLatLng>();
        /// <summary>
        /// Trail of fixes in time order, used to draw the red routes. It is trimmed when playback
        /// goes back in time.
        /// </summary>
        List<GPS_INFO> gpsData = new List<GPS_INFO>();

        /// <summary>
        /// Recenters the map on the fix and redraws the car marker. Every third call it also adds
        /// the fix to the trail and redraws the trail, split into segments.
        /// </summary>
        public void UpdateMapPosition(float fLon, float fLat, GPS_INFO gpsInfo) 
        {
            GMap.NET.PointLatLng point = new GMap.NET.PointLatLng(fLat, fLon);

            pointCount++;

            // Only every third call changes the trail; the marker and the map center move on every
            // call.
            if ((pointCount % 3) == 0)
            {
                points.Add(point);

                //seperate points with different speed to different list
                if (gpsData.Count == 0)
                {
                    gpsData.Add(gpsInfo);
                }
                else
                {
                    List<GPS_INFO> gpsDataLeft = new List<GPS_INFO>();

                    for (int i=0;i<gpsData.Count; i++)
                    {
                        GPS_INFO g1 = gpsData[i];
                        // DateTime throws if a fix has an out-of-range field such as month 0;
                        // nothing in this method catches it.
                        DateTime t1 = new DateTime(Convert.ToInt32(g1.iDate_Year), Convert.ToInt32(g1.iDate_Month), Convert.ToInt32(g1.iDate_Day),
                                                   Convert.ToInt32(g1.iTime_Hour), Convert.ToInt32(g1.iTime_Min), Convert.ToInt32(g1.iTime_Sec));

                        DateTime t2 = new DateTime(Convert.ToInt32(gpsInfo.iDate_Year), Convert.ToInt32(gpsInfo.iDate_Month), Convert.ToInt32(gpsInfo.iDate_Day),
                                                   Convert.ToInt32(gpsInfo.iTime_Hour), Convert.ToInt32(gpsInfo.iTime_Min), Convert.ToInt32(gpsInfo.iTime_Sec));

                        TimeSpan tDiff = t1 - t2;

                        //Backward gpsdata is already neagive
                        if (tDiff.TotalSeconds<0)
                        {
                            // Keeps only fixes earlier than the new one. If the trail holds
                            // 10:00:03, :06 and :09 and a fix at :05 arrives after a seek back,
                            // :06 and :09 are dropped. A fix with the same time is dropped as
                            // well.
                            gpsDataLeft.Add(g1);
                        }
                    }

                    // The new fix always goes last, so gpsData stays in time order.
                    gpsDataLeft.Add(gpsInfo);
                    gpsData.Clear();

                    for (int i = 0; i < gpsDataLeft.Count; i++)
                    {
                        gpsData.Add(gpsDataLeft[i]);
                    }
                }
            }


            gmap.Position = point;

            var marker = new GMap.NET.WindowsPresentation.GMapMarker(point);

            // Zooms in and hides the center cross on the first fix only. The flag is never
            // cleared, so later clips keep the current zoom.
            if (_isShowMap == false)
            {
                gmap.Zoom = 15;
                gmap.ShowCenter = false;
                _isShowMap = true;
            }

            // The marker image is loaded from a resource in this assembly, built from the assembly
            // name, on every call.
            var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Name) + ";component/Resources/automobile-1.png", UriKind.Absolute));
            var image = new System.Windows.Controls.Image();
            image.Source = bitmap;
            image.Width = 15;
            image.Height = 15;
            marker.Shape = image;
            // Clearing all markers also removes the previous routes; they are added again below
            // from gpsData.
            gmap.Markers.Clear();
            gmap.Markers.Add(marker);

            List<List<GPS_INFO>> routData = new List<List<GPS_INFO>>();

            if (gpsData.Count > 0)
            {
                // Groups the trail into segments. A gap of more than 8 seconds between
                // neighbouring fixes starts a new segment, so :03, :06 and :20 give [:03, :06] and
                // [:20].
                routData.Add(new List<GPS_INFO>() { gpsData[0] });

                for (int j = 1; j < gpsData.Count; j++)
                {
                    GPS_INFO g1 = gpsData[j];

                    if (routData.Count == 0)
                    {
                        routData.Add(new List<GPS_INFO>() { g1 });
                    }
                    else
                    {
                        // gpsData is in time order, so only the newest segment can take the fix.
                        int k = routData.Count - 1;
                        {
                            List<GPS_INFO> list = routData[k];
                            GPS_INFO item = list[list.Count - 1];

                            DateTime t1 = new DateTime(Convert.ToInt32(g1.iDate_Year), Convert.ToInt32(g1.iDate_Month), Convert.ToInt32(g1.iDate_Day),
                                                       Convert.ToInt32(g1.iTime_Hour), Convert.ToInt32(g1.iTime_Min), Convert.ToInt32(g1.iTime_Sec));

                            DateTime t2 = new DateTime(Convert.ToInt32(item.iDate_Year), Convert.ToInt32(item.iDate_Month), Convert.ToInt32(item.iDate_Day),
                                                       Convert.ToInt32(item.iTime_Hour), Convert.ToInt32(item.iTime_Min), Convert.ToInt32(item.iTime_Sec));

                            TimeSpan tDiff = t1 - t2;

                            // Two fixes that are 8 seconds or less apart stay in the same segment.
                            if (Math.Abs(tDiff.TotalSeconds) > 8)
                            {
                                routData.Add(new List<GPS_INFO>() { g1 });
                            }
                            else
                            {
                                routData[k].Add(g1);
                            }
                        }
                    }
                }
            }

            for (int k = 0; k < routData.Count; k++)
            {
                List<GPS_INFO> list = routData[k];
                List<GMap.NET.PointLatLng> routePoints = new List<GMap.NET.PointLatLng>();

                for (int l = 0; l < list.Count; l++)
                {
                    GPS_INFO g1 = list[l];
                    // GPS_INFO stores floats, which are widened to double for PointLatLng.
                    routePoints.Add(new GMap.NET.PointLatLng(g1.fLatitude, g1.fLongitude));
                }

                GMap.NET.WindowsPresentation.GMapRoute route = new GMap.NET.WindowsPresentation.GMapRoute(routePoints);
                route.Shape = new System.Windows.Shapes.Path { Stroke = new SolidColorBrush(System.Windows.Media.Colors.Red), StrokeThickness = 4 };
                gmap.Markers.Add(route);
            }
        }

        /// <summary>
        /// Looks up a named object in this assembly's Properties.Resources table and casts it to a
        /// GDI+ Bitmap. If the name is missing, the lookup returns null and so does this method.
        /// </summary>
        public static Bitmap GetImageByName(string imageName)
        {
            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            // The cast throws if the named resource exists but is not a Bitmap.
            return (Bitmap)(new System.Resources.ResourceManager(executingAssembly.GetName().Name + ".Properties.Resources", executingAssembly)).GetObject(imageName);
        }
    }
}
