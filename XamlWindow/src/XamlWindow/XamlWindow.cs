/*
 * Provides three helpers for a WPF updater window. ContextMenuExtension builds a native Win32
 * popup menu for one window and shows it at a point. When an item is chosen, its id is sent back
 * as WM_SYSCOMMAND, and a window hook runs the matching Action. DecodeString turns template text
 * holding "{{key}}" tokens into TextBlock inlines, such as hyperlinks and version or progress
 * values read from a FirmwareUpdate. DriverHandlings looks through SetupAPI for a USB device
 * interface with fixed vendor and product ids; if none is found, it runs a driver installer picked
 * by Windows version and bitness.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Documents;
using System.Diagnostics;
using IxvoTia;
using IxvoTia.Properties;
using DFULibrary;
using WpfAnimatedGif;
namespace XamlWindow
{
    #region Class for Additional Right-clicked Menu
    /// <summary>
    /// Wraps a native popup menu tied to one WPF window. Commands get ids 1, 2, 3 in the order
    /// AddCommand is called, and the Action list keeps that same order, so an id maps to index id -
    /// 1. Creating the menu and installing the message hook both wait for the window's Loaded
    /// event, so commands added before then are queued and appended at that point.
    /// </summary>
    public class ContextMenuExtension
    {
        /// <summary>
        /// Chosen menu ids are sent back to the window as this message, where WndProc picks them
        /// up.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        /// <summary>
        /// MF_STRING and MF_ENABLED are both zero, so passing either one as flags means a plain,
        /// enabled text item.
        /// </summary>
        private const int MF_STRING = 0x00000000;
        private const int MF_SEPARATOR = 0x00000800;
        private const int MF_ENABLED = 0x00000000;
        private const int MF_GRAYED = 0x00000001;

        /// <summary>
        /// Add Menu
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DestroyMenu(IntPtr hMenu);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EnableMenuItem(IntPtr hMenu, int uIDEnableItem, int uEnable);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int TrackPopupMenu(IntPtr hMenu, uint uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr prcRect);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool DrawMenuBar(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        /// <summary>
        /// Field order matches the Win32 RECT that GetWindowRect fills with screen coordinates.
        /// </summary>
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Holds a command added before the window loaded, so OnWindowLoaded can append it later
        /// with the id it was already given.
        /// </summary>
        private class CommandInfo
        {
            public int Id { get; set; }
            public string Text { get; set; }
            public Action Action { get; set; }
            public bool Separator { get; set; }
        }
        private Window _Window;
        /// <summary>
        /// Native menu handle; it is zero until OnWindowLoaded runs and is released by Destroy.
        /// </summary>
        private IntPtr _HandleCustomMenu;
        /// <summary>
        /// Actions in the order their commands were added, so the index is id - 1.
        /// </summary>
        private List<Action> _Actions = new List<Action>();
        /// <summary>
        /// Highest id handed out so far, which is also the number of commands; WndProc ignores ids
        /// above it.
        /// </summary>
        private int _LastId;
        /// <summary>
        /// Null when nothing is queued, and set back to null once OnWindowLoaded empties the queue.
        /// </summary>
        private List<CommandInfo> _PendingCommands;

        public ContextMenuExtension(Window window)
        {
            this._Window = window;

            // A window that has already loaded will not raise Loaded again for this object, so
            // setup runs at once.
            if (this._Window.IsLoaded)
            {
                this.OnWindowLoaded(null, null);
            }
            else
            {
                this._Window.Loaded += this.OnWindowLoaded;
            }
        }

        /// <summary>
        /// Unhooks from the window and frees the native menu, returning the result of DestroyMenu
        /// for the stored handle.
        /// </summary>
        public bool Destroy()
        {
            if (this._Window != null)
            {
                this._Window.Loaded -= this.OnWindowLoaded;
            }

            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this._Window);

            // The hook lives on the HwndSource; if the window has no source, there is no hook to
            // remove.
            HwndSource src = PresentationSource.FromVisual(this._Window) as HwndSource;

            if (src != null)
            {
                src.RemoveHook(this.WndProc);
            }

            return DestroyMenu(this._HandleCustomMenu);
        }

        /// <summary>
        /// left and top are offsets from the window's top-left corner and are added to its screen
        /// rectangle; the int casts drop fractions. A window at (100, 200) with a request at (10.7,
        /// 20.2) opens the menu at screen (110, 220).
        /// </summary>
        public void OnPopupRequest(double left, double top)
        {
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this._Window);
            IntPtr windowHandle = windowInteropHelper.EnsureHandle();
            RECT rect;
            GetWindowRect(windowHandle, out rect);
            int commandId = TrackPopupMenu(this._HandleCustomMenu, 0x0100u, rect.left + (int)left, rect.top + (int)top, 0, windowHandle, IntPtr.Zero);
            // A positive result is taken as the id of the chosen item; any other value means
            // nothing was picked and nothing happens.
            if (commandId > 0)
            {
                // Sending the id as WM_SYSCOMMAND routes it through the hook in WndProc, which
                // runs the matching action.
                SendMessage(windowHandle, WM_SYSCOMMAND, new IntPtr(commandId), IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns nothing, so callers work out ids for DisableCommand and EnableCommand by
        /// counting: the first command added is id 1. The id is taken before the loaded check so
        /// queued and direct commands share one numbering.
        /// </summary>
        public void AddCommand(string text, Action action, bool separatorBeforeCommand)
        {
            int id = ++this._LastId;

            if (!this._Window.IsLoaded)
            {
                if (this._PendingCommands == null)
                {
                    this._PendingCommands = new List<CommandInfo>();
                }
                this._PendingCommands.Add(new CommandInfo() { Id = id, Text = text, Action = action, Separator = separatorBeforeCommand });
            }
            else
            {
                // A separator is appended with id 0 and gets no entry in the action list, so it
                // does not shift command ids.
                if (separatorBeforeCommand)
                {
                    AppendMenu(this._HandleCustomMenu, MF_SEPARATOR, 0, ""); // Menu separator
                }
                AppendMenu(this._HandleCustomMenu, MF_STRING, id, text);
            }

            // Added in both branches so that an action's index always matches its id.
            this._Actions.Add(action);
        }

        /// <summary>
        /// id is the command id from AddCommand order, not a menu position, and separators are not
        /// counted. DrawMenuBar is then called for the window so the change is redrawn.
        /// </summary>
        public void DisableCommand(int id)
        {
            EnableMenuItem(this._HandleCustomMenu , id, MF_GRAYED);
            DrawMenuBar(new WindowInteropHelper(this._Window).EnsureHandle());
        }

        public void EnableCommand(int id)
        {
            EnableMenuItem(this._HandleCustomMenu, id, MF_ENABLED);
            DrawMenuBar(new WindowInteropHelper(this._Window).EnsureHandle());
        }

        /// <summary>
        /// Runs once, either from the constructor or from the Loaded event. It installs the hook
        /// first, then creates the menu and appends the queued commands in their original order,
        /// each with its saved separator.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this._Window);
            HwndSource src = PresentationSource.FromVisual(this._Window) as HwndSource;
            if (src != null)
            {
                src.AddHook(this.WndProc);
            }

            this._HandleCustomMenu = CreatePopupMenu();

            if (this._PendingCommands != null)
            {
                foreach (CommandInfo pending in this._PendingCommands)
                {
                    if (pending.Separator)
                    {
                        AppendMenu(this._HandleCustomMenu, MF_SEPARATOR, 0, ""); // Menu separator
                    }
                    AppendMenu(this._HandleCustomMenu, MF_STRING, pending.Id, pending.Text);
                }
                this._PendingCommands = null;
            }
        }

        /// <summary>
        /// Reacts only to WM_SYSCOMMAND with a value from 1 to _LastId, calling the action at index
        /// id - 1; other values fall outside that range and are ignored. handled is left false, so
        /// the message still goes on to normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND && wParam.ToInt64() > 0 && wParam.ToInt64() <= this._LastId)
            {
                this._Actions[wParam.ToInt32() - 1]();
            }

            return IntPtr.Zero;
        }
    }
    #endregion

    #region format tool for updater
    // Outputs strings shown in [PictoCaption].
    public class DecodeString
    {
        /// <summary>
        /// Keys in the text are written as {{key}}; inside a link key, a quote mark both opens and
        /// closes each quoted argument.
        /// </summary>
        private const string WORD_OBJ_STARTER = "{{";
        private const string WORD_OBJ_ENDER = "}}";
        /// <summary>
        /// Prefix match: any key that starts with these characters goes to the link branch.
        /// </summary>
        private const string WORD_PFX_HYPERLINK = "link";
        private const string WORD_CURR_VER = "str_curr_ver";
        private const string WORD_NEW_VER = "str_new_ver";
        private const string WORD_PROGRESS = "int_progress";
        private const string WORD_SUBSTRING_STARTER = "\"";
        private const string WORD_SUBSTRING_ENDER = "\"";

        /// <summary>
        /// Adds inlines to tb, clearing it first when clear is set, and works through str one line
        /// at a time. Text between keys becomes Runs in the given font. Recognised keys become a
        /// hyperlink or a value from fwu, and an unrecognised key is written back out with its
        /// braces. Throws when a "{{" has no closing "}}" later on the same line.
        /// </summary>
        public static void IntoTextBlock(
            string str,
            System.Windows.Controls.TextBlock tb,
            FontFamily fontFamily,
            double fontSize,
            Brush fontColor,
            bool clear = true,
            bool autoFirstLineBold = true,
            FirmwareUpdate fwu = null,
            System.Windows.Controls.TextBlock tb_devlog=null
            )
        {
            int idx;
            int idx2;
            bool firstLineIsBold = false;
            // Bold is done with a separate font face rather than FontWeight, loaded from the
            // application's Assets/Font resources.
            FontFamily FontFamilyBold = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Font/#Roboto Medium");
            // Both Windows and Unix line endings split into lines, and each line is parsed on its
            // own, so a key cannot span lines.
            var lines = str.Replace(System.Environment.NewLine, "\n").Split(new string[] { "\n" }, StringSplitOptions.None);
            String workstr;

            if (clear)
            {
                tb.Inlines.Clear();
            }

            for (int linecnt = 0; linecnt < lines.Length; linecnt++ )
            {
                // Only the first line can be bold, and only when autoFirstLineBold is set.
                if (linecnt == 0)
                {
                    firstLineIsBold = autoFirstLineBold ? true : false;
                }
                else
                {
                    firstLineIsBold = false;
                    // A break goes before every line except the first, so n lines give n - 1
                    // breaks and none at the end.
                    tb.Inlines.Add(new LineBreak()
                    {
                        FontFamily = fontFamily,
                        FontSize = fontSize,
                        Foreground = fontColor
                    });
                }
                workstr = lines[linecnt];

                // Each pass emits the text before the next "{{", handles one key, then carries on
                // with what follows its "}}". For "v{{str_new_ver}} ok", this emits Run "v" and
                // the file version; the Run " ok" is added after the loop.
                while ((idx = workstr.IndexOf(WORD_OBJ_STARTER)) >= 0 )
                {
                    // Process normal character
                    tb.Inlines.Add(new Run(workstr.Substring(0, idx))
                    {
                        FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                        FontSize = fontSize,
                        Foreground = fontColor
                    });

                    // Process String
                    String afterStarter = workstr.Substring(idx + WORD_OBJ_STARTER.Length);
                    // Searches only after the opener, so a "}}" earlier in the line is never
                    // matched.
                    idx2 = afterStarter.IndexOf(WORD_OBJ_ENDER);
                    if (idx2 < 0)
                    {
                        // may cause something wrong.
                        throw new Exception("Bad string format of Textlist");
                    }
                    String key = afterStarter.Substring(0, idx2);
                    // Stays true when a key is unknown or a link key does not parse; the key is
                    // then written out as text.
                    bool isItNotKeyword = true;

                    if (key.Substring(0, WORD_PFX_HYPERLINK.Length) == WORD_PFX_HYPERLINK)
                    {
                        String linkAlias = "";
                        String linkPath = "";
                        // Needs at least one separator character plus one argument character after
                        // "link".
                        if (key.Length - WORD_PFX_HYPERLINK.Length >= 2)
                        {
                            // Skips one separator character after "link", so "link default" leaves
                            // "default".
                            String linkArgument = key.Substring((WORD_PFX_HYPERLINK.Length+1));
                            // Takes the site name and address from the application resources.
                            if (linkArgument == "default")
                            {
                                isItNotKeyword = false;
                                linkAlias = IxvoTia.Properties.Resources.DefaultWebSiteAlias;
                                linkPath = IxvoTia.Properties.Resources.DefaultWebSiteUriPath;
                            }
                            else if (linkArgument.Substring(0, WORD_SUBSTRING_STARTER.Length) == WORD_SUBSTRING_STARTER)
                            {
                                // The rest must be "P", where the path is also the link text, or
                                // "P" "A", a path followed by display text.
                                linkArgument = linkArgument.Substring(WORD_SUBSTRING_STARTER.Length);
                                if ((idx2 = linkArgument.IndexOf(WORD_SUBSTRING_ENDER)) >= 0)
                                {
                                    String pathText = linkArgument.Substring(0, idx2);
                                    // When the first quoted string ends the argument, the path is
                                    // also shown as the link text.
                                    if (linkArgument.Length == idx2 + WORD_SUBSTRING_ENDER.Length)
                                    {
                                        isItNotKeyword = false;
                                        linkAlias = pathText;
                                        linkPath = pathText;
                                    }
                                    else
                                    {
                                        // Skips the closing quote plus one separator character.
                                        // Tracing key link "P" "A": the argument is "P" "A", which
                                        // becomes P" "A" once the opening quote is removed; idx2
                                        // is 1, and this step leaves "A".
                                        linkArgument = linkArgument.Substring(idx2 + WORD_SUBSTRING_ENDER.Length+1);
                                        if (linkArgument.Substring(0, WORD_SUBSTRING_STARTER.Length) == WORD_SUBSTRING_STARTER)
                                        {
                                            linkArgument = linkArgument.Substring(WORD_SUBSTRING_STARTER.Length);
                                            if ((idx2 = linkArgument.IndexOf(WORD_SUBSTRING_ENDER)) >= 0)
                                            {
                                                String aliasText = linkArgument.Substring(0, idx2);
                                                // The second quoted string must end the argument
                                                // exactly; anything after it leaves the key
                                                // unrecognised.
                                                if (linkArgument.Length == idx2 + WORD_SUBSTRING_ENDER.Length)
                                                {
                                                    isItNotKeyword = false;
                                                    linkAlias = aliasText;
                                                    linkPath = pathText;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Builds the link only when one of the forms parsed; linkPath goes through
                        // the Uri constructor.
                        if (!isItNotKeyword)
                        {
                            Hyperlink hyperLink = new Hyperlink { NavigateUri = new Uri(linkPath) };
                            // Clicking the link passes its address to Process.Start.
                            hyperLink.RequestNavigate += (s, e) => { Process.Start(e.Uri.ToString()); };
                            hyperLink.Inlines.Add(new Run(linkAlias)
                            {
                                TextDecorations = TextDecorations.Underline,
                                FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                                FontSize = fontSize,
                                Foreground = new SolidColorBrush(Colors.LightBlue)
                            });
                            tb.Inlines.Add(hyperLink);
                        }
                    }
                    else if (key == WORD_CURR_VER)
                    {
                        // The key counts as recognised even without fwu, so when fwu is null it
                        // produces no output rather than literal text.
                        isItNotKeyword = false;
                        if (fwu != null)
                        {
                            tb.Inlines.Add(new Run(fwu.GetDeviceVersion())
                            {
                                FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                                FontSize = fontSize,
                                Foreground = fontColor
                            });
                        }
                    }
                    else if (key == WORD_NEW_VER)
                    {
                        isItNotKeyword = false;
                        if (fwu != null)
                        {
                            tb.Inlines.Add(new Run(fwu.GetFileVersion())
                            {
                                FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                                FontSize = fontSize,
                                Foreground = fontColor
                            });
                        }
                    }
                    else if (key == WORD_PROGRESS)
                    {
                        isItNotKeyword = false;
                        if (fwu != null)
                        {
                            tb.Inlines.Add(new Run(fwu.GetProgress().ToString())
                            {
                                FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                                FontSize = fontSize,
                                Foreground = fontColor
                            });
                        }
                    }

                    // plain text
                    if (isItNotKeyword)
                    {
                        // Rebuilds the original token from the key, braces included.
                        tb.Inlines.Add(new Run(WORD_OBJ_STARTER + key + WORD_OBJ_ENDER)
                        {
                            FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                            FontSize = fontSize,
                            Foreground = fontColor
                        });
                    }

                    // The link branch reuses idx2 for quote positions, so the rest of the line is
                    // found from the key's length, which ends at the closing "}}".
                    workstr = afterStarter.Substring(key.Length + WORD_OBJ_ENDER.Length);
                }
                // The tail after the last key is always added, even when empty, so an empty line
                // still gets a Run.
                tb.Inlines.Add(new Run(workstr)
                {
                    FontFamily = (firstLineIsBold == true) ? FontFamilyBold : fontFamily,
                    FontSize = fontSize,
                    Foreground = fontColor
                });
            }
        }

        /// <summary>
        /// The form the About window calls: the text is appended (AddMode true clears first),
        /// isBold sets the bold first line, isItalic slants what is added, and Addon fills the
        /// version and progress keys.
        /// </summary>
        public static void IntoTextBlock(string encodedString, System.Windows.Controls.TextBlock targetTextBlock, FontFamily fontFamily, double fontSize, Brush fontColor,
            bool isItalic, bool isBold, FirmwareUpdate Addon, bool? AddMode)
        {
            // When AddMode is not true, existing inlines are kept and their count marks where the
            // new ones begin; when it is true the block is cleared, so every inline is new. A
            // block holding 3 inlines with AddMode false gets italics from index 3 onward.
            int firstAdded = (AddMode == true) ? 0 : targetTextBlock.Inlines.Count;
            // A null AddMode counts as false, so the text is appended.
            IntoTextBlock(encodedString, targetTextBlock, fontFamily, fontSize, fontColor, AddMode == true, isBold, Addon);
            if (isItalic)
                foreach (Inline inline in System.Linq.Enumerable.Skip(targetTextBlock.Inlines, firstAdded))
                    inline.FontStyle = FontStyles.Italic;
        }
    }
    #endregion

    #region Driver Handler for Updater
    /// <summary>
    /// Static helpers that look for one USB device interface through the Win32Usb base and, when
    /// none is found, run a driver installer matched to the Windows version.
    /// </summary>
    public class DriverHandlings:Win32Usb
    {
        /// <summary>
        /// If no driver is installed, show a message and start the driver installer.
        /// </summary>
        public static void DriverCheck()
        {
            // Dispatcher.Invoke blocks until the message box is closed, so the installer starts
            // only after the user clicks OK, even when this runs on a worker thread.
            if (!IsDriverInstalled())
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show(
                        Resources.DriverInstallRequiredMsgboxContents,
                        Resources.DriverInstallRequiredMsgboxTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }));
                InstallDriverFromDPINST();
            }
        }

        /// <summary>
        /// Check whether driver was already installed or not.
        /// </summary>
        public static Boolean IsDriverInstalled()
        {
            // These ids are matched in the device path as lowercase hex, zero-padded to four
            // digits by the format used below.
            const uint productId = 0xdf11;
            const uint vendorId = 0x483;
            // Interface class passed to SetupDiGetClassDevs; the DIGCF_DEVICEINTERFACE flag makes
            // it an interface class rather than a setup class.
            Guid guid = new Guid("3fe809ab-fb91-4cb5-a643-69670d52366e");
            IntPtr handle = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, (uint)DIGCF.DIGCF_DEVICEINTERFACE);
            try
            {
                UInt32 requiredSize = 0;
                Int32 idx = 0;
                DeviceInterfaceData iface = new DeviceInterfaceData();
                // SetupAPI requires the Size field to be set before the call.
                iface.Size = Marshal.SizeOf(iface);
                DeviceInterfaceDetailData detail = new DeviceInterfaceDetailData();
                // idx++ walks the interfaces from index 0 until the enumeration call fails.
                while (SetupDiEnumDeviceInterfaces(handle, 0, ref guid, (uint)idx++, ref iface))
                {
                    // This first call passes no buffer and only learns requiredSize. It returns
                    // false when used as a size query, so the real query sits inside this branch.
                    if (!SetupDiGetDeviceInterfaceDetail(handle, ref iface, Handles.Zero, 0, ref requiredSize, Handles.Zero))
                    {
                        // Size must hold the native header size for the process bitness, not the
                        // managed struct size.
                        if(IntPtr.Size == 4)
                        {
                            detail.Size = 5;
                        }
                        else if (IntPtr.Size == 8)
                        {
                            detail.Size = 8;
                        }
                        else
                        {
                            throw new Exception("OS is neither 32 nor 64 bits!");
                        }
                        // Stops if the fixed-size managed struct is smaller than the buffer the
                        // API asked for.
                        if (Marshal.SizeOf(detail) < requiredSize)
                        {
                            throw new Exception("'DeviceInterfaceDetailData' struct size is too small");
                        }
                        if (SetupDiGetDeviceInterfaceDetail(handle, ref iface, ref detail, requiredSize, ref requiredSize, Handles.Zero))
                        {
                            String devicePath = detail.DevicePath;
                            // With the ids above this builds "vid_0483&pid_df11", and IndexOf
                            // compares case-sensitively.
                            String targetdevice = String.Format("vid_{0:x4}&pid_{1:x4}", vendorId, productId);
                            if (devicePath.IndexOf(targetdevice) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                // The loop ends when enumeration fails, and ERROR_NO_MORE_ITEMS then just means
                // every interface was checked without a match.
                Int32 lastError = Marshal.GetLastWin32Error();
                if (lastError != Win32ErrorCode.NO_ERROR 
                    && lastError != Win32ErrorCode.ERROR_NO_MORE_ITEMS
                    )
                {
                    if (lastError == Win32ErrorCode.ERROR_INVALID_USER_BUFFER)
                    {
                        throw new Exception("Size member of hInfoSet is not set correctly (5 for 32bit or 8 for 64bit)");
                    }
                    else
                    {
                        throw new Exception("SetupDiEnumDriverInfo returned error " + Marshal.GetLastWin32Error());
                    }
                }
                return false;
            }
            catch
            {
                // Any exception, including the ones thrown above, is reported as not installed,
                // which makes DriverCheck start the installer.
                return false;
            }
            finally
            {
                // Frees the device list on every path, including the early return of true.
                SetupDiDestroyDeviceInfoList(handle);
            }
        }

        /// <summary>
        /// NotSupported also covers version 6.0, non-NT platforms and any version not listed.
        /// </summary>
        enum OsVer 
        {
            Win10,
            Win8_1,
            Win8,
            Win7,
            NotSupported
        }

        enum OsArch 
        {
            x86,
            x64
        }

        /// <summary>
        /// Get current operating system archtecture.
        /// </summary>
        static void GetOsSpec(out OsVer osVer, out OsArch osArch)
        {
            // Stays NotSupported unless one of the cases below matches.
            osVer = OsVer.NotSupported;
            // Reports the bitness of the OS, not of the process, so a 32-bit process on 64-bit
            // Windows picks the amd64 installer.
            osArch = Environment.Is64BitOperatingSystem ? OsArch.x64 : OsArch.x86;

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Major 10 maps to Win10; major 6 with minor 1, 2 or 3 maps to Win7, Win8 and
                // Win8_1.
                switch (Environment.OSVersion.Version.Major)
                {
                    case 10:
                        {
                            osVer = OsVer.Win10;
                            break;
                        }

                    case 6:
                        {
                            switch (Environment.OSVersion.Version.Minor)
                            {
                                case 0:
                                    break;

                                case 1:
                                    {
                                        osVer = OsVer.Win7;
                                        break;
                                    }

                                case 2:
                                    {
                                        osVer = OsVer.Win8;
                                        break;
                                    }

                                case 3:
                                    {
                                        osVer = OsVer.Win8_1;
                                        break;
                                    }

                                default:
                                    // strange environment
                                    break;
                            }
                            break;
                        }

                    default:
                    {
                        break;
                    }

                }
            }
        }
        /// <summary>
        /// Driver install function
        /// </summary>
        public static Boolean InstallDriverFromDPINST()
        {
            // Returns true once the installer process has exited, whatever its exit code. Returns
            // false when the OS is unsupported or the process cannot start, each time after
            // showing a message box.
            String DriverInstaller = null;
            try
            {
                OsVer osVer;
                OsArch osArch;

                GetOsSpec(out osVer, out osArch);
                switch (osVer)
                {
                    case OsVer.Win7:
                        {
                            DriverInstaller = osArch == OsArch.x64 ? ".\\Driver\\Win7\\x64\\dpinst_amd64.exe" : ".\\Driver\\Win7\\x86\\dpinst_x86.exe";
                            break;
                        }

                    case OsVer.Win8:
                        {
                            DriverInstaller = osArch == OsArch.x64 ? ".\\Driver\\Win8\\x64\\dpinst_amd64.exe" : ".\\Driver\\Win8\\x86\\dpinst_x86.exe";
                            break;
                        }

                    case OsVer.Win8_1:
                        {
                            DriverInstaller = osArch == OsArch.x64 ? ".\\Driver\\Win8.1\\x64\\dpinst_amd64.exe" : ".\\Driver\\Win8.1\\x86\\dpinst_x86.exe";
                            break;
                        }

                    case OsVer.Win10:
                        {
                            // Windows 10 keeps both installers in one folder, while the other
                            // versions use x64 and x86 subfolders; all paths are relative.
                            DriverInstaller = osArch == OsArch.x64 ? ".\\Driver\\Win10\\dpinst_amd64.exe" : ".\\Driver\\Win10\\dpinst_x86.exe";
                            break;
                        }

                    default:
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() => {
                                MessageBox.Show(
                                    Resources.OSNotSupportedMsgboxContents,
                                    Resources.OSNotSupportedMsgboxTitle,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                            }));
                            return false;
                        }
                }

                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(DriverInstaller, "/q /f");
                    p.Start();
                    // Blocks the calling thread until the installer exits.
                    p.WaitForExit();
                    p.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Error code 2 when starting the process means no file was found at the chosen
                // path; other failures show the exception text.
                if (ex is System.ComponentModel.Win32Exception
                    && (ex as System.ComponentModel.Win32Exception).NativeErrorCode == 2 // 0x02 = ERROR_FILE_NOT_FOUND
                    )
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(
                            Resources.DriverInstallProgramMissingMsgboxContents,
                            Resources.DriverInstallProgramMissingMsgboxTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(
                            Resources.DriverInstallFailedMsgboxContents1stline + Environment.NewLine + ex.Message,
                            Resources.DriverInstallFailedMsgboxTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// An instance method, unlike the others here; it returns true when the current Windows
        /// identity is in the built-in Administrators role.
        /// </summary>
        public Boolean IsAdmin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    #endregion
}
