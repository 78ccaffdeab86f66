using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace BelleLin
{
    internal static class WebViewRuntime
    {
#if DEBUG
        public static readonly bool Debugging = true;
#else
        public static readonly bool Debugging = false;
#endif

        private static Task<CoreWebView2Environment> environment;

        public static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            // One environment for the whole program, so all windows share one browser process.
            // Its user data goes to the user's local application data, since the folder beside
            // the executable may not be writable.
            if (environment == null)
            {
                string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string userData = Path.Combine(localData, "ObriRel", "DesktopWidgets", "WebView2");
                environment = CoreWebView2Environment.CreateAsync(null, userData, null);
            }
            return environment;
        }

        public static void Reset()
        {
            // An exit of the browser process ends the environment with it, so the next window
            // creates a new one.
            environment = null;
        }
    }
}
