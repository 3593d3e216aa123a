/*
 * Hosts a React Native page inside a WPF window, either as a top-level window or as a popup, and
 * reports the window's lifecycle and key presses as events tagged with an integer window id. The
 * static factories build a host and run the matching init path. Each path creates the native
 * window, places a Frame holding a SharedReactPage in it, and calls OnCreate with the command-line
 * arguments and the initial props. The SharedReactPage is built from the main window's
 * AppReactPage instance manager. Handlers wired during init turn closing, state, size, activation
 * and filtered key presses into WindowHostEventArgs notifications. Popups end through
 * ClosePopupWindow, which raises WindowHostEnd with an optional result and then, on the
 * dispatcher, disposes the page and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Windows.Input;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace Puffin
{
    /// <summary>
    /// Each instance owns one native window and one SharedReactPage, and the private constructor
    /// means instances come only from CreateWindow or CreatePopupWindow.
    /// </summary>
    public class WindowHost
    {
        private string m_title;
        private Rect m_windowRect;
        private string m_component;
        private JObject m_initProps;
        private CreateFlags m_flags;

        /// <summary>
        /// Set to true only by InitPopupWindow, and copied into every WindowHostEventArgs so
        /// listeners can tell popups from top-level windows.
        /// </summary>
        private bool m_isPopup;

        private int m_windowId;

        private Window m_window;
        private SharedReactPage m_reactPage;

        /// <summary>
        /// Each entry may hold the keys "ctrl", "alt", "shift", "char", "code" and "consume". While
        /// this is null, no key press is matched and WindowKeyDown is never raised.
        /// </summary>
        private List<Dictionary<string, object>> m_keyDownFilter;

        /// <summary>
        /// Values combine bitwise, so Dialog | HideTitleBar is 0x03 and each flag is tested with a
        /// mask.
        /// </summary>
        [Flags]
        public enum CreateFlags
        {
            None = 0,
            Dialog = 0x01,
            HideTitleBar = 0x02,
            HideWindow = 0x04
        };

        /// <summary>
        /// CreatePopupWindow maps Dialog to CreateFlags.Dialog and Plane to CreateFlags.None.
        /// </summary>
        public enum Style
        {
            Plane,
            Dialog
        };

        private WindowHost(int windowId)
        {
            m_windowId = windowId;
            m_isPopup = false;
        }

        /// <summary>
        /// On return the window is already shown, unless HideWindow was given. In that case it
        /// stays hidden, with its final size and position already set.
        /// </summary>
        public static WindowHost CreateWindow(int windowId, string title, Rect windowRect, string component, JObject initProps, CreateFlags flags)
        {
            var windowHost = new WindowHost(windowId);
            windowHost.InitWindow(title, windowRect, component, initProps, flags);
            return windowHost;
        }

        /// <summary>
        /// Only the Dialog flag can reach a popup through Style; HideTitleBar and HideWindow are
        /// never set on this path.
        /// </summary>
        public static WindowHost CreatePopupWindow(int windowId, Window parentWindow, string title, Rect windowRect, string component, JObject initProps, Style style = Style.Plane)
        {
            var flags = CreateFlags.None;
            if (style == Style.Dialog) flags |= CreateFlags.Dialog;

            var windowHost = new WindowHost(windowId);
            windowHost.InitPopupWindow(parentWindow, title, windowRect, component, initProps, flags);
            return windowHost;
        }

        /// <summary>
        /// Lets the caller finish a popup with a result, which listeners receive as EndResult on
        /// WindowHostEnd.
        /// </summary>
        public void EndPopupWindow(JObject result)
        {
            ClosePopupWindow(result);
        }

        /// <summary>
        /// The list reference is stored as given, so later edits to the caller's list change which
        /// keys match.
        /// </summary>
        public void setKeyDownFilter(List<Dictionary<string, object>> keyDownFilter)
        {
            m_keyDownFilter = keyDownFilter;
        }

        public event EventHandler<WindowHostEventArgs> WindowHostEnd;
        public event EventHandler<WindowHostEventArgs> WindowStateChanged;
        public event EventHandler<WindowHostEventArgs> WindowActivated;
        public event EventHandler<KeyEventArgs> WindowKeyDown;
        public event EventHandler<WindowHostEventArgs> WindowSizeChanged;

        /// <summary>
        /// This window can be passed as parentWindow to CreatePopupWindow to position a popup
        /// relative to it.
        /// </summary>
        public Window NativeWindow
        {
            get
            {
                return m_window;
            }
        }

        /// <summary>
        /// Releases the React page; both close paths call this before the window goes away.
        /// </summary>
        private void Dispose()
        {
            m_reactPage.DisposeAsync();
        }

        // 组件名称

        public string ComponentName
        {
            get
            {
                return m_component;
            }
        }

        // 对话框标志

        private bool IsDialog
        {
            get
            {
                return (m_flags & CreateFlags.Dialog) == CreateFlags.Dialog;
            }
        }

        // 初始化窗口

        private void InitWindow(string title, Rect windowRect, string component, JObject initProps, CreateFlags flags)
        {
            // 保存参数

            m_title = title;
            // The saved rect is read again after Show on the HideWindow path to apply the real
            // size and position.
            m_windowRect = windowRect;
            m_component = component;
            m_initProps = initProps;
            m_flags = flags;

            // 是否隐藏窗口

            bool isHideWindow = (flags & CreateFlags.HideWindow) == CreateFlags.HideWindow;

            // 创建原生窗口

            bool isCustomTitleBar = (flags & CreateFlags.HideTitleBar) == CreateFlags.HideTitleBar;

            // With HideWindow the window starts borderless and is not activated when shown.
            m_window = new AppWindow()
            {
                Owner = null,
                Title = title,
                ShowActivated = !isHideWindow,
                ShowInTaskbar = true,
                WindowStyle = isHideWindow ? WindowStyle.None : WindowStyle.SingleBorderWindow,
                CustomTitleBar = isCustomTitleBar
            };

            if (isHideWindow)
            {
                // 无窗口：初始为零大小隐藏到屏幕外
                // 设置 ShowActivated 属性不能保证窗口隐藏时不会被激活
                m_window.Width = 0;
                m_window.Height = 0;
                m_window.Left = -100000.0; // 避免在前面全屏的窗口调用它时闪烁所以改成 -100000
                m_window.Top = -100000.0; // 避免在前面全屏的窗口调用它时闪烁所以改成 -100000
                m_window.WindowStartupLocation = WindowStartupLocation.Manual;
                // The chrome is attached only on the hidden path; visible windows keep the default
                // frame.
                var chrome = new WindowChrome();
                chrome.GlassFrameThickness = new Thickness(0, 0, 0, 1);
                chrome.ResizeBorderThickness = new Thickness(6);
                chrome.UseAeroCaptionButtons = false;
                WindowChrome.SetWindowChrome(m_window, chrome);
            }
            else
            {
                // A non-positive width or height keeps WPF's default size.
                if (windowRect.Width > 0 && windowRect.Height > 0)
                {
                    m_window.Width = windowRect.Width;
                    m_window.Height = windowRect.Height;
                }
                // A negative Left or Top means no position was given, so the window is centered; a
                // rect of (-1, -1, 800, 600) gives an 800x600 window centered on screen.
                if (windowRect.Left >= 0.0 && windowRect.Top >= 0.0)
                {
                    m_window.Left = windowRect.Left;
                    m_window.Top = windowRect.Top;
                    m_window.WindowStartupLocation = WindowStartupLocation.Manual;
                }
                else
                {
                    m_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }

            // 显示窗口，以便获得 HwndSource 可以让 wpf 开始工作

            m_window.Show();

            // 构建窗口

            if (isHideWindow)
            {
                // 如果是无窗口的，此时还未确定窗口的最终大小，不可以使全屏。
                m_window.Hide();

                // 工作区域
                Rect workingArea = WpfScreen.GetScreenFrom(m_window).WorkingArea;
                // The hidden path applies its size only now, after Show, because the window was
                // shown at zero size offscreen.
                if (m_windowRect.Width > 0 && m_windowRect.Height > 0)
                {
                    m_window.Width = m_windowRect.Width;
                    m_window.Height = m_windowRect.Height;
                }
                else
                {
                    // Without a size the window falls back to 60% by 90% of the working area; a
                    // 1920x1040 working area gives 1152x936.
                    m_window.Width = workingArea.Width * 0.6;
                    m_window.Height = workingArea.Height * 0.9;
                }
                if (m_windowRect.Left >= 0.0 && m_windowRect.Top >= 0.0)
                {
                    m_window.Left = m_windowRect.Left;
                    m_window.Top = m_windowRect.Top;
                }
                else
                {
                    // Centers in the working area: left = 0 + (1920 - 1152) / 2 = 384 and top = 0
                    // + (1040 - 936) / 2 = 52.
                    m_window.Left = workingArea.Left + (workingArea.Width - m_window.Width) / 2;
                    m_window.Top = workingArea.Top + (workingArea.Height - m_window.Height) / 2;
                }

                // 显示之后，将原生窗口改成正常窗口
                m_window.WindowStyle = WindowStyle.SingleBorderWindow; // 这个不能放在 Show 之前，会有个默认大小。
            }

            // 创建内容容器

            // 创建伪界面

            var rn = new Frame();
            // The nesting is Window, then Frame, then SharedReactPage.
            m_window.Content = rn;

            // 获取 app 级的 ReactNativeHost 实例，用以创建伪界面的新 ReactInstanceManager 实例

            var mainWindowFrame = Application.Current.MainWindow.Content as Frame;
            var appReactPage = mainWindowFrame.Content as AppReactPage;

            // 创建子应用视图

            m_reactPage = new SharedReactPage(appReactPage.ReactInstanceManager, component);

            // 设置粉饰的内容

            rn.Content = m_reactPage;

            // 需要启动参数吗？
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();

            // 初始化应用级的 ReactInstanceManager 实例
            m_reactPage.OnCreate(args, initProps);

            // 事件
            m_window.Closing += Window_Closing;
            m_window.StateChanged += Window_WindowStateChanged;
            m_window.PreviewKeyDown += Window_WindowPreviewKeyDown;
            m_window.Activated += Window_WindowActivated;
            m_window.SizeChanged += Window_SizeChanged;
        }

        /// <summary>
        /// Closing is not cancelled here, so the window does close. Listeners get WindowHostEnd
        /// with no result before the page is released.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowHostEnd?.Invoke(this, new WindowHostEventArgs(m_windowId, m_isPopup, null, null));

            // 释放子应用视图
            Dispose();
        }

        private void Window_WindowStateChanged(object sender, EventArgs e)
        {
            WindowStateChanged?.Invoke(this, new WindowHostEventArgs(m_windowId, m_isPopup, null, null));
        }

        /// <summary>
        /// When Alt is held, WPF reports Key.System and puts the real key in SystemKey. The
        /// virtual-key code is therefore taken from the real key, so Alt+F4 compares as F4.
        /// </summary>
        private void Window_WindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (m_keyDownFilter != null)
            {
                var modifier = e.KeyboardDevice.Modifiers;
                bool isCtrlKeyPressed = (modifier & ModifierKeys.Control) == ModifierKeys.Control;
                bool isAltKeyPressed = (modifier & ModifierKeys.Alt) == ModifierKeys.Alt;
                bool isShiftKeyPressed = (modifier & ModifierKeys.Shift) == ModifierKeys.Shift;
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                int virtualKey = KeyInterop.VirtualKeyFromKey(key);

                // Filters are tried in order and the first match wins. A modifier key missing from
                // a filter is not checked. A filter with neither "char" nor "code" matches any key
                // whose listed modifiers agree. For example, {ctrl: true, code: 83} matches
                // Ctrl+S, and {ctrl: true, char: 'S'} matches it too, because the character code
                // 83 is compared with the virtual key.
                foreach (var filter in m_keyDownFilter)
                {
                    // 检查修饰键
                    if ((filter.ContainsKey("ctrl") && Convert.ToBoolean(filter["ctrl"]) != isCtrlKeyPressed)
                        || (filter.ContainsKey("alt") && Convert.ToBoolean(filter["alt"]) != isAltKeyPressed)
                        || (filter.ContainsKey("shift") && Convert.ToBoolean(filter["shift"]) != isShiftKeyPressed))
                    {
                        continue;
                    }

                    // 检查按键

                    if ((filter.ContainsKey("char") && Convert.ToChar(filter["char"]) == virtualKey)
                        || (filter.ContainsKey("code") && Convert.ToInt32(filter["code"]) == virtualKey)
                        || !filter.ContainsKey("char") && !filter.ContainsKey("code"))
                    {
                        // 抑制按键
                        if (filter.ContainsKey("consume") && Convert.ToBoolean(filter["consume"]))
                        {
                            // Marking the preview event handled stops the key from reaching the
                            // controls inside the window.
                            e.Handled = true;
                        }

                        // 触发按键
                        WindowKeyDown?.Invoke(this, e);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Activating a minimized window restores it before listeners are notified.
        /// </summary>
        private void Window_WindowActivated(object sender, EventArgs e)
        {
            // 如果窗口是最小化的，则还原。
            if (m_window.WindowState == WindowState.Minimized)
            {
                m_window.WindowState = WindowState.Normal;
            }

            // 激活事件
            WindowActivated?.Invoke(this, new WindowHostEventArgs(m_windowId, m_isPopup, null, null));
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            WindowSizeChanged?.Invoke(this, new WindowHostEventArgs(m_windowId, m_isPopup, null, null));
        }

        #region 弹出窗口

        /// <summary>
        /// The popup window is created borderless at zero size and is not shown here;
        /// ShowPopupWindow decides how it appears.
        /// </summary>
        private void InitPopupWindow(Window parentWindow, string title, Rect windowRect, string component, JObject initProps, CreateFlags flags)
        {
            // 保存参数

            m_title = title;
            m_windowRect = windowRect;
            m_component = component;
            m_initProps = initProps;
            m_flags = flags;
            m_isPopup = true;

            // 创建原生窗口

            m_window = new Window()
            {
                Owner = null,
                Title = title,
                ShowActivated = false,
                ShowInTaskbar = false,
                Left = 0,
                Top = 0,
                Width = 0,
                Height = 0,
                WindowStartupLocation = WindowStartupLocation.Manual,
                WindowStyle = WindowStyle.None
            };

            // 需要先确保完全隐藏

            m_window.Hide();

            // 创建内容容器

            var rn = new Frame();
            m_window.Content = rn;

            // 获取 app 级的 ReactNativeHost 实例，用以创建伪界面的新 ReactInstanceManager 实例

            var mainWindowFrame = Application.Current.MainWindow.Content as Frame;
            var appReactPage = mainWindowFrame.Content as AppReactPage;
            // This has the same precondition on the main window's Frame and AppReactPage as
            // InitWindow.
            m_reactPage = new SharedReactPage(appReactPage.ReactInstanceManager, component);

            // 设置粉饰的内容

            rn.Content = m_reactPage;

            // 显示弹出视图

            ShowPopupWindow(parentWindow, m_title, m_windowRect, m_initProps, m_flags);

            // 需要启动参数吗？
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();

            // 初始化应用级的 ReactInstanceManager 实例
            m_reactPage.OnCreate(args, initProps);
        }

        /// <summary>
        /// Only Closing, StateChanged and SizeChanged are wired for popups, so WindowActivated and
        /// WindowKeyDown are never raised for them.
        /// </summary>
        private void ShowPopupWindow(Window parentWindow, string title, Rect windowRect, JObject initProps, CreateFlags flags)
        {
            m_title = title;
            m_windowRect = windowRect;
            m_flags = flags;

            // 事件
            m_window.Closing += PopupWindow_Closing;
            m_window.StateChanged += Window_WindowStateChanged;
            m_window.SizeChanged += Window_SizeChanged;

            // 显示

            if (IsDialog)
            {
                m_window.Title = m_title;
                m_window.Width = windowRect.Width;
                m_window.Height = windowRect.Height;
                m_window.WindowStyle = WindowStyle.SingleBorderWindow;
                m_window.ResizeMode = ResizeMode.NoResize;
                m_window.Icon = null;

                if (parentWindow != null)
                {
                    // 居中显示

                    var left = (parentWindow.Width - windowRect.Width) / 2 + parentWindow.Left;
                    var top = (parentWindow.Height - windowRect.Height) / 2 + parentWindow.Top;
                    m_window.Left = left;
                    m_window.Top = top;
                }
                else
                {
                    m_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // 这一行如果不这样调用，会导致窗口显示但是 wpf 不能映射 hwnd 到形象
                // BeginInvoke 回调中是 UI 线程
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    m_window.ShowDialog();
                }));
            }
            else
            {
                m_window.Width = windowRect.Width;
                m_window.Height = windowRect.Height;
                m_window.WindowStyle = WindowStyle.None;
                m_window.ResizeMode = ResizeMode.NoResize;

                if (parentWindow != null)
                {
                    // 显示到指定位置

                    var screenLocation = parentWindow.PointToScreen(m_windowRect.Location);
                    var source = PresentationSource.FromVisual(parentWindow);
                    screenLocation.X = screenLocation.X / source.CompositionTarget.TransformToDevice.M11;
                    screenLocation.Y = screenLocation.Y / source.CompositionTarget.TransformToDevice.M22;
                    m_window.Left = screenLocation.X;
                    m_window.Top = screenLocation.Y;
                }
                else
                {
                    m_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // 显示

                // 弹出式的非对话框应该抢得焦点

                m_window.Show();
                m_window.Activate();

                // 通过监视失去焦点的事件来关闭弹出视图

                m_window.Deactivated += PopupView_Deactivated;
            }
        }

        /// <summary>
        /// ClosePopupWindow also removes this handler, so the second removal has no effect.
        /// </summary>
        private void PopupView_Deactivated(object sender, EventArgs e)
        {
            ClosePopupWindow();

            // 可以退订了

            m_window.Deactivated -= PopupView_Deactivated;
        }

        private void PopupWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window open until the dispatcher callback in ClosePopupWindow
            // performs the real close.
            e.Cancel = true;
            ClosePopupWindow();
        }

        private void ClosePopupWindow(JObject result = null)
        {
            // 关闭会触发失去焦点的事件，先退订，以免再关闭一次
            m_window.Deactivated -= PopupView_Deactivated;

            // 需要抛放事件

            WindowHostEnd?.Invoke(this, new WindowHostEventArgs(m_windowId, m_isPopup, null, result));

            // UI 线程
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The Closing handler is removed first so that the final Close is not cancelled
                // and does not reach ClosePopupWindow again.
                m_window.Closing -= PopupWindow_Closing;
                Dispose();
                m_window.Close();
            }));
        }

        #endregion
    }

    /// <summary>
    /// InitProps is null in every construction shown. EndResult is non-null only when
    /// EndPopupWindow passes a result through ClosePopupWindow.
    /// </summary>
    public sealed class WindowHostEventArgs : EventArgs
    {
        internal WindowHostEventArgs(int windowId, bool isPopup, JObject initProps, JObject endResult)
        {
            this.WindowId = windowId;
            this.IsPopup = isPopup;
            this.InitProps = initProps;
            this.EndResult = endResult;
        }

        public int WindowId { get; }
        public bool IsPopup { get; }
        public JObject InitProps { get; }
        public JObject EndResult { get; }
    }
}
