/*
 * Runs a firmware check and then an optional update in a WPF window, driving a FirmwareUpdate
 * object and showing progress as four pictogram frames, a status text and one main button. The
 * constructor builds the custom title bar and main button and shows an intro window modally; when
 * the intro closes, StartFromBeginning creates a new FirmwareUpdate and starts worker bw1, which
 * polls the file and device states every 200 ms. bw1's reports reach bw12_ProgressChanged on the
 * UI thread, and its result picks frame 4, the status and the button state. An Update click runs
 * EnterUpdatePhase, which hooks the library's disconnect and timeout events and starts bw2 to poll
 * the update state until it completes, fails or is cancelled. Button state, closing permission and
 * focus look are kept in SharedObj fields, and TryClosing waits for the library threads before
 * shutting down the application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

using DFULibrary;

using Properties = IxvoTia.Properties;

namespace XamlWindow {
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Semi-transparent blue mask applied over title bar parts while the window is inactive.
        /// </summary>
        readonly static private SolidColorBrush WindowUnfocusedOpacityMask = new SolidColorBrush(Color.FromArgb(128, 0x00, 0x00, 0xFF));
        /// <summary>
        /// Frame colours for the normal states (NotThereYet, Working, Complete, VCCompleted,
        /// Updating, UpdateCompleted), shared by _PF1Assign and _PF2Assign as static brushes so
        /// they are not rebuilt on every redraw.
        /// </summary>
        readonly static private SolidColorBrush PositivePictoFrameFill = new SolidColorBrush(Color.FromArgb(0xFF, 0xE3, 0xE6, 0xF8));
        readonly static private SolidColorBrush PositivePictoFrameStroke = new SolidColorBrush(Color.FromArgb(0xFF, 0xD8, 0xDC, 0xF0));
        /// <summary>
        /// Frame colours for the failure states (Failed, VCFailed, UpdateFailed); only the fill and
        /// stroke change, and the frame layout stays the same as in the normal states.
        /// </summary>
        readonly static private SolidColorBrush NegativePictoFrameFill = new SolidColorBrush(Color.FromArgb(0xFF, 0xE5, 0xD8, 0xDB));
        readonly static private SolidColorBrush NegativePictoFrameStroke = new SolidColorBrush(Color.FromArgb(0xFF, 0xDD, 0xD3, 0xD6));

        #region NonVisualEssentialClasses
        /// <summary>
        /// Replaced on every StartFromBeginning, which first aborts the old instance's threads and
        /// disposes it. Both workers, the hooks and TryClosing call into the current instance;
        /// TryClosing skips its thread waits while this is still null.
        /// </summary>
        private FirmwareUpdate firmwareUpdate;
        #endregion


        #region EnumTypes
        /// <summary>
        /// Recorded through PhaseTransition: Checking at each restart, Updating when an update is
        /// needed and Result at the end of a check or update.
        /// </summary>
        private enum Phase {
            Loading,
            Checking,
            Updating,
            Result
        }
        /// <summary>
        /// Each value needs a case in _StatTextMapping and in _StatusToButtonStat, because both
        /// switches throw on a value they do not handle, and _StatAssign calls both for every
        /// status shown.
        /// </summary>
        private enum Status {
            Loading,
            CheckingFile,
            ErrorFileNotFound,
            ErrorFileFoundButBad,
            WaitingConnection,
            ErrorCannotFindTarget,
            VersionComparing,
            ErrorCannotVersionCompare,
            VersionCompareComplete,
            VCCompletedAndUpdateNeeded,
            UpdateInProcess,
            VCCompletedButUpdateNotNeeded,
            ErrorFileDataChangedBeforeUpdate,
            ErrorTargetDisconnectedBeforeUpdate,
            ErrorUpdateFailedByTargetDisconnection,
            ErrorUpdateFailedByOtherReasons,
            UpdateCompleted
        }
        /// <summary>
        /// Read by _MainButtonTextAssign for the text, by _MainButtonStatApply for enabled or
        /// disabled, and by MainButton_Click to choose what a click does; the state is always set
        /// first by _StatusToButtonStat or StartFromBeginning.
        /// </summary>
        private enum ButtonStats {
            DisabledSayingScanning,
            EnabledSayingOk,
            EnabledSayingTryAgain,
            EnabledSayingUpdate,
            DisabledSayingUpdating,
            EnabledSayingOkOrOverwrite
        }
        // The four PictoFrame values double as frame numbers 1 to 4 (see bw12_ProgressChanged).
        private enum Progress {
            PictoFrame1Assign = 1,
            PictoFrame2Assign = 2,
            PictoFrame3Assign = 3,
            PictoFrame4Assign = 4,
            /// <summary>
            /// The values after PictoFrame4Assign continue from 4, so StatAssign is 5,
            /// GifAnimationStart 6, GifAnimationEnd 7, DisableClosing 8 and EnableClosing 9, and
            /// none of them collides with a frame number.
            /// </summary>
            StatAssign,
            GifAnimationStart,
            GifAnimationEnd,
            DisableClosing,
            EnableClosing
        }
        /// <summary>
        /// _PF1Assign accepts NotThereYet, Working, Complete, Failed and Hidden for frames 1 to 3,
        /// while _PF2Assign accepts Hidden, VCCompleted, VCFailed, Updating, UpdateCompleted and
        /// UpdateFailed for frame 4; any other pairing of frame and state throws.
        /// </summary>
        private enum PFStats {
            NotThereYet,
            Working,
            Complete,
            Failed,
            Hidden,
            VCCompleted,
            VCFailed,
            Updating,
            UpdateCompleted,
            UpdateFailed
        }
        #endregion

        #region SharedData
        /// <summary>
        /// Values go through Get and Set; Set takes its argument by ref, which is why every caller
        /// copies the new value into a local variable before setting it.
        /// </summary>
        private SharedObj<Phase> CurrPhase;
        private SharedObj<ButtonStats> CurrButtonStat;
        /// <summary>
        /// False only from bw2's DisableClosing report until bw2_RunWorkerCompleted, which calls
        /// EnableClosing; TryClosing returns at once while it is false.
        /// </summary>
        private SharedObj<bool> IsClosingEnabled;
        /// <summary>
        /// Becomes true once TryClosing has seen the library threads ready to close, and is reset
        /// to false by each StartFromBeginning.
        /// </summary>
        private SharedObj<bool> ClosingCheckPrePassed;
        /// <summary>
        /// Three values: null before any focus drawing, so neither early return in
        /// MainWindow_Focused or MainWindow_Unfocused can fire, then true or false for the look
        /// last drawn.
        /// </summary>
        private SharedObj<Nullable<bool>> WindowVisuallyFocused;
        #endregion

        #region InternalSharedData
        /// <summary>
        /// Written by DisconnectedHandler or TimeoutHandler and read by bw2_DoWork and
        /// bw2_RunWorkerCompleted to report why an update stopped; it starts as Loading for each
        /// run.
        /// </summary>
        private SharedObj<Status> LastBw2FailReason;
        /// <summary>
        /// Set to true by the matching handler right after it cancels bw2; bw2_DoWork checks both
        /// flags on every 200 ms pass.
        /// </summary>
        private SharedObj<bool> DisconnectDoneByHandler;
        private SharedObj<bool> TimeoutDoneByHandler;
        #endregion


        #region GUIChildElements
        /// <summary>
        /// Built in code by InitializeTitleBar and InitializeMainButton and disposed in
        /// MainWindow_Closing.
        /// </summary>
        private ExButton CloseButton;
        private ExButton MinButton;
        private ExButton LogoButton;
        private ExButton TitleTextButton;
        private HiddenFeatureButton MainButton;
        /// <summary>
        /// Passed along to DecodeString.IntoTextBlock together with every status text in
        /// _StatAssign.
        /// </summary>
        private TextBlock DEV_LogCaption;
        #endregion


        #region WorkerThreads
        /// <summary>
        /// bw1 runs the file and device check and bw2 watches a running update; both report through
        /// bw12_ProgressChanged, and StartFromBeginning rebuilds both for each run.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bw1;
        private System.ComponentModel.BackgroundWorker bw2;
        #endregion


        #region MoreGUIChildElements
        /// <summary>
        /// Context menu with the Close and About commands, opened from the logo and from a right
        /// click on the title text.
        /// </summary>
        private ContextMenuExtension MenuEx;
        /// <summary>
        /// Raises the focus, unfocus and hotkey events handled here; the hotkey is booked in
        /// bw1_RunWorkerCompleted when the versions match.
        /// </summary>
        private WndHookManager WndHookHandling;
        /// <summary>
        /// Non-null while the about window is shown; OnAboutWindowUnloaded clears it.
        /// </summary>
        private AboutWindow AWin;
        /// <summary>
        /// Held only while the intro is showing; OnIntroSequenceEnded detaches its handler and
        /// clears it.
        /// </summary>
        private IntroWindow IWin;
        #endregion


        #region PictoVisualData
        /// <summary>
        /// Index 0 to 3 stands for frame 1 to 4. The flags are needed because a new PFStats array
        /// already holds NotThereYet (value 0) in every slot, so without them the first NotThereYet
        /// assignment would look unchanged and nothing would be drawn.
        /// </summary>
        private bool[] IsLastPFSaved;
        private PFStats[] LastPFStats;
        #endregion


        #region Constructors&Initializers
        /// <summary>
        /// The title bar and main button must exist before MainWindow_Focused runs, because it
        /// calls VisualUpdate on the title bar buttons, and the SharedObj fields must exist first
        /// too, because it reads WindowVisuallyFocused.
        /// </summary>
        public MainWindow() {
            // Creates the XAML elements used below and later, such as TitleBarPanel, Layer1, the
            // borders and the pictogram frames.
            InitializeComponent();
            this.InitializeTitleBar();
            this.InitializeMainButton();

            this.Activated += MainWindow_Focused;
            this.Deactivated += MainWindow_Unfocused;
            this.Title = Properties.Resources.MainTitleString;

            this.MenuEx = new ContextMenuExtension(this);
            // Command index 1 is the one DisableClosing and EnableClosing switch, so the order in
            // which commands are added matters.
            this.MenuEx.AddCommand("&" + Properties.Resources.MenuTextClose, TryClosing, false);
            this.MenuEx.AddCommand("&" + Properties.Resources.MenuTextAbout, OnAboutWindowLoaded, true);

            // The value passed here is used by WndHookManager; its meaning is defined there.
            this.WndHookHandling = new WndHookManager(this, 36865);
            this.WndHookHandling.WindowFocused += MainWindow_Focused;
            this.WndHookHandling.WindowUnfocused += MainWindow_Unfocused;
            // HotKeyPressed only matters once a key has been booked through BookHotKey, which
            // happens in bw1_RunWorkerCompleted.
            this.WndHookHandling.HotKeyPressed += MainWindow_HotKeyPressed;

            // The same starting values are set again by StartFromBeginning for every run, so these
            // only cover the time before the intro closes.
            this.CurrPhase = new SharedObj<Phase>(Phase.Checking);
            this.CurrButtonStat = new SharedObj<ButtonStats>(ButtonStats.DisabledSayingScanning);
            // Closing starts allowed; only an update run turns it off, through bw2's
            // DisableClosing report.
            this.IsClosingEnabled = new SharedObj<bool>(true);
            this.ClosingCheckPrePassed = new SharedObj<bool>(false);
            this.WindowVisuallyFocused = new SharedObj<Nullable<bool>>(null);

            // One slot per pictogram frame; _PFAssign indexes both arrays with the frame number
            // minus one.
            this.IsLastPFSaved = new bool[4];
            this.LastPFStats = new PFStats[4];

            // The focus state starts as null, so this first call always draws the focused visuals.
            MainWindow_Focused(null, null);
            this.Activate();

            // ShowDialog blocks until the intro window closes; the check sequence starts from its
            // Closed handler, not from here.
            this.PlayIntroSequence();
        }
        /// <summary>
        /// The title text fills what is left of the 600-pixel bar: 600 - 48 - 48 - 56 - 1 - 5 = 442
        /// pixels.
        /// </summary>
        private void InitializeTitleBar() {
            // These read the explicit Width and Height set on TitleBarPanel; without them WPF
            // reports NaN, which would carry into TextButtonWidth.
            double BarWidth = this.TitleBarPanel.Width;
            double BarHeight = this.TitleBarPanel.Height;

            // Every title bar button takes the full bar height; only the widths are fixed here.
            double CloseButtonWidth = 48, CloseButtonHeight = BarHeight;
            double MinButtonWidth = 48, MinButtonHeight = BarHeight;
            double LogoButtonWidth = 56, LogoButtonHeight = BarHeight;
            double TextButtonSepWidth1 = 1.0;
            // The two spacings add up to 6 pixels: 1 before the logo and 5 between the logo and
            // the title text.
            double TextButtonSepWidth2 = 6.0 - TextButtonSepWidth1;
            double TextButtonWidth = BarWidth - CloseButtonWidth - MinButtonWidth - LogoButtonWidth - TextButtonSepWidth1 - TextButtonSepWidth2;

            // LastChildFill is off because TitleTextButton already gets an exact computed width;
            // the panel is cleared first so that only the buttons built here remain in it.
            this.TitleBarPanel.LastChildFill = false;
            this.TitleBarPanel.Children.Clear();

            // Close and Min both dock Right in the order they are added, so Close ends up at the
            // far right and Min just to its left.
            this.CloseButton = new ExButton(this, "", new Thickness(0.0), CloseButtonWidth, CloseButtonHeight);
            this.CloseButton.DisabledVisuals += CloseButton_DisabledVisuals;
            this.CloseButton.NormalVisuals += CloseButton_NormalVisuals;
            this.CloseButton.MouseOverVisuals += CloseButton_MouseOverVisuals;
            this.CloseButton.PressedVisuals += CloseButton_PressedVisuals;
            this.CloseButton.LeftClick += CloseButton_Click;
            this.CloseButton.Enable();
            DockPanel.SetDock(this.CloseButton, Dock.Right);
            this.TitleBarPanel.Children.Add(this.CloseButton);

            this.MinButton = new ExButton(this, "", new Thickness(0.0), MinButtonWidth, MinButtonHeight);
            this.MinButton.DisabledVisuals += MinButton_DisabledVisuals;
            this.MinButton.NormalVisuals += MinButton_NormalVisuals;
            this.MinButton.MouseOverVisuals += MinButton_MouseOverVisuals;
            this.MinButton.PressedVisuals += MinButton_PressedVisuals;
            this.MinButton.LeftClick += this.MinButton_Click;
            this.MinButton.Enable();
            DockPanel.SetDock(this.MinButton, Dock.Right);
            this.TitleBarPanel.Children.Add(this.MinButton);

            // The logo's left margin is TextButtonSepWidth1 and the title text's left margin is
            // TextButtonSepWidth2, which is how the two spacings subtracted above take their place
            // in the layout.
            this.LogoButton = new ExButton(this, "", new Thickness(TextButtonSepWidth1, 0.0, 0.0, 0.0), LogoButtonWidth, LogoButtonHeight);
            this.LogoButton.DisabledVisuals += LogoButton_DisabledVisuals;
            this.LogoButton.NormalVisuals += LogoButton_NormalVisuals;
            this.LogoButton.MouseOverVisuals += LogoButton_MouseOverVisuals;
            this.LogoButton.PressedVisuals += LogoButton_PressedVisuals;
            // The logo opens the menu on mouse down and closes the program on double click, like a
            // standard system menu icon.
            this.LogoButton.LeftDown += this.LogoButton_Click;
            this.LogoButton.LeftDoubleClick += this.LogoButton_DoubleClick;
            this.LogoButton.Enable();
            DockPanel.SetDock(this.LogoButton, Dock.Left);
            this.TitleBarPanel.Children.Add(this.LogoButton);

            // The title text is an ExButton with no visual handlers attached, used as the drag and
            // right-click area; its font comes from the application resources through a pack URI.
            this.TitleTextButton = new ExButton(this, Properties.Resources.MainTitleString, new Thickness(TextButtonSepWidth2, 0.0, 0.0, 0.0), TextButtonWidth, BarHeight) { TextAlignment = TextAlignment.Left, FontSize = 15, Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto") };
            // LeftDown starts dragging the window, RightClick opens the menu at the click point,
            // and LeftUp has an empty handler.
            this.TitleTextButton.LeftDown += this.TitleBar_LeftMouseDown;
            this.TitleTextButton.LeftUp += this.TitleBar_LeftMouseUp;
            this.TitleTextButton.RightClick += this.TitleBar_RightClick;
            this.TitleTextButton.Enable();
            DockPanel.SetDock(this.TitleTextButton, Dock.Left);
            this.TitleBarPanel.Children.Add(this.TitleTextButton);
        }
        private void InitializeMainButton() {
            // 206 by 48 pixels with a 3-pixel margin; it starts disabled with the Scanning text,
            // matching the DisabledSayingScanning state that StartFromBeginning sets.
            this.MainButton = new HiddenFeatureButton(this, Properties.Resources.ButtonTextScanning, new Thickness(3.0), 206.0, 48.0) { FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto Medium"), FontSize = 22.0, Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)) };
            this.MainButton.DisabledVisuals += MainButton_DisabledVisuals;
            this.MainButton.NormalVisuals += MainButton_NormalVisuals;
            this.MainButton.MouseOverVisuals += MainButton_MouseOverVisuals;
            this.MainButton.PressedVisuals += MainButton_PressedVisuals;
            this.MainButton.LeftClick += this.MainButton_Click;
            // Both mode events only refresh the button text, and only while the button state is
            // EnabledSayingOkOrOverwrite.
            this.MainButton.SpecialModeEnter += MainButton_SpecialModeEnter;
            this.MainButton.SpecialModeQuit += MainButton_SpecialModeQuit;
            this.MainButton.Disable();
            // Added to Layer1, so its position comes from that XAML panel.
            this.Layer1.Children.Add(this.MainButton);
        }

        private void PlayIntroSequence() {
            // Topmost keeps the intro above other windows, and ShowInTaskbar is off so only the
            // main window has a taskbar entry.
            this.IWin = new IntroWindow() { ShowInTaskbar = false, Topmost = true };
            this.IWin.Closed += OnIntroSequenceEnded;
            this.IWin.ShowDialog();
        }
        /// <summary>
        /// Detaches the handler before clearing IWin, then starts the first check run; it runs on
        /// the UI thread, where the intro's Closed event is raised.
        /// </summary>
        private void OnIntroSequenceEnded(Object sender, EventArgs e) {
            if (IWin != null) {
                IWin.Closed -= OnIntroSequenceEnded;
            }

            this.IWin = null;
            this.StartFromBeginning();
        }

        /// <summary>
        /// Can run again from Try Again: the old FirmwareUpdate has its threads aborted and is
        /// disposed, and both workers are rebuilt with their handlers detached first so that no
        /// events from the previous run are delivered.
        /// </summary>
        private void StartFromBeginning() {
            // Disabled first so the main button cannot be clicked while the new run is being set
            // up.
            this.MainButton.Disable();

            if (this.firmwareUpdate != null) {
                // The old instance's threads are aborted before it is disposed, so they do not
                // keep running beside the new instance created next.
                this.firmwareUpdate.AbortAllThreads();
                this.firmwareUpdate.Dispose();
            }
            this.firmwareUpdate = new FirmwareUpdate();
            // The file check and the device waiter run inside the library; bw1 only reads their
            // states through GetFileState and GetDevState.
            this.firmwareUpdate.StartFileCheck();
            this.firmwareUpdate.StartRightDeviceWaiter();

            // Closing is allowed again for the new run, whatever state the previous run left it
            // in.
            this.EnableClosing();

            // A new run must pass the thread shutdown check again before the application may
            // close.
            bool closingCheckPrePassed = false;
            this.ClosingCheckPrePassed.Set(ref closingCheckPrePassed);

            // Clearing the saved flags forces the four NotThereYet/Hidden assignments below to
            // redraw even if the cached state already matches, so leftover visuals from a previous
            // run are always reset.
            this.IsLastPFSaved[0] = this.IsLastPFSaved[1] = this.IsLastPFSaved[2] = this.IsLastPFSaved[3] = false;
            _PFAssign(1, PFStats.NotThereYet);
            _PFAssign(2, PFStats.NotThereYet);
            _PFAssign(3, PFStats.NotThereYet);
            _PFAssign(4, PFStats.Hidden);
            // Frame 4 stays hidden during checking; bw1_RunWorkerCompleted shows it with the check
            // result.
            this.PhaseTransition(Phase.Checking);
            // Set directly rather than through _StatAssign, so the button text and enabled state
            // are only refreshed by the next _StatAssign call, which comes from a bw1 status
            // report.
            ButtonStats buttonStat = ButtonStats.DisabledSayingScanning;
            this.CurrButtonStat.Set(ref buttonStat);

            // Fresh flag objects are created for every run so that values set by the previous
            // run's disconnect or timeout handlers do not end the new update worker at once.
            this.LastBw2FailReason = new SharedObj<Status>(Status.Loading);
            this.DisconnectDoneByHandler = new SharedObj<bool>(false);
            this.TimeoutDoneByHandler = new SharedObj<bool>(false);

            // Cancelling lets the old DoWork loop leave at its next cancellation check, which it
            // reads from its own sender; detaching the handlers means its later reports and its
            // completion no longer reach this window.
            if (this.bw1 != null) {
                this.bw1.CancelAsync();
                this.bw1.DoWork -= this.bw1_DoWork;
                this.bw1.ProgressChanged -= bw12_ProgressChanged;
                this.bw1.RunWorkerCompleted -= this.bw1_RunWorkerCompleted;
                this.bw1.Dispose();
            }
            this.bw1 = new System.ComponentModel.BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            this.bw1.DoWork += this.bw1_DoWork;
            this.bw1.ProgressChanged += bw12_ProgressChanged;
            this.bw1.RunWorkerCompleted += this.bw1_RunWorkerCompleted;

            // bw2 is only detached and disposed here; it is started later by EnterUpdatePhase, not
            // by this method.
            if (this.bw2 != null) {
                this.bw2.DoWork -= this.bw2_DoWork;
                this.bw2.ProgressChanged -= bw12_ProgressChanged;
                this.bw2.RunWorkerCompleted -= this.bw2_RunWorkerCompleted;
                this.bw2.Dispose();
            }
            this.bw2 = new System.ComponentModel.BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            this.bw2.DoWork += this.bw2_DoWork;
            this.bw2.ProgressChanged += bw12_ProgressChanged;
            this.bw2.RunWorkerCompleted += this.bw2_RunWorkerCompleted;

            // Redraws the close button for its current enabled state, since EnableClosing above
            // may not repaint it.
            if (this.CloseButton.ExIsEnabled) {
                this.CloseButton_NormalVisuals(this.CloseButton, new WindowActivationArgs(true));
            }
            else {
                this.CloseButton_DisabledVisuals(this.CloseButton, new WindowActivationArgs(true));
            }

            // Only the check worker starts here; bw2 waits for an Update or Overwrite click.
            this.bw1Start();
        }
        #endregion


        #region MainWindowEventHandlers
        /// <summary>
        /// Hook and menu objects are destroyed and worker handlers are detached, so reports that
        /// are still queued do not reach controls that have been disposed.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // The menu and the hook created in the constructor are destroyed first, before the
            // buttons they act on are disposed.
            this.MenuEx?.Destroy();
            this.WndHookHandling?.Destroy();

            // Clears the about window reference and its handler, in case it is still open.
            this.OnAboutWindowUnloaded(this, new RoutedEventArgs());

            this.Activated -= MainWindow_Focused;
            this.Deactivated -= MainWindow_Unfocused;
            // The buttons are disposed only after the focus handlers are detached, since those
            // handlers call VisualUpdate on the title bar buttons.
            this.CloseButton.Dispose();
            this.MinButton.Dispose();
            this.LogoButton.Dispose();
            this.TitleTextButton.Dispose();
            this.MainButton.Dispose();
            // bw1 and bw2 stay null until the first StartFromBeginning, which runs only after the
            // intro closes.
            if (this.bw1 != null) {
                this.bw1.DoWork -= this.bw1_DoWork;
                this.bw1.ProgressChanged -= bw12_ProgressChanged;
                this.bw1.RunWorkerCompleted -= this.bw1_RunWorkerCompleted;
            }
            if (this.bw2 != null) {
                this.bw2.DoWork -= this.bw2_DoWork;
                this.bw2.ProgressChanged -= bw12_ProgressChanged;
                this.bw2.RunWorkerCompleted -= this.bw2_RunWorkerCompleted;
            }
        }

        /// <summary>
        /// Returns early when already drawn as focused; both the WPF Activated event and the window
        /// hook call this, so repeated notifications do nothing.
        /// </summary>
        private void MainWindow_Focused(object sender, EventArgs e) {
            if (this.WindowVisuallyFocused.Get() == true) {
                return;
            }

            // The focused shadow has a blur radius of 5, against 3 in the unfocused look.
            DropShadowEffect dsEffect = new DropShadowEffect() {
                BlurRadius = 5,
                ShadowDepth = 0,
                Color = Color.FromArgb(0xFF, 0x22, 0x22, 0x22),
                Opacity = 1
            };

            this.MainWindowOuterBorder.Effect = dsEffect;

            this.MainWindowInnerBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
            this.TitleBarPanel.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x22, 0x22, 0x22));

            // An opaque white mask shows the title bar at full opacity, replacing the
            // half-transparent mask that MainWindow_Unfocused sets.
            this.TitleBarPanel.OpacityMask = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));

            // Each title bar button is redrawn with WindowActivated true, so its visual handler
            // builds the image without WindowUnfocusedOpacityMask.
            this.CloseButton.VisualUpdate(new WindowActivationArgs(true));
            this.MinButton.VisualUpdate(new WindowActivationArgs(true));
            this.LogoButton.VisualUpdate(new WindowActivationArgs(true));
            this.TitleTextButton.VisualUpdate(new WindowActivationArgs(true));

            // Stored only after every visual has changed, so the early return above matches what
            // is on screen.
            Nullable<bool> focused = true;
            this.WindowVisuallyFocused.Set(ref focused);
        }
        /// <summary>
        /// The unfocused look keeps the title bar colour but dims it with a half-transparent
        /// opacity mask and uses a dark blue border.
        /// </summary>
        private void MainWindow_Unfocused(object sender, EventArgs e) {
            // A null value does not equal false, so an unfocus before any focus drawing still
            // draws the unfocused look.
            if (this.WindowVisuallyFocused.Get() == false) {
                return;
            }

            DropShadowEffect dsEffect = new DropShadowEffect() {
                BlurRadius = 3,
                ShadowDepth = 0,
                Color = Color.FromArgb(0xFF, 0x22, 0x22, 0x22),
                Opacity = 1
            };

            this.MainWindowOuterBorder.Effect = dsEffect;

            this.MainWindowInnerBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x40));
            this.TitleBarPanel.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x22, 0x22, 0x22));

            // The static brush is shared with the button visual handlers, so the title bar and its
            // buttons are dimmed by the same mask.
            this.TitleBarPanel.OpacityMask = MainWindow.WindowUnfocusedOpacityMask;

            this.CloseButton.VisualUpdate(new WindowActivationArgs(false));
            this.MinButton.VisualUpdate(new WindowActivationArgs(false));
            this.LogoButton.VisualUpdate(new WindowActivationArgs(false));
            this.TitleTextButton.VisualUpdate(new WindowActivationArgs(false));

            Nullable<bool> focused = false;
            this.WindowVisuallyFocused.Set(ref focused);
        }

        /// <summary>
        /// The hotkey toggles the main button's overwrite mode; the text changes only while the
        /// button state is EnabledSayingOkOrOverwrite.
        /// </summary>
        private void MainWindow_HotKeyPressed(object sender, EventArgs e) {
            // Reads IsSpecialMode to decide the direction, so each hotkey press flips the mode
            // exactly once.
            if (this.MainButton.IsSpecialMode == true) {
                this.MainButton.OnSpecialModeQuit();
            }
            else {
                this.MainButton.OnSpecialModeEnter();
            }
        }
        #endregion


        #region UtilityMethods
        private void DisableClosing() {
            // Closing is blocked in three places together: the close button, menu command 1 and
            // the flag that TryClosing checks, which also covers a double click on the logo.
            this.CloseButton.Disable();
            this.MenuEx.DisableCommand(1);
            bool isClosingEnabled = false;
            this.IsClosingEnabled.Set(ref isClosingEnabled);
        }
        /// <summary>
        /// Undoes DisableClosing in reverse order: the flag first, then the menu command, then the
        /// close button.
        /// </summary>
        private void EnableClosing() {
            bool isClosingEnabled = true;
            this.IsClosingEnabled.Set(ref isClosingEnabled);
            this.MenuEx.EnableCommand(1);
            this.CloseButton.Enable();
        }

        /// <summary>
        /// Closing is a two-step shutdown: the library threads are asked to stop and are given up
        /// to 2 seconds, then they are aborted and given another 2 seconds; if they are still not
        /// ready the window stays open. The wait blocks the UI thread, polling every 50 ms.
        /// </summary>
        private void TryClosing() {
            // Covers callers that stay clickable during an update, such as a double click on the
            // logo, since they all go through this method.
            if (this.IsClosingEnabled.Get() == false) {
                return;
            }

            // Once the check has passed once, later calls skip the waits and shut down straight
            // away.
            if (this.ClosingCheckPrePassed.Get() == false) {
                // With no FirmwareUpdate there are no library threads to wait for, and the check
                // passes at once.
                if (this.firmwareUpdate != null) {
                    // Both checker threads are signalled together, so the 2-second wait below
                    // covers both of them.
                    this.firmwareUpdate.SendTerminateSignalToDeviceExistenceChecker();
                    this.firmwareUpdate.SendTerminateSignalToRightDeviceWaiter();

                    {
                        // With a 2000 ms limit and 50 ms sleeps, IsReadyToClose is polled about 40
                        // times before the wait gives up; the loop exits early on the first ready
                        // result.
                        long StartTime = Time.Now_ms();
                        long Timeout = 2000;
                        bool IsTimedOut = true;

                        do {
                            if (this.firmwareUpdate.IsReadyToClose() == true) {
                                IsTimedOut = false;
                                break;
                            }

                            System.Threading.Thread.Sleep(50);
                        }
                        while (Time.Now_ms() - StartTime < Timeout);

                        if (IsTimedOut == true) {
                            // Aborting is the fallback once the stop signals have not brought the
                            // threads to a ready state within the first 2 seconds.
                            this.firmwareUpdate.AbortAllThreads();


                            StartTime = Time.Now_ms();
                            Timeout = 2000;
                            IsTimedOut = true;

                            do {
                                if (this.firmwareUpdate.IsReadyToClose() == true) {
                                    IsTimedOut = false;
                                    break;
                                }

                                System.Threading.Thread.Sleep(50);
                            }
                            while (Time.Now_ms() - StartTime < Timeout);

                            // Gives up without closing; ClosingCheckPrePassed stays false, so the
                            // next attempt repeats both waits.
                            if (IsTimedOut == true) {
                                return;
                            }
                        }
                    }
                }

                bool closingCheckPrePassed = true;
                this.ClosingCheckPrePassed.Set(ref closingCheckPrePassed);
            }

            // Shuts down the whole application rather than closing this window, so the intro and
            // about windows close with it.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// A second request brings the existing about window back instead of opening another one.
        /// </summary>
        private void OnAboutWindowLoaded() {
            if (this.AWin != null) {
                // Restores a minimized about window before showing and focusing it.
                this.AWin.WindowState = WindowState.Normal;
                this.AWin.Show();
                this.AWin.Focus();
                return;
            }

            // ShowDialog blocks here until the about window closes; its Unloaded event then runs
            // OnAboutWindowUnloaded, which clears AWin.
            this.AWin = new AboutWindow() { ShowInTaskbar = false, Owner = this };
            this.AWin.Unloaded += this.OnAboutWindowUnloaded;
            this.AWin.ShowDialog();
        }
        /// <summary>
        /// Also called directly by MainWindow_Closing with this window as sender; only AWin is
        /// used, so the sender does not matter.
        /// </summary>
        private void OnAboutWindowUnloaded(Object sender, RoutedEventArgs e) {
            if (this.AWin != null) {
                this.AWin.Unloaded -= OnAboutWindowUnloaded;
            }

            this.AWin = null;
        }
        #endregion


        #region VisualEventHandlers
        private void CloseButton_Click(object sender, MouseButtonEventArgs e) {
            this.TryClosing();
        }
        private void MinButton_Click(object sender, MouseButtonEventArgs e) {
            this.WindowState = WindowState.Minimized;
        }
        private void LogoButton_Click(object sender, MouseButtonEventArgs e) {
            // The menu opens just below the title bar at the inner corner, offset by the grid
            // margin and the border thickness.
            this.MenuEx.OnPopupRequest(this.MainWindowInnerGrid.Margin.Left + this.MainWindowInnerBorder.BorderThickness.Left, this.MainWindowInnerGrid.Margin.Top + this.MainWindowInnerBorder.BorderThickness.Top + this.TitleBarPanel.Height);

        }
        private void LogoButton_DoubleClick(object sender, MouseButtonEventArgs e) {
            this.TryClosing();
        }
        /// <summary>
        /// The window is drawn as focused before DragMove, which blocks until the mouse button is
        /// released.
        /// </summary>
        private void TitleBar_LeftMouseDown(object sender, MouseButtonEventArgs e) {
            this.MainWindow_Focused(null, null);
            this.DragMove();
        }
        private void TitleBar_LeftMouseUp(object sender, MouseButtonEventArgs e) {

        }
        /// <summary>
        /// Uses the click point relative to this window, unlike the logo, which opens the menu at a
        /// fixed anchor under the title bar.
        /// </summary>
        private void TitleBar_RightClick(object sender, MouseButtonEventArgs e) {
            this.MenuEx.OnPopupRequest(e.GetPosition(this).X, e.GetPosition(this).Y);
        }
        private void MainButton_Click(object sender, MouseButtonEventArgs e) {
            // The sender is MainButton, cast to ExButton so it can be passed to EnterUpdatePhase
            // and disabled.
            ExButton button = sender as ExButton;

            if (this.MainButton.ExIsEnabled == false) {
                return;
            }

            // Only enabled states can reach this switch; a click in a disabled state is dropped by
            // the check above, so the default case signals a state mismatch.
            switch (this.CurrButtonStat.Get()) {
                case ButtonStats.EnabledSayingOk: {
                    this.TryClosing();
                    break;
                }
                // With overwrite mode on, matching versions can still be written over; otherwise
                // the button closes the program.
                case ButtonStats.EnabledSayingOkOrOverwrite: {
                    if (this.MainButton.IsSpecialMode == false) {
                        this.TryClosing();
                    }
                    else {
                        this.EnterUpdatePhase(button);
                    }
                    break;
                }
                // StartFromBeginning disables MainButton again itself and starts a fresh check run
                // with a new FirmwareUpdate.
                case ButtonStats.EnabledSayingTryAgain: {
                    button.Disable();
                    this.StartFromBeginning();
                    break;
                }
                // Starts the update; the button is disabled at the end of EnterUpdatePhase and
                // stays disabled until bw2 finishes.
                case ButtonStats.EnabledSayingUpdate: {
                    this.EnterUpdatePhase(button);
                    break;
                }
                default: {
                    throw new Exception(@"Bad Enumeration/StateMachine of MainButton Status");
                }
            }

        }

        /// <summary>
        /// Enter and quit share one body: the text is recomputed from IsSpecialMode, so the same
        /// call serves both events.
        /// </summary>
        private void MainButton_SpecialModeEnter(Object sender) {
            if (this.CurrButtonStat.Get() == ButtonStats.EnabledSayingOkOrOverwrite) {
                this._MainButtonSpecialModeTextAssign();
            }
        }
        private void MainButton_SpecialModeQuit(Object sender) {
            if (this.CurrButtonStat.Get() == ButtonStats.EnabledSayingOkOrOverwrite) {
                this._MainButtonSpecialModeTextAssign();
            }
        }
        #endregion


        #region ASYNC
        /// <summary>
        /// Called from the UI thread on an Update or Overwrite click; firmwareUpdate always exists
        /// by then, since StartFromBeginning runs before any click can reach this.
        /// </summary>
        private void EnterUpdatePhase(ExButton button) {
            // The hooks and the watching worker are set up before the updater starts, so a
            // disconnect or timeout raised at once is still handled and its reason recorded.
            this.firmwareUpdate.AddDisconnectedHook(DisconnectedHandler);
            this.firmwareUpdate.AddTimeoutHook(TimeoutHandler);
            this.bw2Start();
            this.firmwareUpdate.StartFirmwareUpdater();

            // Disabled at the end; bw2's first UpdateInProcess report then sets
            // DisabledSayingUpdating through _StatAssign.
            button.Disable();
        }

        /// <summary>
        /// The IsBusy guards keep RunWorkerAsync from throwing InvalidOperationException on a
        /// worker that is still running.
        /// </summary>
        private void bw1Start() {
            if (this.bw1.IsBusy == false) {
                this.bw1.RunWorkerAsync();
            }
        }
        private void bw2Start() {
            if (this.bw2.IsBusy == false) {
                this.bw2.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a thread pool thread. StartTime is taken before DriverCheck, so the first pass
        /// sleeps only for what is left of 200 ms: 50 ms in DriverCheck leaves a 150 ms sleep, and
        /// 300 ms leaves none.
        /// </summary>
        private void bw1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            long StartTime = Time.Now_ms();
            long CurrTime;
            long TargetLoopSpan = 200;

            // Seeded with the not-started states, so a first poll that still reads these states
            // draws nothing, which matches the NotThereYet frames StartFromBeginning has already
            // drawn.
            FileState BeforeFile = FileState.NotStartedCheckingFile;
            DevState BeforeDev = DevState.NotCheckingDevice;

            bool IsFinishWhile = true;
            // The progress value is cast from the Progress enum and decoded back in
            // bw12_ProgressChanged, which runs on the UI thread; all visual changes from this
            // worker go through that path.
            this.bw1.ReportProgress((int) Progress.GifAnimationStart, null);

            // Runs on the worker thread before polling starts, so any time it takes does not block
            // the window.
            DriverHandlings.DriverCheck();


            do {
                // The sender, not this.bw1, since Try Again replaces this.bw1 with a new worker.
                if ((sender as System.ComponentModel.BackgroundWorker).CancellationPending == true) {
                    e.Cancel = true;
                    return;
                }

                CurrTime = Time.Now_ms();
                // Paces each pass to 200 ms from the start of the last one: 60 ms of work leaves a
                // 140 ms sleep, and work longer than 200 ms skips the sleep entirely.
                if (CurrTime - StartTime < TargetLoopSpan) {
                    System.Threading.Thread.Sleep((int) (TargetLoopSpan - (CurrTime - StartTime)));
                }
                StartTime = Time.Now_ms();


                // The previous values are kept so that the change test compares this poll with the
                // one before it.
                FileState TempFile = BeforeFile;
                DevState TempDev = BeforeDev;

                BeforeFile = this.firmwareUpdate.GetFileState();
                BeforeDev = this.firmwareUpdate.GetDevState();

                // A change in either the file state or the device state redraws both; when neither
                // changes, the loop only sleeps and polls again.
                bool IsFChanged = (TempFile == BeforeFile) ? false : true;
                bool IsDChanged = (TempDev == BeforeDev) ? false : true;

                // Set by the file cases that still own the status text, so the device switch below
                // does not overwrite a file-check message or error with a device message in the
                // same tick.
                bool IsStillChecking = false;

                if (IsFChanged == true || IsDChanged == true) {
                    switch (BeforeFile) {
                        case FileState.NotStartedCheckingFile: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame1Assign, MainWindow.PFStats.NotThereYet);
                            break;
                        }
                        case FileState.Checking: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame1Assign, MainWindow.PFStats.Working);
                            this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.CheckingFile);

                            IsStillChecking = true;

                            break;
                        }
                        case FileState.NotFound: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame1Assign, MainWindow.PFStats.Failed);
                            this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.ErrorFileNotFound);
                            // A file error stops the animation and fixes the status, but the loop
                            // keeps polling; only the device cases below end it.
                            this.bw1.ReportProgress((int) Progress.GifAnimationEnd, null);

                            IsStillChecking = true;

                            break;
                        }
                        case FileState.FoundButBad: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame1Assign, MainWindow.PFStats.Failed);
                            this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.ErrorFileFoundButBad);
                            this.bw1.ReportProgress((int) Progress.GifAnimationEnd, null);

                            IsStillChecking = true;

                            break;
                        }
                        case FileState.Ok: {
                            // File Ok sets only frame 1 and leaves IsStillChecking false, so the
                            // device switch below supplies the status text.
                            this.bw1.ReportProgress((int) Progress.PictoFrame1Assign, MainWindow.PFStats.Complete);
                            break;
                        }
                        default: {
                            // Any exception thrown in this method ends the worker and arrives as
                            // e.Error in bw1_RunWorkerCompleted, which shows it as
                            // ErrorCannotFindTarget.
                            throw new Exception(@"Bad Enumeration of FileState");
                        }
                    }

                    switch (BeforeDev) {
                        case DevState.NotCheckingDevice: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame2Assign, MainWindow.PFStats.NotThereYet);
                            this.bw1.ReportProgress((int) Progress.PictoFrame3Assign, MainWindow.PFStats.NotThereYet);
                            break;
                        }
                        // All of these intermediate device states look the same on screen: frame 2
                        // working and frame 3 not reached yet.
                        case DevState.StartedCheckingDevice:
                        case DevState.NotFound:
                        case DevState.FoundAndOpening:
                        case DevState.OpenFailed:
                        case DevState.FoundAndOpened:
                        case DevState.SeparationFailed: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame2Assign, MainWindow.PFStats.Working);
                            this.bw1.ReportProgress((int) Progress.PictoFrame3Assign, MainWindow.PFStats.NotThereYet);

                            if (IsStillChecking == false) {
                                this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.WaitingConnection);
                            }

                            break;
                        }
                        case DevState.OkAndNotComparing: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame2Assign, MainWindow.PFStats.Complete);
                            this.bw1.ReportProgress((int) Progress.PictoFrame3Assign, MainWindow.PFStats.NotThereYet);

                            // OkAndNotComparing is only expected while the file check is still in
                            // progress; seeing it after the file check has finished is treated as
                            // an inconsistent state and ends the worker with an error.
                            if (IsStillChecking == false) {
                                throw new Exception(@"Bad state integration");
                            }

                            break;
                        }
                        case DevState.OkAndVersionComparing: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame2Assign, MainWindow.PFStats.Complete);
                            this.bw1.ReportProgress((int) Progress.PictoFrame3Assign, MainWindow.PFStats.Working);

                            if (IsStillChecking == false) {
                                this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.VersionComparing);
                            }
                            else {
                                // Version comparison must not begin while the file check is still
                                // reporting, so this combination is treated as an inconsistent
                                // state.
                                throw new Exception(@"Bad state integration");
                            }

                            break;
                        }
                        // Ending here without progress reports leaves frames 2 and 3 as they were;
                        // the completion handler hides them and shows the failure on frame 4.
                        case DevState.VersionCompareFailed: {
                            // Ends the loop without progress reports; e.Result carries the outcome
                            // to bw1_RunWorkerCompleted, which casts it back to Status.
                            IsFinishWhile = false;
                            e.Result = MainWindow.Status.ErrorCannotVersionCompare;
                            break;
                        }
                        case DevState.UpdateNeeded: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame2Assign, MainWindow.PFStats.Complete);
                            this.bw1.ReportProgress((int) Progress.PictoFrame3Assign, MainWindow.PFStats.Complete);
                            this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.VersionCompareComplete);
                            // The one-second pause lets the completed pictograms and status stay
                            // visible before the completion handler hides frames 1 to 3 and
                            // switches to frame 4.
                            System.Threading.Thread.Sleep(1000);

                            IsFinishWhile = false;
                            e.Result = MainWindow.Status.VCCompletedAndUpdateNeeded;

                            break;
                        }
                        case DevState.AlreadyUpdatedBySameVersion:
                        // A same-version write and an update that is not needed give the same
                        // result, which leads to the OK-or-overwrite button.
                        case DevState.UpdateNotNeeded: {
                            this.bw1.ReportProgress((int) Progress.PictoFrame2Assign, MainWindow.PFStats.Complete);
                            this.bw1.ReportProgress((int) Progress.PictoFrame3Assign, MainWindow.PFStats.Complete);
                            this.bw1.ReportProgress((int) Progress.StatAssign, MainWindow.Status.VersionCompareComplete);
                            System.Threading.Thread.Sleep(1000);

                            IsFinishWhile = false;
                            e.Result = MainWindow.Status.VCCompletedButUpdateNotNeeded;

                            break;
                        }
                        default: {
                            throw new Exception(@"Bad Enumeration of DevState");
                        }
                    }
                }
            }
            while (IsFinishWhile == true);
        }
        private void bw1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            // Runs on the UI thread. The animation is stopped on every outcome, cancellation
            // included, before any other step.
            Gif.EndAndDrawStoppedImage(this, "GifStoppedImageSource", ref this.GifAnimatedImage);

            // A cancelled check run leaves the pictograms as last reported; a faulted one is
            // shown as a failed check that offers Try Again.
            if (e.Cancelled == true) {
                return;
            }

            {
                // Frames 1 to 3 are hidden before frame 4 takes their place with the result.
                this._PFAssign(1, PFStats.Hidden);
                this._PFAssign(2, PFStats.Hidden);
                this._PFAssign(3, PFStats.Hidden);

                // e.Result is read only when there is no error, because reading Result of a
                // faulted worker rethrows the error.
                Status result = (e.Error != null) ? Status.ErrorCannotFindTarget : (Status) e.Result;
                // Besides the text, this sets the button: the two failures offer Try Again,
                // VCCompletedAndUpdateNeeded offers Update, and VCCompletedButUpdateNotNeeded
                // offers OK or overwrite.
                this._StatAssign(result);

                switch (result) {
                    case Status.ErrorCannotFindTarget:
                    case Status.ErrorCannotVersionCompare: {
                        this._PFAssign(4, PFStats.VCFailed);
                        this.PhaseTransition(Phase.Result);
                        break;
                    }
                    case Status.VCCompletedAndUpdateNeeded: {
                        this._PFAssign(4, PFStats.VCCompleted);
                        // Only the phase is recorded; nothing more runs until the Update click
                        // calls EnterUpdatePhase.
                        this.PhaseTransition(Phase.Updating);
                        break;
                    }
                    case Status.VCCompletedButUpdateNotNeeded: {
                        this._PFAssign(4, PFStats.VCCompleted);
                        this.PhaseTransition(Phase.Result);
                        // The hotkey that toggles the main button's overwrite mode is registered
                        // only when the versions match, which is the only state where
                        // EnabledSayingOkOrOverwrite is shown.
                        this.WndHookHandling.BookHotKey(0x00, 0x1B);
                        break;
                    }
                    default: {
                        throw new Exception(@"Bad State Machine");
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread and has no change detection: every InProgress pass sends
        /// frame 4 and the status again, and _PFAssign's cache keeps frame 4 from being redrawn
        /// each time.
        /// </summary>
        private void bw2_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            long StartTime = Time.Now_ms();
            long CurrTime;
            long TargetLoopSpan = 200;

            UpdateState BeforeStat;

            bool IsFinishWhile = true;

            // Closing is disabled through a progress report so that CloseButton and the menu are
            // changed on the UI thread; bw2_RunWorkerCompleted enables it again on every outcome.
            this.bw2.ReportProgress((int) Progress.DisableClosing, null);
            this.bw2.ReportProgress((int) Progress.GifAnimationStart, null);


            while (true) {
                if (this.bw2.CancellationPending == true) {
                    e.Cancel = true;
                    return;
                }

                CurrTime = Time.Now_ms();
                if (CurrTime - StartTime < TargetLoopSpan) {
                    System.Threading.Thread.Sleep((int) (TargetLoopSpan - (CurrTime - StartTime)));
                }
                StartTime = Time.Now_ms();

                // The disconnect and timeout handlers cancel this worker and set these flags;
                // checking the flags as well as CancellationPending lets the loop return the
                // stored fail reason as a result.
                if (this.DisconnectDoneByHandler.Get() == true || this.TimeoutDoneByHandler.Get() == true) {
                    e.Result = this.LastBw2FailReason.Get();
                    return;
                }

                // Read once per 200 ms pass, after the handler flags, so a handler that has
                // already fired wins over the state read here.
                BeforeStat = this.firmwareUpdate.GetUpdateState();

                switch (BeforeStat) {
                    case UpdateState.InProgress: {
                        this.bw2.ReportProgress((int) Progress.PictoFrame4Assign, MainWindow.PFStats.Updating);
                        this.bw2.ReportProgress((int) Progress.StatAssign, MainWindow.Status.UpdateInProcess);
                        break;
                    }
                    case UpdateState.Complete: {
                        IsFinishWhile = false;
                        e.Result = MainWindow.Status.UpdateCompleted;
                        break;
                    }
                    case UpdateState.Failed: {
                        string LastReason = this.firmwareUpdate.GetLastErrorReason();

                        IsFinishWhile = false;
                        // Only this one library error string is shown as a failure caused by
                        // disconnection; every other failure reason is reported as a general
                        // failure.
                        e.Result = (LastReason == ErrorStrings.Get(ErrorSource.FirmwareUpdater, FirmwareupdaterErrorReason.RetryLimitExceeded)) ? MainWindow.Status.ErrorUpdateFailedByTargetDisconnection : MainWindow.Status.ErrorUpdateFailedByOtherReasons;
                        break;
                    }
                    // Waits without reporting until the updater thread started by EnterUpdatePhase
                    // reports progress.
                    case UpdateState.NotStartedUpdating: {
                        break;
                    }
                    default: {
                        // Any exception thrown here ends the worker and arrives as e.Error in
                        // bw2_RunWorkerCompleted.
                        throw new Exception(@"Bad Enumeration of DevState");
                    }
                }

                if (IsFinishWhile == false) {
                    break;
                }
            }
        }
        private void bw2_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            Gif.EndAndDrawStoppedImage(this, "GifStoppedImageSource", ref this.GifAnimatedImage);

            // Closing is enabled again before any branch, so every finish of the update worker
            // lets the window close.
            this.EnableClosing();

            // An exception in the worker is shown as a failed update and keeps a disconnection
            // reason when a handler has already recorded one.
            if (e.Error != null) {
                this._PFAssign(4, PFStats.UpdateFailed);

                this._StatAssign((this.LastBw2FailReason.Get() == Status.ErrorUpdateFailedByTargetDisconnection) ? Status.ErrorUpdateFailedByTargetDisconnection : Status.ErrorUpdateFailedByOtherReasons);

                return;
            }

            {
                Status result;

                // A cancelled run has no Result, so the reason recorded by the disconnect or
                // timeout handler is used instead.
                if (e.Cancelled == true) {
                    result = this.LastBw2FailReason.Get();
                }
                else {
                    // Reached only when not cancelled, since Result of a cancelled worker throws.
                    // When the loop left through the handler flags without setting e.Cancel,
                    // Result already holds LastBw2FailReason, so both exit paths give the same
                    // status.
                    result = (Status) e.Result;
                }

                {
                    switch (result) {
                        case Status.ErrorFileDataChangedBeforeUpdate:
                        case Status.ErrorTargetDisconnectedBeforeUpdate:
                        case Status.ErrorUpdateFailedByTargetDisconnection:
                        case Status.ErrorUpdateFailedByOtherReasons: {
                            // The four failure statuses share one failed picture; the status text
                            // set below tells them apart.
                            this._PFAssign(4, PFStats.UpdateFailed);
                            break;
                        }
                        case Status.UpdateCompleted: {
                            this._PFAssign(4, PFStats.UpdateCompleted);
                            break;
                        }
                        default: {
                            throw new Exception(@"Bad State Machine");
                        }
                    }
                }

                // For these statuses _StatAssign sets Try Again on a failure and OK on
                // UpdateCompleted, and enables the button.
                this._StatAssign(result);
                this.PhaseTransition(Phase.Result);
            }
        }

        private void bw12_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            // The percentage carries the Progress value sent by ReportProgress, so casting it back
            // gives the enum: 6 is GifAnimationStart, 8 DisableClosing. Both workers were started
            // from the UI thread, so this handler runs there.
            Progress index = (Progress) e.ProgressPercentage;
            Object argument = e.UserState;

            switch (index) {
                case Progress.PictoFrame1Assign:
                case Progress.PictoFrame2Assign:
                case Progress.PictoFrame3Assign:
                case Progress.PictoFrame4Assign: {
                    if (argument == null) {
                        throw new Exception(@"Bad Enumeration of UserState");
                    }
                    // Unboxing throws InvalidCastException if a worker sent a value of another
                    // type with a frame report.
                    PFStats stat = (PFStats) argument;

                    // The Progress value doubles as the pictogram frame number here, so
                    // PictoFrame1Assign through PictoFrame4Assign must keep the numeric values 1
                    // to 4; renumbering the Progress enum would send states to the wrong frame or
                    // hit the PictoFrameNum exception.
                    this._PFAssign(e.ProgressPercentage, stat);

                    break;
                }
                case Progress.StatAssign: {
                    if (argument == null) {
                        throw new Exception(@"Bad Enumeration of UserState");
                    }
                    Status stat = (Status) argument;

                    this._StatAssign(stat);

                    break;
                }
                case Progress.GifAnimationStart: {
                    Gif.StartFrom1stFrame(this, "GifAnimationSource", ref this.GifAnimatedImage);
                    break;
                }
                case Progress.GifAnimationEnd: {
                    Gif.EndAndDrawStoppedImage(this, "GifStoppedImageSource", ref this.GifAnimatedImage);
                    break;
                }
                case Progress.DisableClosing: {
                    this.DisableClosing();
                    break;
                }
                case Progress.EnableClosing: {
                    this.EnableClosing();
                    break;
                }
                default: {
                    throw new Exception(@"Bad Enumeration of Progress-index");
                }
            }
        }
        #endregion


        #region Sections
        /// <summary>
        /// Only records the phase; nothing visual changes here.
        /// </summary>
        private void PhaseTransition(Phase NewPhase) {
            this.CurrPhase.Set(ref NewPhase);

            return;
        }
        #endregion

        #region DFULibraryHandlers
        /// <summary>
        /// Records the reason first, so that it is already stored when bw2 sees the cancellation or
        /// the flag and reads LastBw2FailReason.
        /// </summary>
        private void DisconnectedHandler(object sender, MyEventArgs<IntPtr> e) {
            Status failReason = Status.ErrorUpdateFailedByTargetDisconnection;
            this.LastBw2FailReason.Set(ref failReason);

            {
                // Touches only the SharedObj values, the device handle and bw2.CancelAsync, and no
                // UI elements.
                DFU senderDFU = sender as DFU;
                IntPtr handle = e._Obj;

                // The handle is closed only when it is neither zero nor invalid and the sender is
                // a DFU instance.
                if (Handles.Zero != handle && Handles.Invalid != handle && senderDFU != null) {
                    senderDFU.Close(ref handle);
                }
            }

            // Cancels first and then sets the flag; bw2 stops on whichever it sees first, and both
            // paths end with the stored reason.
            this.bw2.CancelAsync();
            bool doneByHandler = true;
            this.DisconnectDoneByHandler.Set(ref doneByHandler);
        }
        /// <summary>
        /// Takes the same steps as DisconnectedHandler; only the stored reason and the flag it sets
        /// differ.
        /// </summary>
        private void TimeoutHandler(object sender, MyEventArgs<IntPtr> e) {
            // A timeout is always reported as a general failure, never as a disconnection.
            Status failReason = Status.ErrorUpdateFailedByOtherReasons;
            this.LastBw2FailReason.Set(ref failReason);

            {
                DFU senderDFU = sender as DFU;
                IntPtr handle = e._Obj;

                if (Handles.Zero != handle && Handles.Invalid != handle && senderDFU != null) {
                    senderDFU.Close(ref handle);
                }
            }

            this.bw2.CancelAsync();
            bool doneByHandler = true;
            this.TimeoutDoneByHandler.Set(ref doneByHandler);
        }
        #endregion
        #region ComplicatedGUIsubroutines
        /// <summary>
        /// One resource string per Status; a value without a case throws, and that error passes up
        /// through _StatAssign to its caller.
        /// </summary>
        private string _StatTextMapping(Status status) {
            switch (status) {
                case Status.Loading: return Properties.Resources.StatusTextLoading;
                case Status.CheckingFile: return Properties.Resources.StatusTextCheckingFile;
                case Status.ErrorFileNotFound: return Properties.Resources.StatusTextErrorFileNotFound;
                case Status.ErrorFileFoundButBad: return Properties.Resources.StatusTextErrorFileFoundButBad;
                case Status.WaitingConnection: return Properties.Resources.StatusTextWaitingConnection;
                case Status.ErrorCannotFindTarget: return Properties.Resources.StatusTextErrorCannotFindTarget;
                case Status.VersionComparing: return Properties.Resources.StatusTextVersionComparing;
                case Status.ErrorCannotVersionCompare: return Properties.Resources.StatusTextErrorCannotVersionCompare;
                case Status.VersionCompareComplete: return Properties.Resources.StatusTextVersionCompareComplete;
                case Status.VCCompletedAndUpdateNeeded: return Properties.Resources.StatusTextVCCompletedAndUpdateNeeded;
                case Status.UpdateInProcess: return Properties.Resources.StatusTextUpdateInProgress;
                case Status.VCCompletedButUpdateNotNeeded: return Properties.Resources.StatusTextVCCompletedButUpdateNotNeeded;
                case Status.ErrorFileDataChangedBeforeUpdate: return Properties.Resources.StatusTextErrorFileDataChangedBeforeUpdate;
                case Status.ErrorTargetDisconnectedBeforeUpdate: return Properties.Resources.StatusTextErrorTargetDisconnectedBeforeUpdate;
                case Status.ErrorUpdateFailedByTargetDisconnection: return Properties.Resources.StatusTextErrorUpdateFailedByTargetDisconnection;
                case Status.ErrorUpdateFailedByOtherReasons: return Properties.Resources.StatusTextErrorUpdateFailedByOtherReasons;
                case Status.UpdateCompleted: return Properties.Resources.StatusTextUpdateCompleted;
                default: {
                    throw new Exception(@"Bad Status Mapping");
                }
            }
        }
        /// <summary>
        /// Sets only enabled or disabled from the current state; the text is handled separately by
        /// _MainButtonTextAssign.
        /// </summary>
        private void _MainButtonStatApply() {
            switch (this.CurrButtonStat.Get()) {
                case ButtonStats.DisabledSayingScanning:
                case ButtonStats.DisabledSayingUpdating: {
                    this.MainButton.Disable();
                    break;
                }
                case ButtonStats.EnabledSayingOk:
                case ButtonStats.EnabledSayingTryAgain:
                case ButtonStats.EnabledSayingUpdate:
                case ButtonStats.EnabledSayingOkOrOverwrite: {
                    this.MainButton.Enable();
                    break;
                }
                default: {
                    throw new Exception(@"Bad Enumeration of MainButton-status");
                }
            }
        }
        /// <summary>
        /// Unknown states leave the text unchanged instead of throwing, unlike
        /// _MainButtonStatApply.
        /// </summary>
        private void _MainButtonTextAssign() {
            switch (this.CurrButtonStat.Get()) {
                case ButtonStats.DisabledSayingScanning: {
                    this.MainButton.Text = Properties.Resources.ButtonTextScanning;
                    break;
                }
                case ButtonStats.EnabledSayingOk: {
                    this.MainButton.Text = Properties.Resources.ButtonTextOk;
                    break;
                }
                case ButtonStats.EnabledSayingTryAgain: {
                    this.MainButton.Text = Properties.Resources.ButtonTextTryAgain;
                    break;
                }
                case ButtonStats.EnabledSayingUpdate: {
                    this.MainButton.Text = Properties.Resources.ButtonTextUpdate;
                    break;
                }
                case ButtonStats.DisabledSayingUpdating: {
                    this.MainButton.Text = Properties.Resources.ButtonTextUpdating;
                    break;
                }
                case ButtonStats.EnabledSayingOkOrOverwrite: {
                    this._MainButtonSpecialModeTextAssign();
                    break;
                }
                default: {
                    break;
                }
            }
        }
        /// <summary>
        /// The same button state shows Overwrite or OK depending on the hotkey-toggled mode, and is
        /// re-read each time the mode changes.
        /// </summary>
        private void _MainButtonSpecialModeTextAssign() {
            this.MainButton.Text = (this.MainButton.IsSpecialMode == true) ? Properties.Resources.ButtonTextOverwrite : Properties.Resources.ButtonTextOk;
        }
        /// <summary>
        /// Shared by frames 1 to 3, which differ only in the four elements passed in. Fill, stroke,
        /// image opacity and the stat icon show the state: faded at 0.3 for NotThereYet, full
        /// opacity with no icon for Working, an ok icon for Complete, and failure colours with an
        /// error icon for Failed.
        /// </summary>
        private void _PF1Assign(PFStats Stat, Rectangle frame, Image image, TextBlock textBlock, Image statImage) {
            // Dispatcher.Invoke runs synchronously, so callers on worker threads wait until the
            // frame is redrawn; called from the UI thread it runs inline.
            Application.Current.Dispatcher.Invoke(() => {
                switch (Stat) {
                    case PFStats.NotThereYet: {
                        frame.Fill = PositivePictoFrameFill;
                        frame.Stroke = PositivePictoFrameStroke;
                        frame.StrokeThickness = 1.0;

                        image.Opacity = 0.3;
                        textBlock.Opacity = 0.3;

                        // NotThereYet shows the frame at 30% opacity, so future steps stay visible
                        // but appear inactive.
                        frame.Visibility = image.Visibility = textBlock.Visibility = Visibility.Visible;
                        statImage.Visibility = Visibility.Hidden;

                        break;
                    }
                    case PFStats.Working: {
                        frame.Fill = PositivePictoFrameFill;
                        frame.Stroke = PositivePictoFrameStroke;
                        frame.StrokeThickness = 1.0;

                        image.Opacity = 1.0;
                        textBlock.Opacity = 1.0;

                        frame.Visibility = image.Visibility = textBlock.Visibility = Visibility.Visible;
                        statImage.Visibility = Visibility.Hidden;

                        break;
                    }
                    case PFStats.Complete: {
                        frame.Fill = PositivePictoFrameFill;
                        frame.Stroke = PositivePictoFrameStroke;
                        frame.StrokeThickness = 1.0;

                        image.Opacity = 1.0;
                        textBlock.Opacity = 1.0;

                        // The icon source is set before the icon is made visible, so an icon left
                        // from another state is never shown.
                        statImage.Source = this.FindResource("PictoStatOk") as ImageSource;

                        frame.Visibility = image.Visibility = textBlock.Visibility = statImage.Visibility = Visibility.Visible;

                        break;
                    }
                    case PFStats.Failed: {
                        frame.Fill = NegativePictoFrameFill;
                        frame.Stroke = NegativePictoFrameStroke;
                        frame.StrokeThickness = 1.0;

                        image.Opacity = 1.0;
                        textBlock.Opacity = 1.0;

                        statImage.Source = this.FindResource("PictoStatError") as ImageSource;

                        frame.Visibility = image.Visibility = textBlock.Visibility = statImage.Visibility = Visibility.Visible;

                        break;
                    }
                    case PFStats.Hidden: {
                        // Hidden changes only visibility, leaving colours and opacity for the next
                        // state to overwrite.
                        frame.Visibility = image.Visibility = textBlock.Visibility = statImage.Visibility = Visibility.Hidden;

                        break;
                    }
                    default: {
                        throw new Exception(@"Bad Enumeration of Pictogram Status");
                    }
                }
            });
        }
        /// <summary>
        /// Drives the wide fourth frame; the image size and position change between the square
        /// result graphic (200x136 at 200,17) and the wide process graphic (360x132 at 110,22),
        /// both centred in the 580-wide canvas.
        /// </summary>
        private void _PF2Assign(PFStats Stat) {
            Application.Current.Dispatcher.Invoke(() => {
                switch (Stat) {
                    case PFStats.Hidden: {
                        // The caption text is updated even while the frame is hidden.
                        this.PictoCaption4.Text = Properties.Resources.PictoCaption4Hidden;
                        this.PictoFrame4.Visibility = this.PictoImage4.Visibility = this.PictoCaption4.Visibility = this.PictoStatImage4.Visibility = Visibility.Hidden;

                        break;
                    }
                    case PFStats.VCCompleted: {
                        this.PictoCaption4.Text = Properties.Resources.PictoCaption4VCCompleted;

                        this.PictoFrame4.Fill = PositivePictoFrameFill;
                        this.PictoFrame4.Stroke = PositivePictoFrameStroke;
                        this.PictoFrame4.StrokeThickness = 1.0;

                        this.PictoImage4.Source = this.FindResource("UpdateCompleteOrVCComplete") as ImageSource;
                        this.PictoImage4.Width = 200.0;
                        this.PictoImage4.Height = 136.0;
                        Canvas.SetLeft(this.PictoImage4, 200.0);
                        Canvas.SetTop(this.PictoImage4, 17.0);

                        this.PictoStatImage4.Source = this.FindResource("PictoStatOk") as ImageSource;

                        this.PictoFrame4.Visibility = this.PictoImage4.Visibility = this.PictoCaption4.Visibility = this.PictoStatImage4.Visibility = Visibility.Visible;

                        break;
                    }
                    case PFStats.VCFailed: {
                        this.PictoCaption4.Text = Properties.Resources.PictoCaption4VCFailed;

                        this.PictoFrame4.Fill = NegativePictoFrameFill;
                        this.PictoFrame4.Stroke = NegativePictoFrameStroke;
                        this.PictoFrame4.StrokeThickness = 1.0;

                        this.PictoImage4.Source = this.FindResource("VCFail") as ImageSource;
                        this.PictoImage4.Width = 200.0;
                        this.PictoImage4.Height = 136.0;
                        Canvas.SetLeft(this.PictoImage4, 200.0);
                        Canvas.SetTop(this.PictoImage4, 17.0);

                        this.PictoStatImage4.Source = this.FindResource("PictoStatError") as ImageSource;

                        this.PictoFrame4.Visibility = this.PictoImage4.Visibility = this.PictoCaption4.Visibility = this.PictoStatImage4.Visibility = Visibility.Visible;

                        break;
                    }
                    case PFStats.Updating: {
                        this.PictoCaption4.Text = Properties.Resources.PictoCaption4Updating;

                        this.PictoFrame4.Fill = PositivePictoFrameFill;
                        this.PictoFrame4.Stroke = PositivePictoFrameStroke;
                        this.PictoFrame4.StrokeThickness = 1.0;

                        this.PictoImage4.Source = this.FindResource("UpdateProcess") as ImageSource;
                        this.PictoImage4.Width = 360.0;
                        this.PictoImage4.Height = 132.0;
                        Canvas.SetLeft(this.PictoImage4, 110.0);
                        Canvas.SetTop(this.PictoImage4, 22.0);

                        // Updating shows no stat icon, like Working on frames 1 to 3.
                        this.PictoFrame4.Visibility = this.PictoImage4.Visibility = this.PictoCaption4.Visibility = Visibility.Visible;
                        this.PictoStatImage4.Visibility = Visibility.Hidden;

                        break;
                    }
                    case PFStats.UpdateCompleted: {
                        this.PictoCaption4.Text = Properties.Resources.PictoCaption4UpdateCompleted;

                        this.PictoFrame4.Fill = PositivePictoFrameFill;
                        this.PictoFrame4.Stroke = PositivePictoFrameStroke;
                        this.PictoFrame4.StrokeThickness = 1.0;

                        this.PictoImage4.Source = this.FindResource("UpdateCompleteOrVCComplete") as ImageSource;
                        this.PictoImage4.Width = 200.0;
                        this.PictoImage4.Height = 136.0;
                        Canvas.SetLeft(this.PictoImage4, 200.0);
                        Canvas.SetTop(this.PictoImage4, 17.0);

                        this.PictoStatImage4.Source = this.FindResource("PictoStatOk") as ImageSource;

                        this.PictoFrame4.Visibility = this.PictoImage4.Visibility = this.PictoCaption4.Visibility = this.PictoStatImage4.Visibility = Visibility.Visible;

                        break;
                    }
                    case PFStats.UpdateFailed: {
                        this.PictoCaption4.Text = Properties.Resources.PictoCaption4UpdateFailed;

                        this.PictoFrame4.Fill = NegativePictoFrameFill;
                        this.PictoFrame4.Stroke = NegativePictoFrameStroke;
                        this.PictoFrame4.StrokeThickness = 1.0;

                        this.PictoImage4.Source = this.FindResource("UpdateProcessFail") as ImageSource;
                        this.PictoImage4.Width = 360.0;
                        this.PictoImage4.Height = 132.0;
                        Canvas.SetLeft(this.PictoImage4, 110.0);
                        Canvas.SetTop(this.PictoImage4, 22.0);

                        this.PictoStatImage4.Source = this.FindResource("PictoStatError") as ImageSource;

                        this.PictoFrame4.Visibility = this.PictoImage4.Visibility = this.PictoCaption4.Visibility = this.PictoStatImage4.Visibility = Visibility.Visible;

                        break;
                    }
                    default: {
                        throw new Exception(@"Bad Enumeration of Pictogram Status");
                    }
                }
            });
        }
        /// <summary>
        /// Takes Object so the boxed UserState from worker reports can be passed directly; a value
        /// that is not a PFStats throws on the cast.
        /// </summary>
        private void _PFAssign(int PictoFrameNum, Object PFStat) {
            switch (PictoFrameNum) {
                case 1:
                case 2:
                case 3:
                case 4: {
                    // Frame numbers are 1-based for callers and 0-based in the cache arrays; frame
                    // 4 (index 3) is the wide Layer2 pictogram and uses a different drawing
                    // routine.
                    int x = PictoFrameNum - 1;
                    PFStats stat = (PFStats) PFStat;

                    // A frame is redrawn only when its state differs from the last one applied, or
                    // nothing has been applied since the last restart; this keeps the 200 ms
                    // worker reports from rebuilding the same visuals every tick.
                    if (this.IsLastPFSaved[x] == false || this.LastPFStats[x] != stat) {
                        // Exactly one of these four tests can match; frames 1 to 3 share
                        // _PF1Assign with their own elements.
                        if (x == 0) {
                            this._PF1Assign(stat, this.PictoFrame1, this.PictoImage1, this.PictoCaption1, this.PictoStatImage1);
                        }
                        if (x == 1) {
                            this._PF1Assign(stat, this.PictoFrame2, this.PictoImage2, this.PictoCaption2, this.PictoStatImage2);
                        }
                        if (x == 2) {
                            this._PF1Assign(stat, this.PictoFrame3, this.PictoImage3, this.PictoCaption3, this.PictoStatImage3);
                        }
                        if (x == 3) {
                            this._PF2Assign(stat);
                        }

                        this.IsLastPFSaved[x] = true;
                        this.LastPFStats[x] = stat;
                    }

                    break;
                }
                default: {
                    throw new Exception(@"Bad Enumeration of PictoFrameNum");
                }
            }
        }
        /// <summary>
        /// The button state must be updated before its text and enabled state, because both of
        /// those read CurrButtonStat.
        /// </summary>
        private void _StatAssign(Status Stat) {
            // A new font, size and brush are built for every status change and passed along with
            // the text.
            FontFamily font = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto");
            Double fontSize = 17;
            Brush fontBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));

            this._StatusToButtonStat(Stat);
            this._MainButtonTextAssign();
            this._MainButtonStatApply();

            // The mapped text, its style, the current firmwareUpdate and DEV_LogCaption go to
            // DecodeString.IntoTextBlock, which writes into StatusText.
            DecodeString.IntoTextBlock(this._StatTextMapping(Stat), this.StatusText, font, fontSize, fontBrush, true, true, this.firmwareUpdate, this.DEV_LogCaption);
        }
        #endregion
        #region EventCallbacks②
        /// <summary>
        /// Each title bar visual handler clears the button's inlines and adds one image inline
        /// sized to the button; the inactive-window variant also gets WindowUnfocusedOpacityMask.
        /// Disabled reuses the normal image at 0.3 opacity.
        /// </summary>
        private void CloseButton_DisabledVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "CloseButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.Opacity = 0.3;
                });
            }
            else {
                IUC.CreateFromImageResource(this, "CloseButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.Opacity = 0.3;
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void CloseButton_NormalVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "CloseButtonN", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "CloseButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        /// <summary>
        /// Mouse-over uses the CloseButtonM image instead of CloseButtonN, with the same mask rule
        /// for an inactive window.
        /// </summary>
        private void CloseButton_MouseOverVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "CloseButtonM", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "CloseButtonM", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        /// <summary>
        /// Pressed uses the CloseButtonP image, again masked only when the window is inactive.
        /// </summary>
        private void CloseButton_PressedVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "CloseButtonP", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "CloseButtonP", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void MinButton_DisabledVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "MinButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.Opacity = 0.3;
                });
            }
            else {
                IUC.CreateFromImageResource(this, "MinButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.Opacity = 0.3;
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void MinButton_NormalVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "MinButtonN", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "MinButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        /// <summary>
        /// The minimize button follows the close button's pattern, with its own MinButtonN,
        /// MinButtonM and MinButtonP images.
        /// </summary>
        private void MinButton_MouseOverVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "MinButtonM", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "MinButtonM", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void MinButton_PressedVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "MinButtonP", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "MinButtonP", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        /// <summary>
        /// The logo has only the LogoButtonN image, and its states differ by opacity alone: 0.3
        /// disabled, 1 normal, 0.8 mouse-over and 0.6 pressed.
        /// </summary>
        private void LogoButton_DisabledVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.Opacity = 0.3;
                });
            }
            else {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.Opacity = 0.3;
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void LogoButton_NormalVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, null);
            }
            else {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, (img) => {
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void LogoButton_MouseOverVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, img => {
                    img.Opacity = 0.8;
                });
            }
            else {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, img => {
                    img.Opacity = 0.8;
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        private void LogoButton_PressedVisuals(Object sender, WindowActivationArgs e) {
            ExButton exSender = sender as ExButton;
            exSender.ClearInlines();
            InlineUIContainer oneInline = null;

            if (e.WindowActivated == true) {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, img => {
                    img.Opacity = 0.6;
                });
            }
            else {
                IUC.CreateFromImageResource(this, "LogoButtonN", out oneInline, exSender.Width, exSender.Height, img => {
                    img.Opacity = 0.6;
                    img.OpacityMask = WindowUnfocusedOpacityMask;
                });
            }

            exSender.AddInline(oneInline);
        }
        /// <summary>
        /// The main button uses no images; its states differ only in fill and stroke, and the
        /// disabled and pressed looks are identical.
        /// </summary>
        private void MainButton_DisabledVisuals(Object sender, WindowActivationArgs e) {
            (sender as ExButton).Stroke = new SolidColorBrush(Colors.Transparent);
            (sender as ExButton).StrokeThickness = 0;
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0xC5, 0xC9, 0xE5));
            (sender as ExButton).Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
        }
        private void MainButton_NormalVisuals(Object sender, WindowActivationArgs e) {
            (sender as ExButton).Stroke = new SolidColorBrush(Colors.Transparent);
            (sender as ExButton).StrokeThickness = 0;
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x31, 0x31, 0x31));
            (sender as ExButton).Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
        }
        /// <summary>
        /// Mouse-over is the only main button state with a visible border, 2 pixels wide.
        /// </summary>
        private void MainButton_MouseOverVisuals(Object sender, WindowActivationArgs e) {
            (sender as ExButton).Stroke = new SolidColorBrush(Color.FromArgb(0xFF, 0x55, 0x55, 0x55));
            (sender as ExButton).StrokeThickness = 2;
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
            (sender as ExButton).Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
        }
        private void MainButton_PressedVisuals(Object sender, WindowActivationArgs e) {
            (sender as ExButton).Stroke = new SolidColorBrush(Colors.Transparent);
            (sender as ExButton).StrokeThickness = 0;
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0xC5, 0xC9, 0xE5));
            (sender as ExButton).Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
        }
        #endregion


        #region StatusToButtonStatusMapping
        /// <summary>
        /// Maps each status to the main button state: progress statuses keep it disabled, most
        /// errors offer Try Again, a bad file and a finished update offer OK, and matching versions
        /// offer OK or overwrite.
        /// </summary>
        private void _StatusToButtonStat(Status status) {
            // Every handled case sets CurrButtonStat; an unhandled Status throws before anything
            // is set.
            ButtonStats buttonStat;

            switch (status) {
                case Status.Loading:
                case Status.CheckingFile:
                case Status.WaitingConnection:
                case Status.VersionComparing:
                // VersionCompareComplete keeps the button disabled; the enabled state comes with
                // the result status that bw1_RunWorkerCompleted assigns after the one-second
                // pause.
                case Status.VersionCompareComplete: {
                    buttonStat = ButtonStats.DisabledSayingScanning;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                case Status.ErrorFileNotFound:
                case Status.ErrorCannotFindTarget:
                case Status.ErrorCannotVersionCompare:
                case Status.ErrorFileDataChangedBeforeUpdate:
                case Status.ErrorTargetDisconnectedBeforeUpdate:
                case Status.ErrorUpdateFailedByTargetDisconnection:
                case Status.ErrorUpdateFailedByOtherReasons: {
                    buttonStat = ButtonStats.EnabledSayingTryAgain;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                // A bad firmware file offers OK rather than Try Again, since retrying cannot fix
                // the file.
                case Status.ErrorFileFoundButBad: {
                    buttonStat = ButtonStats.EnabledSayingOk;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                case Status.VCCompletedAndUpdateNeeded: {
                    buttonStat = ButtonStats.EnabledSayingUpdate;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                // The only status that sets DisabledSayingUpdating, which keeps the button
                // disabled while bw2 reports progress.
                case Status.UpdateInProcess: {
                    buttonStat = ButtonStats.DisabledSayingUpdating;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                case Status.VCCompletedButUpdateNotNeeded: {
                    buttonStat = ButtonStats.EnabledSayingOkOrOverwrite;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                case Status.UpdateCompleted: {
                    buttonStat = ButtonStats.EnabledSayingOk;
                    this.CurrButtonStat.Set(ref buttonStat);
                    break;
                }
                default: {
                    throw new Exception("Bad Enumeration of Status");
                }
            }
            return;
        }
        #endregion
    }
}
