/*
 * Configures a ReactPage subclass that runs a component name fixed at construction, loads its
 * script bundle from a file beside the executable, and registers the core package plus three extra
 * native packages.
 */
using System;
using System.Collections.Generic;

using ReactNative;
using ReactNative.Bridge;
using ReactNative.Shell;
using ReactNative.Modules.Core;
using Puffin.CS;

namespace Puffin
{
    class AppReactPage : ReactPage
    {
        /// <summary>
        /// Set once in the constructor and returned unchanged by MainComponentName.
        /// </summary>
        private string m_mainComponentName;

        public AppReactPage(string mainComponentName)
        {
            m_mainComponentName = mainComponentName;

        }

        ~AppReactPage()
        {
        }


        /// <summary>
        /// The main React Native component that puffin exports
        /// </summary>
        public override string MainComponentName => m_mainComponentName;

        /// <summary>
        /// The location of the JavaScript bundle.
        /// </summary>
        public override string JavaScriptBundleFile => AppDomain.CurrentDomain.BaseDirectory + "ReactAssets/index.windows.bundle";


        /// <summary>
        /// A list of packages used by the app. These packages are in
        /// addition to the ones provided by React Native framework.
        /// </summary>
        public override List<IReactPackage> Packages => new List<IReactPackage>
        {
            new MainReactPackage(),
            new PuffinPackage(),
            new RNSqlite2.RNSqlite2Package(),
            new Geisha.GeishaPackage(),
        };


        /// <summary>
        /// Used to determine whether we should attempt to use the
        /// development web server.
        /// </summary>
        public override bool UseDeveloperSupport
        {
            get
            {
                // Fixed at false, so every run uses the bundle file above as the script source.
                return false;
            }
        }
    }
}
