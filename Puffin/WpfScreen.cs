/*
 * A display as WPF sees it: the working area in device-independent units, as windows are placed
 * with it, and the bounds in device pixels, over System.Windows.Forms.Screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Puffin
{
    public class WpfScreen
    {
        private readonly Screen m_screen;

        private WpfScreen(Screen screen)
        {
            m_screen = screen;
        }

        public static IEnumerable<WpfScreen> AllScreens()
        {
            return Screen.AllScreens.Select(screen => new WpfScreen(screen));
        }

        public static WpfScreen GetScreenFrom(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            return new WpfScreen(Screen.FromHandle(hwnd));
        }

        public Rect DeviceBounds
        {
            get
            {
                var bounds = m_screen.Bounds;
                return new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            }
        }

        public Rect WorkingArea
        {
            get
            {
                var area = m_screen.WorkingArea;
                using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    // 96 DPI is one device pixel per unit, so 144 DPI gives 1.5 pixels a unit.
                    double scaleX = graphics.DpiX / 96.0;
                    double scaleY = graphics.DpiY / 96.0;
                    return new Rect(area.Left / scaleX, area.Top / scaleY, area.Width / scaleX, area.Height / scaleY);
                }
            }
        }
    }
}
