/*
 * Main launcher window that runs the native patcher, shows patch progress, embeds a web page and
 * starts the game. The constructor loads the patch module and binds its DLL_Main entry and
 * progress callback, then wires the UI and, once the window is loaded, asks StepManager to run the
 * launcher check. StepManager receives this window through Init, and the public methods such as
 * SetGameUI, SettingStepBarState and SetEnterGame are the window's entry points for state and
 * progress updates. The Enter button starts either a file check (Update) or a check that launches
 * afterwards (GameStart). _shouldLaunchAfterCheck carries that choice to SetEnterGame, which calls
 * LaunchGameProcess; on success LaunchGameProcess exits the process. The WebView2 panel is created
 * lazily by StartWebView and torn down by ReleaseWebView.
 */
using FreeStyleLauncher.res;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Patch
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// PreLoaded_Module uses this to map the patch module and GetProcAddress to look up
        /// DLL_Main by name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr module, string method);
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Win32 values used by StartNoticePopup_Opened: index -8 of SetWindowLongPtr sets the
        /// owner window, HWND_NOTOPMOST (-2) moves the popup out of the topmost band, and the SWP
        /// flags keep its position, size and activation unchanged.
        /// </summary>
        private const int GWL_HWNDPARENT = -8;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y,
            int cx, int cy, uint uFlags);

        /// <summary>
        /// After the base close handling, the web view is disposed and the image cache cleared;
        /// LaunchGameProcess calls ReleaseWebView itself, because Environment.Exit ends the process
        /// without going through this close path.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ReleaseWebView();
            ImageResourceCache.Instance.Clear();
        }

        /// <summary>
        /// Selects which face the Enter button shows; it defaults to Update (0) until
        /// SetStartButtonState runs, and Button_Click_Enter, Button_Click_Close and
        /// GetEnterButtonImagePath all branch on it.
        /// </summary>
        StartButtonState _currentStartState;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for as long as the
        /// module may call it; a delegate referenced only from native code can be
        /// garbage-collected.
        /// </summary>
        ProgressCallback _progressCallback;
        /// <summary>
        /// Stays null when the module file is missing or binding fails, in which case the call
        /// inside CallPatcher throws.
        /// </summary>
        DLL_MainDelegate DLL_Main;
        /// <summary>
        /// Set by HandleUpdateAsync and HandleStartSync, then read and cleared by SetEnterGame to
        /// choose between launching the game and re-enabling the buttons; Button_Click_CheckHex
        /// leaves it unchanged.
        /// </summary>
        bool _shouldLaunchAfterCheck;
        /// <summary>
        /// Guard shared by ShowMessage and the close confirmation in Button_Click_Close, so only
        /// one of their message boxes is open at a time; a request made while one is open is
        /// dropped, not queued.
        /// </summary>
        bool _isShowingMessage;
        /// <summary>
        /// Set as soon as InitializeWebView creates the control, before any await, so a second
        /// StartWebView returns early; ReleaseWebView and DetachFailedWebView clear it.
        /// </summary>
        WebView2 _webView;
        /// <summary>
        /// Restarted at each navigation start; its elapsed time is logged at DOM-ready and again at
        /// navigation completion.
        /// </summary>
        readonly System.Diagnostics.Stopwatch _webViewNavTimer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Must match the string posted by the script injected in InitializeWebView;
        /// OnWebViewWebMessageReceived ignores any other message.
        /// </summary>
        const string WebViewDomReadyMessage = "fs2launcher:dom-ready";
        /// <summary>
        /// Holds a URL requested through UpdateWebViewUrl before the CoreWebView2 exists;
        /// InitializeWebView navigates to it instead of the default URI and then clears it.
        /// </summary>
        string _pendingWebViewUrl;

        enum ERROR_CODE : int
        {
            NOT_EXIST = 0,
        }


        /// <summary>
        /// patchType 1 and 2 select the status texts in SettingPatchState; other values show only
        /// the percentage.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressCallback(int patchType, int curStep, int totalStep);
        /// <summary>
        /// Receives the array as a pointer to two ANSI string pointers, the patch path then the
        /// apply path, as CallPatcher builds them; CallPatcher returns the int result.
        /// </summary>
        delegate int DLL_MainDelegate(IntPtr[] invoker);

        [DllImport("DLL\\Apply_DLL_Release.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RegisterProgressCallback(ProgressCallback callback);

        /// <summary>
        /// Read and written by the window-mode helpers against option.ini in the game folder.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// PreLoaded_Module runs before InitializeComponent, so any message it shows has no owner
        /// window. PreLoaded_Init needs the named XAML elements, so it must come after
        /// InitializeComponent.
        /// </summary>
        public MainWindow()
        {
            PreLoaded_Module();
            InitializeComponent();
            try
            {
                // If this throws, the Loaded handler below is never attached, so the launcher
                // check never starts; the catch shows the error once the window is loaded and
                // closes it.
                PreLoaded_Init();

                Loaded += (s, e) =>
                {
                    // The buttons stay disabled while the launcher check runs.
                    SetButtonState(false);
                    StartLauncherCheck();
                    
                };
            }
            catch (Exception ex)
            {
                Logger.LogFile($"Exception : {ex.Message}", Logger.LogLevel.DevLog);
                Loaded += (s, e) => ShowMessage(ex.Message, Close);
            }

            
        }

        /// <summary>
        /// Loads the patch module from the DLL folder beside the executing assembly, binds DLL_Main
        /// and registers the progress callback. A missing file returns silently and leaves DLL_Main
        /// null. A load or lookup failure shows the Win32 error code and also returns, before the
        /// callback is registered.
        /// </summary>
        void PreLoaded_Module()
        {
            // The path is built from the assembly's own folder, so it does not depend on the
            // current directory.
            string sFileName = string.Format("{0}\\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DLL\\Apply_DLL_Release.dll");

            if (!File.Exists(sFileName))
                return;

            var fullPath = Path.GetFullPath(sFileName);

            // The path is first tried as built, then retried in its normalized full form; the
            // error is reported only when both attempts fail.
            IntPtr hModule = LoadLibrary(sFileName);
            if (hModule == IntPtr.Zero)
            {
                hModule = LoadLibrary(fullPath);
                if (hModule == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    Logger.LogFile(
                        $"[Init] Apply_DLL LoadLibrary failed err={err}",
                        Logger.LogLevel.Info);
                    ShowMessage("LoadLibrary" + err.ToString());
                    return;
                }
            }

            // If the export is absent, the error code is shown and DLL_Main stays null.
            IntPtr pAddressOfFunctionToCall = GetProcAddress(hModule, "DLL_Main");

            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                Logger.LogFile(
                    $"[Init] Apply_DLL GetProcAddress failed err={err}",
                    Logger.LogLevel.Info);
                ShowMessage("GetProcAddress" + err.ToString());
                return;
            }


            Delegate delegateToMethod = Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                typeof(DLL_MainDelegate));
            DLL_Main = delegateToMethod as DLL_MainDelegate;

            // Native progress is forwarded to SettingPatchState through Dispatcher.Invoke, which
            // runs it on the UI thread and blocks the calling thread until that work finishes.
            _progressCallback = (patchType, curStep, totalStep) =>
            {
                Dispatcher.Invoke(() =>
                {
                    SettingPatchState(patchType, curStep, totalStep);
                });
            };

            RegisterProgressCallback(_progressCallback);
        }

        /// <summary>
        /// Hides the title image until SetGameUI shows it and hands this window to StepManager. It
        /// sets up both loading bars as nine-slice images with the same fractions and wires the
        /// Enter, move and popup events. It then warms the image cache with the current game's
        /// background and title and all six Enter button images.
        /// </summary>
        void PreLoaded_Init()
        {
            TitleImg.Visibility = System.Windows.Visibility.Hidden;

            StepManager.Instance.Init(this);

            NineSliceImage.Create(StepLoadingBar, new double[] { 0.3, 0.3, 0.1, 0.3 }, true);
            NineSliceImage.Create(TotalLoadingBar, new double[] { 0.3, 0.3, 0.1, 0.3 }, true);

            EnterButton.Click += Button_Click_Enter;
            LocationChanged += MainWindow_LocationChanged;
            StartNoticePopup.Opened += StartNoticePopup_Opened;

            PreloadGameButtonImages();
            PreloadCommonButtonImages();
        }

        void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            // A closed popup needs no repositioning, so the nudge below runs only while it is
            // open.
            if (!StartNoticePopup.IsOpen)
                return;

            // HorizontalOffset을 잠시 바꿨다가 복원하면 Popup 위치와 z-order가 다시 계산된다.
            double original = StartNoticePopup.HorizontalOffset;
            StartNoticePopup.HorizontalOffset = original + 1;
            StartNoticePopup.HorizontalOffset = original;
        }

        /// <summary>
        /// Makes the main window the owner of the popup's native window and drops the popup out of
        /// the topmost band, without moving, resizing or activating it. The popup then stays above
        /// the launcher but not above other applications. The method returns when the popup content
        /// has no HwndSource yet.
        /// </summary>
        void StartNoticePopup_Opened(object sender, EventArgs e)
        {
            if (!(PresentationSource.FromVisual(StartNoticePopup.Child) is HwndSource popupSource))
                return;

            IntPtr popupHwnd = popupSource.Handle;
            IntPtr owner = new WindowInteropHelper(this).Handle;

            SetWindowLongPtr(popupHwnd, GWL_HWNDPARENT, owner);
            SetWindowPos(popupHwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        void PreloadGameButtonImages()
        {
            var gameInfo = StepManager.Instance.GameResourceManager.GetCurrentResource();
            ImageResourceCache.Instance.Preload(
                gameInfo.BackgroundImagePath,
                gameInfo.TitleImagePath);
        }

        void PreloadCommonButtonImages()
        {
            var commonResource = StepManager.Instance.CommonResourceManager.Resource;

            ImageResourceCache.Instance.Preload(
                commonResource.StartButtonNormalImage,
                commonResource.StartButtonOverImage,
                commonResource.StartButtonDisableImage,
                commonResource.UpdateButtonNormalImage,
                commonResource.UpdateButtonOverImage,
                commonResource.UpdateButtonDisableImage);
        }

        private void VerLabel_Loaded(object sender, RoutedEventArgs e)
        {

        }
        public void SetStepLabel(string curStepName)
        {
            CurStepLabel.Content = curStepName;
        }
        public void SetTotalLabel(int cur, int total)
        {
            TotalStepLabel.Content = $"{cur}/{total}";
        }
        /// <summary>
        /// Non-finite ratios, such as the one a zero totalStep produces in SettingPatchState, are
        /// ignored, and an unchanged value is not reassigned.
        /// </summary>
        public void SetStepBar(float val)
        {
            if (float.IsNaN(val) || float.IsInfinity(val))
                return;

            if (StepLoadingBar.Value == val)
                return;

            StepLoadingBar.Value = val;
        }
        /// <summary>
        /// Uses the same guards as SetStepBar. The percentage label truncates, so 0.456 shows "45%"
        /// and 1.0 shows "100%".
        /// </summary>
        public void SetTotalBar(float val)
        {
            if (float.IsNaN(val) || float.IsInfinity(val))
                return;

            if (TotalLoadingBar.Value == val)
                return;

            TotalLoadingBar.Value = val;
            CurStepPer.Content = $"{(int)(val*100)}%";
        }
        /// <summary>
        /// Shows a modal message and runs okAction only when the result is OK. Once the window is
        /// loaded, it is restored from minimized and activated so the box opens in front with this
        /// window as owner; before that, the box has no owner. A ShowMessage called from inside
        /// okAction is dropped, because the flag is still set until finally.
        /// </summary>
        public void ShowMessage(string msg, Action okAction = null)
        {
            if (_isShowingMessage)
                return;

            _isShowingMessage = true;
            try
            {
                MessageBoxResult res;
                if (IsLoaded)
                {
                    if (WindowState == WindowState.Minimized)
                        WindowState = WindowState.Normal;
                    Activate();
                    res = System.Windows.MessageBox.Show(this, msg);
                }
                else
                {
                    res = System.Windows.MessageBox.Show(msg);
                }

                if (res == MessageBoxResult.OK && okAction != null)
                    okAction.Invoke();
            }
            finally
            {
                _isShowingMessage = false;
            }
        }

        /// <summary>
        /// Applies the current game's images and web page, reads the window mode from option.ini,
        /// picks the Enter face from the version check and enables the buttons. The page URL comes
        /// from the QA field when StepManager is in QA mode, and an empty URL leaves the page
        /// unchanged.
        /// </summary>
        public void SetGameUI()
        {
            var gameInfo = StepManager.Instance.GameResourceManager.GetCurrentResource();
            TitleImg.Visibility = System.Windows.Visibility.Visible;

            UpdateImageSource(BackgroundImg, gameInfo.BackgroundImagePath);
            UpdateImageSource(TitleImg, gameInfo.TitleImagePath);
            UpdateWebViewUrl(
                StepManager.Instance.IsQAMode ? gameInfo.WebViewUrlQA : gameInfo.WebViewUrl);

            LoadWindowModeFromOptionIni();
            UpdateStartButtonStateByVersion();
            SetButtonState(true);
        }

        /// <summary>
        /// Chooses Update when StepManager reports that an update is required, otherwise GameStart,
        /// and shows the local client version or a blank label when it is empty.
        /// </summary>
        public void UpdateStartButtonStateByVersion()
        {
            StartButtonState state =
                StepManager.Instance.IsUpdateRequired()
                    ? StartButtonState.Update
                    : StartButtonState.GameStart;

            SetStartButtonState(state);

            string versionText = StepManager.Instance.GetLocalClientVersion();
            VerLabel.Text = string.IsNullOrEmpty(versionText) ? "" : $"Ver. {versionText}";
        }

        /// <summary>
        /// Example: "1.0" and "1.1" give "Ver. 1.0 -&gt; Ver. 1.1", and an empty local version
        /// gives "Ver. 1.1".
        /// </summary>
        public void SetUpdateVersionLabel(string localVersion, string targetVersion)
        {
            VerLabel.Text = string.IsNullOrEmpty(localVersion)
                ? $"Ver. {targetVersion}"
                : $"Ver. {localVersion} -> Ver. {targetVersion}";
        }

        /// <summary>
        /// ExeLabel.Text holds the game folder, so option.ini is read from and written to that
        /// folder.
        /// </summary>
        private string GetOptionIniPath()
        {
            return System.IO.Path.Combine(ExeLabel.Text, "option.ini");
        }

        private void LoadWindowModeFromOptionIni()
        {
            // FullMode 0 checks the window-mode box; any other value leaves it unchecked,
            // including the default 2 used when the key or file is missing.
            int windowMode = GetPrivateProfileInt("OPTION", "FullMode", 2, GetOptionIniPath());
            WindowModeCheckBox.IsChecked = windowMode == 0;
        }

        /// <summary>
        /// Inverts the launch argument: LaunchGameProcess passes 2 when the box is checked, which
        /// is stored as FullMode "0", and 0 is stored as "2". LoadWindowModeFromOptionIni therefore
        /// reads the same box state back.
        /// </summary>
        private void SaveWindowModeToOptionIni(int isWindowMode)
        {
            WritePrivateProfileString("OPTION", "FullMode", isWindowMode != 0 ? "0" : "2", GetOptionIniPath());
        }

        /// <summary>
        /// Sets the source from the image cache and applies width or height only when they are
        /// given. A null target, an empty path or a null image leaves the control unchanged, and
        /// exceptions are only logged.
        /// </summary>
        void UpdateImageSource(Image targetImage, string imagePath, double width = double.NaN, double height = double.NaN)
        {
            if (targetImage == null)
                return;

            if (string.IsNullOrEmpty(imagePath))
                return;

            try
            {
                BitmapImage bitmapImage = ImageResourceCache.Instance.GetImage(imagePath);
                if (bitmapImage != null)
                {
                    targetImage.Source = bitmapImage;
                    if (!double.IsNaN(width))
                        targetImage.Width = width;
                    if (!double.IsNaN(height))
                        targetImage.Height = height;
                }
            }
            catch (Exception ex)
            {
                Logger.LogFile($"UpdateImageSource ({targetImage.Name}) exception: {ex.Message}", Logger.LogLevel.DevLog);
            }
        }

        /// <summary>
        /// Looks up the Image named BackgroundImage in the button's template and changes nothing
        /// when it is not found. A null or empty path, which GetEnterButtonImagePath returns for
        /// unknown cases, is ignored as well.
        /// </summary>
        void SetButtonBackgroundImage(Button button, string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                return;

            try
            {
                var bgImg = button.Template.FindName("BackgroundImage", button) as Image;
                if (bgImg != null)
                {
                    BitmapImage bitmapImage = ImageResourceCache.Instance.GetImage(imagePath);
                    if (bitmapImage != null)
                        bgImg.Source = bitmapImage;
                }
            }
            catch (Exception ex)
            {
                Logger.LogFile($"SetButtonBackgroundImage failed: {ex.Message}", Logger.LogLevel.DevLog);
            }
        }

        /// <summary>
        /// With a ready CoreWebView2, navigation is queued on the dispatcher; otherwise the URL
        /// waits in _pendingWebViewUrl for InitializeWebView. An empty URL does nothing.
        /// </summary>
        void UpdateWebViewUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            try
            {
                if (_webView != null && _webView.CoreWebView2 != null)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _webView.CoreWebView2.Navigate(url);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogFile($"webview Navigate failed: {ex.Message}", Logger.LogLevel.DevLog);
                        }
                    }));
                }
                else
                {
                    // WebView not initialized yet, save URL for later
                    _pendingWebViewUrl = url;
                }
            }
            catch (Exception ex)
            {
                Logger.LogFile($"UpdateWebViewUrl failed: {ex.Message}", Logger.LogLevel.DevLog);
            }
        }


        /// <summary>
        /// Rebuilds the "cur/total" label from StepManager's step counters whenever the total bar
        /// moves; a current step of zero or less clears it. Example: step 2 of 5 shows "2/5".
        /// </summary>
        private void TotalLoadingBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int cur = (int)StepManager.Instance.CurStep;
            int total = (int)StepManager.Instance.TotalStep;

            if (cur <= 0)
            {
                TotalStepLabel.Content = string.Empty;
                return;
            }

            SetTotalLabel(cur, total);

        }

        /// <summary>
        /// Starts a file check with the buttons disabled but without setting
        /// _shouldLaunchAfterCheck, so SetEnterGame re-enables the buttons instead of launching.
        /// </summary>
        private void Button_Click_CheckHex(object sender, RoutedEventArgs e)
        {
            SetButtonState(false);
            StepManager.Instance.StartFileCheck(false, false);
        }

        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            // In Update state with Enter disabled, closing needs a Yes answer; any other answer
            // keeps the window open. While another guarded message box is open, the close request
            // is ignored altogether.
            if (_currentStartState == StartButtonState.Update && !EnterButton.IsEnabled)
            {
                if (_isShowingMessage)
                    return;

                _isShowingMessage = true;
                MessageBoxResult confirm;
                try
                {
                    Activate();
                    confirm = System.Windows.MessageBox.Show(
                        this,
                        FreeStyleLauncher.res.text.Not_Exit_Progress,
                        FreeStyleLauncher.res.text.Button_OK,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation);
                }
                finally
                {
                    _isShowingMessage = false;
                }

                if (confirm != MessageBoxResult.Yes)
                    return;
            }
            Close();
        }

        /// <summary>
        /// Shows the site choice modally and switches StepManager's game type for the two concrete
        /// choices.
        /// </summary>
        private void Button_Click_GameSelect(object sender, RoutedEventArgs e)
        {
            var dialog = new SiteChoiceWindow { Owner = this };
            dialog.ShowDialog();

            // Cancel 은 아무것도 바꾸지 않는다.
            if (dialog.Result == SiteChoiceWindow.SiteChoice.Reboot)
                StepManager.Instance.ChangeGameType(GameResourceManager.GameType.FSRE);
            else if (dialog.Result == SiteChoiceWindow.SiteChoice.FreeStyle)
                StepManager.Instance.ChangeGameType(GameResourceManager.GameType.FS1);
        }

        private void Button_Click_Mini(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Opens at the current game folder when it exists. A cancelled dialog, or the same folder
        /// compared case-insensitively, changes nothing. The label is not set here; StepManager
        /// receives the new folder.
        /// </summary>
        private void Button_Click_Path(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (!string.IsNullOrEmpty(ExeLabel.Text) && Directory.Exists(ExeLabel.Text))
                dialog.SelectedPath = ExeLabel.Text;
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string selectedPath = dialog.SelectedPath;

            if (string.Equals(selectedPath, ExeLabel.Text, StringComparison.OrdinalIgnoreCase))
                return;

            StepManager.Instance.UpdateProgramFolder(selectedPath);

        }

        /// <summary>
        /// Rebuilds the server list as one radio button per entry in a shared group and disables
        /// closed servers. With no entries, the panel is collapsed.
        /// </summary>
        public void RefreshServerList()
        {
            var entries = StepManager.Instance.GetServerListForUI();
            ServerListPanel.Children.Clear();

            if (entries == null || entries.Count == 0)
            {
                ServerListPanel.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // An out-of-range selection falls back to the position of the first open entry, or 0
            // when none is open. The result is then compared with each entry's Index to decide
            // which button starts checked.
            int selectedIndex = StepManager.Instance.SelectedServerIndex;
            if (selectedIndex < 0 || selectedIndex >= entries.Count)
            {
                selectedIndex = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].Open)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            // Button size comes from the release image's pixel size, or 245 by 30 when that image
            // cannot be loaded.
            var template = (System.Windows.Controls.ControlTemplate)Resources["ServerSelectButtonTemplate"];
            var probe = ImageResourceCache.Instance.GetImage(
                "pack://application:,,,/res/btn_serverlist_release.png");
            int cellW = probe != null ? probe.PixelWidth : 245;
            int cellH = probe != null ? probe.PixelHeight : 30;

            foreach (var s in entries)
            {
                // IsChecked is set before the Checked handler is attached, so building the list
                // does not write the selection; the selection is stored explicitly after the loop.
                var radio = new RadioButton
                {
                    GroupName = "ServerSelect",
                    Template = template,
                    Content = s.Name,
                    Width = cellW,
                    Height = cellH,
                    Margin = new Thickness(0, 9, 0, 0),
                    IsEnabled = s.Open,
                    Tag = s.Index,
                    IsChecked = s.Index == selectedIndex,
                };
                radio.Checked += ServerRadioButton_Checked;
                ServerListPanel.Children.Add(radio);
            }

            StepManager.Instance.SelectedServerIndex = selectedIndex;
            ServerListPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// The Tag holds the entry's Index, which becomes StepManager's selected server.
        /// </summary>
        void ServerRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio && radio.Tag is int idx)
                StepManager.Instance.SelectedServerIndex = idx;
        }

        /// <summary>
        /// DragMove requires the left button to be down, so other buttons are ignored.
        /// </summary>
        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// These three buttons are always enabled and disabled together.
        /// </summary>
        void SetButtonState(bool bEnable)
        {
            HexButton.IsEnabled = bEnable;
            PathButton.IsEnabled = bEnable;
            EnterButton.IsEnabled = bEnable;
        }

        /// <summary>
        /// Ends a check in the UI: clears the step label, fills both bars and refreshes the Enter
        /// face. The flag is cleared before LaunchGameProcess, so a later call does not launch
        /// again. In that branch the buttons stay disabled, and LaunchGameProcess re-enables them
        /// only when it aborts.
        /// </summary>
        public void SetEnterGame()
        {
            Logger.LogFile(
                $"[Launch] SetEnterGame enter shouldLaunch={_shouldLaunchAfterCheck}",
                Logger.LogLevel.Info);
            SetStepLabel("");
            FillProgressBarsToFull();
            UpdateStartButtonStateByVersion();

            if (_shouldLaunchAfterCheck)
            {
                _shouldLaunchAfterCheck = false;
                LaunchGameProcess();
            }
            else
            {
                SetButtonState(true);
            }
        }

        void StartLauncherCheck()
        {
            StepManager.Instance.StartLauncherCheck();
        }

        /// <summary>
        /// patchType 1 or 2 chooses a status text, and other values leave it empty; the truncated
        /// percentage is then appended. Example: curStep 3 of totalStep 4 gives ratio 0.75 and "
        /// 75%" after the text. A totalStep of 0 gives a non-finite ratio, which SetStepBar
        /// ignores.
        /// </summary>
        public void SettingPatchState(int patchType, int curStep, int totalStep)
        {
            string label = "";
            if (patchType == 1)
                label = FreeStyleLauncher.res.text.Status_PatchFileCreate;
            else if (patchType == 2)
                label = FreeStyleLauncher.res.text.Status_ApplyingPatch;
            float ratio = (float)curStep / totalStep;
            label += $" {(int)(ratio * 100)}%";
            SettingStepBarState(label, ratio);
        }

        public void SettingStepBarState(string stateLabel, float ratio)
        {
            SetStepLabel(stateLabel);
            SetStepBar(ratio);
        }

        /// <summary>
        /// The state is stored first because GetEnterButtonImagePath reads it. The image index is 0
        /// when Enter is enabled and 2 when it is disabled. Update empties the bars and labels,
        /// GameStart fills the bars, and the notice popup is re-evaluated either way.
        /// </summary>
        void SetStartButtonState(StartButtonState newState)
        {
            _currentStartState = newState;
            int index = EnterButton.IsEnabled ? 0 : 2;
            SetButtonBackgroundImage(EnterButton, GetEnterButtonImagePath(index));

            if (newState == StartButtonState.Update)
            {
                ResetProgressBars();
            }
            else if (newState == StartButtonState.GameStart)
            {
                FillProgressBarsToFull();
            }

            UpdateStartNoticePopupVisibility();
        }

        /// <summary>
        /// The notice popup opens only in GameStart with Enter enabled and closes in every other
        /// case.
        /// </summary>
        void UpdateStartNoticePopupVisibility()
        {
            bool isVisible = _currentStartState == StartButtonState.GameStart
                            && EnterButton.IsEnabled;
            StartNoticePopup.IsOpen = isVisible;
        }

        void FillProgressBarsToFull()
        {
            SetStepBar(1f);
            SetTotalBar(1f);
        }

        void ResetProgressBars()
        {
            SetStepBar(0f);
            SetTotalBar(0f);
            SetStepLabel(string.Empty);
            CurStepPer.Content = string.Empty;
            TotalStepLabel.Content = string.Empty;
        }

        /// <summary>
        /// Index 0, 1 and 2 select the normal, hover and disabled images of the current state's
        /// set; any other index, or a missing common resource, gives null.
        /// </summary>
        string GetEnterButtonImagePath(int index)
        {
            var commonResource = StepManager.Instance.CommonResourceManager.Resource;
            if (commonResource == null)
                return null;

            switch(_currentStartState)
            {
                case StartButtonState.Update:
                    switch(index)
                    {
                        case 0:
                            return commonResource.UpdateButtonNormalImage;
                        case 1:
                            return commonResource.UpdateButtonOverImage;
                        case 2:
                            return commonResource.UpdateButtonDisableImage;
                    }
                    break;

                case StartButtonState.GameStart:
                    switch(index)
                    {
                        case 0:
                            return commonResource.StartButtonNormalImage;
                        case 1:
                            return commonResource.StartButtonOverImage;
                        case 2:
                            return commonResource.StartButtonDisableImage;
                    }
                    break;

            }
            return null;
        }

        /// <summary>
        /// Hover images apply only while Enter is enabled, so the disabled image is not replaced.
        /// </summary>
        private void OnEnterMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!EnterButton.IsEnabled)
                return;

            string imagePath = GetEnterButtonImagePath(1);
            SetButtonBackgroundImage(EnterButton, imagePath);
        }

        private void OnEnterMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!EnterButton.IsEnabled)
                return;

            string imagePath = GetEnterButtonImagePath(0);
            SetButtonBackgroundImage(EnterButton, imagePath);
        }

        /// <summary>
        /// Switches to the normal or disabled image of the current state and re-evaluates the
        /// notice popup.
        /// </summary>
        private void OnEnterEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isEnabled = (bool)e.NewValue;
            int index = isEnabled ? 0 : 2;
            string imagePath = GetEnterButtonImagePath(index);
            SetButtonBackgroundImage(EnterButton, imagePath);
            UpdateStartNoticePopupVisibility();
        }

        public enum StartButtonState
        {
            Update = 0,
            GameStart,
        }
        /// <summary>
        /// Update refuses to continue while a process with the game's process name is running,
        /// except in QA mode, and then starts a check that launches afterwards. GameStart starts
        /// its check directly and passes the QA flag to StepManager.
        /// </summary>
        private async void Button_Click_Enter(object sender, RoutedEventArgs e)
        {
            switch (_currentStartState)
            {
                case StartButtonState.Update:
                    Logger.LogFile(
                        $"[Launch] LaunchGameProcess enter",
                        Logger.LogLevel.DevLog);
                    var gameInfo = StepManager.Instance.GameResourceManager.GetCurrentResource();
                    string processName = gameInfo.ProcessName;
                    bool isQAMode = StepManager.Instance.IsQAMode;

                    if (!isQAMode)
                    {
                        Logger.LogFile(
                            $"[Launch] check-existing enter processName={processName}",
                            Logger.LogLevel.DevLog);
                        Process[] checkProcesses = Process.GetProcessesByName(processName);
                        if (checkProcesses.Length > 0)
                        {
                            System.Windows.MessageBox.Show(FreeStyleLauncher.res.text.Error_ClientAlreadyRunning);
                            return;
                        }
                    }

                    await HandleUpdateAsync();
                    break;

                case StartButtonState.GameStart:
                    HandleStartSync();
                    break;
            }
        }

        private void StepLoadingBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// Task.Yield lets the dispatcher process pending work, such as the disabled buttons,
        /// before StartFileCheck runs in the continuation.
        /// </summary>
        async Task HandleUpdateAsync()
        {
            SetButtonState(false);
            _shouldLaunchAfterCheck = true;
            await Task.Yield();
            StepManager.Instance.StartFileCheck(false, false);
        }

        /// <summary>
        /// This path passes the QA flag and true to StartFileCheck, while the Update path and the
        /// check button pass false for both.
        /// </summary>
        void HandleStartSync()
        {
            SetButtonState(false);
            _shouldLaunchAfterCheck = true;
            StepManager.Instance.StartFileCheck(StepManager.Instance.IsQAMode, true);
        }

        /// <summary>
        /// Returns the configured process name when at least one process with that name is running,
        /// otherwise null. A missing resource or an empty name returns null without checking.
        /// </summary>
        string GetRunningGameProcessNames()
        {
            var gameInfo = StepManager.Instance.GameResourceManager.GetCurrentResource();
            if (gameInfo == null || string.IsNullOrEmpty(gameInfo.ProcessName))
                return null;

            string processName = gameInfo.ProcessName;
            Logger.LogFile(
                $"[Launch] check-existing enter processName={processName}",
                Logger.LogLevel.DevLog);

            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length > 0)
            {
                Logger.LogFile(
                    $"[Launch] already running processName={processName} count={processes.Length}",
                    Logger.LogLevel.DevLog);
                return processName;
            }

            return null;
        }

        /// <summary>
        /// Validates the files, starts the game and then exits the launcher. A running copy
        /// (outside QA mode), a missing client or loader executable, or a failed start shows a
        /// message and re-enables the buttons. A declined elevation only re-enables them.
        /// </summary>
        void LaunchGameProcess()
        {
            Logger.LogFile(
                $"[Launch] LaunchGameProcess enter",
                Logger.LogLevel.DevLog);
            LauncherLog.Write("GameStart", "LaunchGameProcess enter");
            string filePath = ExeLabel.Text;
            var gameInfo = StepManager.Instance.GameResourceManager.GetCurrentResource();
            string file = gameInfo.ClientExeFile;

            // 이미 실행 중이면 실행하지 않는다(QA 모드 제외).
            if (!StepManager.Instance.IsQAMode)
            {
                string runningProcessNames = GetRunningGameProcessNames();
                if (!string.IsNullOrEmpty(runningProcessNames))
                {
                    LauncherLog.Write("GameStart", $"aborted: already running ({runningProcessNames})");
                    ShowMessage(string.Format(FreeStyleLauncher.res.text.Error_ClientAlreadyRunningWithName, runningProcessNames));
                    SetButtonState(true);
                    return;
                }
            }

            if (!File.Exists($"{filePath}\\{file}"))
            {
                Logger.LogFile(
                    $"[Launch] game exe not found file={file}",
                    Logger.LogLevel.Info);
                LauncherLog.Write("GameStart", $"aborted: game exe not found ({file})");
                ShowMessage("Cannot find the game executable: " + file);
                SetButtonState(true);
                return;
            }

            string loaderFile = gameInfo.LoaderExeFile;
            // A loader with an "_off" suffix before the extension takes precedence when it exists,
            // so "Loader.exe" becomes "Loader_off.exe".
            string offExeFile = Path.GetFileNameWithoutExtension(loaderFile)
                + "_off"
                + Path.GetExtension(loaderFile);

            if (File.Exists($"{filePath}\\{offExeFile}"))
            {
                Logger.LogFile(
                    $"[Launch] off-loader found, using it instead: {offExeFile}",
                    Logger.LogLevel.Info);
                loaderFile = offExeFile;
            }

            if (!File.Exists($"{filePath}\\{loaderFile}"))
            {
                Logger.LogFile(
                    $"[Launch] loader exe not found file={loaderFile}",
                    Logger.LogLevel.Info);
                LauncherLog.Write("GameStart", $"aborted: loader exe not found ({loaderFile})");
                ShowMessage("Cannot find the executable: " + loaderFile);
                SetButtonState(true);
                return;
            }

            // Both the process current directory and the start info's working directory point at
            // the game folder, so relative paths resolve there.
            Directory.SetCurrentDirectory(filePath);

            string exec = Path.Combine(filePath, loaderFile);

            var launchServerInfo = StepManager.Instance.GetLaunchServerInfo();
            // A checked box sends mode 2 as the last server argument, and
            // SaveWindowModeToOptionIni stores that as FullMode "0".
            int windowMode = (WindowModeCheckBox.IsChecked ?? false) ? 2 : 0;
            SaveWindowModeToOptionIni(windowMode);
            // Arguments are the client executable name, server IP, port, domain and window mode,
            // followed by the user number and auth key when both exist. For logging, the key is
            // replaced by asterisks and its length.
            string args = string.Join(" ",
                launchServerInfo.Ip,
                launchServerInfo.Port,
                launchServerInfo.Domain,
                windowMode.ToString());
            args = file + " " + args;
            string safeLog = args;

            string authUserNo = StepManager.Instance.GameResourceManager.UserNo;
            string authKey = StepManager.Instance.GameResourceManager.AuthKey;
            if (!string.IsNullOrEmpty(authUserNo) && !string.IsNullOrEmpty(authKey))
            {
                args += " " + authUserNo + " " + authKey;
                safeLog += $" {authUserNo} ****(len={authKey.Length})";
            }

            Logger.LogFile(
                $"[Launch] exec path={exec} args={safeLog}",
                Logger.LogLevel.Info);
            LauncherLog.Write("GameStart", $"Process.Start about to run: exec={exec} args={safeLog}");
            // Shell execute with the runas verb asks for elevation, so the system can show a
            // prompt; declining it raises Win32 error 1223.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = exec,
                Arguments = args,
                WorkingDirectory = filePath,
                UseShellExecute = true,
                Verb = "runas"
            };
            try
            {
                // Process.Start can return null under shell execute, hence the null-conditional in
                // the log.
                Process p = Process.Start(startInfo);
                Logger.LogFile(
                    $"[Launch] Process.Start done pid={p?.Id}",
                    Logger.LogLevel.Info);
            }
            catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
            {
                // UAC 취소: 실제 실패가 아니므로 '프로그램 실행에 실패했습니다' 대신
                // 버튼만 다시 활성화하고 조용히 복귀한다.
                Logger.LogFile(
                    "[Launch] Process.Start cancelled by user (UAC declined)",
                    Logger.LogLevel.Info);
                LauncherLog.Write("GameStart", "Process.Start cancelled by user (UAC declined)");
                SetButtonState(true);
                return;
            }
            catch (Exception ex)
            {
                Logger.LogFile(
                    $"[Launch] Process.Start FAILED exec={exec} args={safeLog} reason={ex}",
                    Logger.LogLevel.Info);
                LauncherLog.Write("GameStart", $"Process.Start FAILED: {ex.Message}");
                ShowMessage("Failed to start the executable: " + ex.Message);
                SetButtonState(true);
                return;
            }

            // Only a successful start reaches this point. The web view is released explicitly,
            // since Environment.Exit ends the process without closing the window.
            LauncherLog.Write("GameStart", "Process.Start done, launcher exiting");
            ReleaseWebView();
            Logger.LogFile(
                $"[Launch] ReleaseWebView done",
                Logger.LogLevel.DevLog);
            Environment.Exit(0);
        }

        /// <summary>
        /// Marshals both paths to ANSI, runs DLL_Main on the thread pool and returns its result. A
        /// failure is logged by exception type, shown in a message box and rethrown to the caller.
        /// </summary>
        public async Task<int> CallPatcher(string patchPath, string applyPath)
        {
            IntPtr[] param = new IntPtr[2];

            param[0] = Marshal.StringToHGlobalAnsi(patchPath);
            param[1] = Marshal.StringToHGlobalAnsi(applyPath);

            try
            {
                // The two ANSI strings must stay allocated until DLL_Main returns, so they are
                // freed only after the await, in finally. If the module failed to load, DLL_Main is
                // null and the call throws inside the task.
                return await Task.Run(() => DLL_Main(param));
            }
            catch (Exception exception)
            {
                Logger.LogFile(
                    $"[Error] delta apply exception reason={exception.GetType().Name}",
                    Logger.LogLevel.Info);
                ShowMessage(exception.Message);
                throw;
            }
            finally
            {
                for (int i = 0; i < param.Length; ++i)
                    Marshal.FreeHGlobal(param[i]);
            }
        }

        /// <summary>
        /// Unsubscribes the three CoreWebView2 handlers before disposing the control, so no further
        /// events reach this window, then detaches the control from the host. _webView is cleared
        /// and the overlay hidden even if disposal throws.
        /// </summary>
        public void ReleaseWebView()
        {
            try
            {
                if (webViewHost != null)
                {
                    var webView = webViewHost.Content as WebView2;
                    if (webView != null)
                    {
                        if (webView.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.NavigationStarting -= OnWebViewNavigationStarting;
                            webView.CoreWebView2.NavigationCompleted -= OnWebViewNavigationCompleted;
                            webView.CoreWebView2.WebMessageReceived -= OnWebViewWebMessageReceived;
                        }
                        webView.Dispose();
                    }
                    webViewHost.Content = null;
                    // Clearing webViewHost makes any later StartWebView return at once. A second
                    // ReleaseWebView only runs the finally block.
                    webViewHost = null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogFile($"ReleaseWebView failed: {ex.Message}", Logger.LogLevel.DevLog);
            }
            finally
            {
                _webView = null;
                SetWebViewLoading(false);
            }
        }

        /// <summary>
        /// The null check covers calls made before the XAML elements exist.
        /// </summary>
        void SetWebViewLoading(bool isLoading)
        {
            if (WebViewLoadingOverlay != null)
                WebViewLoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Starts the web view once: it returns when the host has been released or a view already
        /// exists. A missing WebView2 runtime, detected by the version probe throwing or returning
        /// empty, hides the overlay and leaves the panel empty.
        /// </summary>
        public async void StartWebView()
        {
            if (webViewHost == null || _webView != null)
                return;

            string runtimeVersion = null;
            try
            {
                runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            }
            catch (Exception probeEx)
            {
                Logger.LogFile(
                    $"[WebView] unavailable reason={probeEx.GetType().Name}",
                    Logger.LogLevel.Info);
                SetWebViewLoading(false);
                return;
            }

            if (string.IsNullOrEmpty(runtimeVersion))
            {
                Logger.LogFile(
                   $"[WebView] unavailable reason=runtime-not-found",
                   Logger.LogLevel.Info);
                SetWebViewLoading(false);
                return;
            }

            Logger.LogFile($"[WebView] runtime={runtimeVersion}", Logger.LogLevel.Info);
            try
            {
                await InitializeWebView();
            }
            catch (Exception ex)
            {
                Logger.LogFile($"[WebView] init failed reason={ex.GetType().Name}", Logger.LogLevel.Info); DetachFailedWebView();
            }
        }

        /// <summary>
        /// Creates the control hidden, so it shows only after DOM-ready or navigation completion,
        /// and registers it before the awaits. The browser profile lives under the local
        /// application data folder. Environment creation and CoreWebView2 setup are timed
        /// separately.
        /// </summary>
        async Task InitializeWebView()
        {
            try
            {
                var webView = new WebView2();
                webView.Width = 498;
                webView.Height = 436;
                webView.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                webView.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                webView.Margin = new Thickness(17, 0, 0, 16);
                webView.Visibility = System.Windows.Visibility.Hidden;
                webViewHost.Content = webView;
                _webView = webView;

                await Task.Delay(10);

                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FreeStyleLauncher", "WebView2"
                );

                System.Diagnostics.Stopwatch initTimer = System.Diagnostics.Stopwatch.StartNew();
                var environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userDataFolder
                );
                long envMs = initTimer.ElapsedMilliseconds;

                await webView.EnsureCoreWebView2Async(environment);
                long ensureMs = initTimer.ElapsedMilliseconds - envMs;
                Logger.LogFile(
                    $"[WebView] init env={envMs}ms ensure={ensureMs}ms",
                    Logger.LogLevel.Info);

                // Handlers are attached and the script injected before the first navigation, so
                // the first page also reports DOM-ready.
                webView.CoreWebView2.NavigationStarting += OnWebViewNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += OnWebViewNavigationCompleted;
                webView.CoreWebView2.WebMessageReceived += OnWebViewWebMessageReceived;
                // The injected script posts WebViewDomReadyMessage on DOMContentLoaded whenever
                // the host bridge exists.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded', function () { if (window.chrome && window.chrome.webview) { window.chrome.webview.postMessage('fs2launcher:dom-ready'); } });");

                // A pending URL from UpdateWebViewUrl wins over the default from the text
                // resources and is cleared once used.
                string uri = !string.IsNullOrEmpty(_pendingWebViewUrl) ? _pendingWebViewUrl : FreeStyleLauncher.res.text.Sys_WebViewUri;
                webView.Source = new Uri(uri);
                _pendingWebViewUrl = null;
            }
            catch (Exception ex)
            {
                Logger.LogFile($"WebView initialization failed: {ex.Message}", Logger.LogLevel.DevLog);
                Logger.LogFile($"[WebView] init failed reason={ex.GetType().Name}", Logger.LogLevel.Info);
                DetachFailedWebView();
            }
        }

        /// <summary>
        /// Runs on init failure: detaches whatever the host holds and, in all cases, clears
        /// _webView and the overlay so a later StartWebView can try again while the host remains.
        /// </summary>
        void DetachFailedWebView()
        {
            try
            {
                if (webViewHost != null)
                    webViewHost.Content = null;
            }
            catch (Exception ex)
            {
                Logger.LogFile(
                    $"DetachFailedWebView failed: {ex.Message}",
                    Logger.LogLevel.DevLog);
            }
            finally
            {
                _webView = null;
                SetWebViewLoading(false);
            }
        }

        /// <summary>
        /// Each navigation hides the page, shows the overlay and restarts the timer, all queued on
        /// the dispatcher.
        /// </summary>
        private void OnWebViewNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _webViewNavTimer.Restart();
                SetWebViewLoading(true);
                if (_webView != null)
                    _webView.Visibility = System.Windows.Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Shows the page as soon as its DOM is ready, before all resources finish loading. A
        /// message that is not a string makes TryGetWebMessageAsString throw and is ignored, as is
        /// any other string. The visibility check keeps a repeated signal from logging or toggling
        /// the overlay twice.
        /// </summary>
        private void OnWebViewWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = null;
            try
            {
                message = e.TryGetWebMessageAsString();
            }
            catch (Exception)
            {
                return;
            }

            if (message != WebViewDomReadyMessage)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_webView == null || _webView.Visibility == System.Windows.Visibility.Visible)
                    return;

                _webView.Visibility = System.Windows.Visibility.Visible;
                SetWebViewLoading(false);
                Logger.LogFile(
                    $"[WebView] nav dom={_webViewNavTimer.ElapsedMilliseconds}ms",
                    Logger.LogLevel.Info);
            }));
        }

        /// <summary>
        /// Shows the page and hides the overlay whether or not navigation succeeded; a failure is
        /// only logged with its error status.
        /// </summary>
        private void OnWebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_webView != null)
                    _webView.Visibility = System.Windows.Visibility.Visible;
                SetWebViewLoading(false);
                Logger.LogFile(
                    $"[WebView] nav complete={_webViewNavTimer.ElapsedMilliseconds}ms ok={e.IsSuccess}",
                    Logger.LogLevel.Info);
                if (!e.IsSuccess)
                {
                    Logger.LogFile($"WebView navigation failed: {e.WebErrorStatus}", Logger.LogLevel.DevLog);
                }
            }));
        }
    }
}
