/*
 * Hooks a WPF window's Win32 message loop to report when the window gains or loses activation and
 * when a registered system hotkey is pressed. The window handle exists only after loading, so the
 * constructor either attaches at once or waits for Loaded. A hotkey booked before then is stored
 * and registered at that point. Destroy undoes the hotkey, the hook and the Loaded subscription
 * and drops all subscribers; each manager holds at most one key under its HOTKEY_ID.
 */
using DFULibrary;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace XamlWindow
{
    public class WndHookManager
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public delegate void FocusedHandler(object sender, EventArgs e);

        public event FocusedHandler WindowFocused;

        public delegate void UnfocusedHandler(object sender, EventArgs e);

        public event UnfocusedHandler WindowUnfocused;

        public delegate void HotKeyPressedHandler(object sender, EventArgs e);

        public event HotKeyPressedHandler HotKeyPressed;

        /// <summary>
        /// Id passed to RegisterHotKey and matched against wParam of incoming hotkey messages.
        /// </summary>
        public readonly int HOTKEY_ID;

        private readonly Window _Window;

        private HwndSource _Source;

        private IntPtr _WindowHandle = Handles.Invalid;

        /// <summary>
        /// _IsHKBooked means a key is stored but the window has not loaded yet. _IsHKSet means
        /// registration was attempted, whatever RegisterHotKey returned, so it is undone before a
        /// new key or on Destroy.
        /// </summary>
        private bool _IsHKBooked;
        private bool _IsHKSet;
        private uint _fsModifiers;
        private uint _vk;

        public WndHookManager(Window window, int HOTKEY_ID)
        {
            _Window = window;
            this.HOTKEY_ID = HOTKEY_ID;

            // Calling OnWindowLoaded directly covers a window that has already loaded; its sender
            // and args are not used.
            if (_Window.IsLoaded) { OnWindowLoaded(this, null); }
            else { _Window.Loaded += OnWindowLoaded; }
        }

        public bool Destroy()
        {
            try
            {
                if (_IsHKSet) { UnregHotKey(); }

                if (_Window != null)
                {
                    _Window.Loaded -= OnWindowLoaded;
                    _Source?.RemoveHook(WndProc);
                }

                WindowFocused = null;
                WindowUnfocused = null;
                HotKeyPressed = null;
            }
            catch { return false; }

            return true;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (_Window != null)
            {
                _WindowHandle = new WindowInteropHelper(_Window).Handle;
                _Source = HwndSource.FromHwnd(_WindowHandle);
                _Source?.AddHook(WndProc);

                if (_IsHKBooked)
                {
                    RegHotKey();
                    _IsHKBooked = false;
                }
            }
        }

        /// <summary>
        /// Registers at once if the window is loaded, otherwise defers to OnWindowLoaded. Only one
        /// key and modifier pair is kept per manager, so a key registered before is unregistered.
        /// </summary>
        public void BookHotKey(uint fsModifiers, uint vk)
        {
            if (_IsHKSet) { UnregHotKey(); }
            _fsModifiers = fsModifiers;
            _vk = vk;

            if (_Window != null)
            {
                if (_Window.IsLoaded) { RegHotKey(); }
                else { _IsHKBooked = true; }
            }
        }

        private void RegHotKey()
        {
            RegisterHotKey(_WindowHandle, HOTKEY_ID, _fsModifiers, _vk);
            _IsHKSet = true;
        }

        public void UnregHotKey()
        {
            // Does nothing until the handle is known, so before loading the stored key and flag
            // stay as they are.
            if (_WindowHandle != Handles.Invalid && _WindowHandle != Handles.Zero)
            {
                UnregisterHotKey(_WindowHandle, HOTKEY_ID);
                _IsHKSet = false;

                _fsModifiers = 0;
                _vk = 0;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var RetHandled = IntPtr.Zero;

            switch (msg)
            {
                // This is an unofficial WM msgID.
                // This is from https://stackoverflow.com/questions/14343665/receive-the-wm-activateapp-message-in-a-wpf-app-or-detect-when-other-application.
                // Official WM_ACTIVATE cannot detect window switchings which occur between where focus are held by other windows in other app.
                // This msg can detect it.
                case 0x0086:
                    {
                        // Default processing runs with fixed arguments and its result is returned.
                        // wParam 1 means the window became active; any other value means inactive.
                        // Both events carry null args.
                        RetHandled = DefWindowProc(hwnd, 0x0086, new IntPtr(1), new IntPtr(-1));

                        if (wParam == (IntPtr)1) { WindowFocused?.Invoke(this, null); }
                        else { WindowUnfocused?.Invoke(this, null); }
                        break;
                    }

                // WM_HOTKEY
                case 0x0312:
                    {
                        if (wParam.ToInt32() == HOTKEY_ID)
                        {
                            // The high word of lParam carries the virtual-key code, e.g. lParam
                            // 0x00410002 gives 0x41. The event fires only for the booked key while
                            // the window is active, but any message with this id is marked
                            // handled.
                            if (((lParam.ToInt32() >> 16) & 0xffff) == _vk && _Window.IsActive) { HotKeyPressed?.Invoke(this, null); }

                            handled = true;
                        }
                        break;
                    }
            }
            return RetHandled;
        }
    }
}
