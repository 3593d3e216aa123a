/*
 * Exposes desktop window management to React Native JavaScript: it creates, queries, moves, shows,
 * hides, closes and pops up WPF windows, each wrapped in a WindowHost and stored under an integer
 * id in a static map shared by every module instance. Most methods post their work to the
 * application dispatcher and settle the promise from inside that posted action. getWindowCount,
 * getAnyWindowId and isWindowFactoryInitialized instead answer on the calling thread. Access to
 * the map and the id counter is guarded by one static lock. Creation methods take the next id, add
 * it to the initial props as "windowId", attach this module's handlers to the new host and
 * register it, after which host events are forwarded to JavaScript as device events.
 */
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Puffin
{
    /// <summary>
    /// Native module registered under ModuleName. Its state is static, so window hosts outlive any
    /// single module instance and the React context it was built for.
    /// </summary>
    public class WindowManager : ReactContextNativeModuleBase
    {
        /// <summary>
        /// Returned by Name, so this is the module name JavaScript uses to reach these methods.
        /// </summary>
        public const string ModuleName = "WindowManager";
        /// <summary>
        /// Static lock guarding s_windowHostMap and s_lastWindowId across module instances and
        /// across the dispatcher actions posted by the methods below.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Id of the last window that raised WindowActivated on this instance, or -1 if none has
        /// since the instance was created.
        /// </summary>
        private int m_activatedWindowId = -1;
        /// <summary>
        /// Live hosts by window id. Entries are added by the creation methods and removed only in
        /// WindowHostEnd.
        /// </summary>
        private static readonly Dictionary<int, WindowHost> s_windowHostMap = new Dictionary<int, WindowHost>();
        /// <summary>
        /// Next id to hand out. Every creation method post-increments it, so ids start at 0 and are
        /// never reused, even when creating a popup fails.
        /// </summary>
        private static int s_lastWindowId = 0;
        /// <summary>
        /// Static flag flipped to true by the first isWindowFactoryInitialized call and never
        /// reset.
        /// </summary>
        private static bool s_isWindowFactoryInitialized = false;

        /// <summary>
        /// Because the map is static, hosts created under an earlier React context are still
        /// present, so the new instance subscribes to their events here to keep forwarding them to
        /// the new context.
        /// </summary>
        public WindowManager(ReactContext reactContext) : base(reactContext)
        {
            foreach (WindowHost windowHost in s_windowHostMap.Values)
            {
                AttachWindowHostDelegates(windowHost);
            }
        }

        /// <summary>
        /// Empty finalizer. Handler removal is done in OnReactInstanceDispose and WindowHostEnd,
        /// not here.
        /// </summary>
        ~WindowManager()
        {
        }

        /// <summary>
        /// Unsubscribes from every host so the disposed context stops receiving events. The hosts
        /// stay in the map so the next instance's constructor can reattach them.
        /// </summary>
        public override void OnReactInstanceDispose()
        {
            foreach (WindowHost windowHost in s_windowHostMap.Values)
            {
                DetachWindowHostDelegates(windowHost);
            }
        }

        /// <summary>
        /// When initProps is non-null, the same object is modified and returned rather than copied;
        /// a new JObject is made only for null. Example: {"title":"x"} with id 3 becomes
        /// {"title":"x","windowId":3}. An existing "windowId" key is overwritten.
        /// </summary>
        private JObject addInitPropsWithWindowId(JObject initProps, int windowId)
        {
            JObject new_props = new JObject();
            if (initProps != null)
            {
                new_props= initProps;
            }

            new_props["windowId"] = windowId;

            return new_props;
        }

        /// <summary>
        /// Forwards a state change as onWindowStateChanged, sending the numeric WindowState, which
        /// matches the integers published under Constants.WindowState.
        /// </summary>
        private void WindowStateChanged(Object sender, WindowHostEventArgs e)
        {
            WindowHost host = sender as WindowHost;
            var eventArgs = new JObject
            {
                {"windowId", e.WindowId},
                {"state",(int) host.NativeWindow.WindowState}
            };

            Context.GetJavaScriptModule<RCTDeviceEventEmitter>()
             .emit("onWindowStateChanged", eventArgs);
        }

        /// <summary>
        /// Forwards a key press as onWindowKeyDown. The payload carries no window id.
        /// </summary>
        private void WindowKeyDown(Object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the
            // real key is taken from there.
            Key key = (e.Key == Key.System) ? e.SystemKey : e.Key;
            int keyCode = KeyInterop.VirtualKeyFromKey(key);
            ModifierKeys modifier = e.KeyboardDevice.Modifiers;
            // "char" is the virtual-key code cast to a character. For example, Ctrl+S gives code
            // 83, char "S", ctrl true, alt false and shift false.
            var eventArgs = new JObject
            {
                {"char", Convert.ToString((char)keyCode)},
                {"code", keyCode},
                {"ctrl", (modifier & ModifierKeys.Control) == ModifierKeys.Control},
                {"alt", (modifier & ModifierKeys.Alt) == ModifierKeys.Alt},
                {"shift", (modifier & ModifierKeys.Shift) == ModifierKeys.Shift}
            };
            Context.GetJavaScriptModule<RCTDeviceEventEmitter>()
              .emit("onWindowKeyDown", eventArgs);
        }

        /// <summary>
        /// Sends the rendered ActualWidth and ActualHeight rather than the requested Width and
        /// Height.
        /// </summary>
        private void WindowSizeChanged(Object sender, WindowHostEventArgs e)
        {
            WindowHost host = sender as WindowHost;
            Window window = host.NativeWindow;
            var eventArgs = new JObject
            {
                {"windowId", e.WindowId},
                {"width", window.ActualWidth},
                {"height", window.ActualHeight}
            };

            Context.GetJavaScriptModule<RCTDeviceEventEmitter>()
             .emit("onWindowSizeChanged", eventArgs);
        }

        /// <summary>
        /// Only records the id. getActivatedWindowId reads it later without taking the lock.
        /// </summary>
        private void WindowActivated(Object sender, WindowHostEventArgs e)
        {
            m_activatedWindowId = e.WindowId;
        }

        /// <summary>
        /// Runs when a host ends. It stops listening first, then removes the entry and reports how
        /// many hosts remain.
        /// </summary>
        private void WindowHostEnd(Object sender, WindowHostEventArgs e)
        {
            DetachWindowHostDelegates(sender as WindowHost);
            lock (s_lock)
            {
                // Removal happens before the count is read, so remainWindowCount excludes the
                // window that ended. For example, 3 open windows, one closes, and 2 is sent.
                s_windowHostMap.Remove(e.WindowId);
                
                var eventArgs = new JObject
                {
                    {"windowId", e.WindowId},
                    {"remainWindowCount", s_windowHostMap.Count}
                };

                // The event name starts with an upper-case "O", unlike the other events emitted
                // here.
                Context.GetJavaScriptModule<RCTDeviceEventEmitter>()
                 .emit("OnWindowClosed", eventArgs);
            }
        }

        /// <summary>
        /// Each call adds one subscription per event. Every attach must therefore be matched by
        /// exactly one DetachWindowHostDelegates, or events are forwarded more than once.
        /// </summary>
        private void AttachWindowHostDelegates(WindowHost windowHost)
        {
            windowHost.WindowHostEnd += WindowHostEnd;
            windowHost.WindowStateChanged += WindowStateChanged;
            windowHost.WindowActivated += WindowActivated;
            windowHost.WindowKeyDown += WindowKeyDown;
            windowHost.WindowSizeChanged += WindowSizeChanged;
        }

        /// <summary>
        /// Mirror of AttachWindowHostDelegates, removing the same five handlers.
        /// </summary>
        private void DetachWindowHostDelegates(WindowHost windowHost)
        {
            windowHost.WindowHostEnd -= WindowHostEnd;
            windowHost.WindowStateChanged -= WindowStateChanged;
            windowHost.WindowActivated -= WindowActivated;
            windowHost.WindowKeyDown -= WindowKeyDown;
            windowHost.WindowSizeChanged -= WindowSizeChanged;
        }

        public override string Name
        {
            get
            {
                return ModuleName;
            }
        }

        /// <summary>
        /// Builds the constants JavaScript receives with the module: window states as their integer
        /// values and creation flags as WindowHost.CreateFlags values. createWindow casts its int
        /// flags argument back to CreateFlags.
        /// </summary>
        public override IReadOnlyDictionary<string, object> Constants
        {
            get
            {
                var windowStates = new Dictionary<string, object>()
                {
                    { "Normal",          (int)WindowState.Normal },
                    { "Minimized",       (int)WindowState.Minimized },
                    { "Maximized",       (int)WindowState.Maximized }
                };

                var createWindowFlags = new Dictionary<string, object>()
                {
                    { "None",           WindowHost.CreateFlags.None },
                    { "HideTitleBar",        WindowHost.CreateFlags.HideTitleBar},
                    { "HideWindow",            WindowHost.CreateFlags.HideWindow}
                };
                return new Dictionary<string, object>()
                {
                    { "WindowState",       windowStates },
                    { "CreateWindowFlags",       createWindowFlags },
                };
            }
        }

        #region method
        /// <summary>
        /// Read on the dispatcher thread. It resolves -1 if no window has been activated since this
        /// instance was created.
        /// </summary>
        [ReactMethod]
        public void getActivatedWindowId(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                promise.Resolve(m_activatedWindowId);
            }));
        }

        /// <summary>
        /// Passes the filter list to the host while the lock is still held. An unknown id rejects,
        /// and the early return skips the Resolve.
        /// </summary>
        [ReactMethod]
        public void setKeyDownFilter(int windowId, JArray args, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock (s_lock)
                {
                    // Lookup pattern shared by most methods below: reject and return from the
                    // posted action when the id is unknown, otherwise take the Window under the
                    // lock and use it after releasing the lock.
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    // The JSON array must convert to a list of string-keyed dictionaries, or
                    // ToObject throws inside the dispatcher action.
                    host.setKeyDownFilter(args.ToObject<List<Dictionary<string, object>>>());
                }
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Gives the rectangle to save for later restoring. It is the normal-state bounds when the
        /// window is maximized or minimized, otherwise the current position and size.
        /// </summary>
        [ReactMethod]
        public void getWindowRestoreRect(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {

                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                
                JObject jObject = new JObject();
                // In those two states WPF keeps the normal-state rectangle in RestoreBounds, so
                // that rectangle is reported instead of the current Left/Top/Width/Height.
                if ((window.WindowState == WindowState.Maximized) || (window.WindowState == WindowState.Minimized))
                {
                    Rect restoreRect = window.RestoreBounds;
                    jObject["left"] = restoreRect.Left;
                    jObject["top"] = restoreRect.Top;
                    jObject["width"] = restoreRect.Width;
                    jObject["height"] = restoreRect.Height;
                }
                else
                {
                    jObject["left"] = window.Left;
                    jObject["top"] = window.Top;
                    jObject["width"] = window.Width;
                    jObject["height"] = window.Height;
                }
                promise.Resolve(jObject);
            }));
        }

        /// <summary>
        /// Reports Left, Top, Width and Height as they are, whatever the window state.
        /// </summary>
        [ReactMethod]
        public void getWindowRect(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {

                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                JObject jObject = new JObject();

                jObject["left"] = window.Left;
                jObject["top"] = window.Top;
                jObject["width"] = window.Width;
                jObject["height"] = window.Height;

                promise.Resolve(jObject);
            }));
        }

        /// <summary>
        /// Sets position then size, in the same units getWindowRect reports.
        /// </summary>
        [ReactMethod]
        public void setWindowRect(int windowId, double x, double y, double width, double height, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                window.Left = x;
                window.Top = y;
                window.Width = width;
                window.Height = height;
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Shows a hidden window and resolves null.
        /// </summary>
        [ReactMethod]
        public void showWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                window.Show();
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Brings the window to the foreground through Window.Activate and resolves null.
        /// </summary>
        [ReactMethod]
        public void activateWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                window.Activate();
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Hides the window without closing it. The host stays in the map, so showWindow can bring
        /// it back.
        /// </summary>
        [ReactMethod]
        public void hideWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                window.Hide();
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Resolves the window's current title string.
        /// </summary>
        [ReactMethod]
        public void getWindowTitle(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                promise.Resolve(window.Title);
            }));
        }

        /// <summary>
        /// Sets the window's title and resolves null.
        /// </summary>
        [ReactMethod]
        public void setWindowTitle(int windowId, string title, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                window.Title = title;
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Only AppWindow instances support a custom title bar; any other Window resolves with no
        /// change. Passing true sets CustomTitleBar.
        /// </summary>
        [ReactMethod]
        public void hideWindowTitleBar(int windowId, bool hide, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                if (window is AppWindow)
                {
                    AppWindow appWindow = (window as AppWindow);
                    appWindow.CustomTitleBar = hide;
                }

                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// key names the area so removeNonClientHitTestArea can drop it later. The rectangle is
        /// built from x, y, width and height, and hitTestCode is passed through unchanged. Windows
        /// that are not AppWindow resolve without doing anything.
        /// </summary>
        [ReactMethod]
        public void setNonClientHitTestArea(int windowId, int key, double x, double y, double width, double height, int hitTestCode, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                if (window is AppWindow)
                {
                    AppWindow appWindow = (window as AppWindow);
                    appWindow.SetNonClientHitTestArea(key, new Rect(x, y, width, height), hitTestCode);
                }

                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Drops the area registered under key on an AppWindow. Other windows resolve unchanged.
        /// </summary>
        [ReactMethod]
        public void removeNonClientHitTestArea(int windowId, int key, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                if (window is AppWindow)
                {
                    AppWindow appWindow = (window as AppWindow);
                    appWindow.RemoveNonClientHitTestArea(key);
                }

                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Changes the native window style by reading GWL_STYLE, then writing it back with
        /// WS_SYSMENU cleared or set. Clearing it removes the system menu and the caption buttons
        /// that depend on it.
        /// </summary>
        [ReactMethod]
        public void hideWindowTitleButton(int windowId, bool hide, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                // Needs the Win32 handle of the WPF window, because the style bits live on the
                // native window.
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if(hide)
                {
                    WindowsAPI.SetWindowLong(hwnd, (int)WindowsAPI.GetWindowLongArguments.GWL_STYLE,
                        WindowsAPI.GetWindowLong(hwnd, (int)WindowsAPI.GetWindowLongArguments.GWL_STYLE) &
                        ~WindowsAPI.WS_SYSMENU);
                }
                else
                {
                    WindowsAPI.SetWindowLong(hwnd, (int)WindowsAPI.GetWindowLongArguments.GWL_STYLE,
                        WindowsAPI.GetWindowLong(hwnd, (int)WindowsAPI.GetWindowLongArguments.GWL_STYLE) |
                        WindowsAPI.WS_SYSMENU);
                }
              
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Working area of the screen the window is on, which excludes areas such as the taskbar.
        /// It is returned as left/top/width/height.
        /// </summary>
        [ReactMethod]
        public void getScreenWorkingArea(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                Rect rect = WpfScreen.GetScreenFrom(window).WorkingArea;
                JObject jObject = new JObject();

                jObject["left"] = rect.Left;
                jObject["top"] = rect.Top;
                jObject["width"] = rect.Width;
                jObject["height"] = rect.Height;

                promise.Resolve(jObject);
            }));
        }

        /// <summary>
        /// Uses the application's MainWindow directly, so there is no id lookup and no rejection
        /// path.
        /// </summary>
        [ReactMethod]
        public void getMainWindowScreenWorkingArea(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                var window = Application.Current.MainWindow;
                Rect rect = WpfScreen.GetScreenFrom(window).WorkingArea;
                JObject jObject = new JObject();

                jObject["left"] = rect.Left;
                jObject["top"] = rect.Top;
                jObject["width"] = rect.Width;
                jObject["height"] = rect.Height;

                promise.Resolve(jObject);
            }));
        }

        /// <summary>
        /// One working-area rectangle per screen, in the order WpfScreen.AllScreens returns them.
        /// </summary>
        [ReactMethod]
        public void getAllScreensWorkingArea(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                JArray jArray = new JArray();
                var screens = WpfScreen.AllScreens();
                foreach (var screen in screens)
                {
                    Rect rect = screen.WorkingArea;
                    JObject jObject = new JObject();

                    jObject["left"] = rect.Left;
                    jObject["top"] = rect.Top;
                    jObject["width"] = rect.Width;
                    jObject["height"] = rect.Height;

                    jArray.Add(jObject);
                }
                
                promise.Resolve(jArray);
            }));
        }

        /// <summary>
        /// Same as getAllScreensWorkingArea but uses DeviceBounds, which includes areas the working
        /// area leaves out.
        /// </summary>
        [ReactMethod]
        public void getAllScreensBounds(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                JArray jArray = new JArray();
                var screens = WpfScreen.AllScreens();
                foreach (var screen in screens)
                {
                    Rect rect = screen.DeviceBounds;
                    JObject jObject = new JObject();

                    jObject["left"] = rect.Left;
                    jObject["top"] = rect.Top;
                    jObject["width"] = rect.Width;
                    jObject["height"] = rect.Height;

                    jArray.Add(jObject);
                }

                promise.Resolve(jArray);
            }));
        }

        /// <summary>
        /// The promise is optional; when present it resolves with the new id as soon as the host is
        /// created.
        /// </summary>
        [ReactMethod]
        public void createWindow(string title, double x, double y, double width, double height,
            string rootComponent, JObject initProps, int flags, IPromise promise = null)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Taking the id, creating the host and registering it all happen under one lock,
                // so two concurrent creations cannot share an id. For example, the first call ever
                // gets id 0 and leaves the counter at 1.
                lock (s_lock)
                {
                    int windowId = s_lastWindowId++;
                    JObject new_props = addInitPropsWithWindowId(initProps, windowId);

                    WindowHost windowHost = WindowHost.CreateWindow(windowId, title, new Rect(x, y, width, height),
                            rootComponent, new_props, (WindowHost.CreateFlags) flags);

                    // Handlers are attached before the host is added to the map.
                    AttachWindowHostDelegates(windowHost);

                    s_windowHostMap[windowId] = windowHost;
                    promise?.Resolve(windowId);
                }
            }));
        }
        
        /// <summary>
        /// Creates a window like createWindow but never resolves with its id. The promise resolves
        /// with null only when the window's host ends, so a JavaScript await lasts for the window's
        /// whole life.
        /// </summary>
        [ReactMethod]
        public void createWindowSync(string title, double x, double y, double width, double height,
            string rootComponent, JObject initProps, int flags, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock (s_lock)
                {
                    int windowId = s_lastWindowId++;
                    JObject new_props = addInitPropsWithWindowId(initProps, windowId);

                    WindowHost window = WindowHost.CreateWindow(windowId, title, new Rect(x, y, width, height),
                            rootComponent, new_props, (WindowHost.CreateFlags) flags);

                    AttachWindowHostDelegates(window);

                    // Declared as null first so the lambda can refer to itself and unsubscribe
                    // after resolving once.
                    EventHandler<WindowHostEventArgs> eventHandler = null;

                    eventHandler = (object sender, WindowHostEventArgs args) =>
                    {
                        promise.Resolve(null);
                        window.WindowHostEnd -= eventHandler;
                    };
                    window.WindowHostEnd += eventHandler;

                    s_windowHostMap[windowId] = window;
                }
            }));
        }

        /// <summary>
        /// Has no promise, and an unknown id is ignored. The map entry is not removed here; removal
        /// happens in WindowHostEnd.
        /// </summary>
        [ReactMethod]
        public void closeWindow(int windowId)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (s_windowHostMap.ContainsKey(windowId))
                    {
                        WindowHost host = s_windowHostMap[windowId];
                        window = host.NativeWindow;
                        window?.Close();
                    }
                }
            }));
        }

       
        /// <summary>
        /// state is cast directly to WindowState, so callers should pass values from
        /// Constants.WindowState, for example 2 for Maximized.
        /// </summary>
        [ReactMethod]
        public void setWindowState(int windowId, int state, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                window.WindowState = (WindowState)state;
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Also rejects with the same message when the host exists but has no NativeWindow.
        /// </summary>
        [ReactMethod]
        public void getWindowState(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist"));
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }
                if (window != null)
                    promise.Resolve((int)window.WindowState);
                else
                    promise.Reject(new Exception("Window not exist"));
            }));
        }

        /// <summary>
        /// Opens a borderless popup at the given rectangle with an empty title. The promise
        /// resolves with the result passed to endPopup, or null after cancelPopup.
        /// </summary>
        [ReactMethod]
        public void popupView(int parentWindowId,
            double x, double y, double width, double height,
            string rootComponent, JObject initProps, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock(s_lock)
                {
                    Window parent = null;
                    // An unknown parent id makes the indexer throw. That exception is swallowed,
                    // and the popup is created with a null parent.
                    try
                    {
                        WindowHost host = s_windowHostMap[parentWindowId];
                        parent = host.NativeWindow;
                    }
                    catch (Exception)
                    {
                    }

                    // The id is taken before creation, so if creation returns null this id is
                    // skipped for good.
                    int windowId = s_lastWindowId++;
                    JObject new_props = addInitPropsWithWindowId(initProps, windowId);

                    WindowHost window = WindowHost.CreatePopupWindow(windowId, parent, "",
                              new Rect(x, y, width, height), rootComponent,
                              new_props, WindowHost.Style.Plane);

                    // A null host rejects with a message-less Exception and registers nothing.
                    if (window == null)
                    {
                        promise.Reject(new Exception());
                        return;
                    }

                    AttachWindowHostDelegates(window);

                    EventHandler<WindowHostEventArgs> eventHandler = null;

                    // Resolves with the host's EndResult when the popup ends, then removes itself
                    // so it fires only once.
                    eventHandler = (object sender, WindowHostEventArgs args) =>
                    {
                        promise.Resolve(args.EndResult);
                        window.WindowHostEnd -= eventHandler;
                    };
                    window.WindowHostEnd += eventHandler;

                    s_windowHostMap[windowId] = window;
                }
            }));
        }

        /// <summary>
        /// Opens a titled dialog-style popup. Only the size is given; the rectangle origin is fixed
        /// at 0,0. Parent lookup, failure handling and result delivery work as in popupView.
        /// </summary>
        [ReactMethod]
        public void popupDialog(int parentWindowId, string title,
            double width, double height, string rootComponent,
            JObject initProps, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock(s_lock)
                {
                    Window parent = null;
                    try
                    {
                        WindowHost host = s_windowHostMap[parentWindowId];
                        parent = host.NativeWindow;
                    }
                    catch (Exception)
                    {
                    }

                    int windowId = s_lastWindowId++;
                    JObject new_props = addInitPropsWithWindowId(initProps, windowId);

                    WindowHost window = WindowHost.CreatePopupWindow(windowId, parent, title,
                              new Rect(0, 0, width, height), rootComponent, 
                              new_props, WindowHost.Style.Dialog);

                    if (window == null)
                    {
                        promise.Reject(new Exception());
                        return;
                    }

                    AttachWindowHostDelegates(window);

                    EventHandler<WindowHostEventArgs> eventHandler = null;

                    eventHandler = (object sender, WindowHostEventArgs args) =>
                    {
                        promise.Resolve(args.EndResult);
                        window.WindowHostEnd -= eventHandler;
                    };
                    window.WindowHostEnd += eventHandler;

                    s_windowHostMap[windowId] = window;
                }
            }));
        }

        /// <summary>
        /// TryGetValue leaves host null for an unknown id, so nothing happens then. Otherwise the
        /// popup ends with a null result.
        /// </summary>
        [ReactMethod]
        public void cancelPopup(int windowId)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock (s_lock)
                {
                    WindowHost host;
                    s_windowHostMap.TryGetValue(windowId, out host);
                    host?.EndPopupWindow(null);
                }
            }));
        }

        /// <summary>
        /// Ends the popup with the given result, which resolves the promise held by popupView or
        /// popupDialog. An unknown id throws from the indexer and is swallowed along with any
        /// exception from EndPopupWindow.
        /// </summary>
        [ReactMethod]
        public void endPopup(int windowId, JObject result)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock (s_lock)
                {
                    try
                    {
                        WindowHost host = s_windowHostMap[windowId];
                        host?.EndPopupWindow(result);
                    }
                    catch (Exception)
                    {

                    }
                }
            }));
        }

        /// <summary>
        /// Shuts the application down only when no hosts remain. Otherwise it emits onExit with no
        /// payload and leaves the rest to JavaScript listeners.
        /// </summary>
        [ReactMethod]
        public void exit()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                lock (s_lock)
                {
                    if (s_windowHostMap.Count == 0)
                    {
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        Context.GetJavaScriptModule<RCTDeviceEventEmitter>()
                            .emit("onExit", null);
                    }
                }
            }));
        }

        /// <summary>
        /// Answers on the calling thread; only the lock is taken, not the dispatcher.
        /// </summary>
        [ReactMethod]
        public void getWindowCount(IPromise promise)
        {
            lock (s_lock)
            {
                promise.Resolve(s_windowHostMap.Count);
            }
        }

        /// <summary>
        /// Resolves the previous value before setting it, so the first call in the process gets
        /// false and every later call gets true.
        /// </summary>
        [ReactMethod]
        public void isWindowFactoryInitialized(IPromise promise)
        {
            promise.Resolve(s_isWindowFactoryInitialized);
            if (!s_isWindowFactoryInitialized)
            {
                s_isWindowFactoryInitialized = true;
            }
        }

        /// <summary>
        /// An unknown id resolves false instead of rejecting. A known id is compared by native
        /// handle with the system foreground window.
        /// </summary>
        [ReactMethod]
        public void isForegroundWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Window window = null;
                lock (s_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Resolve(false);
                        return;
                    }

                    WindowHost host = s_windowHostMap[windowId];
                    window = host.NativeWindow;
                }

                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                IntPtr foreground_hwnd = WindowsAPI.GetForegroundWindow();
                promise.Resolve(hwnd == foreground_hwnd);
            }));
        }

        /// <summary>
        /// Finds a live window showing componentName, preferring firstTryWindowId when it matches,
        /// and runs on the calling thread. Example: with hosts {0:"Main", 2:"Settings"}, calling
        /// ("Settings", 0) fails the first check and the scan returns 2.
        /// </summary>
        [ReactMethod]
        public void getAnyWindowId(string componentName, int firstTryWindowId, IPromise promise)
        {
            lock (s_lock)
            {
                // -1 works as the "not found" marker because ids start at 0.
                int windowId = -1;

                if (s_windowHostMap.ContainsKey(firstTryWindowId)
                    && s_windowHostMap[firstTryWindowId].ComponentName == componentName)
                {
                    windowId = firstTryWindowId;
                }

                if (windowId == -1)
                {
                    // Returns the first match in the dictionary's enumeration order.
                    foreach (var id in s_windowHostMap.Keys)
                    {
                        if (s_windowHostMap[id].ComponentName == componentName)
                        {
                            windowId = id;
                            break;
                        }
                    }
                }

                if (windowId == -1)
                {
                    // Rejects when no host has that component name.
                    promise.Reject(new Exception("No any existed windows"));
                }
                else
                {
                    promise.Resolve(windowId);
                }
            }
        }


        #endregion
    }


}
