// Stand-in for CefSharp's Chromium browser, so that the launcher builds and runs where CefSharp
// cannot (no package is served here and its native Chromium does not run under Mono). It is not a
// browser: it loads no page and shows the address it was given as text.
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace CefSharp
{
    public sealed class CefSettings
    {
        public string Locale { get; set; }

        public string UserAgent { get; set; }

        public string CachePath { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        /// <summary>
        /// Creates the cache folder, as the engine does when it starts.
        /// </summary>
        public static void Initialize(CefSettings settings)
        {
            Directory.CreateDirectory(settings.CachePath);
        }

        /// <summary>
        /// The stand-in holds no engine, so there is nothing to stop.
        /// </summary>
        public static void Shutdown()
        {
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Label
    {
        public ChromiumWebBrowser(string address)
        {
            // A white page, so the address stays readable on the launcher's dark window.
            BackColor = System.Drawing.Color.White;
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            UseMnemonic = false;
            Load(address);
        }

        public string Address { get; private set; }

        public void Load(string url)
        {
            Address = url;
            Text = url;
        }

        public void Reload()
        {
            Load(Address);
        }
    }
}
