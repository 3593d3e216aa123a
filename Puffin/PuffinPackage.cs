/*
 * The React package of the shell's own native modules: PuffinClient and WindowManager.
 */
using System;
using System.Collections.Generic;

using ReactNative.Bridge;
using ReactNative.Modules.Core;
using ReactNative.UIManager;

namespace Puffin
{
    class PuffinPackage : IReactPackage
    {
        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext)
        {
            return new List<INativeModule>
            {
                new PuffinClient(reactContext),
                new WindowManager(reactContext),
            };
        }

        public IReadOnlyList<Type> CreateJavaScriptModulesConfig()
        {
            return new List<Type>(0);
        }

        public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext)
        {
            return new List<IViewManager>(0);
        }
    }
}
