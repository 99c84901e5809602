/*
 * Runs a Chromium-based launcher window that loads a web portal with the Flash plugin and a chosen
 * graphics quality. Main first claims one of four slots through LauncherInstance. It then reads
 * the saved quality through LauncherPreferences and writes it into mm.cfg files through
 * FlashConfig. Next it initializes CefSharp with a cache folder for that slot and runs
 * LauncherForm until the window closes. QualityProfile.Normalize maps quality strings to low,
 * medium, high or best, and the other classes pass values through it. After the form closes, Cef
 * is shut down and the slot mutex is released, in that order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // TryAcquire must run before the settings are built, because CachePath reads Slot, which
        // stays 0 until a slot is taken.
        if (!LauncherInstance.TryAcquire())
        {
            MessageBox.Show(
                "Ja existem quatro loggers abertos. Feche um deles para entrar em outra conta.",
                "FENVEVIA",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The saved quality is written to mm.cfg before the browser starts, so the files already
        // hold it when the first page loads.
        string quality = LauncherPreferences.LoadQuality();
        FlashConfig.Write(quality);

        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        // CachePath takes the slot number, e.g. slot 2 gives "...\BrisaTro\cache-2", so copies open
        // at the same time never share a cache folder.
        var settings = new CefSettings
        {
            Locale = "pt-BR",
            UserAgent = "BrisaTro/" + LauncherForm.LauncherVersion,
            CachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrisaTro",
                "cache-" + LauncherInstance.Slot)
        };

        // The plugin is loaded from flash\x64 under the executable's folder, and the next two
        // Chromium switches let it run though outdated and without asking the user to authorize
        // it.
        settings.CefCommandLineArgs.Add("ppapi-flash-path", Path.Combine(appDir, "flash", "x64", "pepflashplayer.dll"));
        settings.CefCommandLineArgs.Add("ppapi-flash-version", "32.0.0.465");
        settings.CefCommandLineArgs.Add("allow-outdated-plugins", "1");
        settings.CefCommandLineArgs.Add("always-authorize-plugins", "1");
        // These switches ask Chromium to use the GPU despite its driver blacklist, and for WebGL,
        // 2D canvas and rasterization.
        settings.CefCommandLineArgs.Add("ignore-gpu-blacklist", "1");
        settings.CefCommandLineArgs.Add("enable-gpu", "1");
        settings.CefCommandLineArgs.Add("enable-webgl", "1");
        settings.CefCommandLineArgs.Add("enable-accelerated-2d-canvas", "1");
        settings.CefCommandLineArgs.Add("enable-gpu-rasterization", "1");

        // Initialize must come before the form creates its ChromiumWebBrowser, and Shutdown runs
        // only once Application.Run returns after the form closes.
        Cef.Initialize(settings);
        Application.Run(new LauncherForm(quality));
        Cef.Shutdown();
        // Release runs on the same main thread that acquired the mutex in TryAcquire, which
        // ReleaseMutex requires.
        LauncherInstance.Release();
    }
}

/// <summary>
/// Up to four launchers run at once, each holding one named mutex "Global\BrisaTroSlotN" for N in
/// 1..4; the slot it holds also picks its own browser cache folder.
/// </summary>
static class LauncherInstance
{
    /// <summary>
    /// The one mutex this process owns, or null before TryAcquire succeeds and after Release.
    /// </summary>
    private static System.Threading.Mutex mutex;

    /// <summary>
    /// 1 to 4 once a slot is taken, otherwise 0.
    /// </summary>
    internal static int Slot { get; private set; }

    /// <summary>
    /// Slots are tried in order and the first one no other process has created is kept, so with
    /// slots 1 and 3 taken this returns true with Slot 2; it returns false only when all four
    /// exist.
    /// </summary>
    internal static bool TryAcquire()
    {
        for (int i = 1; i <= 4; i++)
        {
            bool createdNew;
            // With initiallyOwned true, this thread owns the mutex only when createdNew is true;
            // an existing mutex is not owned, and its handle is disposed below.
            var candidate = new System.Threading.Mutex(true, "Global\\BrisaTroSlot" + i, out createdNew);
            if (createdNew)
            {
                mutex = candidate;
                Slot = i;
                return true;
            }

            candidate.Dispose();
        }

        return false;
    }

    internal static void Release()
    {
        // A no-op when no slot was taken or Release already ran.
        if (mutex == null)
        {
            return;
        }

        mutex.ReleaseMutex();
        mutex.Dispose();
        mutex = null;
    }
}

/// <summary>
/// The main window has a menu strip docked at the top and one ChromiumWebBrowser filling the rest.
/// The browser loads portal URLs that carry the current quality as the zq query parameter. A click
/// on a quality item saves the choice and rewrites mm.cfg. It then reloads the current address with
/// the new zq value.
/// </summary>
sealed class LauncherForm : Form
{
    /// <summary>
    /// Sent both in the user agent and in the v parameter of the first URL.
    /// </summary>
    internal const string LauncherVersion = "1.0.18";
    private readonly MenuStrip menu = new MenuStrip();
    private readonly ToolStripMenuItem qualityMenu = new ToolStripMenuItem("Qualidade grafica");
    /// <summary>
    /// Held in normalized form; WithQuality reads it for every URL it builds.
    /// </summary>
    private string quality;
    /// <summary>
    /// Null only until LoadGame first runs, which the constructor does, so menu handlers normally
    /// find it set.
    /// </summary>
    private ChromiumWebBrowser browser;

    public LauncherForm(string initialQuality)
    {
        // Normalized here too, since the constructor accepts any string.
        quality = QualityProfile.Normalize(initialQuality);
        Text = "FENVEVIA";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1280, 720);
        MinimumSize = new Size(980, 620);
        FormBorderStyle = FormBorderStyle.Sizable;
        // The icon is looked up relative to the current working directory; when the file is absent
        // the form keeps its default icon.
        Icon = File.Exists("FenveVia.ico") ? new Icon("FenveVia.ico") : Icon;
        BackColor = Color.FromArgb(7, 8, 10);
        BuildMenu();
        LoadGame(WithQuality("https://portal.example/?launcher=1&v=" + LauncherVersion));
    }

    private void BuildMenu()
    {
        menu.Dock = DockStyle.Top;
        menu.BackColor = Color.FromArgb(28, 28, 30);
        menu.ForeColor = Color.WhiteSmoke;
        menu.RenderMode = ToolStripRenderMode.System;
        menu.Font = new System.Drawing.Font("Segoe UI", 9F);

        var tools = new ToolStripMenuItem("Ferramentas");
        tools.DropDownItems.Add("Site oficial", null, delegate { OpenUrl(WithQuality("https://portal.example/?launcher=1")); });
        tools.DropDownItems.Add("Recarregar", null, delegate { if (browser != null) { browser.Reload(); } });
        tools.DropDownItems.Add("Limpar cache", null, delegate { ClearBrowserCache(); });
        tools.DropDownItems.Add("Sair", null, delegate { Close(); });
        // These items go into qualityMenu, not tools, and UpdateQualityChecks must follow so the
        // loaded quality starts checked.
        AddQualityOption("Baixa - mais FPS", "low");
        AddQualityOption("Media - equilibrada", "medium");
        AddQualityOption("Alta - padrao", "high");
        AddQualityOption("Maxima - mais bonita", "best");
        UpdateQualityChecks();

        var storage = new ToolStripMenuItem("Armazenamento");
        storage.DropDownItems.Add("Downloads", null, delegate { OpenUrl("https://portal.example/logger/"); });
        storage.DropDownItems.Add("Recarga", null, delegate { OpenUrl(WithQuality("https://portal.example/recarga.php?server=1")); });

        var help = new ToolStripMenuItem("Ajuda");
        help.DropDownItems.Add("Suporte", null, delegate { OpenUrl("https://portal.example/Internos/whatsapp.php"); });
        help.DropDownItems.Add("Criar conta", null, delegate { OpenUrl("https://portal.example/cadastro.php"); });

        var language = new ToolStripMenuItem("Idioma");
        // The only language entry, added with no click handler.
        language.DropDownItems.Add("Portugues do Brasil");

        menu.Items.Add(tools);
        menu.Items.Add(qualityMenu);
        menu.Items.Add(storage);
        menu.Items.Add(help);
        menu.Items.Add(language);

        Controls.Add(menu);
        MainMenuStrip = menu;
    }

    /// <summary>
    /// Every control except the menu is hidden before a new browser is added. Bringing the menu to
    /// the front after the browser keeps it above the Fill-docked browser.
    /// </summary>
    private void LoadGame(string url)
    {
        foreach (Control child in Controls)
        {
            if (child != menu)
            {
                child.Visible = false;
            }
        }

        browser = new ChromiumWebBrowser(url)
        {
            Dock = DockStyle.Fill
        };
        Controls.Add(browser);
        browser.BringToFront();
        menu.BringToFront();
    }

    /// <summary>
    /// The existing browser is reused, and LoadGame is only the fallback when none exists.
    /// </summary>
    private void OpenUrl(string url)
    {
        if (browser == null)
        {
            LoadGame(url);
            return;
        }

        browser.Load(url);
    }

    private void AddQualityOption(string label, string value)
    {
        var item = new ToolStripMenuItem(label);
        item.Tag = value;
        // The steps run in order: normalize the Tag, save it, rewrite mm.cfg, move the check mark,
        // then reload, so the reload already sees the new quality field.
        item.Click += delegate
        {
            quality = QualityProfile.Normalize((string)item.Tag);
            LauncherPreferences.SaveQuality(quality);
            FlashConfig.Write(quality);
            UpdateQualityChecks();
            if (browser != null)
            {
                // The current address is rewritten instead of the home URL, so the page stays the
                // same apart from zq; a null Address falls back to the home URL.
                browser.Load(WithQuality(browser.Address ?? "https://portal.example/?launcher=1"));
            }
        };
        qualityMenu.DropDownItems.Add(item);
    }

    private void UpdateQualityChecks()
    {
        // Each item in this drop-down comes from AddQualityOption, so each is a ToolStripMenuItem
        // with a string Tag.
        foreach (ToolStripMenuItem child in qualityMenu.DropDownItems)
        {
            child.Checked = string.Equals((string)child.Tag, quality, StringComparison.OrdinalIgnoreCase);
        }
    }

    private string WithQuality(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            url = "https://portal.example/?launcher=1";
        }

        string fragment = "";
        // The fragment is cut off first so that a '?' inside it is not taken as the start of the
        // query.
        int hashIndex = url.IndexOf('#');
        if (hashIndex >= 0)
        {
            fragment = url.Substring(hashIndex);
            url = url.Substring(0, hashIndex);
        }

        int queryIndex = url.IndexOf('?');
        string path = queryIndex >= 0 ? url.Substring(0, queryIndex) : url;
        string[] parts = queryIndex >= 0 ? url.Substring(queryIndex + 1).Split('&') : new string[0];
        var output = new System.Text.StringBuilder();

        foreach (string part in parts)
        {
            // Empty pieces from "&&" or a trailing '&' are dropped.
            if (string.IsNullOrWhiteSpace(part))
            {
                continue;
            }
            // Only the text before the first '=' is compared, so a bare "zq" with no value is
            // removed as well.
            string key = part.Split('=')[0];
            if (string.Equals(key, "zq", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "quality", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (output.Length > 0)
            {
                output.Append('&');
            }
            output.Append(part);
        }

        if (output.Length > 0)
        {
            output.Append('&');
        }
        // The four normalized values contain no characters EscapeDataString changes.
        output.Append("zq=").Append(Uri.EscapeDataString(quality));
        return path + "?" + output + fragment;
    }

    /// <summary>
    /// Every folder under BrisaTro matching "cache*" is deleted, which includes the folders of other
    /// slots. A folder still in use by a running browser makes Delete throw, and the catch then
    /// shows the warning.
    /// </summary>
    private static void ClearBrowserCache()
    {
        try
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(local, "BrisaTro");
            if (Directory.Exists(root))
            {
                foreach (string cache in Directory.GetDirectories(root, "cache*"))
                {
                    Directory.Delete(cache, true);
                }
            }
            MessageBox.Show("Cache limpo. Abra o launcher novamente.", "FENVEVIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch
        {
            MessageBox.Show("Feche o launcher e tente limpar o cache novamente.", "FENVEVIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

/// <summary>
/// The same mm.cfg text is written to the user profile folder and to the Flash Player folder under
/// roaming AppData, and each file is overwritten whole. Besides the quality line, it turns off
/// error reporting, debugger exception dialogs, trace output and warnings.
/// </summary>
static class FlashConfig
{
    public static void Write(string quality)
    {
        string q = QualityProfile.Normalize(quality);
        // Only the AppData path gets CreateDirectory; the profile folder is used as it is.
        WriteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg"), q);

        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string flashDir = Path.Combine(appData, "Macromedia", "Flash Player");
        Directory.CreateDirectory(flashDir);
        WriteFile(Path.Combine(flashDir, "mm.cfg"), q);
    }

    private static void WriteFile(string path, string quality)
    {
        // Nothing here catches exceptions, so a failed write reaches the caller, which is Main at
        // startup or the quality click handler.
        File.WriteAllText(path,
            "ErrorReportingEnable=0\r\n" +
            "SuppressDebuggerExceptionDialogs=1\r\n" +
            "TraceOutputFileEnable=0\r\n" +
            "MaxWarnings=0\r\n" +
            "FenveViaQuality=" + quality + "\r\n",
            System.Text.Encoding.ASCII);
    }
}

/// <summary>
/// The quality choice is kept as one normalized word in quality.txt under the local AppData folder.
/// </summary>
static class LauncherPreferences
{
    private static string Folder
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrisaTro");
        }
    }

    private static string QualityFile
    {
        get { return Path.Combine(Folder, "quality.txt"); }
    }

    public static string LoadQuality()
    {
        try
        {
            // A missing file or any read failure gives high, the same default Normalize uses for
            // unknown text, so loading never throws.
            return File.Exists(QualityFile)
                ? QualityProfile.Normalize(File.ReadAllText(QualityFile).Trim())
                : "high";
        }
        catch
        {
            return "high";
        }
    }

    public static void SaveQuality(string quality)
    {
        // CreateDirectory also succeeds when the folder already exists, so saving can run on every
        // click.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(QualityFile, QualityProfile.Normalize(quality), System.Text.Encoding.ASCII);
    }
}

/// <summary>
/// English and Portuguese spellings are mapped onto low, medium, high or best, ignoring case and
/// surrounding spaces. For example, " Media " gives medium, while "ultra", empty text or null give
/// high.
/// </summary>
static class QualityProfile
{
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "high";
        }

        value = value.Trim().ToLowerInvariant();
        if (value == "low" || value == "baixa")
        {
            return "low";
        }
        if (value == "medium" || value == "med" || value == "media")
        {
            return "medium";
        }
        if (value == "best" || value == "maxima")
        {
            return "best";
        }
        return "high";
    }
}

/// <summary>
/// Exposes the user32 functions ReleaseCapture and SendMessage to managed code through P/Invoke.
/// </summary>
static class Native
{
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}
