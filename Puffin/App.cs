/*
 * Starts the desktop shell and keeps one instance per logon session. The constructor fixes the
 * working folder, may launch a crash uploader, hooks unhandled-exception reporting and puts the
 * cef library folder ahead of other DLL search locations. At startup a named mutex chooses the
 * path: a later launch sends its parsed options to the running instance's main window and shuts
 * down. The first launch builds a hidden host window whose frame shows the React page, started
 * with those options as properties. Some options only change registry settings and exit, and
 * activation changes resume or suspend the React instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;
using Microsoft.Win32;

using Newtonsoft.Json.Linq;
using ReactNative;
using ReactNative.Common;
using ReactNative.Modules.Launch;

using Puffin.CS;

namespace Puffin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
#region Puffin Launch Alias

        private const string kArgIncognito = "--cm-incognito";
        private const string kArgResetToFactory = "--resetToFactory";
        private const string kArgDevMode = "--devMode";
        private const string kArgHideIcons = "--hide-icons";
        private const string kArgShowIcons = "--show-icons";
        private const string kArgMakeDefaultBrowser = "--make-default-browser";
        private const string kArgSetDebugDllLoader = "--set-debug-dll-loader";
        private const string kArgUnsetDebugDllLoader = "--unset-debug-dll-loader";
        private const string kArgEndOptions = "--";

#endregion

#region Debug Dll Loader

        /// <summary>
        /// Windows reads GlobalFlag under this per-image key when the named executable starts, and
        /// the loader-snaps bit makes the loader emit debug output. The key is in the machine-wide
        /// hive, so writing it needs matching access.
        /// </summary>
        const string kDebugGlobalFlagsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\puffin.exe";
        const string kDebugGlobalFlagsValue = @"GlobalFlag";
        /// <summary>
        /// Bit OR-ed into or cleared from the existing GlobalFlag value without touching its other
        /// bits.
        /// </summary>
        const int kDebugShowLoaderSnapsFlag = 2;
        const string kPuffinRegistryKey = @"Software\ZenraTro\Puffin";
        const string kPuffinRegistryLaunchDebugValue = @"LaunchDebug";
        /// <summary>
        /// Monitor state set by BeginDebugOutput and read by EndDebugOutput; the mapped file and
        /// events are named kernel objects, so another process can open them by name.
        /// </summary>
        Process _debugProcess;
        MemoryMappedFile _debugOutputFile;
        EventWaitHandle _debugReadyEvent;
        EventWaitHandle _debugStopEvent;
        EventWaitHandle _debugDoneEvent;

        /// <summary>
        /// Size in bytes of the shared output buffer (1 MiB); EndDebugOutput reads at most this
        /// much.
        /// </summary>
        const int kDebugOutputFileSize = 1024 * 1024;

#endregion

        /// <summary>
        /// Static so the handle stays open for the process lifetime; while it is open the named
        /// mutex exists and later launches detect it.
        /// </summary>
        private static Mutex s_instanceMutex = null;
        private AppReactPage _reactPage = null;

        public App()
        {
            // Relative paths used later, such as the uploader executable checked next, resolve
            // against the executable's folder rather than the folder the launch came from.
            Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));

            string productName = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title;

            bool improvePuffinStatus = AppCommonDefines.IsOptInImprovePuffin;

            // The uploader starts only when the assembly title matches the expected product name,
            // the user has opted in and the executable exists; its only argument is this process's
            // id.
            if (productName.Equals("Puffin") && improvePuffinStatus && File.Exists("CrashUploader.exe"))
            {
                ProcessStartInfo start = new ProcessStartInfo();
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                start.FileName = "CrashUploader.exe";
                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.Arguments = Convert.ToString(Process.GetCurrentProcess().Id);
                Process.Start(start);
            }

            // Registered here, so failures in the remaining constructor steps and later are
            // reported as well.
            AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(OnUnhandledException);

            string cefLibraryFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cef");
            WindowsAPI.SetDllDirectory(cefLibraryFolder);

            // Prepend the cef folder to PATH environment variable to ensure the one under cef/
            // is used.
            string origPath = (System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty);
            string newPath = cefLibraryFolder;
            if(!string.IsNullOrEmpty(origPath))
            {
                // Example: PATH "A;B" becomes "<base>\cef;A;B"; an empty or missing PATH becomes
                // just the cef folder, with no trailing separator.
                newPath += System.IO.Path.PathSeparator + origPath;
            }
            System.Environment.SetEnvironmentVariable("PATH", newPath);

            // Created here, but the React application is started only on the first-instance path
            // of OnCreate.
            _reactPage = new AppReactPage("App");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Writes the per-executable browser feature keys before OnCreate builds any window.
            EnableWebBrowserHiDPISupport();
            OnCreate(e.Args);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Exit order: start disposing the page, clear the crash counter, then release the mutex
            // so the next launch becomes the first instance again. The disposal is not awaited: the
            // process ends once this returns, so nothing after an await would run.
            _reactPage.DisposeAsync();
            LaunchCrashChecker.CleanupCrashCounter();
            if (s_instanceMutex != null) {
                s_instanceMutex.Close();
                s_instanceMutex = null;
            }
            base.OnExit(e);
        }

        private void Application_Activated(object sender, EventArgs e)
        {
            // Every activation resumes the React instance with no back handler and notifies the
            // native layer; deactivation below suspends both.
            _reactPage.OnResume(null);
            PuffinAPI.PuffinClientOnActivated();
        }

        private void Application_Deactivated(object sender, EventArgs e)
        {
            _reactPage.OnSuspend();
            PuffinAPI.PuffinClientOnDeactivated();
        }
        
        /// <summary>
        /// Both tasks relaunch the entry assembly, one with no arguments and one with the incognito
        /// option; while an instance runs, either relaunch becomes a request to that instance.
        /// Frequent and recent categories are turned off.
        /// </summary>
        private void SetUpJumpTasks()
        {
            // Create the Jump Task.
            var jumpTask1 = new JumpTask 
            { 
                Title = "New Window" , 
                Arguments = "" , 
                ApplicationPath = System.Reflection.Assembly.GetEntryAssembly().CodeBase };

            var jumpTask2 = new JumpTask
            {
                Title = "New Incognito Window",
                Arguments = kArgIncognito,
                ApplicationPath = System.Reflection.Assembly.GetEntryAssembly().CodeBase };

            // Create the Jump List.
            var jumpList1 = new JumpList(
                new List<JumpItem> { jumpTask1 , jumpTask2},
                false, false);

            // Set the jump list to the current application.
            JumpList.SetJumpList(System.Windows.Application.Current, jumpList1);
        }


        private void OnCreate(string[] arguments)
        {
            // Storage is set up and the React instance resumed before the instance check, so both
            // paths run these steps.
            WindowsStorage.Initialize(AppCommonDefines.AppDataFolder);
            _reactPage.OnResume(null);

            // Second launch in this session: hand the options to the running instance, then exit
            // without showing any UI.
            if (HasLocalSessionInstance())
            {
                CreateNewWindowFromExistInstance(arguments);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                SetUpJumpTasks();

                // The arguments are joined with spaces, e.g. ["--cm-incognito", "a"] gives
                // "--cm-incognito a".
                LauncherModule.SetActivatedUrl(
                    String.Join(" ", arguments));

                // Create and show a shell window
                var shellWindow = Current.MainWindow;
                if (shellWindow == null)
                {
                    // The main window is an invisible host: zero size, no border, not in the
                    // taskbar and not activated. It is still shown once so it loads, and the
                    // Loaded handler then hides it.
                    shellWindow = new AppWindow
                    {
                        ShowActivated = false,
                        ShowInTaskbar = false,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Width = 0,
                        Height = 0,
                        MinWidth = 0,
                        MinHeight = 0,
                        WindowStyle = WindowStyle.None,
                    };
                    RoutedEventHandler eventHandler = null;
                    shellWindow.Loaded += eventHandler = (sender, e) =>
                    {
                        // The handler removes itself first, so the hide runs only on the first
                        // Loaded event.
                        shellWindow.Loaded -= eventHandler;
                        shellWindow.Hide();
                    };

                    Current.MainWindow = shellWindow;
                    shellWindow.Show();
                }

                // Check the content, if no content
                // Assign a frame as the main content
                var frame = shellWindow.Content as Frame;
                if (frame == null)
                {
                    // Built from the same arguments a second launch would send; noRestoreActiveTab
                    // copies LaunchCrashChecker.HasLaunchCrash, and windowId marks this as the
                    // root window.
                    JObject props = MapArgumentsToReactProps(arguments);

                    // React Props 
                    props["noRestoreActiveTab"] = LaunchCrashChecker.HasLaunchCrash;
                    props["windowId"] = "__ROOT__";
                    // The React application starts with these properties before the frame exists;
                    // the page is placed in the frame below.
                    _reactPage.OnCreate(arguments, props);

                    frame = new Frame();
                    frame.NavigationFailed += OnNavigationFailed;
                    shellWindow.Content = frame;
                }

                // Navigate to the React page, if the frame is
                // still empty.
                if (frame.Content == null)
                {
                    frame.Content = _reactPage;
                }
            }
            
        }

        void OnNavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            throw new Exception("Failed to load Page...");
        }

 
        bool HasLocalSessionInstance()
        {
            // Named after the assembly GUID in the Local namespace, which is per logon session, so
            // instances in other sessions do not collide; e.g. GUID 1234 gives "Local\{1234}". The
            // mutex is never acquired; only its existence matters.
            string guid = ((GuidAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(GuidAttribute), false)).Value;
            string mutex_name = String.Format("Local\\{{{0}}}", guid);
            bool mutex_created = false;
            s_instanceMutex = new Mutex(false, mutex_name, out mutex_created);
            // createdNew comes back false when another process already holds this mutex open,
            // which means an instance is running.
            return !mutex_created;
        }

        void CreateNewWindowFromExistInstance(string[] arguments)
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Looks for another process with the same name in the same session; only the first
            // match receives the message.
            foreach(Process process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if(process.Id != currentProcess.Id && process.SessionId == currentProcess.SessionId)
                {
                    JObject props = MapArgumentsToReactProps(arguments);
                    WindowsAPI.COPYDATASTRUCT cds = new WindowsAPI.COPYDATASTRUCT();
                    try
                    {
                        // WM_COPYDATA carries the packed properties to the existing instance's
                        // main window. SendMessage waits until that window has handled it, and the
                        // finally block frees the packed buffer even if sending throws.
                        ReactPropsMarshaller.PackAsCopyDataStruct(props, out cds);
                        WindowsAPI.SendMessage(process.MainWindowHandle, (uint)WindowsAPI.WindowsMessages.WM_COPYDATA, currentProcess.MainWindowHandle, ref cds);
                    }
                    finally 
                    {
                        ReactPropsMarshaller.FreeCopyDataStruct(ref cds);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Arguments are read left to right. Known flags set boolean properties, a plain value sets
        /// initialURL with the last one winning, and other dash-prefixed values are dropped. "--"
        /// takes the next argument verbatim as initialURL and stops. Example: ["--devMode", "a",
        /// "-x", "b"] gives devMode true and initialURL "b"; ["--", "-x"] gives initialURL "-x".
        /// </summary>
        private JObject MapArgumentsToReactProps(string[] arguments)
        {
            JObject props = new JObject();
            for(int i = 0; i < arguments.Length; ++i)
            {
                string arg = arguments[i];

                // Skip the arguments used by the Puffin builder
                if (arg == "remoteDebugging")
                {
                    // Also skips the value after remoteDebugging; if remoteDebugging is the last
                    // argument, the loop simply ends.
                    ++i;
                }
                else if (arg == kArgResetToFactory)
                {
                    props["resetToFactory"] = true;
                }
                else if (arg == kArgDevMode)
                {
                    props["devMode"] = true;
                }
                else if (arg == kArgIncognito)
                {
                    props["incognitoMode"] = true;
                }
                else if (arg == kArgHideIcons)
                {
                    // Starts the executable beside this one, ignores any start failure and
                    // requests shutdown. As with the other administrative options below, the loop
                    // continues and the properties are still returned.
                    string filePath = AppDomain.CurrentDomain.BaseDirectory + "unins000.exe";
                    try
                    {
                        Process.Start(filePath);
                    }
                    catch (Exception)
                    {
                    }
                    Application.Current.Shutdown();
                }
                else if (arg == kArgShowIcons)
                {
                    Application.Current.Shutdown();
                }
                else if (arg == kArgMakeDefaultBrowser)
                {
                    ShellUtil.SetDefaultBrowser();
                    Application.Current.Shutdown();
                }
                else if (arg == kArgSetDebugDllLoader)
                {
                    SetDebugDllLoader();
                    Application.Current.Shutdown();
                }
                else if (arg == kArgUnsetDebugDllLoader)
                {
                    UnsetDebugDllLoader();
                    Application.Current.Shutdown();
                }
                else if (arg == kArgEndOptions)
                {
                    // Anything after the value following "--" is ignored; a trailing "--" with
                    // nothing after it leaves initialURL as set earlier, if at all.
                    if(++i < arguments.Length)
                        props["initialURL"] = arguments[i];
                    break;
                }
                // Ignore the parameters whose formats are potentially abused by the acceed.
                else if (arg.Length > 0 && arg[0] == '-')
                {
                    // Covers unknown options such as "--foo" and a lone "-"; an empty string is
                    // not dash-prefixed, so it falls through and becomes initialURL.
                    continue;
                }

                else
                    props["initialURL"] = arg;
            }

            return props;
        }

        /// <summary>
        /// Wraps the report, so a failure while reporting is written to the console instead of
        /// being thrown from the handler.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                Console.WriteLine("Unhandled exception occurs.");

                OnUnhandledExceptionInternal(sender, args);
            }
            catch (Exception )
            {
                Console.WriteLine("Process unhanded exception failed.");
            }
        }

        private void OnUnhandledExceptionInternal(object sender, UnhandledExceptionEventArgs args)
        {            
            // Reports only under the same conditions the constructor uses for the uploader: a
            // matching title and the user's opt-in.
            string productName = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title;
            if(productName.Equals("Puffin") == false ){ return ;}
            
            bool improvePuffinStatus = AppCommonDefines.IsOptInImprovePuffin;
            if (!improvePuffinStatus) { return; }
            HttpClient postClient = new HttpClient();
            var values = new List<KeyValuePair<string,string>>();

            string version = String.Format("{0}", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
            DateTime current_time = DateTime.Now.ToUniversalTime();
            DateTime epoch_time = new DateTime(1970, 1, 1);

            string osValue = Environment.OSVersion.ToString();
            string deviceValue = AppCommonDefines.DeviceId;
            // Whole seconds since the Unix epoch in UTC, truncated to int.
            int timeValue = (int)current_time.Subtract(epoch_time).TotalSeconds;
            // Arithmetic only: (OS string length + 3 for each '3' in the device id + timeValue)
            // modulo 2016, plus 525, plus the epoch seconds at the start of the current UTC month.
            // Example: length 40, two '3's and timeValue 1000 give (40 + 6 + 1000) % 2016 + 525 =
            // 1571 before the month term.
            int keyValue = ((osValue.Length + Regex.Matches(deviceValue, "3").Count * 3 + timeValue) % 2016 + 525) + (int)new DateTime(current_time.Year, current_time.Month, 1).Subtract(epoch_time).TotalSeconds;

            // Applied before the exception's message and stack text are read into the form.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

            Exception exception = (Exception) args.ExceptionObject;
            string specificInformation = "";
            // Each Data entry becomes a "key: value" line; the desc field is sent only when there
            // is at least one entry.
            foreach(DictionaryEntry info in exception.Data)
            {
                specificInformation += String.Format("{0}: {1}\n",info.Key,info.Value);
            }

            StackTrace stackTrace = new StackTrace(exception);
            var frameOffsets = new List<int>();
            // Collects the IL offset of each frame; they are joined with commas in the offsets
            // field.
            foreach (StackFrame frame in stackTrace.GetFrames())
            {
                frameOffsets.Add(frame.GetILOffset());
            }

            values.Add(new KeyValuePair<string, string>("version",version));
            values.Add(new KeyValuePair<string, string>("user",deviceValue));
            values.Add(new KeyValuePair<string, string>("os",osValue));
            values.Add(new KeyValuePair<string, string>("time",timeValue.ToString())); 
            values.Add(new KeyValuePair<string, string>("message",exception.Message));
            values.Add(new KeyValuePair<string, string>("stack",exception.StackTrace));
            values.Add(new KeyValuePair<string, string>("offsets",String.Join(",", frameOffsets)));
            values.Add(new KeyValuePair<string, string>("key",keyValue.ToString()));
            if(specificInformation.Length > 0){ values.Add(new KeyValuePair<string, string>("desc",specificInformation));}

            var content = new LongFormUrlEncodedContent(values);
            // Sent synchronously: .Result blocks the handler until the server answers, and the
            // status and body are then written to the console.
            var post = postClient.PostAsync("https://crash-reports.example/api/uploadCSException.php", content).Result;

            Console.WriteLine( String.Format("Upload Exception: {0}",post.StatusCode) );
            Console.WriteLine( post.Content.ReadAsStringAsync().Result);
        }

        internal static void EnableWebBrowserHiDPISupport()
        {
            // The values are keyed by the executable's file name, so they apply to this process
            // under whatever name it runs.
            string appName = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            SetBrowserFeatureControlKey("FEATURE_96DPI_PIXEL", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", appName, 0);
        }

        internal static void SetBrowserFeatureControlKey(string feature, string appName, uint value)
        {
            // CreateSubKey opens the key or creates it if it is missing, so the write also works
            // on a first run; an existing value for this name is overwritten.
            using (var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\" + feature,
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                key.SetValue(appName, value, RegistryValueKind.DWord);
            }
        }

#region Debug Dll Loader

        /// <summary>
        /// Returns a writable or read-only registry key where the GlobalFlag value
        /// for the Puffin EXE can be modified.
        /// </summary>
        RegistryKey GetDebugGlobalFlagsKey(bool writable)
        {
            try
            {
                // An exception such as missing access rights yields null, the same result
                // OpenSubKey gives for a missing key.
                return Registry.LocalMachine.OpenSubKey(kDebugGlobalFlagsKey, writable);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns a writable or read-only registry key where Puffin settings are
        /// stored in the current user's profile.
        /// </summary>
        RegistryKey GetPuffinKey(bool writable)
        {
            try
            {
                return Registry.CurrentUser.OpenSubKey(kPuffinRegistryKey, writable);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns true if Puffin is currently configured to launch using the debug
        /// dll loader with the DLL loader inspector overlay available.
        /// </summary>
        public bool IsDebugDllLoader()
        {
            bool enabled = false;
            try
            {
                using (RegistryKey puffinKey = GetPuffinKey(false))
                {
                    // A missing value reads as 0 and so as false; any failure, including a missing
                    // key, also gives false.
                    object value = puffinKey.GetValue(kPuffinRegistryLaunchDebugValue, 0);
                    enabled = Convert.ToBoolean(value);
                }
            }
            catch (Exception)
            {
            }
            return enabled;
        }

        /// <summary>
        /// Turns on the DLL loader overlay debug console. On the next run of Puffin,
        /// it will launch using the debug loader so that the dll loader inspector can
        /// be visualized using <see cref="BeginDebugOutput"/>.
        /// </summary>
        public bool SetDebugDllLoader()
        {
            // Remember in the user registry that the debug dll loader is enabled
            try
            {
                using (RegistryKey puffinKey = GetPuffinKey(true))
                {
                    // A failure to record the flag is ignored; the return value reflects only the
                    // GlobalFlag update below.
                    puffinKey.SetValue(kPuffinRegistryLaunchDebugValue, 1);
                }
            }
            catch (Exception)
            {
            }

            // Set the GlobalFlags value in image file execution options
            try
            {
                using (RegistryKey debugKey = GetDebugGlobalFlagsKey(true))
                {
                    // GlobalFlag is kept as a hex string, and a missing or non-string value counts
                    // as 0. Example: "0x00000100" becomes 0x102 and is written back as
                    // "0x00000102", so the other bits are kept.
                    object value = debugKey.GetValue(kDebugGlobalFlagsValue);
                    int flags = 0;
                    if (value is string)
                        flags = Convert.ToInt32((string)value, 16);
                    flags |= kDebugShowLoaderSnapsFlag;
                    string newVal = "0x" + flags.ToString("X8");
                    debugKey.SetValue(kDebugGlobalFlagsValue, newVal);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Turns off the DLL loader overlay debug console. On the next run of Puffin,
        /// it will no longer launch using the debug loader.
        /// </summary>
        public bool UnsetDebugDllLoader()
        {
            // Forget in the user registry that the debug dll loader is enabled
            try
            {
                using (RegistryKey puffinKey = GetPuffinKey(true))
                {
                    // DeleteValue throws when the value is absent; the catch keeps that from
                    // stopping the GlobalFlag update.
                    puffinKey.DeleteValue(kPuffinRegistryLaunchDebugValue);
                }
            }
            catch (Exception)
            {
            }

            // Clear the loader snaps flag from the GlobalFlags value in image file execution options
            try
            {
                using (RegistryKey debugKey = GetDebugGlobalFlagsKey(true))
                {
                    object value = debugKey.GetValue(kDebugGlobalFlagsValue);
                    int flags = 0;
                    if (value is string)
                        flags = Convert.ToInt32((string)value, 16);
                    // Example: "0x00000102" becomes "0x00000100", while "0x00000002" becomes 0, so
                    // the value is deleted rather than left at zero.
                    flags &= ~kDebugShowLoaderSnapsFlag;
                    if (flags != 0)
                    {
                        string newVal = "0x" + flags.ToString("X8");
                        debugKey.SetValue(kDebugGlobalFlagsValue, newVal);
                    }
                    else
                    {
                        debugKey.DeleteValue(kDebugGlobalFlagsValue);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Starts a debug monitor application that reads DLL loader output from 
        /// running Puffin. Returns true if it was started.
        /// </summary>
        public bool BeginDebugOutput()
        {
            bool success = false;

            // Returns false without changing anything if a monitor was already started.
            if (_debugProcess != null)
                return success;
            try
            {
                // CreateNew throws if a mapping with this name already exists, and the catch turns
                // that into false.
                _debugOutputFile = MemoryMappedFile.CreateNew("PuffinDebugOutput", kDebugOutputFileSize);
                _debugReadyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugReady");
                _debugStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugStop");
                _debugDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugDone");

                ProcessStartInfo start = new ProcessStartInfo();
                _debugProcess = new Process();
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                start.Arguments = Convert.ToString(Process.GetCurrentProcess().Id);
                start.FileName = "DbgMonitor.exe";
                _debugProcess.StartInfo = start;
                success = _debugProcess.Start();
                // Waits up to three seconds for the ready event; the wait's result is not used, so
                // success reflects only whether the process started.
                _debugReadyEvent.WaitOne(3000);
            }
            catch (Exception)
            {
            }

            return success;
        }

        /// <summary>
        /// Terminates the debug monitor and returns the DLL loader diagnostic report.
        /// </summary>
        /// <returns>DLL loader diagnostic report</returns>
        public string EndDebugOutput()
        {
            // Returns an empty string if BeginDebugOutput never started a monitor.
            if (_debugProcess == null)
                return "";

            string result = "";
            // Signals stop, then reads the buffer only if the done event is set within three
            // seconds; otherwise the result stays empty.
            _debugStopEvent.Set();
            if (_debugDoneEvent.WaitOne(3000))
            {
                using (MemoryMappedViewStream mmvs = _debugOutputFile.CreateViewStream(0, kDebugOutputFileSize))
                {
                    StreamReader sr = new StreamReader(mmvs);
                    StringWriter wr = new StringWriter();
                    // Reads until Peek returns 0 or -1, so the output ends at the first NUL
                    // character, such as the zero-filled rest of the buffer, or at the end of the
                    // view.
                    while (sr.Peek() > 0)
                        wr.Write((char)sr.Read());
                    result = wr.ToString();
                }
            }
            // Releases the monitor state, so a later BeginDebugOutput can start a new monitor.
            _debugOutputFile.Dispose();
            _debugReadyEvent.Dispose();
            _debugStopEvent.Dispose();
            _debugDoneEvent.Dispose();
            _debugProcess.Dispose();
            _debugProcess = null;
            return result;
        }

#endregion
    }

}
