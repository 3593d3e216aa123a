/*
 * Stand-in for Geisha.GeishaPackage, a React package of the program's maker that these sources do
 * not hold and no registry serves. It brings no native modules.
 */
using System;
using System.Collections.Generic;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using ReactNative.UIManager;

namespace Geisha
{
    public class GeishaPackage : IReactPackage
    {
        public IReadOnlyList<INativeModule> CreateNativeModules(ReactContext reactContext) => new List<INativeModule>(0);

        public IReadOnlyList<Type> CreateJavaScriptModulesConfig() => new List<Type>(0);

        public IReadOnlyList<IViewManager> CreateViewManagers(ReactContext reactContext) => new List<IViewManager>(0);
    }
}
