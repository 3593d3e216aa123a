/*
 * Bridges a React Native JavaScript app to the PuffinAPI client. JS calls the [ReactMethod]
 * methods, which turn JSON and decimal-string ids into PuffinAPI structs and handles; init, start,
 * page creation and file dialogs are posted to the WPF dispatcher, and the rest call PuffinAPI
 * directly. PuffinAPI reports back through two static callback tables. Each static handler packs
 * its arguments into a JObject, and SendEvent emits it as a device event to every module instance
 * registered on resume. Page handles, task ids and dialog handles cross the bridge as decimal
 * strings and are parsed back when JS answers. Promises and delegates that outlive a call are
 * pinned with GCHandle and freed in the matching callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace Puffin
{
    /// <summary>
    /// The handlers PuffinAPI calls are static and have no instance, so events reach JavaScript
    /// only through the module instances listed in s_instances. An instance joins that list on its
    /// first OnResume and leaves it on OnDestroy.
    /// </summary>
    public class PuffinClient : ReactContextNativeModuleBase, ILifecycleEventListener
    {
        /// <summary>
        /// Handlers for client-wide events, passed by ref to PuffinClientInit in init(). Keeping
        /// the table in a static field keeps every delegate it references reachable for as long as
        /// the class is loaded.
        /// </summary>
        static PuffinAPI.PuffinClientCallbacks s_clientCallbacks = new PuffinAPI.PuffinClientCallbacks()
        {
            onChangeConnectionState = OnPuffinClientChangeConnectionState,
            onReportConnectionError = OnPuffinClientReportConnectionError,
            onConnect = OnPuffinClientConnect,
            onServerCreatePage = OnPuffinClientServerCreatePage,
            onNotifyServerNotResponding = OnPuffinClientNotifyServerNotResponding,
            onNotifySuggestUpgrade = OnPuffinClientNotifySuggestUpgrade,
            onNotifyRequireUpgrade = OnPuffinClientNotifyRequireUpgrade,
            onNotifyPivotDataChanged = OnPuffinClientNotifyPivotDataChanged,
            onNotifyImageDownload = OnPuffinClientNotifyImageDownload,
            onDownloadTaskStart = OnPuffinDownloadTaskStart,
            onDownloadTaskProgress = OnPuffinDownloadTaskProgress,
            onDownloadTaskSuccess = OnPuffinDownloadTaskSuccess,
            onDownloadTaskFailure = OnPuffinDownloadTaskFailure,
            onNeedProxyAuthentication = OnPuffinClientNeedProxyAuthentication,
            onImportBookmarks = OnPuffinClientImportBookmarks,
            onExportBookmarks = OnPuffinClientExportBookmarks,
        };

        /// <summary>
        /// Key under which upload progress is throttled in s_transferTaskLastUpdateTime, the same
        /// dictionary that holds download task ids. All uploads share this single entry, so upload
        /// progress from two pages is rate-limited together.
        /// </summary>
        const long UploadTaskId = -1; 
        
        /// <summary>
        /// One shared table for every page. It is passed to PuffinPageCreate and PuffinPageRestore,
        /// and it is handed out through the out parameter of OnPuffinClientServerCreatePage.
        /// Handlers therefore tell pages apart only by the page handle, which they emit as pageId.
        /// </summary>
        static PuffinAPI.PuffinPageCallbacks s_pageCallbacks = new PuffinAPI.PuffinPageCallbacks()
        {
            onCreate = OnPuffinPageCreate,
            onClose = OnPuffinPageClose,
            onChangeTitle = OnPuffinPageChangeTitle,
            onChangeURL = OnPuffinPageChangeURL,
            onServerChangeRect = OnPuffinPageServerChangeRect,
            onServerFocus = OnPuffinPageServerFocus,
            onUpdateNavigationHistory = OnPuffinPageUpdateNavigationHistory,
            onNewNavigation = onPuffinPageNewNavigation,
            onUpdateFavicon = OnPuffinPageUpdateFavicon,
            onUpdateLoadingState = OnPuffinPageUpdateLoadingState,
            onNotifyUploadStart = OnPuffinPageNotifyUploadStart,
            onNotifyUploadSuccess = OnPuffinPageNotifyUploadSuccess,
            onNotifyUploadFailure = OnPuffinPageNotifyUploadFailure,
            onNotifyUploadProgress = OnPuffinPageNotifyUploadProgress,
            onShowAskSavePasswordDialog = OnPuffinPageShowAskSavePasswordDialog,
            onShowAlertDialog = OnPuffinPageShowAlertDialog,
            onShowConfirmDialog = OnPuffinPageShowConfirmDialog,
            onShowPromptDialog = OnPuffinPageShowPromptDialog,
            onShowAuthDialog = OnPuffinPageShowAuthDialog,
            reportFindInPageTotalMatchedCount = OnPuffinPageReportFindInPageTotalMatchedCount,
            reportFindInPageCurrentIndex = OnPuffinPageReportFindInPageCurrentIndex,
            onShowContextMenu = OnPuffinPageShowContextMenu,
            onSetHighlightInfo = OnPuffinPageSetHighlightInfo,
            onShowPermissionsRequest = OnPuffinPageShowPermissionsRequest,
            onAutofillPopup = OnPuffinPageAutofillPopup,
            onAutofillHide = OnPuffinPageAutofillHide,
            onSetFullscreen = OnPuffinPageSetFullscreen,
            reportSearchIntent = OnPuffinPageReportSearchIntent,
            onCreateCompositorFrameSinkFailed = OnPuffinPageCreateCompositorFrameSinkFailed,
            onCertificateError = OnPuffinPageCertificateError,
            onSetZoomFactor = OnPuffinPageSetZoomFactor,
        };

        /// <summary>
        /// Module instances that SendEvent emits to; an event raised while the list is empty
        /// reaches no JavaScript.
        /// </summary>
        static List<PuffinClient> s_instances = new List<PuffinClient>();

        public PuffinClient(ReactContext reactContext) : base(reactContext)
        {

        }

        /// <summary>
        /// Guards OnResume so that repeated resumes add this instance to s_instances only once.
        /// </summary>
        bool m_instanceRegistered = false;

        public override void Initialize()
        {
            // Subscribes to React lifecycle callbacks. Until the first OnResume arrives, this
            // instance is not in s_instances and receives no events.
            Context.AddLifecycleEventListener(this);
        }
        
        public override void OnReactInstanceDispose()
        {           
        }
        
        public void OnSuspend()
        {
            
        }

        public void OnResume()
        {
            // OnDestroy never clears the flag, so an instance is added at most once in its
            // lifetime. A resume after destroy does not add it back.
            if (!m_instanceRegistered)
            {
                m_instanceRegistered = true;
                s_instances.Add(this);
            }
        }

        public void OnDestroy()
        {
            // List.Remove does nothing when the instance was never added, for example when it was
            // destroyed before any resume.
            s_instances.Remove(this);
        }

        public override string Name
        {
            get
            {
                // Name under which JavaScript finds this module among the React Native native
                // modules.
                return "PuffinClient";
            }
        }

        public override IReadOnlyDictionary<string, object> Constants
        {
            get
            {
                // Every table below is exposed to JS as a module constant. The numbers travel
                // unchanged through this module's method arguments and event payloads; for
                // example, ConnectionState values are the "state" field of
                // onClientChangeConnectionState and the result of getConnectionState.
                var connectionState = new Dictionary<string, object>()
                {
                    { "NotConnected", 0 },
                    { "Connecting", 1 },
                    { "Connected", 2 }
                };

                // Values match the "error" field of onClientReportConnectionError and the cached
                // result of getConnectionError, where 0 means no error.
                var connectionError = new Dictionary<string, object>()
                {
                    { "None", 0 },
                    { "NetworkNotReady", 1 },
                    { "NeedWifiSignin", 2 },
                    { "InternetIsNotAvailable", 3 },
                    { "ServerBlockedError", 4 },
                    { "SlowConnecting", 5 },
                    { "NotStable", 6 },
                };

                // Values match the "result" field of onClientConnect.
                var connectResult = new Dictionary<string, object>()
                {
                    { "NewConnect", 0 },
                    { "ReconnectAsResume", 1 },
                    { "ReconnectAsNew", 2 },
                };

                // Bit flags combined into the flags argument of createPage and restorePage, and
                // reported as createFlags in onServerCreatePage. For example, IncognitoMode |
                // LocalEngineMode = 0x1 | 0x2 = 3.
                var pageCreateFlags = new Dictionary<string, object>()
                {
                    { "IncognitoMode", 0x1 },
                    { "LocalEngineMode", 0x2 },
                };

                var mouseEventType = new Dictionary<string, object>()
                {
                    { "MouseDown", 0 },
                    { "MouseMove", 1 },
                    { "MouseUp", 2 },
                };

                // Button and modifier bits combine into one mask; for example, a right click with
                // Control held is 0x4 | 0x10 = 0x14. Shift, Control and Alt use the same bits as
                // in KeyEventFlag.
                var mouseEventFlag = new Dictionary<string, object>()
                {
                    { "LeftButton", 0x1 },
                    { "MiddleButton", 0x2 },
                    { "RightButton", 0x4 },
                    { "ShiftKey", 0x8  },
                    { "ControlKey", 0x10 },
                    { "AltKey", 0x20 },
                    { "DoubleClick", 0x40 },
                };

                var keyEventType = new Dictionary<string, object>()
                {
                    { "KeyDown", 0 },
                    { "KeyUp", 1 },
                    { "Char", 2 },
                };

                // Bit 0x4 is not assigned here, and the modifier bits match MouseEventFlag, so one
                // modifier mask can serve both tables.
                var keyEventFlag = new Dictionary<string, object>()
                {
                    { "SystemKey", 0x1 },
                    { "DeadChar", 0x2 },
                    { "ShiftKey", 0x8  },
                    { "ControlKey", 0x10 },
                    { "AltKey", 0x20 },
                };


                // Matches the "flags" field of onPageShowContextMenu. Bits combine: right-clicking
                // a linked image gives Link | Image = 0x04 | 0x40 = 0x44, and 0 means no flag.
                var contextMenuFlags = new Dictionary<string, object>()
                {
                    { "None", 0x0 },
                    { "Page", 0x01 },
                    { "Frame", 0x02 },
                    { "Link", 0x04 },
                    { "Media", 0x08 },
                    { "Selection", 0x10 },
                    { "Editable", 0x20 },
                    { "Image", 0x40 },
                    { "Pepper", 0x80 },
                };

                // A single value, not a mask; it matches the "mediaType" field of
                // onPageShowContextMenu.
                var contextMenuMediaType = new Dictionary<string, object>()
                {
                    { "None", 0 },
                    { "Image", 1 },
                    { "Video", 2 },
                    { "Audio", 3 },
                    { "File", 4 },
                    { "Plugin", 5 },
                };

                // Matches "mediaStateFlags" in onPageShowContextMenu. Bits combine; for example, a
                // paused, muted video that can be saved is 0x2 | 0x4 | 0x10 | 0x40 = 0x56.
                var contextMenuMediaStateFlags = new Dictionary<string, object>()
                {
                    { "None", 0x0 },
                    { "Error", 0x1 },
                    { "Paused", 0x2 },
                    { "Muted", 0x4 },
                    { "Loop", 0x8 },
                    { "CanSave", 0x10 },
                    { "HasAudio", 0x20 },
                    { "HasVideo", 0x40 },
                    { "ControlRootElement", 0x80 },
                    { "CanPrint", 0x100 },
                    { "CanRotate", 0x200 },
                };

                // Matches "editStateFlags" in onPageShowContextMenu. A selection that can be cut,
                // copied and deleted is 0x4 | 0x8 | 0x20 = 0x2C.
                var contextMenuEditStateFlags = new Dictionary<string, object>()
                {
                    { "None", 0x0 },
                    { "CanUndo", 0x1 },
                    { "CanRedo", 0x2 },
                    { "CanCut", 0x4 },
                    { "CanCopy", 0x8 },
                    { "CanPaste", 0x10 },
                    { "CanDelete", 0x20 },
                    { "CanSelectAll", 0x40 },
                    { "CanTranslate", 0x80 },
                };

                // Typed as Dictionary<string, int> rather than object, but JS reads it the same
                // way. These values are the permission argument of enumPermission and
                // setPermission, and the entries of the permissions array in
                // onPageShowPermissionsRequest.
                var permissionType = new Dictionary<string, int>()
                {
                    { "Any", 0 },
                    { "MidiSysex", 1 },
                    { "PushMessaging", 2 },
                    { "Notifications", 3 },
                    { "GeoLocation", 4 },
                    { "ProtectedMediaIdentifier", 5 },
                    { "Midi", 6 },
                    { "DurableStorage", 7 },
                    { "AudioCapture", 8 },
                    { "VideoCapture", 9 },
                    { "BackgroundSync", 10 },
                    { "Flash", 11 },
                };

                // Status values passed to setPermission and returned in each enumPermission entry.
                var permissionStatus = new Dictionary<string, int>()
                {
                    { "Granted", 0 },
                    { "Denied", 1 },
                    { "Ask", 2 },
                };

                // clearData takes any OR of these bits. ClearAll is 0x1 + 0x2 + 0x4 + 0x8 + 0x10 =
                // 0x1F, which is 31, and clearing only cookies and the image cache is 0x1 | 0x10 =
                // 0x11.
                var clearDataFlags = new Dictionary<string, int>()
                {
                    { "ClearCookies", 0x1 },
                    { "ClearAutoToken", 0x2 },
                    { "ClearAutoComplete", 0x4 },
                    { "ClearPasswordForms", 0x8 },
                    { "ClearImageCache", 0x10 },
                    { "ClearAll", 0x1F },
                };

                // The dictionaries are rebuilt on every read of Constants; JS sees nested objects,
                // so ConnectionState.Connected evaluates to 2.
                return new Dictionary<string, object>()
                {
                    { "ConnectionState", connectionState },
                    { "ConnectionError", connectionError },
                    { "ConnectResult", connectResult },
                    { "PageCreateFlags", pageCreateFlags },
                    { "MouseEventType", mouseEventType },
                    { "MouseEventFlag", mouseEventFlag },
                    { "KeyEventType", keyEventType },
                    { "KeyEventFlag", keyEventFlag },
                    { "ContextMenuFlags", contextMenuFlags },
                    { "ContextMenuMediaType", contextMenuMediaType },
                    { "ContextMenuMediaStateFlags", contextMenuMediaStateFlags },
                    { "ContextMenuEditStateFlags", contextMenuEditStateFlags },
                    { "PermissionType", permissionType },
                    { "PermissionStatus", permissionStatus },
                    { "ClearDataFlags", clearDataFlags },
                };
            }
        }

        /// <summary>
        /// Starts from a default PuffinClientConfig and copies a key only when it is present and
        /// has the expected JSON type. A missing or mistyped key leaves that field at the struct
        /// default; for example, {"enableAutofill": "true"} is a string, not a boolean, so it is
        /// ignored.
        /// </summary>
        PuffinAPI.PuffinClientConfig ConvertPuffinClientConfig(JObject param)
        {
            PuffinAPI.PuffinClientConfig cfg = new PuffinAPI.PuffinClientConfig();
            if (param["searchEngineURL"] != null && param["searchEngineURL"].Type == JTokenType.String) cfg.searchEngineURL = param["searchEngineURL"].ToObject<string>();
            if (param["downloadLocation"] != null && param["downloadLocation"].Type == JTokenType.String) cfg.downloadLocation = param["downloadLocation"].ToObject<string>();
            if (param["enableDownloadFileChooser"] != null && param["enableDownloadFileChooser"].Type == JTokenType.Boolean) cfg.enableDownloadFileChooser = param["enableDownloadFileChooser"].ToObject<bool>();
            if (param["enableSavePassword"] != null && param["enableSavePassword"].Type == JTokenType.Boolean) cfg.enableSavePassword = param["enableSavePassword"].ToObject<bool>();
            if (param["enableAutoSaveCookie"] != null && param["enableAutoSaveCookie"].Type == JTokenType.Boolean) cfg.enableAutoSaveCookie = param["enableAutoSaveCookie"].ToObject<bool>();
            if (param["enableAutofill"] != null && param["enableAutofill"].Type == JTokenType.Boolean) cfg.enableAutofill = param["enableAutofill"].ToObject<bool>();
            if (param["enablePopupBlocker"] != null && param["enablePopupBlocker"].Type == JTokenType.Boolean) cfg.enablePopupBlocker = param["enablePopupBlocker"].ToObject<bool>();
            // The check requires a JSON integer, so a value such as 1.0 sent as a float is
            // skipped. ToObject<uint> throws on a negative integer.
            if (param["defaultPermissionGeolocation"] != null && param["defaultPermissionGeolocation"].Type == JTokenType.Integer) cfg.defaultPermissionGeolocation = param["defaultPermissionGeolocation"].ToObject<uint>();
            // productVersion is always taken from the executing assembly's file version info and
            // never from the JSON, so JS cannot override it.
            cfg.productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            return cfg;
        }

        /// <summary>
        /// Only preferredSavePath is optional. The indexer returns null for any other missing key,
        /// and calling ToObject on that null throws, so filename, url, contentLength, mimetype,
        /// referer and cookie must all be present.
        /// </summary>
        PuffinAPI.WebAppDownloadInfo ConvertWebAppDownloadInfo(JObject param)
        {
            PuffinAPI.WebAppDownloadInfo info = new PuffinAPI.WebAppDownloadInfo();
            info.filename = param["filename"].ToObject<string>();
            if (param["preferredSavePath"] != null) info.preferredSavePath = param["preferredSavePath"].ToObject<string>();
            info.url = param["url"].ToObject<string>();
            info.contentLength = param["contentLength"].ToObject<long>();
            info.mimetype = param["mimetype"].ToObject<string>();
            info.referer = param["referer"].ToObject<string>();
            info.cookie = param["cookie"].ToObject<string>();
            return info;
        }

        [ReactMethod]
        public void init()
        {
            (Application.Current).Dispatcher.BeginInvoke(new Action(() =>
            {
                // Reads the assembly's AssemblyTitleAttribute. GetValue(0) assumes the attribute
                // exists, unlike queryProductAssemblyTitle, which resolves "" when reading it
                // fails.
                string productName = ((AssemblyTitleAttribute)(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)).GetValue(0)).Title;
                // Registers the client callback table; every client event handler below is invoked
                // through s_clientCallbacks.
                PuffinAPI.PuffinClientInit(productName, ref s_clientCallbacks);
            }));
        }

        [ReactMethod]
        public void start(JObject config)
        {
            // BeginInvoke queues the work on the WPF UI thread and returns at once, so the JS call
            // completes before PuffinClientStart runs.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                PuffinAPI.PuffinClientConfig cfg = ConvertPuffinClientConfig(config);
                PuffinAPI.PuffinClientStart(ref cfg);
                // Pushes the current state through the normal handler right after starting.
                // s_lastConnectionState and JS are then up to date without waiting for PuffinAPI
                // to report a change.
                OnPuffinClientChangeConnectionState(PuffinAPI.PuffinClientGetConnectionState());
            }));
        }

        [ReactMethod]
        public void reconnect(bool forceNewSession)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Like start, this re-reads the connection state afterwards and emits it, so
                // getConnectionState reflects the reconnect immediately.
                PuffinAPI.PuffinClientReconnect(forceNewSession);
                OnPuffinClientChangeConnectionState(PuffinAPI.PuffinClientGetConnectionState());
            }));
        }

        [ReactMethod]
        public void syncConfig(JObject config)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Uses the same conversion as start. Keys left out of the JSON reach
                // PuffinClientSyncConfig as the struct's default values.
                PuffinAPI.PuffinClientConfig cfg = ConvertPuffinClientConfig(config);
                PuffinAPI.PuffinClientSyncConfig(ref cfg);
            }));
        }

        [ReactMethod]
        public void cancelDownloadTask(string taskId)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {                
                // Task ids arrive as the decimal strings sent in the download events. Strings keep
                // the full 64-bit value, which a JavaScript number loses above 2^53. A non-numeric
                // id makes Convert.ToInt64 throw inside the dispatcher callback.
                PuffinAPI.PuffinClientCancelDownloadTask(Convert.ToInt64(taskId));
            }));
        }

        [ReactMethod]
        public void createDownloadTask(string pageId, JObject param)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Throws inside the dispatcher callback if a required field of param is missing;
                // see ConvertWebAppDownloadInfo.
                PuffinAPI.WebAppDownloadInfo info = ConvertWebAppDownloadInfo(param);
                PuffinAPI.PuffinClientCreateDownloadTask(FromPageId(pageId), ref info);
            }));
        }

        [ReactMethod]
        public void enumPermission(int permission, IPromise promise)
        {
            var list = new JArray();
            // The JArray is pinned in a GCHandle so that the static EnumPermissionCallback can
            // reach it through the IntPtr user data. The array is resolved and the handle freed as
            // soon as PuffinClientEnumPermission returns, so each entry must have been added by
            // then.
            GCHandle objHandle = GCHandle.Alloc(list);
            PuffinAPI.PuffinClientEnumPermission(permission, EnumPermissionCallback, GCHandle.ToIntPtr(objHandle));
            promise.Resolve(list);
            objHandle.Free();
        }

        /// <summary>
        /// Called once per permission entry. It turns param back into the JArray allocated in
        /// enumPermission and appends {permission, origin, status}.
        /// </summary>
        static void EnumPermissionCallback(int permission, string origin, int status, IntPtr param)
        {
            var item = new JObject();
            item["permission"] = permission;
            item["origin"] = origin;
            item["status"] = status;

            GCHandle objHandle = GCHandle.FromIntPtr(param);
            JArray list = (JArray)(objHandle.Target);
            list.Add(item);
        }

        [ReactMethod]
        public void setPermission(int permission, string origin, int status)
        {
            // Runs on the calling thread, like the other methods not wrapped in BeginInvoke.
            // Values come from the PermissionType and PermissionStatus constants.
            PuffinAPI.PuffinClientSetPermission(permission, origin, status);
        }

        [ReactMethod]
        public void clearData(int clearMask)
        {
            // clearMask is an OR of ClearDataFlags bits; for example, 0x1F clears all five kinds
            // of data.
            PuffinAPI.PuffinClientClearData(clearMask);
        }

        [ReactMethod]
        public void getServerInfo(IPromise promise)
        {
            PuffinAPI.PuffinWebServerInfo info;
            // Fills the struct through the out parameter and copies each field into a plain JSON
            // object for the promise.
            PuffinAPI.PuffinClientGetServerInfo(out info);
            JObject serverInfo = new JObject();
            serverInfo["downloadBytesInMonth"] = info.downloadBytesInMonth;
            serverInfo["originalBytesInMonth"] = info.originalBytesInMonth;
            serverInfo["serverGeolocation"] = info.serverGeolocation;
            serverInfo["serverIP"] = info.serverIP;
            serverInfo["clientGeolocation"] = info.clientGeolocation;
            serverInfo["clientIP"] = info.clientIP;
            promise.Resolve(serverInfo);
        }

        [ReactMethod]
        public void getConnectionLog(IPromise promise)
        {
            string log = "";
            // The "" initializer only satisfies the compiler; the out call always assigns log
            // before it is resolved.
            PuffinAPI.PuffinClientGetConnectionLog(out log);
            promise.Resolve(log);
        }

        [ReactMethod]
        public void getConnectionState(IPromise promise)
        {
            // Answers from the value cached by OnPuffinClientChangeConnectionState rather than
            // querying PuffinAPI. It stays 0 (NotConnected) until the first state change or until
            // start/reconnect runs.
            promise.Resolve(s_lastConnectionState);
        }

        [ReactMethod]
        public void getConnectionError(IPromise promise)
        {
            // Cached by OnPuffinClientReportConnectionError; it stays 0 (None) until an error is
            // reported.
            promise.Resolve(s_lastConnectionError);
        }

        [ReactMethod]
        public void createPage(string url, int width, int height, int flags, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The promise is pinned and passed as the create parameter. OnPuffinPageCreate
                // casts it back, resolves it with the new page id and frees the handle, so a page
                // that never reports creation leaves this promise pending.
                GCHandle nativePromise = GCHandle.Alloc(promise);
                PuffinAPI.PuffinPageCreate(url, ref s_pageCallbacks, width, height, flags, (IntPtr)nativePromise); // free in OnPuffinPageCreate()
            }));
        }

        [ReactMethod]
        public void restorePage(JArray history, int indexInHistory, int width, int height, int flags, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                GCHandle nativePromise = GCHandle.Alloc(promise);
                // history uses the same [{title, url}] shape that onPageUpdateNavigationHistory
                // emits, so JS can pass a saved history back together with its indexInHistory. For
                // example, three records with index 2 restore the third entry as current.
                int recordCount = history.Count;
                PuffinAPI.PuffinNavigationHistoryRecord[] records = new PuffinAPI.PuffinNavigationHistoryRecord[recordCount];
                for (int i = 0; i < recordCount; i++)
                {
                    // JValue.ToString returns the raw text of a string value without quotes. A
                    // record missing "url" or "title" makes this line throw.
                    records[i].url = ((JObject)(history[i]))["url"].ToString();
                    records[i].title = ((JObject)(history[i]))["title"].ToString();
                }
                PuffinAPI.PuffinPageRestore(recordCount, records, indexInHistory, ref s_pageCallbacks, width, height, flags, (IntPtr)nativePromise);
            }));
        }

        [ReactMethod]
        public void closePage(string pageId)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Posted to the dispatcher like createPage, so the call returns before the page is
                // deleted.
                PuffinAPI.PuffinPageDelete(FromPageId(pageId));
            }));
        }

        [ReactMethod]
        public void pageSetURL(string pageId, string url)
        {
            // Runs directly on the calling thread. FromPageId turns the decimal id back into the
            // handle; a non-numeric id throws FormatException, and a null id becomes IntPtr.Zero.
            PuffinAPI.PuffinPageSetURL(FromPageId(pageId), url);
        }
        
        [ReactMethod]
        public void pageGoBack(string pageId)
        {
            PuffinAPI.PuffinPageGoBack(FromPageId(pageId));
        }
        
        [ReactMethod]
        public void pageGoForward(string pageId)
        {
            PuffinAPI.PuffinPageGoForward(FromPageId(pageId));
        }
        
        [ReactMethod]
        public void pageReload(string pageId)
        {
            PuffinAPI.PuffinPageReload(FromPageId(pageId));
        }        

        [ReactMethod]
        public void pageAbortUpload(string pageId)
        {
            PuffinAPI.PuffinPageAbortUpload(FromPageId(pageId));
        }        

        [ReactMethod]
        public void pageSetJSResponse(string pageId, bool dialogOK, string userMessage)
        {
            // Answers the page's alert, confirm or prompt dialog. dialogOK carries the user's
            // choice, and userMessage carries the prompt text.
            PuffinAPI.PuffinPageSetJSResponse(FromPageId(pageId), dialogOK, userMessage);
        }

        [ReactMethod]
        public void pageRespondAuth(string pageId, string host, string realm, bool ok, string username, string password)
        {
            // Replies to onPageShowAuthDialog. host and realm are sent back as they arrived in
            // that event, together with the user's decision and credentials.
            PuffinAPI.PuffinPageRespondAuth(FromPageId(pageId), host, realm, ok, username, password);
        }
        
        [ReactMethod]
        public void pageRespondPermissionsRequest(string pageId, int requestId, JArray results)
        {
            // Each entry of results is cast to int, and the count is passed alongside the array.
            // requestId pairs the reply with the onPageShowPermissionsRequest event that asked.
            int resultCount = results.Count;
            int[] granted = new int[resultCount];
            for(int i=0; i<resultCount; i++)
                granted[i] = (int)results[i];
            PuffinAPI.PuffinPageRespondPermissionsRequest(FromPageId(pageId), requestId, resultCount, granted);
        }

        /// <summary>
        /// The value's position is sent as an int: Save = 0, NotSave = 1, NeverSave = 2.
        /// </summary>
        enum AskSavePasswordDialogResultType
        {
            Save,
            NotSave,
            NeverSave,
        }

        [ReactMethod]
        public void pageRespondAskSavePasswordDialog(string pageId, string handleId, string result)
        {
            AskSavePasswordDialogResultType r;
            // Enum.TryParse is case-sensitive and also accepts numeric text. "NeverSave" and "2"
            // both give NeverSave, while "save" or an empty string falls back to NotSave.
            if (!Enum.TryParse(result, out r))
                r = AskSavePasswordDialogResultType.NotSave;
            // handleId is the decimal string emitted by OnPuffinPageShowAskSavePasswordDialog,
            // turned back into the same pointer value.
            IntPtr h = new IntPtr(Convert.ToInt64(handleId));
            PuffinAPI.PuffinPageRespondAskSavePasswordDialog(FromPageId(pageId), h, (int)r);
        }

        [ReactMethod]
        public void pageFindInPage(string pageId, string text, bool forward, bool findNext)
        {
            // Match counts and the current index come back through
            // onPageReportFindInPageTotalMatchedCount and onPageReportFindInPageCurrentIndex.
            PuffinAPI.PuffinPageFindInPage(FromPageId(pageId), text, forward, findNext);
        }
        
        [ReactMethod]
        public void pageStopFindInPage(string pageId)
        {
            PuffinAPI.PuffinPageStopFindInPage(FromPageId(pageId));
        }
        
        [ReactMethod]
        public void pageExecuteCommand(string pageId, string command, string args)
        {
            PuffinAPI.PuffinPageExecuteCommand(FromPageId(pageId), command, args);
        }
        
        [ReactMethod]
        public void pageSetFocus(string pageId, bool focused)
        {
            PuffinAPI.PuffinPageSetFocus(FromPageId(pageId), focused);
        }
        
        [ReactMethod]
        public void pageAutofillPopupHighlight(string pageId, JObject item)
        {
            PuffinAPI.PuffinPageAutofillItem _item;
            // item has the {value, id} shape that onPageAutofillPopup emits for each entry. The
            // explicit JToken casts throw if "id" is missing or cannot be converted to uint.
            _item.value = (string)(item["value"]);
            _item.id = (uint)(item["id"]);
            PuffinAPI.PuffinPageAutofillPopupHighlight(FromPageId(pageId), ref _item);
        }
        
        [ReactMethod]
        public void pageAutofillPopupSelect(string pageId, JObject item)
        {
            PuffinAPI.PuffinPageAutofillItem _item;
            _item.value = (string)(item["value"]);
            _item.id = (uint)(item["id"]);
            PuffinAPI.PuffinPageAutofillPopupSelect(FromPageId(pageId), ref _item);
        }
        
        [ReactMethod]
        public void pageAutofillPopupUnhighlight(string pageId)
        {
            // Clears the highlight set by pageAutofillPopupHighlight without selecting an item.
            PuffinAPI.PuffinPageAutofillPopupUnhighlight(FromPageId(pageId));
        }
        
        [ReactMethod]
        public void pageAutofillPopupHide(string pageId)
        {
            PuffinAPI.PuffinPageAutofillPopupHide(FromPageId(pageId));
        }
        
        [ReactMethod]
        public void pageQueryHighlightInfo(string pageId, int screenX, int screenY, int viewportX, int viewportY, bool sendAck)
        {
            // sendAck is passed through unchanged. The result, if any, is reported through
            // onPageSetHighlightInfo.
            PuffinAPI.PuffinPageQueryHighlightInfo(FromPageId(pageId), screenX, screenY, viewportX, viewportY, sendAck);
        }
        
        [ReactMethod]
        public void pageSaveLinkAs(string pageId, string url)
        {
            PuffinAPI.PuffinPageSaveLinkAs(FromPageId(pageId), url);
        }
        
        [ReactMethod]
        public void pageSaveImageToLocal(string pageId, uint imageId, string imageUrl)
        {
            PuffinAPI.PuffinPageSaveImageToLocal(FromPageId(pageId), imageId, imageUrl);
        }
        
        [ReactMethod]
        public void pageIgnoreCertificateError(string pageId, bool ignored)
        {
            // Reply to onPageCreateCertificateError for this page.
            PuffinAPI.PuffinPageIgnoreCertificateError(FromPageId(pageId), ignored);
        }
        
        [ReactMethod]
        public void pageSetZoomFactor(string pageId, double factor)
        {
            PuffinAPI.PuffinPageSetZoomFactor(FromPageId(pageId), factor);
        }
        
        [ReactMethod]
        public void pageGetZoomFactor(string pageId, IPromise promise)
        {
            // Resolves with the double returned synchronously by PuffinAPI, not with the value
            // last emitted by onPageSetZoomFactor.
            promise.Resolve(PuffinAPI.PuffinPageGetZoomFactor(FromPageId(pageId)));
        }

        [ReactMethod]
        public void queryProductAssemblyTitle(IPromise promise)
        {
            // Any failure, including a missing AssemblyTitleAttribute that makes GetValue(0)
            // throw, resolves "" instead of rejecting the promise.
            try
            {
                string str = ((AssemblyTitleAttribute)(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)).GetValue(0)).Title;
                promise.Resolve(str);
            }
            catch (Exception)
            {
                promise.Resolve("");
            }
        }
        
        [ReactMethod]
        public void queryProductVersion(IPromise promise)
        {

            try
            {
                // ProductVersion is the same value that ConvertPuffinClientConfig sends as
                // productVersion.
                string str = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                promise.Resolve(str);
            }
            catch (Exception)
            {
                promise.Resolve("");
            }
        }

        [ReactMethod]
        public void queryUIVersion(IPromise promise)
        {

            try
            {
                // Reports FileVersion rather than ProductVersion, so the two can differ.
                string str = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                promise.Resolve(str);
            }
            catch (Exception)
            {
                promise.Resolve("");
            }
        }

        [ReactMethod]
        public void queryAPIVersion(IPromise promise)
        {

            try
            {
                // The relative name is resolved against the process's current directory. If no
                // file is there, GetVersionInfo throws and the promise resolves "".
                string str = FileVersionInfo.GetVersionInfo("puffin_api.dll").FileVersion;
                promise.Resolve(str);
            }
            catch (Exception)
            {
                promise.Resolve("");
            }
        }

        [ReactMethod]
        public void getDeviceId(IPromise promise)
        {
            // Resolved exactly as returned by PuffinAPI.
            var deviceId = PuffinAPI.PuffinClientGetDeviceId();
            promise.Resolve(deviceId);
        }
        
        [ReactMethod]
        public void isOptInImprovePuffin(IPromise promise)
        {
            bool optedIn = PuffinAPI.PuffinClientGetOptInImprovePuffin();
            promise.Resolve(optedIn);
        }
        
        [ReactMethod]
        public void setOptInImprovePuffin(bool toOptIn)
        {
            PuffinAPI.PuffinClientSetOptInImprovePuffin(toOptIn);
        }
        
        [ReactMethod]
        public void queryPivotDataFirst(string key, IPromise promise)
        {
            // Resolves with a single value for key; queryPivotData below returns every value as an
            // array.
            var str = PuffinAPI.PuffinClientQueryPivotDataFirst(key);
            promise.Resolve(str);
        }
        
        [ReactMethod]
        public void queryPivotData(string key, IPromise promise)
        {
            string[] arr;
            // The out array is resolved as a JSON array.
            PuffinAPI.PuffinClientQueryPivotData(key, out arr);
            promise.Resolve(arr);
        }
        
        [ReactMethod]
        public void isPivotReadyForQuery(IPromise promise)
        {
            // JS can check this before querying, and onNotifyPivotDataChanged signals when the
            // data changes.
            promise.Resolve(PuffinAPI.PuffinClientIsPivotReadyForQuery());
        }
        
        [ReactMethod]
        public void setProxyAuthentication(string server, string username, string password)
        {
            // server must be "host:port", the same form that OnPuffinClientNeedProxyAuthentication
            // emits. "host:8080" gives host "host" and port 8080. Input with no colon, or with
            // more than one, is ignored, and a non-numeric port makes Convert.ToInt32 throw.
            string[] address = server.Split(':');
            if (address.Length == 2)
            {
                PuffinAPI.PuffinClientSetProxyAuthentication(address[0], Convert.ToInt32(address[1]), username, password);
            }
        }

        [ReactMethod]
        public void exportBookmarksFile(string text, IPromise promise)
        {
            // The dialog is shown on the UI thread. The promise resolves true only after text has
            // been written; cancelling the dialog or any exception falls through and resolves
            // false.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var dialog = new SaveFileDialog();
                    dialog.CheckPathExists = true;
                    dialog.OverwritePrompt = true;
                    dialog.FileName = "bookmarks";
                    dialog.DefaultExt = "html";
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dialog.Filter = "HTML Document|*.html";
                    dialog.FilterIndex = 0;
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // WriteAllText replaces an existing file; OverwritePrompt has already
                        // asked the user before that happens.
                        System.IO.File.WriteAllText(dialog.FileName, text);
                        promise.Resolve(true);
                        // The return skips the Resolve(false) below, so the promise is resolved
                        // exactly once on every path.
                        return;
                    }
                }
                catch (Exception)
                {
                }
                promise.Resolve(false);
            }));
        }

        [ReactMethod]
        public void importBookmarksFile()
        {
            // Reports nothing back to the caller. Cancelling the dialog and any exception,
            // including one from PuffinClientImportBookmarkHtmlFile, end silently.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var dialog = new OpenFileDialog();
                    dialog.CheckFileExists = true;
                    dialog.DefaultExt = "html";
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dialog.Filter = "HTML Document|*.html";
                    dialog.FilterIndex = 0;
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        PuffinAPI.PuffinClientImportBookmarkHtmlFile(dialog.FileName);
                    }
                }
                catch (Exception)
                {
                }
            }));
        }

        [ReactMethod]
        public void queryFavicon(string webURL, string faviconURL, IPromise promise)
        {
            // The delegate captures the promise and the two URLs. errorCode 0 resolves with the
            // cached file path, and any other code rejects with an error that names both URLs and
            // the code. After either outcome it frees its own GCHandle through userData.
            PuffinAPI.FaviconReadyDelegate callback = (userData, errorCode, filePath) =>
            {
                if (errorCode == 0)
                {
                    promise.Resolve(filePath);
                }
                else
                {
                    promise.Reject(new System.Exception(
                        string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Unable to query favicon - webURL[{0}] faviconURL[{1}] errorCode[{2}]",
                            webURL, faviconURL, errorCode)));
                }
                GCHandle obj = GCHandle.FromIntPtr(userData);
                obj.Free();
            };
            // The handle keeps the delegate alive, so the function pointer taken from it stays
            // valid until the callback runs and frees it.
            GCHandle objHandle = GCHandle.Alloc(callback); // free in callback
            IntPtr functionPointer = Marshal.GetFunctionPointerForDelegate(callback);
            PuffinAPI.PuffinClientQueryFavicon(GCHandle.ToIntPtr(objHandle), webURL, faviconURL, functionPointer);
        }

        static void SendEvent(string eventName, JObject parameters)
        {
            // Emits to every registered instance. With none registered the event is dropped, and
            // parameters may be null, as for onNotifyPivotDataChanged.
            foreach (var o in s_instances)
            {
                o.Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit(eventName, parameters);
            }
        }
        
        /// <summary>
        /// Caches the last state and error so that getConnectionState and getConnectionError can
        /// answer without calling PuffinAPI.
        /// </summary>
        static int s_lastConnectionState = 0;
        static int s_lastConnectionError = 0;
        
        static void OnPuffinClientChangeConnectionState(int state)
        {
            // The cache is updated before emitting, so a getConnectionState call made in response
            // to the event sees the new value.
            s_lastConnectionState = state;
            var arg = new JObject();
            arg["state"] = state;
            SendEvent("onClientChangeConnectionState", arg);
        }

        static void OnPuffinClientReportConnectionError(int error)
        {
            // Kept until the next report; a later successful connection does not reset it here.
            s_lastConnectionError = error;
            var arg = new JObject();
            arg["error"] = error;
            SendEvent("onClientReportConnectionError", arg);
        }
        
        static void OnPuffinClientConnect(int result)
        {
            var arg = new JObject();
            arg["result"] = result;
            SendEvent("onClientConnect", arg);
        }
        
        /// <summary>
        /// Handles pages opened from the server side rather than through createPage. The out
        /// parameter hands PuffinAPI the shared s_pageCallbacks, so these pages report through the
        /// same handlers as every other page.
        /// </summary>
        static void OnPuffinClientServerCreatePage(
            IntPtr page, 
            IntPtr openerPage, 
            int createFlags, 
            bool isDialogView, 
            int x, 
            int y,
            int width,
            int height,
            out PuffinAPI.PuffinPageCallbacks callbacks)
        {
            // Note: fill in page callback as additional parameter
            callbacks = s_pageCallbacks;    
            
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            // An IntPtr.Zero opener becomes "" rather than "0", so JS can test for an empty opener
            // id.
            arg["openerPageId"] = (openerPage != IntPtr.Zero) ? ToPageId(openerPage) : "";
            arg["createFlags"] = createFlags;
            arg["isDialogView"] = isDialogView;
            arg["x"] = x;
            arg["y"] = y;
            arg["width"] = width;
            arg["height"] = height;
            
            SendEvent("onServerCreatePage", arg);
        }
        
        static void OnPuffinClientNotifyServerNotResponding(bool isPepper)
        {
            var arg = new JObject();
            arg["isPepper"] = isPepper;
            SendEvent("onNotifyServerNotResponding", arg);
        }
        
        static void OnPuffinClientNotifySuggestUpgrade(string officialVersion, string upgradeUrl)
        {
            var arg = new JObject
            {
                {"officialVersion", officialVersion},
                {"upgradeUrl", upgradeUrl}
            };
            SendEvent("onNotifySuggestUpgrade", arg);       
        }

        static void OnPuffinClientNotifyRequireUpgrade(string officialVersion, string upgradeUrl)
        {
            var arg = new JObject
            {
                {"officialVersion", officialVersion},
                {"upgradeUrl", upgradeUrl}
            };
            SendEvent("onNotifyRequireUpgrade", arg);
        }
        
        static void OnPuffinClientNotifyPivotDataChanged()
        {
            // Carries no payload; JS re-reads the data through queryPivotData or
            // queryPivotDataFirst.
            SendEvent("onNotifyPivotDataChanged", null);
        }
        
        static void OnPuffinClientNotifyImageDownload(
            IntPtr page, 
            string imageUrl, 
            string filePath)
        {
            // Builds a payload shaped like onNotifyDownloadTaskStart, so JS can list the saved
            // image with its downloads.
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            // No real task exists here, so taskId is "0", contentLength is 0 and mimetype is
            // always "image/png", whatever the file actually is.
            arg["taskId"] = Convert.ToString(0);
            // A fresh Guid, whose 36-character hyphenated form becomes 32 uppercase hex digits.
            arg["uuid"] = Guid.NewGuid().ToString().Replace("-","").ToUpper();
            arg["filename"] = Path.GetFileName(filePath);
            arg["filePath"] = filePath;
            arg["url"] = imageUrl;
            arg["contentLength"] = 0;
            arg["mimetype"] = "image/png";
            SendEvent("onNotifyImageDownload", arg);
        }

        /// <summary>
        /// Last time a progress event was emitted, keyed by download task id or by UploadTaskId.
        /// Start handlers seed an entry, and success or failure removes it.
        /// </summary>
        static Dictionary<long, DateTime> s_transferTaskLastUpdateTime = new Dictionary<long, DateTime>();

        static void OnPuffinDownloadTaskStart(
            IntPtr page,
            long taskId,
            string uuid,
            ref PuffinAPI.WebAppDownloadInfo downloadInfo,
            string filePath,
            string userAgent)
        {   
            // Seeding the time on start means any progress reported within 100 ms of the start is
            // dropped.
            s_transferTaskLastUpdateTime[taskId] = DateTime.Now;
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["taskId"] = Convert.ToString(taskId);
            arg["uuid"] = uuid;
            arg["filename"] = downloadInfo.filename;
            arg["filePath"] = filePath;
            arg["url"] = downloadInfo.url;
            arg["contentLength"] = downloadInfo.contentLength;
            arg["mimetype"] = downloadInfo.mimetype;
            arg["referer"] = downloadInfo.referer;
            arg["cookie"] = downloadInfo.cookie;
            arg["userAgent"] = userAgent;
            SendEvent("onNotifyDownloadTaskStart", arg);
        }
        
        /// <summary>
        /// Progress is emitted at most once every 100 ms per task. If the last emit was at t, a
        /// call at t + 60 ms returns early, and one at t + 120 ms is sent and becomes the new t.
        /// With no entry, TryGetValue yields DateTime.MinValue, so the first call goes out.
        /// </summary>
        static void OnPuffinDownloadTaskProgress(
            long taskId,
            string filePath,
            int progress,
            long fileSize,
            long downloadedBytes)
        {
            // Skip frequent call
            DateTime lastUpdateTime = DateTime.MinValue;
            s_transferTaskLastUpdateTime.TryGetValue(taskId, out lastUpdateTime);
            if ((DateTime.Now - lastUpdateTime).TotalMilliseconds < 100)
                return;

            s_transferTaskLastUpdateTime[taskId] = DateTime.Now;
            
            var arg = new JObject();
            arg["taskId"] = Convert.ToString(taskId);
            arg["progress"] = progress;
            arg["fileSize"] = fileSize;
            arg["downloadedBytes"] = downloadedBytes;
            SendEvent("onNotifyDownloadTaskProgress", arg);
        }
        
        static void OnPuffinDownloadTaskSuccess(long taskId)
        {
            // Removing the entry on success, and likewise on failure, keeps the dictionary from
            // growing with finished tasks.
            s_transferTaskLastUpdateTime.Remove(taskId);
            var arg = new JObject();
            arg["taskId"] = Convert.ToString(taskId);
            SendEvent("onNotifyDownloadTaskSuccess", arg);
        }
        
        static void OnPuffinDownloadTaskFailure(long taskId, string filePath, uint reason, string message)
        {
            s_transferTaskLastUpdateTime.Remove(taskId);
            var arg = new JObject();
            arg["taskId"] = Convert.ToString(taskId);
            arg["reason"] = reason;
            arg["message"] = message;
            SendEvent("onNotifyDownloadTaskFailure", arg);
        }
        
        static void OnPuffinClientNeedProxyAuthentication(string proxyServerHost, int proxyServerPort, string authenticationRealm)
        {
            var arg = new JObject();
            arg["server"] = $"{proxyServerHost}:{proxyServerPort}";
            arg["realm"] = authenticationRealm;
            SendEvent("onNeedProxyAuthentication", arg);
        }
        
        /// <summary>
        /// Forwards the XML to JS and always returns false to PuffinAPI.
        /// </summary>
        static bool OnPuffinClientImportBookmarks(string bookmarkXML)
        {
            var arg = new JObject();
            arg["xml"] = bookmarkXML;
            SendEvent("onImportBookmarks", arg);
            return false;
        }
        
        /// <summary>
        /// Synchronous handshake with JS. It emits onRequestExportBookmarks, then blocks the
        /// calling thread for up to 5000 ms until exportBookmarks() stores the result and signals.
        /// On timeout it returns false with "".
        /// </summary>
        static bool OnPuffinClientExportBookmarks(out string bookmarkXML)
        {
            // Resetting first means a signal left over from an earlier answer that arrived late
            // cannot satisfy this wait.
            waitExportBookmarks.Reset();
            var arg = new JObject();
            SendEvent("onRequestExportBookmarks", arg);
            if (waitExportBookmarks.WaitOne(5000))
            {
                // Reads the value that exportBookmarks stored before calling Set.
                bookmarkXML = exportBookmarksResult;
                return true;
            }

            bookmarkXML = "";
            return false;
        }

        /// <summary>
        /// Shared between the waiting OnPuffinClientExportBookmarks and the JS-called
        /// exportBookmarks; it holds only the most recent answer.
        /// </summary>
        static string exportBookmarksResult;
        /// <summary>
        /// Manual reset keeps the event signalled until the next export resets it.
        /// </summary>
        static EventWaitHandle waitExportBookmarks = new EventWaitHandle(false, EventResetMode.ManualReset);
        [ReactMethod]
        public void exportBookmarks(string bookmarks)
        {
            // The result is stored before Set, so the waiter reads the new value once WaitOne
            // returns.
            exportBookmarksResult = bookmarks;
            waitExportBookmarks.Set();
        }

        static string ToPageId(IntPtr handle)
        {
            // Handles cross to JS as decimal text, so the full 64-bit value survives the trip. For
            // example, handle 0x1A2B0 becomes "107184", and FromPageId turns "107184" back into
            // the same handle.
            return Convert.ToString(handle.ToInt64());
        }

        static IntPtr FromPageId(string id)
        {
            // Convert.ToInt64 returns 0 for a null string, so a null id yields IntPtr.Zero;
            // non-numeric text throws FormatException.
            return new IntPtr(Convert.ToInt64(id));
        }

        static void OnPuffinPageCreate(IntPtr page, IntPtr createParams)
        {
            // createParams is the pinned promise passed by createPage or restorePage. When it is
            // Zero there is no promise, and creation is not reported to JS here.
            if (createParams != IntPtr.Zero)
            {
                // Reverses the (IntPtr) conversion made in createPage and restorePage.
                GCHandle nativePromise = (GCHandle)createParams;
                IPromise promise = (IPromise)(nativePromise.Target);
                promise.Resolve(ToPageId(page));
                nativePromise.Free();   // allocated in createPage() or restorePage()
            }
        }

        static void OnPuffinPageChangeTitle(IntPtr page, string title, string url, bool isIncognito)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["title"] = title;
            arg["url"] = url;
            arg["isIncognito"] = isIncognito;
            SendEvent("onPageChangeTitle", arg);
        }
        
        static void OnPuffinPageChangeURL(IntPtr page, string url)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["url"] = url;
            SendEvent("onPageChangeURL", arg);
        }
        
        static void OnPuffinPageServerChangeRect(IntPtr page, int x, int y, int width, int height)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["x"] = x;
            arg["y"] = y;
            arg["width"] = width;
            arg["height"] = height;
            SendEvent("onPageServerChangeRect", arg);
        }
        
        static void OnPuffinPageServerFocus(IntPtr page)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            SendEvent("onPageServerFocus", arg);
        }
        
        static void OnPuffinPageUpdateFavicon(IntPtr page, string icon_url)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            var source = new JObject();
            // Wraps the URL as {uri: ...}, the source-object shape React Native's Image accepts.
            source["uri"] = icon_url;
            arg["source"] = source;
            SendEvent("onPageUpdateFavicon", arg);
        }
                
        static void onPuffinPageNewNavigation(
            IntPtr page, string url, bool isSameDocument, bool isIncognito)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["url"] = url;
            arg["isSameDocument"] = isSameDocument;
            arg["isIncognito"] = isIncognito;
            SendEvent("onPageNewNavigation", arg);
        }
        
        static void OnPuffinPageUpdateLoadingState(IntPtr page, bool loading, float progress, bool isIncognito)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["loading"] = loading;
            arg["progress"] = progress;
            arg["isIncognito"] = isIncognito;
            SendEvent("onPageUpdateLoadingState", arg);
        }
        
        static void OnPuffinPageNotifyUploadStart(IntPtr page)
        {
            // Upload throttling uses the single UploadTaskId entry, so a new upload restarts the
            // 100 ms window for every page.
            s_transferTaskLastUpdateTime[UploadTaskId] = DateTime.Now;
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            SendEvent("onPageNotifyUploadStart", arg);
        }
        
        static void OnPuffinPageNotifyUploadSuccess(IntPtr page)
        {
            // Removing the entry means the next upload's first progress call is not held back by
            // an old timestamp, unless a new start has already seeded one.
            s_transferTaskLastUpdateTime.Remove(UploadTaskId);
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            SendEvent("onPageNotifyUploadSuccess", arg);
        }
        
        static void OnPuffinPageNotifyUploadFailure(IntPtr page, string fileName, int reason, string message)
        {
            s_transferTaskLastUpdateTime.Remove(UploadTaskId);
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["fileName"] = fileName;
            arg["reason"] = reason;
            arg["message"] = message;
            SendEvent("onPageNotifyUploadFailure", arg);
        }
        
        static void OnPuffinPageNotifyUploadProgress(
            IntPtr page, 
            string fileName, 
            ulong fileSize, 
            ulong uploadedBytes, 
            int progress,
            int numCompletedFiles,
            int numFilesInQueue)
        {
            // Skip frequent call
            DateTime lastUpdateTime = DateTime.MinValue;
            // Uses the same 100 ms rule as OnPuffinDownloadTaskProgress, keyed by UploadTaskId.
            s_transferTaskLastUpdateTime.TryGetValue(UploadTaskId, out lastUpdateTime);
            if ((DateTime.Now - lastUpdateTime).TotalMilliseconds < 100)
                return;

            s_transferTaskLastUpdateTime[UploadTaskId] = DateTime.Now;
            
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["fileName"] = fileName;
            arg["fileSize"] = fileSize;
            arg["uploadedBytes"] = uploadedBytes;
            arg["progress"] = progress;
            arg["numCompletedFiles"] = numCompletedFiles;
            arg["numFilesInQueue"] = numFilesInQueue;
            SendEvent("onPageNotifyUploadProgress", arg);
        }
        
        static void OnPuffinPageShowAskSavePasswordDialog(IntPtr page, IntPtr handle)
        {
            var arg = new JObject();
            // Encoded like a page id. JS returns it unchanged to pageRespondAskSavePasswordDialog,
            // which parses it back into the pointer.
            string h = Convert.ToString(handle.ToInt64());
            arg["pageId"] = ToPageId(page);
            arg["handleId"] = h;
            SendEvent("onPageShowAskSavePasswordDialog", arg);
        }
        
        static void OnPuffinPageShowAlertDialog(IntPtr page, string message)
        {
            // JS answers this dialog, like the confirm and prompt dialogs below, through
            // pageSetJSResponse.
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["message"] = message;
            SendEvent("onPageShowAlertDialog", arg);
        }
        
        static void OnPuffinPageShowConfirmDialog(IntPtr page, string message)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["message"] = message;
            SendEvent("onPageShowConfirmDialog", arg);
        }
        
        static void OnPuffinPageShowPromptDialog(IntPtr page, string message, string defaultInput)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["message"] = message;
            arg["defaultInput"] = defaultInput;
            SendEvent("onPageShowPromptDialog", arg);
        }
        
        static void OnPuffinPageShowAuthDialog(IntPtr page, string host, string realm)
        {
            var arg = new JObject();
            // host and realm are sent so JS can return them to pageRespondAuth along with the
            // credentials.
            arg["pageId"] = ToPageId(page);
            arg["host"] = host;
            arg["realm"] = realm;
            SendEvent("onPageShowAuthDialog", arg);
        }
        
        static void OnPuffinPageReportFindInPageTotalMatchedCount(IntPtr page, int count)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["count"] = count;
            SendEvent("onPageReportFindInPageTotalMatchedCount", arg);
        }
        
        static void OnPuffinPageReportFindInPageCurrentIndex(IntPtr page, int index)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["index"] = index;
            SendEvent("onPageReportFindInPageCurrentIndex", arg);
        }
        
        static void OnPuffinPageShowContextMenu(IntPtr page, int x, int y, PuffinAPI.PuffinPageContextMenuInfo menu)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["x"] = x;
            arg["y"] = y;
            // flags, mediaType, mediaStateFlags and editStateFlags use the ContextMenu* constants
            // published above.
            arg["flags"] = menu.flags;
            arg["linkUrl"] = menu.linkUrl;
            arg["rawLinkUrl"] = menu.rawLinkUrl;
            arg["sourceUrl"] = menu.sourceUrl;
            arg["titleText"] = menu.titleText;
            arg["pageUrl"] = menu.pageUrl;
            arg["frameUrl"] = menu.frameUrl;
            arg["mediaType"] = menu.mediaType;
            arg["mediaStateFlags"] = menu.mediaStateFlags;
            arg["selectionText"] = menu.selectionText;
            arg["editStateFlags"] = menu.editStateFlags;
            SendEvent("onPageShowContextMenu", arg);
        }
        
        static void OnPuffinPageSetHighlightInfo(IntPtr page, int x, int y, PuffinAPI.PuffinPageHighlightInfo info)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["rectX"] = info.rectX;
            arg["rectY"] = info.rectY;
            arg["rectWidth"] = info.rectWidth;
            arg["rectHeight"] = info.rectHeight;
            arg["linkUrl"] = info.linkUrl;
            arg["linkText"] = info.linkText;
            arg["imageUrl"] = info.imageUrl;
            arg["imageObjectId"] = info.imageObjectId;
            arg["touchCalloutNone"] = info.touchCalloutNone;
            SendEvent("onPageSetHighlightInfo", arg);
        }
        
        static void OnPuffinPageShowPermissionsRequest(IntPtr page, int requestId, string origin, int numPermissions, int[] permissions)
        {
            var arg = new JObject();
            // requestId must be echoed back in pageRespondPermissionsRequest.
            arg["pageId"] = ToPageId(page);
            arg["requestId"] = requestId;
            arg["origin"] = origin;
            var list = new JArray();
            // Copies the first numPermissions entries, each a PermissionType value.
            for (int i = 0; i < numPermissions; i++)
                list.Add(permissions[i]);
            arg["permissions"] = list;
            SendEvent("onPageShowPermissionsRequest", arg);
        }

        static void OnPuffinPageUpdateNavigationHistory(IntPtr page, int recordCount, PuffinAPI.PuffinNavigationHistoryRecord[] records, int currentIndex)
        {
            var history = new JArray();
            // Emits every element of records as {title, url}, the same shape restorePage accepts
            // back.
            foreach (var record in records)
            {
                var item = new JObject();
                item["title"] = record.title;
                item["url"] = record.url;
                history.Add(item);
            }


            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["history"] = history;
            arg["indexInHistory"] = currentIndex;

            SendEvent("onPageUpdateNavigationHistory", arg);
        }
        
        static void OnPuffinPageClose(
            IntPtr page)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            SendEvent("onPageClose", arg);
        }
        
        static void OnPuffinPageAutofillPopup(
            IntPtr page,
            float x,
            float y,
            float w,
            float h,
            int flag,
            int numItems,
            PuffinAPI.PuffinPageAutofillItem[] items)
        {
            var arg = new JObject();
            arg.Add("pageId", ToPageId(page));
            arg.Add("x", x);
            arg.Add("y", y);
            arg.Add("w", w);
            arg.Add("h", h);
            arg.Add("flag", flag);
            // Projects each item to {value, id}, the shape pageAutofillPopupHighlight and
            // pageAutofillPopupSelect read back.
            arg.Add("items", new
                JArray(from i in items
                       select new JObject
                       {
                           {"value", i.value}, {"id", i.id}
                       }));
                       
            SendEvent("onPageAutofillPopup", arg);
        }
        
        static void OnPuffinPageAutofillHide(
            IntPtr page)
        {
            var arg = new JObject();
            arg.Add("pageId", ToPageId(page));
            SendEvent("onPageAutofillHide", arg);
        }
        
        static void OnPuffinPageSetFullscreen(
            IntPtr page,
            bool fullscreen)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["fullscreen"] = fullscreen;
            SendEvent("onPageSetFullscreen", arg);
        }
        
        static void OnPuffinPageReportSearchIntent(
            IntPtr page,
            string keyword)
        {
            var arg = new JObject();
            arg["pageId"] = ToPageId(page);
            arg["keyword"] = keyword;
            SendEvent("onPageReportSearchIntent", arg);
        }
                
        static void OnPuffinPageCreateCompositorFrameSinkFailed(IntPtr page)
        {
            var arg = new JObject();
            arg.Add("pageId", ToPageId(page));
            SendEvent("onPageCreateCompositorFrameSinkFailed", arg);
        }
        
        static void OnPuffinPageCertificateError(IntPtr page, string hostname, string url, string error)
        {
            var arg = new JObject
            {
                {"pageId", ToPageId(page)},
                {"hostname", hostname},
                {"url", url},
                {"error", error}
            };
            // JS must subscribe to this event by the name "onPageCreateCertificateError" and reply
            // with pageIgnoreCertificateError.
            SendEvent("onPageCreateCertificateError", arg);
        }
        
        static void OnPuffinPageSetZoomFactor(IntPtr page, double factor)
        {
            // Emitted when PuffinAPI reports a zoom change; pageGetZoomFactor queries the current
            // value directly instead.
            var arg = new JObject
            {
                {"pageId", ToPageId(page)},
                {"zoomFactor", factor}
            };
            SendEvent("onPageSetZoomFactor", arg);
        }
    }
}
