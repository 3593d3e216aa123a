/*
 * Hosts a React root view inside a WPF page that uses a ReactInstanceManager supplied by the
 * caller, so several pages can share one instance. The root view is built lazily and becomes the
 * page content the first time it is read. OnCreate starts the named component with optional
 * initial properties and wires keyboard handling. OnSuspend and OnResume forward lifecycle changes
 * to the manager, and DisposeAsync unhooks the key handler and detaches the view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

using Newtonsoft.Json.Linq;
using ReactNative;
using ReactNative.Bridge;
using Puffin.CS;


namespace Puffin
{

    public class SharedReactPage : Page, IAsyncDisposable
    {
        private readonly ReactInstanceManager _reactInstanceManager;
        private readonly Lazy<ReactRootView> _rootView;
        private readonly string _componentName;

        public SharedReactPage(
            ReactInstanceManager reactInstanceManager,
            string componentName)
        {
            _reactInstanceManager = reactInstanceManager;
            _componentName = componentName;
            // Setting Content inside the factory ties the page content to the first read of
            // RootView; a subclass can supply its own view through CreateRootView.
            _rootView = new Lazy<ReactRootView>(() =>
            {
                var rootView = CreateRootView();
                Content = rootView;
                return rootView;
            });
        }

        public ReactInstanceManager ReactInstanceManager => _reactInstanceManager;

        /// <summary>
        /// The location of the JavaScript bundle file.
        /// </summary>
        public virtual string JavaScriptBundleFile
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the name of the main module. Determines the URL used to fetch the JS
        /// bundle from the packager server. It is only used when dev support is enabled.
        /// This is the first file to be executed once the
        /// <see cref="ReactInstance" /> is created (e.g. "index.windows").
        /// </summary>
        public virtual string JavaScriptMainModuleName
        {
            get
            {
                return "index.windows";
            }
        }

        /// <summary>
        /// A factory method to supply custom <see cref="IJavaScriptExecutor"/>. If
        /// <c>null</c> is returned, the default executor will be used.
        /// </summary>
        public virtual Func<IJavaScriptExecutor> JavaScriptExecutorFactory
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the <see cref="ReactRootView"/> to use.
        /// </summary>
        public ReactRootView RootView => _rootView.Value;

        public void OnCreate(string[] arguments)
        {
            OnCreate(arguments, null);
        }

        public void OnCreate(string[] arguments, JObject initialProps)
        {
            // The first read of RootView builds the view and makes it the page content before the
            // component starts.
            RootView.StartReactApplication(
                ReactInstanceManager,
                _componentName,
                initialProps);

            RootView.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnAcceleratorKeyActivated));
            // A focusable, focused view lets KeyDown reach the handler before any child takes
            // focus; the null focus style suppresses WPF's focus rectangle.
            RootView.Focusable = true;
            RootView.Focus();
            RootView.FocusVisualStyle = null;
        }

        public void OnSuspend()
        {
            ReactInstanceManager.OnSuspend();
        }

        public void OnResume(Action onBackPressed)
        {
            ReactInstanceManager.OnResume(onBackPressed);
        }

        public Task DisposeAsync()
        {
            // A new delegate over the same method compares equal to the one added in OnCreate, so
            // RemoveHandler finds and removes it.
            RootView?.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnAcceleratorKeyActivated));
            ReactInstanceManager.DetachRootView(RootView);
            return Task.CompletedTask;
        }

        protected virtual ReactRootView CreateRootView()
        {
            return new ReactRootView();
        }


        void OnAcceleratorKeyActivated(object sender, KeyEventArgs e)
        {
            // Developer shortcuts work only while dev support is on: Ctrl+D or Ctrl+M opens the
            // developer menu, and Ctrl+R reloads the script.
            if (ReactInstanceManager.DevSupportManager.IsEnabled)
            {
                bool ctrl_pressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                if (ctrl_pressed && (e.Key == Key.D || e.Key == Key.M))
                {
                    ReactInstanceManager.DevSupportManager.ShowDevOptionsDialog();
                }

                if (ctrl_pressed && e.Key == Key.R)
                {
                    ReactInstanceManager.DevSupportManager.HandleReloadJavaScript();
                }
            }

            // Back and browser-back keys go to the manager whether or not dev support is on, so
            // the script side can handle back navigation.
            if (e.Key == Key.Back || e.Key == Key.BrowserBack)
            {
                ReactInstanceManager.OnBackPressed();
            }
        }

    }



}
