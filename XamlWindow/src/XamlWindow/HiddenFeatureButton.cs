/*
 * Extends ExButton with an IsSpecialMode flag and enter and quit events. The flag changes only
 * through OnSpecialModeEnter and OnSpecialModeQuit, which set it before raising their event, so
 * handlers see the new value.
 */
using System.Windows;

namespace XamlWindow
{
    public class HiddenFeatureButton : ExButton
    {
        public bool IsSpecialMode { get; private set; }

        public delegate void SpecialModeEnterEventHandler(object sender);

        public event SpecialModeEnterEventHandler SpecialModeEnter;

        public delegate void SpecialModeQuitEventHandler(object sender);

        public event SpecialModeQuitEventHandler SpecialModeQuit;

        public HiddenFeatureButton(Window window, string str, Thickness margin, double width, double height) : base(window, str, margin, width, height) { IsSpecialMode = false; }

        public void OnSpecialModeEnter()
        {
            IsSpecialMode = true;
            SpecialModeEnter?.Invoke(this);
        }

        public void OnSpecialModeQuit()
        {
            IsSpecialMode = false;
            SpecialModeQuit?.Invoke(this);
        }

        /// <summary>
        /// Base cleanup runs first, then the two extra events are cleared.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            SpecialModeEnter = null;
            SpecialModeQuit = null;
        }
    }
}
