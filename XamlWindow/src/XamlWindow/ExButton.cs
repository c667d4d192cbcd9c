/*
 * Draws a button from a Canvas holding a background Rectangle and a wrapping TextBlock, which two
 * nested Grids centre, and turns raw mouse input into a three-state pointer status plus click,
 * double-click and right-click events. Each input handler first sets ExMouseStat and then calls
 * VisualUpdate. VisualUpdate raises one of four visual events (disabled, normal, mouse-over,
 * pressed), so subscribers restyle the button; nothing here changes colours by itself. ExIsEnabled
 * starts false, so the button shows disabled visuals and raises no click events until Enable is
 * called.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace XamlWindow
{
    public enum ExButtonMouseStats
    {
        Normal,
        MouseOver,
        Pressed
    }

    /// <summary>
    /// Tells the visual events whether the owner window is active, so subscribers can style an
    /// inactive window differently; the parameterless form reports active.
    /// </summary>
    public class WindowActivationArgs
    {
        public bool WindowActivated;

        public WindowActivationArgs(bool WindowActivated = true) { this.WindowActivated = WindowActivated; }
    }


    public class ExButton : Canvas // ABSOLUTELY NOT BE A CONTROL! This becomes off size made button problems.
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetDoubleClickTime();

        private readonly Rectangle _rect;

        // What's the difference between Grids and a Canvas? Grids ignore their children's offsets while a Canvas does not.
        // You need the child offsets directly on a canvas this way.
        private readonly Grid _grid1;

        /// <summary>
        /// _grid2 has automatic height and is vertically centred inside the full-size _grid1, which
        /// centres the wrapped text as a block within the button.
        /// </summary>
        private readonly Grid _grid2;

        // TextBlock can show text content properly where a label cannot. Because the lower classes of a label (contents in it) are just ignored, so labels can barely show texts.
        private readonly TextBlock _text;

        /// <summary>
        /// Set only when a left press begins while ExIsEnabled is true. It decides whether the
        /// release raises LeftClick and LeftUp, and whether re-entering with the button held shows
        /// Pressed again. Disabling clears it, and so does entering without the button held.
        /// </summary>
        private bool _IsEnabledAndKeptLeftDown;
        /// <summary>
        /// Remembers the previous enabled left press: whether there was one, its time in ms, and a
        /// 4 x 4 area around its position, used together to detect double clicks.
        /// </summary>
        private bool _WasClickedBefore;
        private long _LastClickedTime_ms;
        private Rect _DoubleClickRange;

        public string Text { get => _text.Text; set => _text.Text = value; }

        public FontFamily FontFamily { set => _text.FontFamily = value; }

        public FontWeight FontWeight { set => _text.FontWeight = value; }

        public double FontSize { set => _text.FontSize = value; }

        public Brush Fill { set => _rect.Fill = value; }

        public Brush Foreground { set => _text.Foreground = value; }

        public double StrokeThickness { set => _rect.StrokeThickness = value; }

        public Brush Stroke { set => _rect.Stroke = value; }

        public bool ExIsEnabled { get; private set; }

        public TextAlignment TextAlignment { set => _text.TextAlignment = value; }

        public ExButtonMouseStats ExMouseStat { get; private set; }

        private readonly Window _OwnerWindow;

        public long DoubleClickTimeLimit_ms { get => GetDoubleClickTime(); }

        public ExButton(Window window, string str, Thickness margin, double width, double height)
        {
            // IsEnabled is the WPF flag and stays true so mouse events keep arriving; the separate
            // ExIsEnabled starts false.
            IsEnabled = true;
            ExMouseStat = ExButtonMouseStats.Normal;
            ExIsEnabled = false;
            _IsEnabledAndKeptLeftDown = false;
            _WasClickedBefore = false;

            _OwnerWindow = window;

            Margin = margin;
            Width = width;
            Height = height;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;

            // Every layer gets explicit sizes because a Canvas does not stretch its children to
            // its own size.
            _rect = new Rectangle() { Width = width, Height = height, Fill = new SolidColorBrush(Colors.Transparent), StrokeThickness = 0 };

            Children.Add(_rect);

            _grid1 = new Grid() { Width = width, Height = height };

            Children.Add(_grid1);

            _grid2 = new Grid() { Width = width, Height = double.NaN, VerticalAlignment = VerticalAlignment.Center };

            _grid1.Children.Add(_grid2);

            _text = new TextBlock()
            {
                Width = width,
                Height = double.NaN,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = str
            };

            _grid2.Children.Add(_text);
        }

        /// <summary>
        /// Empties the visual tree and sets all nine events to null so the button no longer keeps
        /// subscribers alive; overrides call this first.
        /// </summary>
        public virtual void Dispose()
        {
            Children.Clear();

            _grid1.Children.Clear();
            _grid2.Children.Clear();

            DisabledVisuals = null;
            NormalVisuals = null;
            MouseOverVisuals = null;
            PressedVisuals = null;

            LeftDown = null;
            LeftUp = null;
            LeftClick = null;
            RightClick = null;
            LeftDoubleClick = null;
        }

        /// <summary>
        /// Both toggles redraw at once through VisualUpdate; disabling also drops any press in
        /// progress, so a later release raises no click.
        /// </summary>
        public void Disable()
        {
            ExIsEnabled = false;
            VisualUpdate();
        }

        public void Enable()
        {
            ExIsEnabled = true;
            VisualUpdate();
        }

        public void ClearInlines() { _text.Inlines.Clear(); }

        public void AddInline(in Inline item) { if (item != null) { _text.Inlines.Add(item); } }

        /// <summary>
        /// With no argument, the activation state comes from the owner's IsActive, or counts as
        /// active when there is no owner. Disabled takes precedence over any pointer status;
        /// otherwise ExMouseStat picks exactly one visual event.
        /// </summary>
        public virtual void VisualUpdate(WindowActivationArgs e = null)
        {
            if (e == null && _OwnerWindow != null)
            {
                e = new WindowActivationArgs(_OwnerWindow.IsActive);
            }
            else if (e == null)
            {
                e = new WindowActivationArgs(true);
            }

            if (ExIsEnabled)
            {
                switch (ExMouseStat)
                {
                    case ExButtonMouseStats.Normal:
                        OnNormalVisuals(e);
                        break;

                    case ExButtonMouseStats.MouseOver:
                        OnMouseOverVisuals(e);
                        break;

                    case ExButtonMouseStats.Pressed:
                        OnPressedVisuals(e);
                        break;

                    default:
                        throw new Exception("Bad Enumeration of MouseStat");
                }
            }
            else
            {
                OnDisabledVisuals(e);

                _IsEnabledAndKeptLeftDown = false;
            }

            this.InvalidateVisual();
        }

        public delegate void DisabledVisualsEventHandler(object sender, WindowActivationArgs e);

        public event DisabledVisualsEventHandler DisabledVisuals;

        public delegate void NormalVisualsEventHandler(object sender, WindowActivationArgs e);

        public event NormalVisualsEventHandler NormalVisuals;

        public delegate void MouseOverVisualsEventHandler(object sender, WindowActivationArgs e);

        public event MouseOverVisualsEventHandler MouseOverVisuals;

        public delegate void PressedVisualsEventHandler(object sender, WindowActivationArgs e);

        public event PressedVisualsEventHandler PressedVisuals;

        public delegate void LeftMouseDownEventHandler(object sender, MouseButtonEventArgs e);

        public event LeftMouseDownEventHandler LeftDown;

        public delegate void LeftMouseUpEventHandler(object sender, MouseButtonEventArgs e);

        public event LeftMouseUpEventHandler LeftUp;

        public delegate void LeftClickEventHandler(object sender, MouseButtonEventArgs e);

        public event LeftClickEventHandler LeftClick;

        public delegate void RightClickEventHandler(object sender, MouseButtonEventArgs e);

        public event RightClickEventHandler RightClick;

        public delegate void LeftDoubleClickEventHandler(object sender, MouseButtonEventArgs e);

        public event LeftDoubleClickEventHandler LeftDoubleClick;

        public virtual void OnDisabledVisuals(WindowActivationArgs e) { DisabledVisuals?.Invoke(this, e); }

        public virtual void OnNormalVisuals(WindowActivationArgs e) { NormalVisuals?.Invoke(this, e); }

        public virtual void OnMouseOverVisuals(WindowActivationArgs e) { MouseOverVisuals?.Invoke(this, e); }

        public virtual void OnPressedVisuals(WindowActivationArgs e) { PressedVisuals?.Invoke(this, e); }

        public void OnLeftDown(MouseButtonEventArgs e) { LeftDown?.Invoke(this, e); }

        public void OnLeftUp(MouseButtonEventArgs e) { LeftUp?.Invoke(this, e); }

        public void OnLeftClick(MouseButtonEventArgs e) { LeftClick?.Invoke(this, e); }

        public void OnRightClick(MouseButtonEventArgs e) { RightClick?.Invoke(this, e); }

        public void OnLeftDoubleClick(MouseButtonEventArgs e) { LeftDoubleClick?.Invoke(this, e); }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // The redraw passes an explicitly active state instead of reading IsActive right after
            // Activate.
            _OwnerWindow?.Activate();

            this.InvalidateVisual();

            ExMouseStat = ExButtonMouseStats.Pressed;

            VisualUpdate(new WindowActivationArgs());

            if (ExIsEnabled)
            {
                _IsEnabledAndKeptLeftDown = true;

                var isDoubleClicked = false;

                // A press counts as a double click when three things hold: an earlier enabled
                // press exists, it lies less than the system double-click time ago, and the new
                // position is inside the 4 x 4 area saved around it. Example: a press at (10, 10)
                // saves Rect(8, 8, 4, 4); a quick press at (11, 9) matches, but one at (13, 10)
                // does not.
                if (_WasClickedBefore && DFULibrary.Time.Now_ms() - _LastClickedTime_ms < DoubleClickTimeLimit_ms && _DoubleClickRange.Contains(e.GetPosition(this)))
                {
                    isDoubleClicked = true;
                }

                var width = 4.0;
                var height = 4.0;
                // Area and time are saved after the check even after a double click, so a third
                // quick press at the same spot is reported as another double click.
                _DoubleClickRange = new Rect(e.GetPosition(this).X - width / 2, e.GetPosition(this).Y - height / 2, width, height);

                _LastClickedTime_ms = DFULibrary.Time.Now_ms();
                _WasClickedBefore = true;

                // A double click replaces LeftDown for this press, but the kept-down flag is
                // already set, so the release still raises LeftClick and LeftUp.
                if (isDoubleClicked) { OnLeftDoubleClick(e); }
                else { OnLeftDown(e); }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Any release sets MouseOver. For a press that began here while enabled, LeftClick
            // needs the pointer still over the button, while LeftUp fires either way.
            ExMouseStat = ExButtonMouseStats.MouseOver;

            VisualUpdate();

            if (ExIsEnabled && _IsEnabledAndKeptLeftDown)
            {
                if (this.IsMouseOver) { OnLeftClick(e); }

                OnLeftUp(e);
            }

            _IsEnabledAndKeptLeftDown = false;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // Entering with the left button held shows Pressed only if the press began on this
            // button, so dragging in from elsewhere stays Normal. Entering with the button up
            // means the press ended elsewhere, so the flag is dropped.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (_IsEnabledAndKeptLeftDown) { ExMouseStat = ExButtonMouseStats.Pressed; }
                else { ExMouseStat = ExButtonMouseStats.Normal; }
            }
            else
            {
                _IsEnabledAndKeptLeftDown = false;
                ExMouseStat = ExButtonMouseStats.MouseOver;
            }

            VisualUpdate();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // The kept-down flag survives leaving, so returning with the button still held
            // restores Pressed.
            ExMouseStat = ExButtonMouseStats.Normal;

            VisualUpdate();
        }

        /// <summary>
        /// A right click is reported on release alone, with no pressed visuals and no check of
        /// where the press began.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) { }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            if (ExIsEnabled)
            {
                OnRightClick(e);
            }
        }
    }
}
