/*
 * An About dialog with no system title bar, built mostly in code. The constructor subscribes to a
 * WndHookManager's focused and unfocused events, then fills the title bar, the about text and
 * three lower ExButtons, and gives the close button its first look. The two focus handlers switch
 * the window between an active and an inactive style (shadow, inner border colour, title-bar mask
 * and title-bar button looks). They use a SharedObj<bool?> to remember the last style painted, so
 * repeated events do nothing. Each ExButton raises disabled, normal, mouse-over and pressed visual
 * events: the title-bar close button rebuilds its image content, while the lower buttons only
 * change their Fill. Closing the window destroys the hook.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using DFULibrary;

namespace XamlWindow
{
    #region : AboutWindow :

    public partial class AboutWindow : Window
    {
        //FieldsAndProperties
        private ExButton CloseButton;
        /// <summary>
        /// Shows the title text and also serves as the drag handle; it is created in
        /// InitializeTitleBar together with CloseButton.
        /// </summary>
        private ExButton TitleTextButton;
        /// <summary>
        /// The three lower buttons are created in InitializeButtonsBelow in this order, which is
        /// also the order they are added to Below_ButtonsPanel.
        /// </summary>
        private ExButton ViewLicenseButton;
        private ExButton TermsOfUseButton;
        private ExButton Below_CloseButton;
        /// <summary>
        /// A single brush instance shared by the inactive title bar and every inactive close-button
        /// image, so all of them dim by the same amount.
        /// </summary>
        private SolidColorBrush WindowUnfocusedOpacityMask = new SolidColorBrush(Color.FromArgb(128, 0, 0, 255));
        /// <summary>
        /// Holds the last style painted: null means none yet, true means active, false means
        /// inactive. Only the two focus handlers read or write it after the constructor sets it.
        /// </summary>
        private SharedObj<bool?> WindowVisuallyFocused;
        /// <summary>
        /// Created in the constructor and released in AboutWindow_Closing; its two events are the
        /// only callers of the focus handlers here.
        /// </summary>
        private WndHookManager FocusHandling;

        //Methods
        public AboutWindow()
        {
            //--- Start of pre-defined code ---

            this.InitializeComponent();

            // The numeric argument is passed through to WndHookManager as given; its meaning is
            // defined there, so keep it unchanged unless that class is changed with it.
            this.FocusHandling = new WndHookManager(this, 36866);
            // The focus handlers use CloseButton, TitleTextButton and WindowVisuallyFocused, which
            // the constructor assigns further down.
            this.FocusHandling.WindowFocused += new WndHookManager.FocusedHandler(this.AboutWindow_Focused);
            this.FocusHandling.WindowUnfocused += new WndHookManager.UnfocusedHandler(this.AboutWindow_Unfocused);

            //---- End of pre-defined code ----


            //(Initialize the TitleBar)
            InitializeTitleBar();

            //(Initialize the About Text)
            InitializeAboutText();

            //(Initialize the buttons placed below about text)
            InitializeButtonsBelow();

            //(Initialize other classes)
            WindowVisuallyFocused = new SharedObj<bool?>(null);
            // Paints the title-bar close button once before any focus change arrives, so it is not
            // blank at first show; this must run after InitializeTitleBar has created CloseButton.
            if (CloseButton.ExIsEnabled == true) { this.CloseButton_NormalVisuals(this.CloseButton, new WindowActivationArgs(true)); }
            else if (CloseButton.ExIsEnabled == false) { this.CloseButton_DisabledVisuals(this.CloseButton, new WindowActivationArgs(true)); }
        }

        private void AboutWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Releases the window hook when the dialog closes; without it the hook could keep
            // raising focus events into a window that is gone.
            this.FocusHandling.Destroy();
        }

        //(Initialize the TitleBar)
        private void InitializeTitleBar()
        {
            // These read the panel's declared Width and Height, not ActualWidth and ActualHeight,
            // so the markup must give them explicit values; an unset Width is NaN, and
            // TitleButtonWidth would then be NaN too.
            var PanelWidth = this.TitleBarPanel.Width;
            var PanelHeight = this.TitleBarPanel.Height;
            var CloseButtonWidth = 42.0;
            var TitleButtonLeftMargin = 20.0;
            // The title text fills what the close button and left margin leave: 640 - 42 - 20 =
            // 578 units wide.
            var TitleButtonWidth = PanelWidth - CloseButtonWidth - TitleButtonLeftMargin;

            // With LastChildFill off, the title button keeps its computed width instead of
            // stretching, and the close button stays docked at the right edge.
            this.TitleBarPanel.LastChildFill = false;
            // Removes any children placed in markup, so the panel holds only the two buttons built
            // below.
            this.TitleBarPanel.Children.Clear();

            // The text is empty because the visual handlers fill this button with an image; it is
            // 42 units wide and as tall as the panel.
            this.CloseButton = new ExButton(this, "", new Thickness(0.0), CloseButtonWidth, PanelHeight);
            // The close button uses all four visual states, and each handler swaps the image shown
            // inside it.
            this.CloseButton.DisabledVisuals += new ExButton.DisabledVisualsEventHandler(CloseButton_DisabledVisuals);
            this.CloseButton.NormalVisuals += new ExButton.NormalVisualsEventHandler(CloseButton_NormalVisuals);
            this.CloseButton.MouseOverVisuals += new ExButton.MouseOverVisualsEventHandler(CloseButton_MouseOverVisuals);
            this.CloseButton.PressedVisuals += new ExButton.PressedVisualsEventHandler(CloseButton_PressedVisuals);
            this.CloseButton.LeftClick += new ExButton.LeftClickEventHandler(this.CloseButton_Click);
            // Enable is called after all handlers are attached, so any visual event it raises
            // already has a handler.
            this.CloseButton.Enable();
            // The close button is added first and docked right, so it claims its 42 units before
            // the left-docked title takes the rest.
            DockPanel.SetDock(this.CloseButton, Dock.Right);
            this.TitleBarPanel.Children.Add(this.CloseButton);

            // The 20-unit left margin and the computed width add up to the space left beside the
            // close button.
            this.TitleTextButton = new ExButton(this, IxvoTia.Properties.Resources.AboutTitleString, new Thickness(TitleButtonLeftMargin, 0.0, 0.0, 0.0), TitleButtonWidth, PanelHeight);
            this.TitleTextButton.TextAlignment = TextAlignment.Left;
            this.TitleTextButton.FontSize = 15;
            // Opaque white text; the title-bar mask, not this colour, dims the text when the
            // window is inactive.
            this.TitleTextButton.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            // The title text acts as the drag handle, because the window has no system title bar
            // (WindowStyle is None).
            this.TitleTextButton.LeftDown += new ExButton.LeftMouseDownEventHandler(this.TitleBar_LeftMouseDown);
            // The mouse-up handler is empty; DragMove already returns when the button is released.
            this.TitleTextButton.LeftUp += new ExButton.LeftMouseUpEventHandler(this.TitleBar_LeftMouseUp);
            this.TitleTextButton.Enable();
            // Docked left, the title sits after the 20-unit margin and leaves any rounding gap
            // between itself and the close button.
            DockPanel.SetDock(this.TitleTextButton, Dock.Left);
            this.TitleBarPanel.Children.Add(this.TitleTextButton);
        }
        /// <summary>
        /// Both close buttons end in Close, so they share the same closing path.
        /// </summary>
        private void CloseButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
        }
        private void TitleBar_LeftMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Forces the focused look before dragging, because DragMove blocks until the mouse is
            // released and the focus message may not be seen first.
            this.AboutWindow_Focused(null, null);
            // DragMove requires the left mouse button to be down, which holds here because this
            // runs from the LeftDown event.
            this.DragMove();
        }
        /// <summary>
        /// Attached to LeftUp but does nothing.
        /// </summary>
        private void TitleBar_LeftMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        //Focus Listening
        private void AboutWindow_Focused(object sender, EventArgs e)
        {
            // WindowVisuallyFocused starts as null, so the first call always repaints; after that,
            // a repeated focus event is skipped.
            bool? visuallyFocused = this.WindowVisuallyFocused.Get();
            // Only true returns early, so the first call, with null, always paints.
            if (visuallyFocused == true) { return; }

            // With ShadowDepth 0 the shadow sits directly under the border as an even glow, and
            // Direction has no visible effect. The focused blur is 5, against 3 when unfocused.
            DropShadowEffect outerBorderShadowEffect = new DropShadowEffect()
            {
                BlurRadius = 5.0,
                ShadowDepth = 0,
                Direction = 90,
                Color = Color.FromArgb(255, 34, 34, 34),
                Opacity = 1.0
            };
            // A new effect object is assigned on every change instead of editing the current one.
            this.AboutWindowOuterBorder.Effect = outerBorderShadowEffect;

            // The focused inner border is opaque black; the unfocused one is a dark blue (0, 0,
            // 64).
            this.AboutWindowInnerBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));

            // The background is the same in both styles, so only the opacity mask tells active
            // from inactive on the title bar.
            this.TitleBarPanel.Background = new SolidColorBrush(Color.FromArgb(255, 34, 34, 34));
            // An opaque white mask fully shows the title bar, undoing the half-transparent mask
            // set while unfocused.
            this.TitleBarPanel.OpacityMask = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            // Passing true lets the close-button visual handlers choose their unmasked images.
            this.CloseButton.VisualUpdate(new WindowActivationArgs(true));
            this.TitleTextButton.VisualUpdate(new WindowActivationArgs(true));
            // Requests a fresh render so the new shadow and border show at once.
            this.InvalidateVisual();

            // The state is stored only after every visual change is made, so an exception part-way
            // leaves the old value and the next event repaints.
            visuallyFocused = true;
            this.WindowVisuallyFocused.Set(ref visuallyFocused);
        }
        private void AboutWindow_Unfocused(object sender, EventArgs e)
        {
            // A null state also passes this check, so an unfocus event that arrives first still
            // paints the inactive style.
            bool? visuallyFocused = this.WindowVisuallyFocused.Get();
            if (visuallyFocused == false) { return; }

            // Same glow as the focused style, but with a smaller blur radius of 3, giving a
            // fainter edge.
            DropShadowEffect outerBorderShadowEffect = new DropShadowEffect()
            {
                BlurRadius = 3.0,
                ShadowDepth = 0,
                Direction = 90,
                Color = Color.FromArgb(255, 34, 34, 34),
                Opacity = 1.0
            };
            // This replaces the focused shadow effect object.
            this.AboutWindowOuterBorder.Effect = outerBorderShadowEffect;

            // Dark blue (0, 0, 64) instead of the focused black.
            this.AboutWindowInnerBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 64));

            this.TitleBarPanel.Background = new SolidColorBrush(Color.FromArgb(255, 34, 34, 34));
            // The unfocused mask has alpha 128, so the title bar draws at about half opacity; only
            // the alpha channel of a mask counts, not its blue.
            this.TitleBarPanel.OpacityMask = this.WindowUnfocusedOpacityMask;
            // Passing false makes the close-button handlers apply WindowUnfocusedOpacityMask to
            // their images.
            this.CloseButton.VisualUpdate(new WindowActivationArgs(false));
            this.TitleTextButton.VisualUpdate(new WindowActivationArgs(false));
            this.InvalidateVisual();

            // Recording false makes further unfocus events return early until a focus event resets
            // it.
            visuallyFocused = false;
            this.WindowVisuallyFocused.Set(ref visuallyFocused);
        }

        //(Initialize the About Text)
        private void InitializeAboutText()
        {
            // Removes any inlines from markup, so calling this again rebuilds the text instead of
            // adding a second copy.
            this.AboutText.Inlines.Clear();

            // The two breaks before each block leave an empty line above it, and above the first
            // line of text.
            this.AboutText.Inlines.Add(new LineBreak());
            this.AboutText.Inlines.Add(new LineBreak());
            // Each IntoTextBlock call takes a resource string and adds it to AboutText in the
            // given style. The three calls differ only in the string, font size (20, 16, 12) and
            // face (Roboto Medium for the first two, Roboto for the rest).
            DecodeString.IntoTextBlock(
                encodedString: IxvoTia.Properties.Resources.AboutText1stline,
                targetTextBlock: this.AboutText,
                fontFamily: new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto Medium"),
                fontSize: 20,
                fontColor: new SolidColorBrush(Colors.White),
                isItalic: false,
                isBold: false,
                Addon: null, AddMode: null);
            // Two breaks again put one blank line between the first and second blocks.
            this.AboutText.Inlines.Add(new LineBreak());
            this.AboutText.Inlines.Add(new LineBreak());
            DecodeString.IntoTextBlock(
                encodedString: IxvoTia.Properties.Resources.AboutText2ndline,
                targetTextBlock: this.AboutText,
                fontFamily: new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto Medium"),
                fontSize: 16.0,
                fontColor: new SolidColorBrush(Colors.White),
                isItalic: false,
                isBold: false,
                Addon: null, AddMode: null);
            // Two breaks again put one blank line before the remaining lines.
            this.AboutText.Inlines.Add(new LineBreak());
            this.AboutText.Inlines.Add(new LineBreak());
            // The pack URI resolves the font folder inside the application's resources, and the
            // part after '#' names the family to use.
            DecodeString.IntoTextBlock(
                encodedString: IxvoTia.Properties.Resources.AboutTextRestlines,
                targetTextBlock: this.AboutText,
                fontFamily: new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto"),
                fontSize: 12,
                fontColor: new SolidColorBrush(Colors.White),
                isItalic: false,
                isBold: false,
                Addon: null, AddMode: null);
        }

        //(Initialize the lower buttons)
        private void InitializeButtonsBelow()
        {
            // All three lower buttons are 146 by 46. The first has no left margin and the other
            // two have 32, so the row is 146*3 + 32*2 = 502 units wide.
            this.ViewLicenseButton = new ExButton(this, IxvoTia.Properties.Resources.AboutViewLicenseButtonText, new Thickness(0, 0, 0, 0), 146, 46)
            {
                FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto"),
                FontSize = 19,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 227, 230, 248)),
                StrokeThickness = 1
            };
            // Sets the same size as the initializer above, which already applied 19.
            this.ViewLicenseButton.FontSize = 19;
            // Fill colours: normal is grey 68, mouse-over is a darker 39, and both pressed and
            // disabled are a light blue-grey (197, 201, 229).
            this.ViewLicenseButton.DisabledVisuals += new ExButton.DisabledVisualsEventHandler(this.ViewLicenseButton_DisabledVisuals);
            this.ViewLicenseButton.NormalVisuals += new ExButton.NormalVisualsEventHandler(this.ViewLicenseButton_NormalVisuals);
            this.ViewLicenseButton.MouseOverVisuals += new ExButton.MouseOverVisualsEventHandler(this.ViewLicenseButton_MouseOverVisuals);
            this.ViewLicenseButton.PressedVisuals += new ExButton.PressedVisualsEventHandler(this.ViewLicenseButton_PressedVisuals);
            this.ViewLicenseButton.LeftClick += new ExButton.LeftClickEventHandler(this.ViewLicenseButton_Click);
            // As with the close button, Enable runs only after the visual and click handlers are
            // attached.
            this.ViewLicenseButton.Enable();
            this.Below_ButtonsPanel.Children.Add(this.ViewLicenseButton);

            // The 32-unit left margin opens the gap after the licence button.
            this.TermsOfUseButton = new ExButton(this, IxvoTia.Properties.Resources.AboutTermsOfUseButtonText, new Thickness(32, 0, 0, 0), 146, 46)
            {
                FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto"),
                FontSize = 19,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 227, 230, 248)),
                StrokeThickness = 1
            };
            this.TermsOfUseButton.DisabledVisuals += new ExButton.DisabledVisualsEventHandler(this.TermsOfUseButton_DisabledVisuals);
            this.TermsOfUseButton.NormalVisuals += new ExButton.NormalVisualsEventHandler(this.TermsOfUseButton_NormalVisuals);
            this.TermsOfUseButton.MouseOverVisuals += new ExButton.MouseOverVisualsEventHandler(this.TermsOfUseButton_MouseOverVisuals);
            this.TermsOfUseButton.PressedVisuals += new ExButton.PressedVisualsEventHandler(this.TermsOfUseButton_PressedVisuals);
            this.TermsOfUseButton.LeftClick += new ExButton.LeftClickEventHandler(this.TermsOfUseButton_Click);
            this.TermsOfUseButton.Enable();
            // Added second, so it sits between the licence button and the lower close button.
            this.Below_ButtonsPanel.Children.Add(this.TermsOfUseButton);

            // Uses the same size, font and stroke as the other two lower buttons; only the text
            // and handlers differ.
            this.Below_CloseButton = new ExButton(this, IxvoTia.Properties.Resources.AboutCloseButtonText, new Thickness(32, 0, 0, 0), 146, 46)
            {
                FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto"),
                FontSize = 19,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 227, 230, 248)),
                StrokeThickness = 1
            };
            this.Below_CloseButton.DisabledVisuals += new ExButton.DisabledVisualsEventHandler(this.Below_CloseButton_DisabledVisuals);
            this.Below_CloseButton.NormalVisuals += new ExButton.NormalVisualsEventHandler(this.Below_CloseButton_NormalVisuals);
            this.Below_CloseButton.MouseOverVisuals += new ExButton.MouseOverVisualsEventHandler(this.Below_CloseButton_MouseOverVisuals);
            this.Below_CloseButton.PressedVisuals += new ExButton.PressedVisualsEventHandler(this.Below_CloseButton_PressedVisuals);
            this.Below_CloseButton.LeftClick += new ExButton.LeftClickEventHandler(this.Below_CloseButton_Click);
            // Enabled last, after its handlers are attached, like the other two buttons.
            this.Below_CloseButton.Enable();
            this.Below_ButtonsPanel.Children.Add(this.Below_CloseButton);
        }

        //Event handling for the buttons
        private void ViewLicenseButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the licence file in Notepad rather than in the user's default program for that
            // file type.
            System.Diagnostics.Process.Start("notepad.exe", IxvoTia.Properties.Resources.AboutViewLicenseTxtPath);
        }
        private void TermsOfUseButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Starting a URI string hands it to the shell, which opens it with the default
            // handler, usually the browser.
            System.Diagnostics.Process.Start(IxvoTia.Properties.Resources.AboutTermsOfUseButtonUriPath);
        }
        /// <summary>
        /// Gives the same result as the title-bar close button.
        /// </summary>
        private void Below_CloseButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
        }

        //(Close button design)
        private void CloseButton_DisabledVisuals(object sender, WindowActivationArgs e)
        {
            // These four handlers are attached only to CloseButton, so sender is always that
            // ExButton and the cast does not yield null.
            ExButton assignedButton = sender as ExButton;
            // Each visual state rebuilds the button content from scratch, so old inlines must be
            // removed before the new image is added.
            assignedButton.ClearInlines();

            InlineUIContainer buttonMainContent;
            // Both branches show the normal X image at opacity 0.3. The inactive branch also
            // applies the half-alpha mask, so the image ends near 0.3 * 128/255 ≈ 0.15.
            if (e.WindowActivated)
            {
                // The out parameter receives the container that is added to the button once the
                // if/else has run.
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_X",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: (System.Windows.Controls.Image img) => { img.Opacity = 0.3; });
            }
            else
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_X",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: (System.Windows.Controls.Image img) =>
                    {
                        img.Opacity = 0.3;
                        // When the window is inactive, the same half-alpha mask as the title bar
                        // is applied, so the button dims along with it.
                        img.OpacityMask = WindowUnfocusedOpacityMask;
                    });
            }
            // Since ClearInlines ran first, this container is the button's only inline.
            assignedButton.AddInline(buttonMainContent);
        }
        /// <summary>
        /// In the normal state the X image is fully opaque when active and masked to about half
        /// when inactive.
        /// </summary>
        private void CloseButton_NormalVisuals(object sender, WindowActivationArgs e)
        {
            ExButton assignedButton = sender as ExButton;
            assignedButton.ClearInlines();

            InlineUIContainer buttonMainContent;
            // Only the window-active flag picks the branch; the button's own state is fixed by
            // which handler runs.
            if (e.WindowActivated)
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_X",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: null);
            }
            else
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_X",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: (System.Windows.Controls.Image img) => { img.OpacityMask = WindowUnfocusedOpacityMask; });
            }
            assignedButton.AddInline(buttonMainContent);
        }
        /// <summary>
        /// The mouse-over state uses its own image resource and the same active/inactive masking
        /// rule as the normal state.
        /// </summary>
        private void CloseButton_MouseOverVisuals(object sender, WindowActivationArgs e)
        {
            ExButton assignedButton = sender as ExButton;
            assignedButton.ClearInlines();

            InlineUIContainer buttonMainContent;
            if (e.WindowActivated)
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_MOver",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: null);
            }
            else
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_MOver",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: (System.Windows.Controls.Image img) => { img.OpacityMask = WindowUnfocusedOpacityMask; });
            }
            assignedButton.AddInline(buttonMainContent);
        }
        /// <summary>
        /// The pressed state uses a third image and the same masking rule, so only the image
        /// changes between states.
        /// </summary>
        private void CloseButton_PressedVisuals(object sender, WindowActivationArgs e)
        {
            ExButton assignedButton = sender as ExButton;
            assignedButton.ClearInlines();

            InlineUIContainer buttonMainContent;
            if (e.WindowActivated)
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_P",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: null);
            }
            else
            {
                IUC.CreateFromImageResource(
                    parentWindow: this,
                    imageResourceName: "A_Close_P",
                    iuc: out buttonMainContent,
                    width: assignedButton.Width,
                    height: assignedButton.Height,
                    Addon: (System.Windows.Controls.Image img) => { img.OpacityMask = WindowUnfocusedOpacityMask; });
            }
            assignedButton.AddInline(buttonMainContent);
        }

        //(View license button design)
        private void ViewLicenseButton_DisabledVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 197, 201, 229));
        }
        /// <summary>
        /// The lower buttons ignore WindowActivationArgs, so their colours stay the same whether
        /// the window is active or not.
        /// </summary>
        private void ViewLicenseButton_NormalVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 68, 68, 68));
        }
        /// <summary>
        /// The hover colour is darker than normal, 39 against 68.
        /// </summary>
        private void ViewLicenseButton_MouseOverVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 39, 39, 39));
        }
        /// <summary>
        /// Pressed uses the same light colour as disabled, so the two states cannot be told apart
        /// by Fill.
        /// </summary>
        private void ViewLicenseButton_PressedVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 197, 201, 229));
        }

        //(Terms of Use button design)
        private void TermsOfUseButton_DisabledVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 197, 201, 229));
        }
        /// <summary>
        /// The same colours as the licence button, so all three lower buttons look alike in each
        /// state.
        /// </summary>
        private void TermsOfUseButton_NormalVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 68, 68, 68));
        }
        /// <summary>
        /// Darker grey on hover, matching the other lower buttons.
        /// </summary>
        private void TermsOfUseButton_MouseOverVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 39, 39, 39));
        }
        /// <summary>
        /// Light blue-grey when pressed, the same as disabled.
        /// </summary>
        private void TermsOfUseButton_PressedVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 197, 201, 229));
        }

        //(Close(button below) button design)
        private void Below_CloseButton_DisabledVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 197, 201, 229));
        }
        /// <summary>
        /// Normal grey 68, like the other two lower buttons.
        /// </summary>
        private void Below_CloseButton_NormalVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 68, 68, 68));
        }
        /// <summary>
        /// Hover grey 39, like the other two lower buttons.
        /// </summary>
        private void Below_CloseButton_MouseOverVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 39, 39, 39));
        }
        /// <summary>
        /// Pressed light blue-grey, the same value as disabled.
        /// </summary>
        private void Below_CloseButton_PressedVisuals(object sender, WindowActivationArgs e)
        {
            (sender as ExButton).Fill = new SolidColorBrush(Color.FromArgb(255, 197, 201, 229));
        }
    }

    #endregion
}
