/*
 * Hosts the app's top-level WPF window and hooks its Win32 message loop to adjust the non-client
 * frame. When CustomTitleBar is on, it zeroes the WindowChrome caption height, and while maximized
 * it trims the client rectangle by a DPI-scaled margin plus room for an auto-hidden taskbar.
 * App-registered hit-test rectangles make areas of the client behave as frame parts. Data sent
 * with WM_COPYDATA is handed to the React "WindowManager" native module to open another window.
 * The hook is attached on Loaded, and the frame is recalculated whenever CustomTitleBar changes
 * once the window exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Newtonsoft.Json.Linq;

namespace Puffin
{
    class AppWindow : Window
    {
        private bool m_customTitleBar = false;
        private bool m_windowCreated = false;

        public AppWindow()
        {
            // Minimum size is in WPF device-independent units, not raw pixels.
            this.MinWidth = CS.AppCommonDefines.kAppWindowMinWidth;
            this.MinHeight = CS.AppCommonDefines.kAppWindowMinHeight;
            this.Loaded += AppWindow_Loaded;
        }

        public bool CustomTitleBar
        {
            get { return m_customTitleBar; }
            set
            {
                if (m_customTitleBar != value)
                {
                    m_customTitleBar = value;

                    // Before the window exists only the field changes; the Loaded handler applies
                    // it later.
                    if (m_windowCreated)
                        NotifyWindowFrameChange(new WindowInteropHelper(this).Handle);
                }
            }
        }

        private void NotifyWindowFrameChange(IntPtr hwnd)
        {
            WindowChrome windowChrome = WindowChrome.GetWindowChrome(this);

            if (windowChrome != null)
            {
                // Zero caption height only when custom; otherwise the system's caption height,
                // WindowChrome's default, is restored.
                windowChrome.CaptionHeight = m_customTitleBar ? 0 : SystemParameters.WindowCaptionHeight;
            }

            WindowsAPI.RECT rect;
            WindowsAPI.GetWindowRect(hwnd, out rect);
            // Same position and size, so only FRAMECHANGED has effect: it makes Windows send
            // WM_NCCALCSIZE again, which lets the maximized trimming in WndProc take effect.
            WindowsAPI.SetWindowPos(hwnd, IntPtr.Zero, rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top, (uint)SWP.FRAMECHANGED);
        }

        private struct NonClientHitTestArea
        {
            public Rect rect;
            public int hitTestCode;
            public NonClientHitTestArea(Rect r, int code)
            {
                rect = r;
                hitTestCode = code;
            }

        }
        /// <summary>
        /// Keyed by caller-chosen ints so an area can be replaced or removed; each rect is in
        /// device-independent units relative to the client area's top-left corner.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, NonClientHitTestArea> m_ncHitTestArea = new System.Collections.Generic.Dictionary<int, NonClientHitTestArea>();
        public void SetNonClientHitTestArea(int key, Rect rect, int hitTestCode)
        {
            // A repeated key overwrites the earlier area.
            m_ncHitTestArea[key] = new NonClientHitTestArea(rect, hitTestCode);
        }

        public void RemoveNonClientHitTestArea(int key)
        {
            // Removing an unknown key does nothing.
            m_ncHitTestArea.Remove(key);
        }

        private void AppWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Attached on Loaded because the window handle exists by then.
            HwndSource pSrc = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            pSrc.AddHook(new HwndSourceHook(WndProc));
            // WM_CREATE has passed before the hook is attached, so a custom title bar set earlier
            // is applied here.
            if (m_customTitleBar)
                NotifyWindowFrameChange(pSrc.Handle);
        }

        public enum TaskbarEdge
        {
            LEFT, TOP, RIGHT, BOTTOM, NONE = -1
        }

        /// <summary>
        /// Returns NONE when the taskbar does not auto-hide, as the work area already leaves room
        /// for it; otherwise classifies the taskbar rectangle from SHAppBarMessage. On a
        /// 1920x1080 screen: (0,0,40,1080) gives LEFT, (0,0,1920,40) gives TOP, (0,1040,1920,1080)
        /// gives BOTTOM because top exceeds left, and (1880,0,1920,1080) falls through to RIGHT.
        /// </summary>
        private TaskbarEdge GetAutoHideTaskbarEdge(IntPtr hwnd)
        {
            WindowsAPI.APPBARDATA data = new WindowsAPI.APPBARDATA();
            data.cbSize = Marshal.SizeOf(data);

            data.hWnd = hwnd;
            if (((int)WindowsAPI.SHAppBarMessage((int)WindowsAPI.TaskbarMsg.ABM_GETSTATE, ref data) & WindowsAPI.ABS_AUTOHIDE) == 0)
                return TaskbarEdge.NONE;
            WindowsAPI.SHAppBarMessage((int)WindowsAPI.TaskbarMsg.ABM_GETTASKBARPOS, ref data);

            if (data.rc.top == data.rc.left && data.rc.bottom > data.rc.right)
                return TaskbarEdge.LEFT;
            else if (data.rc.top == data.rc.left && data.rc.bottom < data.rc.right)
                return TaskbarEdge.TOP;
            else if (data.rc.top > data.rc.left)
                return TaskbarEdge.BOTTOM;
            else
                return TaskbarEdge.RIGHT;
        }

        /// <summary>
        /// Static cache shared by all instances; the scale is only re-read when a different
        /// non-zero handle is passed in.
        /// </summary>
        static IntPtr s_lastScaleHwnd = IntPtr.Zero;
        static double s_lastScaleX = 1.0;
        static double s_lastScaleY = 1.0;
        static void GetDisplayScale(IntPtr hwnd, out double scaleX, out double scaleY)
        {
            if(hwnd != IntPtr.Zero && hwnd != s_lastScaleHwnd)
            { 
                using (var graphics = System.Drawing.Graphics.FromHwnd(hwnd))
                {                    
                    if (graphics != null)
                    {
                        // 96 DPI is scale 1.0, so 144 DPI gives 1.5.
                        s_lastScaleX = graphics.DpiX / 96.0f;
                        s_lastScaleY = graphics.DpiY / 96.0f;
                        s_lastScaleHwnd = hwnd;
                    }
                }
            }

            scaleX = s_lastScaleX;
            scaleY = s_lastScaleY;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch ((WM)msg)
            {
                case WM.CREATE:
                    NotifyWindowFrameChange(hwnd);
                    handled = false;
                    break;
            }

            // Set on every message that reaches the hook, so later CustomTitleBar changes trigger
            // a frame refresh.
            m_windowCreated = true;

            double scaleX, scaleY;
            GetDisplayScale(hwnd, out scaleX, out scaleY);

            // Only for a maximized window with a custom title bar, and only when wParam is 1,
            // meaning rgrc[0] holds the proposed window rectangle.
            if (m_customTitleBar && (WM)msg == WM.NCCALCSIZE && (int)wParam == 1 && WindowsAPI.IsZoomed(hwnd))
            {
                const int borderWidth = 3;
                // At scale 1.5 this is 9 pixels off each side.
                int offset = (int)(6 * scaleX);

                // Resize WM_NCCALCSIZE window clip rectangle
                WindowsAPI.NCCALCSIZE_PARAMS ncc_params = (WindowsAPI.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(lParam, typeof(WindowsAPI.NCCALCSIZE_PARAMS));

                ncc_params.rgrc[0].top += offset;
                ncc_params.rgrc[0].left += offset;
                ncc_params.rgrc[0].right -= offset;
                ncc_params.rgrc[0].bottom -= offset;

                // Take taskbar into consideration
                switch (GetAutoHideTaskbarEdge(hwnd))
                {
                    // The extra margin is truncated: 3 × 1.5 = 4.5 becomes 4 pixels.
                    case TaskbarEdge.LEFT: ncc_params.rgrc[0].left += (int)(borderWidth * scaleX); break;
                    case TaskbarEdge.RIGHT: ncc_params.rgrc[0].right -= (int)(borderWidth * scaleX); break;
                    case TaskbarEdge.TOP: ncc_params.rgrc[0].top += (int)(borderWidth * scaleX); break;
                    case TaskbarEdge.BOTTOM: ncc_params.rgrc[0].bottom -= (int)(borderWidth * scaleX); break;
                }

                // Write back to lParam
                Marshal.StructureToPtr(ncc_params, lParam, false);
                // Returning zero with the rectangle rewritten makes it the client area, skipping
                // default frame handling.
                handled = true;
                return IntPtr.Zero;

            }
            if ((WM)msg == WM.NCHITTEST)
            {
                WindowsAPI.POINT p;
                // lParam carries the cursor's screen position: the low word is x and the high word
                // is y.
                p.x = (short)((long)lParam & 0xFFFF);
                p.y = (short)(((long)lParam & 0xFFFF0000) >> 16);

                WindowsAPI.RECT rcWindow;
                WindowsAPI.GetWindowRect(hwnd, out rcWindow);

                WindowsAPI.RECT rcClient;
                WindowsAPI.GetClientRect(hwnd, out rcClient);

                // Converts the client rectangle to screen coordinates so it shares a space with
                // the cursor.
                WindowsAPI.MapWindowPoints(hwnd, IntPtr.Zero, ref rcClient, 2);

                // Makes the cursor client-relative and converts it to device-independent units: x
                // 400 with client left 100 at scale 1.5 gives 200.
                Point mousePos = new Point((p.x - rcClient.left) / scaleX, (p.y - rcClient.top) / scaleY);
                foreach (var hitTestArea in m_ncHitTestArea)
                {
                    if (hitTestArea.Value.rect.Contains(mousePos))
                    {
                        handled = true;
                        // The first matching area in the dictionary's enumeration wins, and its
                        // code becomes the hit-test result; with no match the message stays
                        // unhandled for default processing.
                        return new IntPtr(hitTestArea.Value.hitTestCode);
                    }
                }
            }
            else if ((WM)msg == WM.COPYDATA)
            {
                WindowsAPI.COPYDATASTRUCT copyData = (WindowsAPI.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(WindowsAPI.COPYDATASTRUCT));
                // Only copy-data tagged REACT_PROPS is acted on; other tags fall through untouched.
                if ((int)copyData.tag == (int)CS.AppCommonDefines.COPYDATASTRUCT_TAG.REACT_PROPS)
                {
                    JObject jsonObject;
                    CS.ReactPropsMarshaller.UnpackCopyDataStruct(ref copyData, out jsonObject);

                    // Each step may be null; any missing link skips window creation silently.
                    var frame = Application.Current?.MainWindow?.Content as System.Windows.Controls.Frame;
                    if (frame != null)
                    {
                        var appPage = frame.Content as AppReactPage;
                        if (appPage != null)
                        {
                            var modules = appPage.ReactInstanceManager?.CurrentReactContext?.ReactInstance?.NativeModules;
                            if (modules != null)
                            {
                                foreach (var m in modules)
                                {
                                    if (m.Name == "WindowManager")
                                    {
                                        var windowManager = m as WindowManager;
                                        // Every module named "WindowManager" receives the call,
                                        // with the unpacked JSON as the new window's data.
                                        windowManager.createWindow("Puffin Browser", 0, 0, 0, 0, "MainWindow", jsonObject, (int)WindowHost.CreateFlags.HideWindow);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Zero with handled left false lets WPF and Windows process the message normally.
            return IntPtr.Zero;
        }
    }
}
