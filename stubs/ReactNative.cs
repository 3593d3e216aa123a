/*
 * Stand-in for the React Native host for WPF, in the changed form that these sources are written
 * against (public ReactPage.ReactInstanceManager, ReactInstanceManager.DetachRootView,
 * ReactNative.Common.WindowsStorage). It has no JavaScript engine and loads no script bundle:
 * starting a root view creates the context and the packages' native modules and initializes
 * them, lifecycle calls reach the context's listeners, and events sent to the script side are
 * written to the console. Only the members that the project and its packages call are here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.DevSupport;
using ReactNative.Modules.Core;
using ReactNative.UIManager;

namespace ReactNative
{
    public abstract class ReactPage : Page, IAsyncDisposable
    {
        private readonly Lazy<ReactInstanceManager> _reactInstanceManager;
        private ReactRootView _rootView;

        protected ReactPage()
        {
            _reactInstanceManager = new Lazy<ReactInstanceManager>(() => new ReactInstanceManager(Packages, UseDeveloperSupport));
        }

        public ReactInstanceManager ReactInstanceManager => _reactInstanceManager.Value;

        public abstract string MainComponentName { get; }

        public virtual string JavaScriptBundleFile => null;

        public abstract List<IReactPackage> Packages { get; }

        public virtual bool UseDeveloperSupport => false;

        public void OnCreate(string[] arguments, JObject initialProps)
        {
            _rootView = new ReactRootView();
            Content = _rootView;
            _rootView.StartReactApplication(ReactInstanceManager, MainComponentName, initialProps);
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
            if (_rootView != null)
            {
                ReactInstanceManager.DetachRootView(_rootView);
            }
            ReactInstanceManager.Destroy();
            return Task.CompletedTask;
        }
    }

    public class ReactRootView : Grid
    {
        public void StartReactApplication(ReactInstanceManager reactInstanceManager, string moduleName, JObject initialProps)
        {
            reactInstanceManager.RunApplication(moduleName, initialProps);
        }
    }

    public class ReactInstanceManager
    {
        private readonly IReadOnlyList<IReactPackage> _packages;
        private Action _defaultBackButtonHandler;
        private bool _resumed;

        public ReactInstanceManager(IReadOnlyList<IReactPackage> packages, bool useDeveloperSupport)
        {
            _packages = packages;
            DevSupportManager = new DevSupportManager(useDeveloperSupport);
        }

        public DevSupportManager DevSupportManager { get; }

        public ReactContext CurrentReactContext { get; private set; }

        public void OnResume(Action onBackPressed)
        {
            _defaultBackButtonHandler = onBackPressed;
            _resumed = true;
            CurrentReactContext?.OnResume();
        }

        public void OnSuspend()
        {
            _resumed = false;
            CurrentReactContext?.OnSuspend();
        }

        /// <summary>
        /// With no script side to handle the back press, the default handler runs.
        /// </summary>
        public void OnBackPressed()
        {
            _defaultBackButtonHandler?.Invoke();
        }

        /// <summary>
        /// Builds the context only on the first call, creating every package's modules and calling
        /// Initialize on each at once on the calling thread; the library builds its context
        /// asynchronously and starts the component in script.
        /// </summary>
        internal void RunApplication(string moduleName, JObject initialProps)
        {
            if (CurrentReactContext == null)
            {
                var context = new ReactContext();
                var modules = _packages.SelectMany(package => package.CreateNativeModules(context)).ToList();
                context.ReactInstance = new ReactInstance(modules);
                foreach (var module in modules)
                {
                    module.Initialize();
                }
                CurrentReactContext = context;
                if (_resumed)
                {
                    context.OnResume();
                }
            }

            Console.WriteLine("runApplication {0} {1}", moduleName, initialProps?.ToString(Formatting.None));
        }

        /// <summary>
        /// Nothing is rendered into a root view here, so there is nothing to take out of it.
        /// </summary>
        public void DetachRootView(ReactRootView rootView)
        {
        }

        internal void Destroy()
        {
            var context = CurrentReactContext;
            if (context == null)
            {
                return;
            }

            CurrentReactContext = null;
            context.OnDestroy();
            foreach (var module in context.ReactInstance.NativeModules)
            {
                module.OnReactInstanceDispose();
            }
        }

        private class ReactInstance : IReactInstance
        {
            public ReactInstance(IEnumerable<INativeModule> nativeModules)
            {
                NativeModules = nativeModules;
            }

            public IEnumerable<INativeModule> NativeModules { get; }
        }
    }
}

namespace ReactNative.Bridge
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReactMethodAttribute : Attribute
    {
    }

    public interface IAsyncDisposable
    {
        Task DisposeAsync();
    }

    public interface IJavaScriptExecutor
    {
    }

    public interface IPromise
    {
        void Resolve(object value);

        void Reject(Exception exception);

        void Reject(string code, Exception exception);
    }

    public interface ILifecycleEventListener
    {
        void OnSuspend();

        void OnResume();

        void OnDestroy();
    }

    public interface INativeModule
    {
        string Name { get; }

        void Initialize();

        void OnReactInstanceDispose();
    }

    public interface IReactInstance
    {
        IEnumerable<INativeModule> NativeModules { get; }
    }

    public abstract class ReactContextNativeModuleBase : INativeModule
    {
        protected ReactContextNativeModuleBase(ReactContext reactContext)
        {
            Context = reactContext;
        }

        public ReactContext Context { get; }

        public abstract string Name { get; }

        public virtual IReadOnlyDictionary<string, object> Constants => new Dictionary<string, object>();

        public virtual void Initialize()
        {
        }

        public virtual void OnReactInstanceDispose()
        {
        }
    }

    public class ReactContext
    {
        private readonly List<ILifecycleEventListener> _lifecycleEventListeners = new List<ILifecycleEventListener>();
        private bool _resumed;

        public IReactInstance ReactInstance { get; internal set; }

        /// <summary>
        /// Makes a new T on every call, whereas the library hands back a module whose calls go to
        /// the script side.
        /// </summary>
        public T GetJavaScriptModule<T>() where T : new()
        {
            return new T();
        }

        /// <summary>
        /// A listener added while the context is resumed is resumed at once.
        /// </summary>
        public void AddLifecycleEventListener(ILifecycleEventListener listener)
        {
            _lifecycleEventListeners.Add(listener);
            if (_resumed)
            {
                listener.OnResume();
            }
        }

        internal void OnResume()
        {
            _resumed = true;
            _lifecycleEventListeners.ToList().ForEach(listener => listener.OnResume());
        }

        internal void OnSuspend()
        {
            _resumed = false;
            _lifecycleEventListeners.ToList().ForEach(listener => listener.OnSuspend());
        }

        internal void OnDestroy()
        {
            _resumed = false;
            _lifecycleEventListeners.ToList().ForEach(listener => listener.OnDestroy());
        }
    }
}

namespace ReactNative.Modules.Core
{
    public interface IReactPackage
    {
        IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext);

        IReadOnlyList<Type> CreateJavaScriptModulesConfig();

        IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext);
    }

    /// <summary>
    /// Writes each event and its data to the console in place of the script side.
    /// </summary>
    public class RCTDeviceEventEmitter
    {
        public void emit(string eventName, object data)
        {
            Console.WriteLine("{0} {1}", eventName, data == null ? "null" : JToken.FromObject(data).ToString(Formatting.None));
        }
    }
}

namespace ReactNative.UIManager
{
    public interface IViewManager
    {
    }
}

namespace ReactNative.Shell
{
    /// <summary>
    /// The core package; with no script side, it brings no native modules.
    /// </summary>
    public class MainReactPackage : IReactPackage
    {
        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext) => new List<INativeModule>(0);

        public IReadOnlyList<Type> CreateJavaScriptModulesConfig() => new List<Type>(0);

        public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext) => new List<IViewManager>(0);
    }
}

namespace ReactNative.Modules.Launch
{
    public static class LauncherModule
    {
        private static string s_activatedUrl;

        public static void SetActivatedUrl(string url)
        {
            // Only stores the URL, and nothing in this stub reads it back; the library's launcher
            // module gives it to the script side as the initial URL.
            s_activatedUrl = url;
        }
    }
}

namespace ReactNative.DevSupport
{
    public class DevSupportManager
    {
        public DevSupportManager(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; }

        /// <summary>
        /// Prints a line where the library opens its developer menu.
        /// </summary>
        public void ShowDevOptionsDialog()
        {
            Console.WriteLine("Dev options: no packager server in this host.");
        }

        /// <summary>
        /// Prints a line where the library reloads the script bundle.
        /// </summary>
        public void HandleReloadJavaScript()
        {
            Console.WriteLine("Reload: no script to reload in this host.");
        }
    }
}

namespace ReactNative.Common
{
    public static class WindowsStorage
    {
        private static string s_storageFolder;

        /// <summary>
        /// Makes the folder the storage root, creating it when it is missing.
        /// </summary>
        public static void Initialize(string folder)
        {
            Directory.CreateDirectory(folder);
            s_storageFolder = folder;
        }
    }
}
