/*
 * Exposes a native browser client library, puffin_api.dll, to managed code through P/Invoke.
 * Callback delegate types are grouped into client, page and view structs; when one of these
 * structs is passed by ref, the marshaler turns its delegates into function pointers the native
 * side can call. Sequential structs mirror native layouts for configuration, download, history,
 * menu, highlight, autofill and server data. Private externs bind to the exported WebApp*,
 * WebPage* and WebView* names, and each public wrapper calls CheckDLL before forwarding. CheckDLL
 * keeps one static flag, so its diagnostic run in debug-loader mode repeats until a call gets
 * through it without throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Puffin
{
    /// <summary>
    /// Holds only static members, so nothing here carries per-instance state; the single piece of
    /// shared state is the checked flag used by CheckDLL.
    /// </summary>
    class PuffinAPI
    {
        /// <summary>
        /// Set to true only after CheckDLL returns normally, either because debug-loader mode is
        /// off or because every diagnostic step completed; if a step throws, it stays false and the
        /// next wrapper call runs the diagnostics again.
        /// </summary>
        static bool _isPuffinApiDllChecked = false;

        /// <summary>
        /// Sends each test banner to an attached debugger. The same banners are what the App
        /// debug-output capture started by BeginDebugOutput can collect and hand back through
        /// EndDebugOutput.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern void OutputDebugString(string lpOutputString);

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds; CheckDLL uses it once,
        /// for one second, before ending the capture.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern void Sleep(uint dwMilliseconds);

        /// <summary>
        /// With CharSet.Auto the runtime binds to the Unicode form of GetModuleHandle on current
        /// Windows. It returns the handle of a module already mapped into this process and never
        /// loads anything, so it only reports the state before the tests run.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        static extern IntPtr GetModuleHandle(string lpModuleName);
        /// <summary>
        /// SetLastError = true makes the runtime record the Win32 error right after this call
        /// returns, which matters because the failure branch in CheckDLL reads an error code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);
          /// <summary>
          /// The flags argument decides how the file is mapped; CheckDLL passes one flag to map the
          /// DLL without pulling in its dependencies.
          /// </summary>
          [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, LoadLibraryFlags dwFlags);
        /// <summary>
        /// Mirrors the Win32 LoadLibraryEx flag bits with their standard values. Only
        /// DONT_RESOLVE_DLL_REFERENCES is used in this class; the others are present so the enum
        /// matches the API.
        /// </summary>
        [Flags]
        enum LoadLibraryFlags : uint
        {
            /// <summary>
            /// Maps the module without loading the DLLs it imports and without calling its entry
            /// point. If this succeeds while plain LoadLibrary fails, the file itself can be
            /// mapped, and the problem lies in resolving or initialising its dependencies.
            /// </summary>
            DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
            LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x00000010,
            LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
            LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 0x00000040,
            LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020,
            LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200,
            LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000,
            LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100,
            LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800,
            LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400,
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008,
        }

        /// <summary>
        /// Drops one reference taken by LoadLibrary or LoadLibraryEx, so a diagnostic load does not
        /// leave the module count raised for the rest of the process.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Returns the calling thread's last Win32 error; CheckDLL formats it as a plain unsigned
        /// number in the failure text.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetLastError();

        /// <summary>
        /// Gatekeeper run by every wrapper before it touches the native library. When the App
        /// reports debug-loader mode, it probes the DLL in steps, each step adding text to
        /// outputString: whether it is already mapped, whether the file opens from the current
        /// directory, full load, load without dependencies, and one real exported call. On success
        /// it clears loader mode, appends the captured debug output and writes the whole log to the
        /// console. On failure the log travels in the exception's Data dictionary. A successful
        /// trace when nothing is loaded begins "Test if puffin_api.dll is already loaded.\nNot
        /// loaded.\n".
        /// </summary>
        private static void CheckDLL()
        {
            // Fast path once a previous call has completed; later wrapper calls pay only this flag
            // test.
            if (true == _isPuffinApiDllChecked) return;
            // Collects every result line so the full log can be written out once or attached to an
            // exception.
            string outputString = "";

            // This cast sits outside the try, so an Application.Current that is not the program's
            // App type, or that is null, throws without any DebugOutput attached. The check
            // therefore needs a running WPF application of type App.
            App app = (App)System.Windows.Application.Current;
            // Outside debug-loader mode no probing happens at all; the flag is set so this branch
            // is not evaluated again.
            if (!app.IsDebugDllLoader())
            {
                _isPuffinApiDllChecked = true;
                return;
            }

            try
            {
                // Starts the App's debug-output capture. Both exits of the try end it with
                // EndDebugOutput, and the captured text is appended to the log in each case.
                app.BeginDebugOutput();

                // testing dll
                OutputDebugString("==== Test GetModuleHandle() ====\n");
                outputString += "Test if puffin_api.dll is already loaded.\n";

                // The handle is reused for the later load tests; any non-zero value here only
                // means the module was mapped before the test began.
                IntPtr module = GetModuleHandle("puffin_api.dll");
                if(module == IntPtr.Zero)
                    outputString += "Not loaded.\n";
                else
                    outputString += "Loaded.\n";

                OutputDebugString("==== Test OpenFile() ====\n");
                outputString += "Test if puffin_api.dll exist.\n";
                // Failure to open the file is recorded but not rethrown, so the load tests still
                // run and can report their own error codes.
                try
                {
                    // The relative name resolves against the process's current directory, which
                    // can differ from the directory the loader searches. fs.Name reports the full
                    // path that was actually opened.
                    System.IO.FileStream fs = new System.IO.FileStream("puffin_api.dll", FileMode.Open, FileAccess.Read, FileShare.Read);
                    outputString += string.Format("File exist at {0}\n", fs.Name);
                    fs.Dispose();
                }
                catch (System.Exception ex)
                {
                    // The whole exception, including its message, type and stack, is written into
                    // the log.
                    outputString += string.Format("File not exist. Exception: {0}\n", ex);
                }

                OutputDebugString("==== Test LoadLibrary() ====\n");
                outputString += "Test LoadLibrary().\n";
                // A plain load runs the DLL's dependency resolution and initialisation. A zero
                // handle means failure, and the error code is read immediately, before any other
                // call can overwrite it.
                module = LoadLibrary("puffin_api.dll");
                if (module == IntPtr.Zero)
                {
                    outputString += string.Format("Failed. Error = {0}\n", GetLastError());
                }
                else
                {
                    outputString += "Success.\n";
                    // Released straight away so the probe does not change the module's reference
                    // count.
                    FreeLibrary(module);
                }

                OutputDebugString("==== Test LoadLibrary(DONT_RESOLVE_DLL_REFERENCES) ====\n");
                outputString += "Test LoadLibraryEx() without resolve reference.\n";
                // hReservedNull must be IntPtr.Zero, as Win32 requires for this parameter.
                module = LoadLibraryEx("puffin_api.dll", IntPtr.Zero, LoadLibraryFlags.DONT_RESOLVE_DLL_REFERENCES);
                if (module == IntPtr.Zero)
                {
                    outputString += string.Format("Failed. Error = {0}\n", GetLastError());
                }
                else
                {
                    outputString += "Success.\n";
                    FreeLibrary(module);
                }

                OutputDebugString("==== Test PuffinClientGetOptInImprovePuffin() ====\n");
                outputString += "Test call to PuffinClientGetOptInImprovePuffin()\n";
                // Calls the private extern rather than the public wrapper. The wrapper would
                // re-enter CheckDLL while the flag is still false and loader mode is still set,
                // and so would start this sequence again. If the DLL or the export cannot be
                // bound, the runtime throws here and the outer catch records it.
                _PuffinClientGetOptInImprovePuffin();
                outputString += "Success.\n";

                OutputDebugString("==== Test End ====\n");

                // Pauses one second before loader mode is cleared and the capture is closed.
                Sleep(1000);
                // Once loader mode is cleared, a later call that finds the flag still false takes
                // the early-return branch instead of probing again.
                app.UnsetDebugDllLoader();
                outputString += app.EndDebugOutput();
                // The log goes to standard output only on success; on failure it is carried by the
                // exception instead.
                Console.Write(outputString);
            }
            catch (Exception ex)
            {
                // In this path UnsetDebugDllLoader is never reached, so loader mode stays on and
                // the flag stays false. The next wrapper call repeats the full diagnostic run.
                outputString += "Exception occurs:\n";
                outputString += ex.ToString();
                outputString += "\n";

                outputString += app.EndDebugOutput();
                // Attaches the accumulated log under the key "DebugOutput", so whoever catches the
                // exception can show exactly which step failed.
                ex.Data.Add("DebugOutput", outputString);
                throw ex;
            }

            // Reached only when the try finished without throwing.
            _isPuffinApiDllChecked = true;
        }

        // callbacks from native to managed
        // PuffinClientCallbacks
        public delegate void PuffinClientOnChangeConnectionState(int state);

        /// <summary>
        /// The native client reports connection errors as a plain int; no meaning for the values is
        /// defined here.
        /// </summary>
        public delegate void PuffinClientOnReportConnectionError(int error);

        public delegate void PuffinClientOnConnect(int result);

        /// <summary>
        /// Called when the native side creates a page. The managed side must fill the out callbacks
        /// table, which becomes the page's callback set; the pointers identify the new page and the
        /// page that opened it.
        /// </summary>
        public delegate void PuffinClientOnServerCreatePage(IntPtr page, IntPtr openerPage, int createFlags, bool isDialogView, int x, int y, int width, int height, out PuffinPageCallbacks callbacks);

        public delegate void PuffinClientOnNotifyServerNotResponding(bool isPepper);

        public delegate void PuffinClientOnNotifySuggestUpgrade([MarshalAs(UnmanagedType.LPWStr)]string officialVersion, [MarshalAs(UnmanagedType.LPWStr)]string upgradeUrl);

        public delegate void PuffinClientOnNotifyRequireUpgrade([MarshalAs(UnmanagedType.LPWStr)]string officialVersion, [MarshalAs(UnmanagedType.LPWStr)]string upgradeUrl);

        public delegate void PuffinClientOnNotifyPivotDataChanged();

        public delegate void PuffinClientOnNotifyImageDownload(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string imageUrl, [MarshalAs(UnmanagedType.LPWStr)]string filePath);

        /// <summary>
        /// The download details arrive by ref as a WebAppDownloadInfo whose strings are BSTRs. The
        /// taskId given here is the same value later passed to progress, success, failure and
        /// cancel.
        /// </summary>
        public delegate void PuffinClientOnDownloadTaskStart(IntPtr page, long taskId, [MarshalAs(UnmanagedType.LPWStr)]string uuid, ref WebAppDownloadInfo downloadInfo, [MarshalAs(UnmanagedType.LPWStr)]string filePath, [MarshalAs(UnmanagedType.LPWStr)]string userAgent);

        public delegate void PuffinClientOnDownloadTaskProgress(long taskId, [MarshalAs(UnmanagedType.LPWStr)]string filePath, int progress, long fileSize, long downloadedBytes);

        public delegate void PuffinClientOnDownloadTaskSuccess(long taskId);

        public delegate void PuffinClientOnDownloadTaskFailure(long taskId, [MarshalAs(UnmanagedType.LPWStr)]string filePath, uint reason, [MarshalAs(UnmanagedType.LPWStr)]string message);

        public delegate void PuffinClientOnNeedProxyAuthentication([MarshalAs(UnmanagedType.LPWStr)]string proxyServerHost, int proxyServerPort, [MarshalAs(UnmanagedType.LPWStr)]string authenticationRealm);

        /// <summary>
        /// The bookmark XML arrives as a UTF-16 string; the bool return value goes back to the
        /// native caller.
        /// </summary>
        public delegate bool PuffinClientOnImportBookmarks([MarshalAs(UnmanagedType.LPWStr)]string bookmarkXML);

        /// <summary>
        /// The managed handler produces the XML, and the marshaler hands it to native code as a
        /// BSTR allocated for the out parameter.
        /// </summary>
        public delegate bool PuffinClientOnExportBookmarks([MarshalAs(UnmanagedType.BStr)]out string bookmarkXML);

        /// <summary>
        /// Table of client-level handlers passed by ref to WebAppInit. Field order must match the
        /// native table, because the marshaler lays the fields out in declaration order as function
        /// pointers. The marshaler does not root these delegates, so callers keep them referenced
        /// as long as native code may call them.
        /// </summary>
        public struct PuffinClientCallbacks
        {
            public PuffinClientOnChangeConnectionState onChangeConnectionState;
            public PuffinClientOnReportConnectionError onReportConnectionError;
            public PuffinClientOnConnect onConnect;
            public PuffinClientOnServerCreatePage onServerCreatePage;
            public PuffinClientOnNotifyServerNotResponding onNotifyServerNotResponding;
            public PuffinClientOnNotifySuggestUpgrade onNotifySuggestUpgrade;
            public PuffinClientOnNotifyRequireUpgrade onNotifyRequireUpgrade;
            public PuffinClientOnNotifyPivotDataChanged onNotifyPivotDataChanged;
            public PuffinClientOnNotifyImageDownload onNotifyImageDownload;
            public PuffinClientOnDownloadTaskStart onDownloadTaskStart;
            public PuffinClientOnDownloadTaskProgress onDownloadTaskProgress;
            public PuffinClientOnDownloadTaskSuccess onDownloadTaskSuccess;
            public PuffinClientOnDownloadTaskFailure onDownloadTaskFailure;
            public PuffinClientOnNeedProxyAuthentication onNeedProxyAuthentication;
            public PuffinClientOnImportBookmarks onImportBookmarks;
            public PuffinClientOnExportBookmarks onExportBookmarks;
        }

        // PuffinPageCallbacks
        public delegate void PuffinPageCallbackOnCreate(IntPtr page, IntPtr createParams);

        /// <summary>
        /// Page callbacks all take the native page pointer first, so one handler set can serve
        /// several pages and tell them apart by that pointer.
        /// </summary>
        public delegate void PuffinPageCallbackOnClose(IntPtr page);

        public delegate void PuffinPageCallbackOnChangeTitle(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string title, [MarshalAs(UnmanagedType.LPWStr)]string url, bool isIncognito);

        public delegate void PuffinPageCallbackOnChangeURL(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string url);

        public delegate void PuffinPageCallbackOnServerChangeRect(IntPtr page, int x, int y, int width, int height);

        public delegate void PuffinPageCallbackOnServerFocus(IntPtr page);

        public delegate void PuffinPageCallbackOnSetFocus(IntPtr page, bool focused);

        /// <summary>
        /// SizeParamIndex = 1 takes the array length from recordCount, the second parameter. For
        /// example, a recordCount of 3 produces a three-element records array, and currentIndex
        /// then points into those three entries.
        /// </summary>
        public delegate void PuffinPageCallbackOnUpdateNavigationHistory(IntPtr page, int recordCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)]PuffinNavigationHistoryRecord[] records, int currentIndex);

        public delegate void PuffinPageCallbackOnNewNavigation(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string url, bool isSameDocument, bool isIncognito);

        public delegate void PuffinPageCallbackOnUpdateFavicon(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string icon_url);

        public delegate void PuffinPageCallbackOnUpdateLoadingState(IntPtr page, bool loading, float progress, bool isIncognito);

        public delegate void PuffinPageCallbackOnNotifyUploadStart(IntPtr page);

        public delegate void PuffinPageCallbackOnNotifyUploadSuccess(IntPtr page);

        /// <summary>
        /// The reason is an int and the message is UTF-16 text; which reason codes exist is decided
        /// on the native side.
        /// </summary>
        public delegate void PuffinPageCallbackOnNotifyUploadFailure(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string fileName, int reason, [MarshalAs(UnmanagedType.LPWStr)]string message);

        /// <summary>
        /// Sizes and byte counts are unsigned 64-bit, while progress and the file counts are plain
        /// ints.
        /// </summary>
        public delegate void PuffinPageCallbackOnNotifyUploadProgress(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string fileName, ulong fileSize, ulong uploadedBytes, int progress, int numCompletedFiles, int numFilesInQueue);

        /// <summary>
        /// The handle is an opaque native value; it is returned unchanged in
        /// PuffinPageRespondAskSavePasswordDialog together with the user's choice.
        /// </summary>
        public delegate void PuffinPageCallbackOnShowAskSavePasswordDialog(IntPtr page, IntPtr handle);

        public delegate void PuffinPageCallbackOnShowAlertDialog(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string message);

        public delegate void PuffinPageCallbackOnShowConfirmDialog(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string message);

        public delegate void PuffinPageCallbackOnShowPromptDialog(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string message, [MarshalAs(UnmanagedType.LPWStr)]string defaultInput);

        public delegate void PuffinPageCallbackOnShowAuthDialog(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string host, [MarshalAs(UnmanagedType.LPWStr)]string realm);

        public delegate void PuffinPageCallbackReportFindInPageTotalMatchedCount(IntPtr page, int count);

        public delegate void PuffinPageCallbackReportFindInPageCurrentIndex(IntPtr page, int index);

        /// <summary>
        /// The context-menu data arrives as a whole struct by value, so its string pointers are
        /// copied into managed strings before the handler runs.
        /// </summary>
        public delegate void PuffinPageCallbackOnShowContextMenu(IntPtr page, int x, int y, PuffinPageContextMenuInfo menu);

        public delegate void PuffinPageCallbackOnSetHighlightInfo(IntPtr page, int x, int y, PuffinPageHighlightInfo info);

        /// <summary>
        /// SizeParamIndex = 3 takes the length of permissions from numPermissions. The requestId
        /// must be echoed back in PuffinPageRespondPermissionsRequest.
        /// </summary>
        public delegate void PuffinPageCallbackOnShowPermissionsRequest(IntPtr page, int requestId, [MarshalAs(UnmanagedType.LPWStr)]string origin, int numPermissions, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)]int[] permissions);

        /// <summary>
        /// SizeParamIndex = 6 counts from zero across page, x, y, w, h and flag, so the item count
        /// comes from numItems. The rectangle is passed as floats.
        /// </summary>
        public delegate void PuffinPageCallbackOnAutofillPopup(IntPtr page, float x, float y, float w, float h, int flag, int numItems, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=6)]PuffinPageAutofillItem[] items);

        public delegate void PuffinPageCallbackOnAutofillHide(IntPtr page);

        public delegate void PuffinPageCallbackOnSetFullscreen(IntPtr page, bool fullscreen);

        public delegate void PuffinPageCallbackReportSearchIntent(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string keyword);

        public delegate void PuffinPageCallbackOnCreateCompositorFrameSinkFailed(IntPtr page);

        public delegate void PuffinPageCallbackOnCertificateError(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)]string hostname, [MarshalAs(UnmanagedType.LPWStr)]string url, [MarshalAs(UnmanagedType.LPWStr)]string error);

        public delegate void PuffinPageCallbackOnSetZoomFactor(IntPtr page, double zoomFactor);

        /// <summary>
        /// Per-page handler table, passed by ref to WebPageCreate or WebPageRestore and filled
        /// through PuffinClientOnServerCreatePage. Its fields follow the same ordering and lifetime
        /// rules as the client table.
        /// </summary>
        public struct PuffinPageCallbacks
        {
            public PuffinPageCallbackOnCreate onCreate;
            public PuffinPageCallbackOnClose onClose;
            public PuffinPageCallbackOnChangeTitle onChangeTitle;
            public PuffinPageCallbackOnChangeURL onChangeURL;
            public PuffinPageCallbackOnServerChangeRect onServerChangeRect;
            public PuffinPageCallbackOnServerFocus onServerFocus;
            public PuffinPageCallbackOnSetFocus onSetFocus;
            public PuffinPageCallbackOnUpdateNavigationHistory onUpdateNavigationHistory;
            public PuffinPageCallbackOnNewNavigation onNewNavigation;
            public PuffinPageCallbackOnUpdateFavicon onUpdateFavicon;
            public PuffinPageCallbackOnUpdateLoadingState onUpdateLoadingState;
            public PuffinPageCallbackOnNotifyUploadStart onNotifyUploadStart;
            public PuffinPageCallbackOnNotifyUploadSuccess onNotifyUploadSuccess;
            public PuffinPageCallbackOnNotifyUploadFailure onNotifyUploadFailure;
            public PuffinPageCallbackOnNotifyUploadProgress onNotifyUploadProgress;
            public PuffinPageCallbackOnShowAskSavePasswordDialog onShowAskSavePasswordDialog;
            public PuffinPageCallbackOnShowAlertDialog onShowAlertDialog;
            public PuffinPageCallbackOnShowConfirmDialog onShowConfirmDialog;
            public PuffinPageCallbackOnShowPromptDialog onShowPromptDialog;
            public PuffinPageCallbackOnShowAuthDialog onShowAuthDialog;
            public PuffinPageCallbackReportFindInPageTotalMatchedCount reportFindInPageTotalMatchedCount;
            public PuffinPageCallbackReportFindInPageCurrentIndex reportFindInPageCurrentIndex;
            public PuffinPageCallbackOnShowContextMenu onShowContextMenu;
            public PuffinPageCallbackOnSetHighlightInfo onSetHighlightInfo;
            public PuffinPageCallbackOnShowPermissionsRequest onShowPermissionsRequest;
            public PuffinPageCallbackOnAutofillPopup onAutofillPopup;
            public PuffinPageCallbackOnAutofillHide onAutofillHide;
            public PuffinPageCallbackOnSetFullscreen onSetFullscreen;
            public PuffinPageCallbackReportSearchIntent reportSearchIntent;
            public PuffinPageCallbackOnCreateCompositorFrameSinkFailed onCreateCompositorFrameSinkFailed;
            public PuffinPageCallbackOnCertificateError onCertificateError;
            public PuffinPageCallbackOnSetZoomFactor onSetZoomFactor;
        }

        // PuffinViewCallbacks
        public delegate void PuffinViewCallbackOnSetFocus(IntPtr view, bool focused);

        /// <summary>
        /// The bool result is returned to the native view; the input is given as type, coordinates
        /// or key code, and flags as plain ints.
        /// </summary>
        public delegate bool PuffinViewPreProcessMouseEvent(IntPtr view, int type, int x, int y, int flags);

        public delegate bool PuffinViewPreProcessKeyEvent(IntPtr view, int type, int keyCode, int flags);

        /// <summary>
        /// View callbacks passed by ref to WebViewCreate. They are keyed by the view pointer, not
        /// the page pointer.
        /// </summary>
        public struct PuffinViewCallbacks
        {
            public PuffinViewCallbackOnSetFocus onSetFocus;
            public PuffinViewPreProcessMouseEvent preProcessMouseEvent;
            public PuffinViewPreProcessKeyEvent preProcessKeyEvent;
        }

        /// <summary>
        /// Layout must match the native config field for field. Pack = 4 caps alignment at four
        /// bytes, the strings are passed as UTF-16 pointers, and the bools are forced to one byte
        /// each, so changing any MarshalAs or the field order shifts every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct PuffinClientConfig
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string searchEngineURL;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string downloadLocation;
            [MarshalAs(UnmanagedType.U1)]
            public bool enableDownloadFileChooser;
            [MarshalAs(UnmanagedType.U1)]
            public bool enableSavePassword;
            [MarshalAs(UnmanagedType.U1)]
            public bool enableAutoSaveCookie;
            [MarshalAs(UnmanagedType.U1)]
            public bool enableAutofill;
            /// <summary>
            /// Sent as an unsigned 32-bit value; the meaning of each value is defined by the native
            /// side.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public uint defaultPermissionGeolocation;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string productVersion;
            [MarshalAs(UnmanagedType.U1)]
            public bool enablePopupBlocker;
        }

        /// <summary>
        /// Every string field is a BSTR, while contentLength is an inline 64-bit value which, with
        /// Pack = 4, is aligned to four bytes rather than eight.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct WebAppDownloadInfo
        {
            [MarshalAs(UnmanagedType.BStr)]
            public string filename;
            [MarshalAs(UnmanagedType.BStr)]
            public string preferredSavePath;
            [MarshalAs(UnmanagedType.BStr)]
            public string url;
            public long contentLength;
            [MarshalAs(UnmanagedType.BStr)]
            public string mimetype;
            [MarshalAs(UnmanagedType.BStr)]
            public string referer;
            [MarshalAs(UnmanagedType.BStr)]
            public string cookie;
        }

        /// <summary>
        /// With CharSet.Unicode and no MarshalAs, the string fields marshal as UTF-16 pointers.
        /// Arrays of this struct cross in both directions: history updates and page restore.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PuffinNavigationHistoryRecord
        {
            public string title;
            public string url;
        }

        /// <summary>
        /// The int flag fields are bit sets or codes whose values are not defined here; the strings
        /// are UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PuffinPageContextMenuInfo
        {
            public int flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string linkUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string rawLinkUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string sourceUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string titleText;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pageUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string frameUrl;
            public int mediaType;
            public int mediaStateFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string selectionText;
            public int editStateFlags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PuffinPageHighlightInfo
        {
            public int rectX;
            public int rectY;
            public int rectWidth;
            public int rectHeight;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string linkUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string linkText;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string imageUrl;
            public uint imageObjectId;
            /// <summary>
            /// Without MarshalAs this bool marshals as a four-byte Win32 BOOL, unlike the one-byte
            /// bools in PuffinClientConfig.
            /// </summary>
            public bool touchCalloutNone;
        }

        /// <summary>
        /// The same item struct is passed back by ref to highlight or select an entry, so id
        /// travels with the value the popup showed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PuffinPageAutofillItem
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string value;
            public uint id;
        }

        /// <summary>
        /// Filled by WebAppGetServerInfo through an out parameter; the two counters are 64-bit, and
        /// the location and address fields are BSTRs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PuffinWebServerInfo
        {
            public long downloadBytesInMonth;
            public long originalBytesInMonth;
            [MarshalAs(UnmanagedType.BStr)]
            public string serverGeolocation;
            [MarshalAs(UnmanagedType.BStr)]
            public string serverIP;
            [MarshalAs(UnmanagedType.BStr)]
            public string clientGeolocation;
            [MarshalAs(UnmanagedType.BStr)]
            public string clientIP;
        }

        /// <summary>
        /// The callbacks table is copied into native function pointers for this call. The delegates
        /// must stay reachable for as long as the native client may call them.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppInit")]
        static extern void _PuffinClientInit([MarshalAs(UnmanagedType.LPWStr)] string appName, ref PuffinClientCallbacks callbacks);

        /// <summary>
        /// Takes the config by ref and marshals its strings for the duration of the call only.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppStart")]
        static extern void _PuffinClientStart(ref PuffinClientConfig config);

        /// <summary>
        /// The bool is passed with the default four-byte BOOL marshaling.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppReconnect")]
        static extern void _PuffinClientReconnect(bool forceNewSession);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppSyncConfig")]
        static extern void _PuffinClientSyncConfig(ref PuffinClientConfig config);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppCancelDownloadTask")]
        static extern void _PuffinClientCancelDownloadTask(long taskId);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppGetConnectionState")]
        static extern int _PuffinClientGetConnectionState();

        /// <summary>
        /// The marshaler copies the returned UTF-16 string into a managed string and then releases
        /// the native buffer with CoTaskMemFree, as it does for every string return value.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppGetDeviceId", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        static extern string _PuffinClientGetDeviceId();

        /// <summary>
        /// No return MarshalAs is given, so the result is read as a four-byte BOOL. Compare
        /// _PuffinClientIsPivotReadyForQuery, which reads one byte.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppGetOptInImprovePuffin")]
        static extern bool _PuffinClientGetOptInImprovePuffin();

        [DllImport("puffin_api.dll", EntryPoint = "WebAppSetOptInImprovePuffin")]
        static extern void _PuffinClientSetOptInImprovePuffin(bool toOptIn);

        // create permission enum delegate
        public delegate void PuffinClientCallbackEnumPermission(int permission, [MarshalAs(UnmanagedType.LPWStr)]string origin, int status, IntPtr param);
        /// <summary>
        /// The delegate is marshaled as a function pointer that stays valid for this call; param is
        /// passed through unchanged, and each enumerated entry arrives with permission, origin and
        /// status.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppEnumPermission")]
        static extern void _PuffinClientEnumPermission(int permission, PuffinClientCallbackEnumPermission callback, IntPtr param);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppSetPermission")]
        static extern void _PuffinClientSetPermission(int permission, [MarshalAs(UnmanagedType.LPWStr)] string origin, int status);

        /// <summary>
        /// The returned BSTR is copied into a managed string and then freed by the marshaler.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppQueryPivotDataFirst")]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string _PuffinClientQueryPivotDataFirst([MarshalAs(UnmanagedType.LPWStr)]string key);

        /// <summary>
        /// The out SAFEARRAY of BSTRs is converted into a managed string array by the marshaler.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppQueryPivotData")]
        static extern void _PuffinClientQueryPivotData([MarshalAs(UnmanagedType.LPWStr)]string key, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] values);

        /// <summary>
        /// Reads the result as a single byte.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppIsPivotReadyForQuery")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool _PuffinClientIsPivotReadyForQuery();

        /// <summary>
        /// The managed name differs from the export, which is WebAppCreateDownloadTaskFromLocal.
        /// The page pointer and download info are passed straight through.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppCreateDownloadTaskFromLocal")]
        static extern void _PuffinClientCreateDownloadTask(IntPtr page, ref WebAppDownloadInfo downloadInfo);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppClearData")]
        static extern void _PuffinClientClearData(int clearMask);

        /// <summary>
        /// The native side fills the whole struct, including its BSTR fields, which the marshaler
        /// converts on return.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppGetServerInfo")]
        static extern void _PuffinClientGetServerInfo(out PuffinWebServerInfo info);

        /// <summary>
        /// Declared public, so callers can reach it directly and skip CheckDLL;
        /// PuffinClientGetConnectionLog is the checked route to the same export.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppGetConnectionLog")]
        public static extern void _PuffinClientGetConnectionLog([MarshalAs(UnmanagedType.BStr)]out string text);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppOnActivated")]
        static extern void _PuffinClientOnActivated();

        [DllImport("puffin_api.dll", EntryPoint = "WebAppOnDeactivated")]
        static extern void _PuffinClientOnDeactivated();

        [DllImport("puffin_api.dll", EntryPoint = "WebAppSetProxyAuthentication")]
        static extern void _PuffinClientSetProxyAuthentication([MarshalAs(UnmanagedType.LPWStr)]string serverHost, int serverPort, [MarshalAs(UnmanagedType.LPWStr)]string username, [MarshalAs(UnmanagedType.LPWStr)]string password);

        // create favicon delegate
        internal delegate void FaviconReadyDelegate(IntPtr userData, int errorCode, [MarshalAs(UnmanagedType.LPWStr)]string filePath);
        /// <summary>
        /// The ready callback arrives as a raw function pointer rather than a delegate, so the
        /// marshaler neither creates nor keeps alive anything for it. userData is an opaque pointer
        /// passed through unchanged.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebAppQueryFavicon")]
        static extern void _PuffinClientQueryFavicon(IntPtr userData, [MarshalAs(UnmanagedType.LPWStr)]string webURL, [MarshalAs(UnmanagedType.LPWStr)]string faviconURL, IntPtr pFnReadyCallback);

        [DllImport("puffin_api.dll", EntryPoint = "WebAppImportBookmarkHtmlFile")]
        static extern void _PuffinClientImportBookmarkHtmlFile([MarshalAs(UnmanagedType.LPWStr)]string filePath);

        /// <summary>
        /// Returns nothing, so the new page's pointer reaches managed code only through the page
        /// callbacks, each of which carries it as the first argument.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageCreate", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageCreate(string url, ref PuffinPageCallbacks callbacks, int width, int height, int flags, IntPtr createParams);

        /// <summary>
        /// SizeParamIndex = 0 makes recordCount the length of records, so a count of 2 sends two
        /// history entries, with currentIndex selecting one of them.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageRestore")]
        static extern void _PuffinPageRestore(int recordCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)]PuffinNavigationHistoryRecord[] records, int currentIndex, ref PuffinPageCallbacks callbacks, int width, int height, int flags, IntPtr createParams);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageSetURL", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageSetURL(IntPtr page, string url);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageGoBack")]
        static extern void _PuffinPageGoBack(IntPtr page);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageGoForward")]
        static extern void _PuffinPageGoForward(IntPtr page);
             
        [DllImport("puffin_api.dll", EntryPoint = "WebPageReload")]
        static extern void _PuffinPageReload(IntPtr page);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageSetActive")]
        static extern void _PuffinPageSetActive(IntPtr page, bool active);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageSetFocus")]
        static extern void _PuffinPageSetFocus(IntPtr page, bool focused);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageAbortUpload")]
        static extern void _PuffinPageAbortUpload(IntPtr page);

        /// <summary>
        /// The bool tells the page whether the dialog was accepted, and userMessage carries any
        /// text the user entered.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageSetJSResponse", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageSetJSResponse(IntPtr page, bool dialogOK, string userMessage);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageRespondAuth", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageRespondAuth(IntPtr page, string host, string realm, bool ok, string username, string password);

        /// <summary>
        /// The handle is the opaque value received in
        /// PuffinPageCallbackOnShowAskSavePasswordDialog, and the result is a plain int.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageRespondAskSavePasswordDialog")]
        static extern void _PuffinPageRespondAskSavePasswordDialog(IntPtr page, IntPtr handle, int result);

        /// <summary>
        /// SizeParamIndex = 2 sends numStatus elements of statuses, so numStatus should not exceed
        /// the array's length.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageRespondPermissionsRequest")]
        static extern void _PuffinPageRespondPermissionsRequest(IntPtr page, int requestId, int numStatus, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)]int[] statuses);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageFindInPage", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageFindInPage(IntPtr page, string text, bool forward, bool findNext);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageStopFindInPage")]
        static extern void _PuffinPageStopFindInPage(IntPtr page);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageExecuteCommand", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageExecuteCommand(IntPtr page, string command, string args);
        
        /// <summary>
        /// Uses the legacy DLL search order for this import and reads the result as a single byte.
        /// The message arguments have the shape of a Win32 window message: msg, wParam and lParam.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageTranslateAccelerator", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.LegacyBehavior)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool _PuffinPageTranslateAccelerator(IntPtr page, UInt32 msg, IntPtr wParam, IntPtr lParam);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageAutofillPopupHighlight", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageAutofillPopupHighlight(IntPtr page, ref PuffinPageAutofillItem item);

        /// <summary>
        /// The export name is used exactly as the DLL spells it. The managed method name is chosen
        /// independently, so renaming the method is harmless, but editing this string breaks
        /// binding.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageAutofillPopupUnighlight")]
        static extern void _PuffinPageAutofillPopupUnhighlight(IntPtr page);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageAutofillPopupSelect", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageAutofillPopupSelect(IntPtr page, ref PuffinPageAutofillItem item);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageAutofillPopupHide")]
        static extern void _PuffinPageAutofillPopupHide(IntPtr page);

        /// <summary>
        /// Public and without a wrapper, so callers reach it directly with no CheckDLL step.
        /// sendAck is forwarded as-is.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageQueryHighlightInfo")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.LegacyBehavior)]
        public static extern void PuffinPageQueryHighlightInfo(IntPtr page, int screenX, int screenY, int viewportX, int viewportY, bool sendAck);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageSaveLinkAs", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageSaveLinkAs(IntPtr page, string url);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageSaveImageToLocal", CharSet = CharSet.Unicode)]
        static extern void _PuffinPageSaveImageToLocal(IntPtr page, UInt32 imageId, string imageUrl);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageIgnoreCertificateError")]
        static extern void _PuffinPageIgnoreCertificateError(IntPtr page, [MarshalAs(UnmanagedType.U1)] bool ignored);

        [DllImport("puffin_api.dll", EntryPoint = "WebPageSetZoomFactor")]
        static extern void _PuffinPageSetZoomFactor(IntPtr page, double factor);

        /// <summary>
        /// Returns the page's zoom as a double, the same type PuffinPageSetZoomFactor sends.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebPageGetZoomFactor")]
        static extern double _PuffinPageGetZoomFactor(IntPtr page);

        /// <summary>
        /// After this call the page pointer should not be passed to any other Page or View
        /// function.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint= "WebPageDelete")]
        static extern void _PuffinPageDelete(IntPtr page);

        /// <summary>
        /// Returns the native view handle; the callbacks table follows the same lifetime rule as
        /// the other tables.
        /// </summary>
        [DllImport("puffin_api.dll", EntryPoint = "WebViewCreate")]
        static extern IntPtr _PuffinViewCreate(IntPtr hwndParent, ref PuffinViewCallbacks callbacks);

        [DllImport("puffin_api.dll", EntryPoint = "WebViewSetPage")]
        static extern void _PuffinViewSetPage(IntPtr view, IntPtr page);

        [DllImport("puffin_api.dll", EntryPoint = "WebViewGetPage")]
        static extern IntPtr _PuffinViewGetPage(IntPtr view);

        [DllImport("puffin_api.dll", EntryPoint = "WebViewDelete")]
        static extern void _PuffinViewDelete(IntPtr view);

        /// <summary>
        /// Every wrapper from here down has the same shape: run CheckDLL, then forward the
        /// arguments unchanged. A failure in CheckDLL throws before the native function is reached.
        /// </summary>
        public static void PuffinClientInit(string appName, ref PuffinClientCallbacks callbacks)
        {
            CheckDLL();
            _PuffinClientInit(appName, ref callbacks);
        }

        public static void PuffinClientStart(ref PuffinClientConfig config)
        {
            CheckDLL();
            _PuffinClientStart(ref config);
        }

        public static void PuffinClientReconnect(bool forceNewSession)
        {
            CheckDLL();
            _PuffinClientReconnect(forceNewSession);
        }

        public static void PuffinClientSyncConfig(ref PuffinClientConfig config)
        {
            CheckDLL();
            _PuffinClientSyncConfig(ref config);
        }

        public static void PuffinClientCancelDownloadTask(long taskId)
        {
            CheckDLL();
            _PuffinClientCancelDownloadTask(taskId);
        }

        /// <summary>
        /// The connection state is returned as a raw int, the same kind of value
        /// PuffinClientOnChangeConnectionState reports.
        /// </summary>
        public static int PuffinClientGetConnectionState()
        {
            CheckDLL();
            return _PuffinClientGetConnectionState();
        }

        public static string PuffinClientGetDeviceId()
        {
            CheckDLL();
            return _PuffinClientGetDeviceId();
        }

        public static bool PuffinClientGetOptInImprovePuffin()
        {
            CheckDLL();
            return _PuffinClientGetOptInImprovePuffin();
        }

        public static void PuffinClientSetOptInImprovePuffin(bool toOptIn)
        {
            CheckDLL();
            _PuffinClientSetOptInImprovePuffin(toOptIn);
        }

        /// <summary>
        /// The callback is only guaranteed valid during this call, so per-entry results must be
        /// collected inside it.
        /// </summary>
        public static void PuffinClientEnumPermission(int permission, PuffinClientCallbackEnumPermission callback, IntPtr param)
        {
            CheckDLL();
            _PuffinClientEnumPermission(permission, callback, param);
        }

        public static void PuffinClientSetPermission(int permission, string origin, int status)
        {
            CheckDLL();
            _PuffinClientSetPermission(permission, origin, status);
        }

        public static string PuffinClientQueryPivotDataFirst(string key)
        {
            CheckDLL();
            return _PuffinClientQueryPivotDataFirst(key);
        }

        /// <summary>
        /// values comes back as a managed array converted from the native SAFEARRAY.
        /// </summary>
        public static void PuffinClientQueryPivotData(string key, out string[] values)
        {
            CheckDLL();
            _PuffinClientQueryPivotData(key, out values);
        }

        public static bool PuffinClientIsPivotReadyForQuery()
        {
            CheckDLL();
            return _PuffinClientIsPivotReadyForQuery();
        }

        public static void PuffinClientCreateDownloadTask(IntPtr page, ref WebAppDownloadInfo downloadInfo)
        {
            CheckDLL();
            _PuffinClientCreateDownloadTask(page, ref downloadInfo);
        }

        /// <summary>
        /// clearMask is forwarded without any checking; which bits mean what is decided natively.
        /// </summary>
        public static void PuffinClientClearData(int clearMask)
        {
            CheckDLL();
            _PuffinClientClearData(clearMask);
        }

        public static void PuffinClientGetServerInfo(out PuffinWebServerInfo info)
        {
            CheckDLL();
            _PuffinClientGetServerInfo(out info);
        }

        /// <summary>
        /// The checked counterpart of the public extern of the same purpose.
        /// </summary>
        public static void PuffinClientGetConnectionLog(out string text)
        {
            CheckDLL();
            _PuffinClientGetConnectionLog(out text);
        }

        public static void PuffinClientOnActivated()
        {
            CheckDLL();
            _PuffinClientOnActivated();
        }

        public static void PuffinClientOnDeactivated()
        {
            CheckDLL();
            _PuffinClientOnDeactivated();
        }

        public static void PuffinClientSetProxyAuthentication(string serverHost, int serverPort, string username, string password)
        {
            CheckDLL();
            _PuffinClientSetProxyAuthentication(serverHost, serverPort, username, password);
        }

        public static void PuffinClientQueryFavicon(IntPtr userData, string webURL, string faviconURL, IntPtr pFnReadyCallback)
        {
            CheckDLL();
            _PuffinClientQueryFavicon(userData, webURL, faviconURL, pFnReadyCallback);
        }

        public static void PuffinClientImportBookmarkHtmlFile(string filePath)
        {
            CheckDLL();
            _PuffinClientImportBookmarkHtmlFile(filePath);
        }

        public static void PuffinPageCreate(string url, ref PuffinPageCallbacks callbacks, int width, int height, int flags, IntPtr createParams)
        {
            CheckDLL();
            _PuffinPageCreate(url, ref callbacks, width, height, flags, createParams);
        }

        /// <summary>
        /// The length of records is taken from recordCount when marshaling, so the two must agree.
        /// </summary>
        public static void PuffinPageRestore(int recordCount, PuffinNavigationHistoryRecord[] records, int currentIndex, ref PuffinPageCallbacks callbacks, int width, int height, int flags, IntPtr createParams)
        {
            CheckDLL();
            _PuffinPageRestore(recordCount, records, currentIndex, ref callbacks, width, height, flags, createParams);

        }

        public static void PuffinPageSetURL(IntPtr page, string url)
        {
            CheckDLL();
            _PuffinPageSetURL(page, url);
        }

        public static void PuffinPageGoBack(IntPtr page)
        {
            CheckDLL();
            _PuffinPageGoBack(page);
        }

        public static void PuffinPageGoForward(IntPtr page)
        {
            CheckDLL();
            _PuffinPageGoForward(page);
        }

        public static void PuffinPageReload(IntPtr page)
        {
            CheckDLL();
            _PuffinPageReload(page);
        }

        public static void PuffinPageSetActive(IntPtr page, bool active)
        {
            CheckDLL();
            _PuffinPageSetActive(page, active);
        }

        public static void PuffinPageSetFocus(IntPtr page, bool focused)
        {
            CheckDLL();
            _PuffinPageSetFocus(page, focused);
        }

        public static void PuffinPageAbortUpload(IntPtr page)
        {
            CheckDLL();
            _PuffinPageAbortUpload(page);
        }

        public static void PuffinPageSetJSResponse(IntPtr page, bool dialogOK, string userMessage)
        {
            CheckDLL();
            _PuffinPageSetJSResponse(page, dialogOK, userMessage);
        }

        public static void PuffinPageRespondAuth(IntPtr page, string host, string realm, bool ok, string username, string password)
        {
            CheckDLL();
            _PuffinPageRespondAuth(page, host, realm, ok, username, password);
        }

        public static void PuffinPageRespondAskSavePasswordDialog(IntPtr page, IntPtr handle, int result)
        {
            CheckDLL();
            _PuffinPageRespondAskSavePasswordDialog(page, handle, result);
        }

        /// <summary>
        /// numStatus controls how many elements of statuses are sent.
        /// </summary>
        public static void PuffinPageRespondPermissionsRequest(IntPtr page, int requestId, int numStatus, int[] statuses)
        {
            CheckDLL();
            _PuffinPageRespondPermissionsRequest(page, requestId, numStatus, statuses);
        }

        public static void PuffinPageFindInPage(IntPtr page, string text, bool forward, bool findNext)
        {
            CheckDLL();
            _PuffinPageFindInPage(page, text, forward, findNext);
        }

        public static void PuffinPageStopFindInPage(IntPtr page)
        {
            CheckDLL();
            _PuffinPageStopFindInPage(page);
        }

        public static void PuffinPageExecuteCommand(IntPtr page, string command, string args)
        {
            CheckDLL();
            _PuffinPageExecuteCommand(page, command, args);
        }

        /// <summary>
        /// The same bool the native side produces is returned without change.
        /// </summary>
        public static bool PuffinPageTranslateAccelerator(IntPtr page, UInt32 msg, IntPtr wParam, IntPtr lParam)
        {
            CheckDLL();
            return _PuffinPageTranslateAccelerator(page, msg, wParam, lParam);
        }

        public static void PuffinPageAutofillPopupHighlight(IntPtr page, ref PuffinPageAutofillItem item)
        {
            CheckDLL();
            _PuffinPageAutofillPopupHighlight(page, ref item);
        }

        public static void PuffinPageAutofillPopupUnhighlight(IntPtr page)
        {
            CheckDLL();
            _PuffinPageAutofillPopupUnhighlight(page);
        }

        public static void PuffinPageAutofillPopupSelect(IntPtr page, ref PuffinPageAutofillItem item)
        {
            CheckDLL();
            _PuffinPageAutofillPopupSelect(page, ref item);
        }

        public static void PuffinPageAutofillPopupHide(IntPtr page)
        {
            CheckDLL();
            _PuffinPageAutofillPopupHide(page);
        }

        public static void PuffinPageSaveLinkAs(IntPtr page, string url)
        {
            CheckDLL();
            _PuffinPageSaveLinkAs(page, url);
        }

        public static void PuffinPageSaveImageToLocal(IntPtr page, UInt32 imageId, string imageUrl)
        {
            CheckDLL();
            _PuffinPageSaveImageToLocal(page, imageId, imageUrl);
        }

        public static void PuffinPageIgnoreCertificateError(IntPtr page, bool ignored)
        {
            CheckDLL();
            _PuffinPageIgnoreCertificateError(page, ignored);
        }

        public static void PuffinPageSetZoomFactor(IntPtr page, double factor)
        {
            CheckDLL();
            _PuffinPageSetZoomFactor(page, factor);
        }

        public static double PuffinPageGetZoomFactor(IntPtr page)
        {
            CheckDLL();
            return _PuffinPageGetZoomFactor(page);
        }

        /// <summary>
        /// Deletes the native page; the pointer must not be used afterwards.
        /// </summary>
        public static void PuffinPageDelete(IntPtr page)
        {
            CheckDLL();
            _PuffinPageDelete(page);
        }

        /// <summary>
        /// A zero return is passed to the caller unchanged.
        /// </summary>
        public static IntPtr PuffinViewCreate(IntPtr hwndParent, ref PuffinViewCallbacks callbacks)
        {
            CheckDLL();
            return _PuffinViewCreate(hwndParent, ref callbacks);
        }

        public static void PuffinViewSetPage(IntPtr view, IntPtr page)
        {
            CheckDLL();
            _PuffinViewSetPage(view, page);
        }

        public static IntPtr PuffinViewGetPage(IntPtr view)
        {
            CheckDLL();
            return _PuffinViewGetPage(view);
        }

        /// <summary>
        /// Releases the native view handle created by PuffinViewCreate.
        /// </summary>
        public static void PuffinViewDelete(IntPtr view)
        {
            CheckDLL();
            _PuffinViewDelete(view);
        }

        // Flags for WebPageCreate
        public enum PuffinPageCreateFlags : int
        {
            IncognitoMode = 1,
            LocalEngineMode = 2
        }
    }
}
