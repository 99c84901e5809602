/*
 * Exercises the launcher on its real folders: it writes the saved quality file, runs Program.Main
 * or builds a LauncherForm, clicks menu items by their text, and reads back the browser address,
 * the checked quality, the quality file, both mm.cfg files and the cache folders. A Windows Forms
 * timer lets a test act from inside the message loop that Main or a MessageBox runs, and
 * reflection on Mono's message box form reads its text. The tests share those files and the four
 * launcher slots, so the assembly turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests use the launcher's own folders: the data folder and the two mm.cfg.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// Holds quality.txt and the cache-N folders; the tests write here and leave what they wrote.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrisaTro");

    private static readonly string QualityFile = Path.Combine(DataFolder, "quality.txt");

    /// <summary>
    /// The two places where the launcher is expected to write its FenveViaQuality line.
    /// </summary>
    private static readonly string[] FlashConfigs =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "mm.cfg"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player", "mm.cfg")
    };

    [Fact]
    public void StartOpensThePortalWithTheSavedQualityAndSairFreesTheSlot()
    {
        Directory.CreateDirectory(DataFolder);
        // The padding, capital letter and line break check that the saved value is trimmed and
        // case-folded: " Maxima\r\n" must become best, which reaches the address as zq=best.
        File.WriteAllText(QualityFile, " Maxima\r\n");
        LauncherForm form = null;
        string address = null;
        string[] menus = null;
        string[] qualities = null;
        bool cacheExisted = false;

        // Main blocks in its message loop, so everything is read inside the loop into locals, and
        // clicking Sair ends the loop so that InLoop returns.
        InLoop(RunMain, delegate
        {
            form = Application.OpenForms.OfType<LauncherForm>().First();
            address = Browser(form).Address;
            menus = form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
            qualities = CheckedQualities(form);
            // The cache folder is named after the slot this launcher took.
            cacheExisted = Directory.Exists(Path.Combine(DataFolder, "cache-" + LauncherInstance.Slot));
            Click(form, "Ferramentas", "Sair");
        });

        Assert.Equal("https://portal.example/?launcher=1&v=1.0.18&zq=best", address);
        Assert.Equal(new[] { "Ferramentas", "Qualidade grafica", "Armazenamento", "Ajuda", "Idioma" }, menus);
        Assert.Equal(new[] { "Maxima - mais bonita" }, qualities);
        Assert.All(FlashConfigs, path => Assert.Contains("FenveViaQuality=best\r\n", File.ReadAllText(path)));
        Assert.True(cacheExisted);
        Assert.True(form.IsDisposed);
        // After Sair the slot must be free: acquiring returns the same number, and it is released
        // so that later tests find all four free.
        int slot = LauncherInstance.Slot;
        Assert.True(LauncherInstance.TryAcquire());
        Assert.Equal(slot, LauncherInstance.Slot);
        LauncherInstance.Release();
    }

    [Fact]
    public void AFifthLauncherIsRefusedUntilASlotIsReleased()
    {
        // The query is lazy, so the four TryAcquire calls run only when ToArray enumerates it;
        // each success reports its slot, 1 to 4, and a failure would show as 0.
        var slots = Enumerable.Range(1, 4).Select(i => LauncherInstance.TryAcquire() ? LauncherInstance.Slot : 0);
        Assert.Equal(new[] { 1, 2, 3, 4 }, slots.ToArray());

        // With all four slots held, Main must show the refusal box; MessageShownBy closes it so
        // that Main can return.
        Assert.StartsWith("Ja existem quatro loggers abertos.", MessageShownBy(RunMain));

        // This frees slot 4, the one Slot holds after the fourth acquire, so the next acquire
        // takes 4 again.
        LauncherInstance.Release();
        Assert.True(LauncherInstance.TryAcquire());
        Assert.Equal(4, LauncherInstance.Slot);
        LauncherInstance.Release();
    }

    [Fact]
    public void ChoosingAQualitySavesItChecksItAloneAndReloadsWithIt()
    {
        using (var form = new LauncherForm("high"))
        {
            // Starting from high, choosing Baixa must reach every place the quality lives: the
            // address, the single checked item, the file written bare, both mm.cfg files and a
            // fresh LoadQuality.
            Click(form, "Qualidade grafica", "Baixa - mais FPS");

            Assert.Equal("https://portal.example/?launcher=1&v=1.0.18&zq=low", Browser(form).Address);
            Assert.Equal(new[] { "Baixa - mais FPS" }, CheckedQualities(form));
            Assert.Equal("low", File.ReadAllText(QualityFile));
            Assert.All(FlashConfigs, path => Assert.Contains("FenveViaQuality=low\r\n", File.ReadAllText(path)));
            Assert.Equal("low", LauncherPreferences.LoadQuality());
        }
    }

    /// <summary>
    /// The first case traces the rewrite: ZQ=low, Quality=x and the bare zq are dropped whatever
    /// their case, the empty segment from &amp;&amp; goes, server=1 and a=b keep their order,
    /// zq=medium is added before the fragment, and the fragment keeps its own zq. A blank address
    /// falls back to the portal home without a version.
    /// </summary>
    [Theory]
    [InlineData(
        "https://portal.example/recarga.php?ZQ=low&server=1&&Quality=x&zq&a=b#top?zq=1&c",
        "https://portal.example/recarga.php?server=1&a=b&zq=medium#top?zq=1&c")]
    [InlineData("https://portal.example/logger/", "https://portal.example/logger/?zq=medium")]
    [InlineData(" ", "https://portal.example/?launcher=1&zq=medium")]
    public void TheReloadedAddressCarriesExactlyOneZq(string address, string expected)
    {
        using (var form = new LauncherForm("high"))
        {
            // Sets the address that the quality change must rewrite.
            Browser(form).Load(address);
            Click(form, "Qualidade grafica", "Media - equilibrada");

            Assert.Equal(expected, Browser(form).Address);
        }
    }

    [Fact]
    public void MenusLoadThePortalPagesAndRecarregarReloads()
    {
        using (var form = new LauncherForm("medium"))
        {
            var pages = new[]
            {
                new[] { "Ferramentas", "Site oficial", "https://portal.example/?launcher=1&zq=medium" },
                new[] { "Armazenamento", "Recarga", "https://portal.example/recarga.php?server=1&zq=medium" },
                new[] { "Armazenamento", "Downloads", "https://portal.example/logger/" },
                new[] { "Ajuda", "Suporte", "https://portal.example/Internos/whatsapp.php" },
                new[] { "Ajuda", "Criar conta", "https://portal.example/cadastro.php" }
            };
            foreach (string[] page in pages)
            {
                Click(form, page[0], page[1]);
                Assert.Equal(page[2], Browser(form).Address);
            }

            // Clearing the shown text proves that Recarregar loads the current address again,
            // which must be the last page opened.
            Browser(form).Text = "";
            Click(form, "Ferramentas", "Recarregar");
            Assert.Equal("https://portal.example/cadastro.php", Browser(form).Text);
        }
    }

    [Fact]
    public void LimparCacheDeletesEveryCacheFolderOrWarnsWhenOneStays()
    {
        Directory.CreateDirectory(Path.Combine(DataFolder, "cache-1", "Cache"));
        Directory.CreateDirectory(Path.Combine(DataFolder, "cache-9"));
        // Mono can't remove a name that is not UTF-8, as Windows can't remove a folder in use.
        byte[] stuck = Encoding.UTF8.GetBytes(DataFolder + "/cache-9/").Concat(new byte[] { 0xff, 0 }).ToArray();
        // libc takes the path as bytes ended by the zero; the child made inside cache-9 keeps that
        // folder from being deleted.
        mkdir(stuck, 0x1ff);

        using (var form = new LauncherForm("high"))
        {
            // While that child exists, Limpar cache must warn; once it is removed, a second click
            // must clear cache-1 with its Cache subfolder and cache-9.
            Assert.StartsWith("Feche o launcher", MessageShownBy(delegate { Click(form, "Ferramentas", "Limpar cache"); }));
            rmdir(stuck);
            Assert.StartsWith("Cache limpo.", MessageShownBy(delegate { Click(form, "Ferramentas", "Limpar cache"); }));
        }

        // No folder starting with cache may remain.
        Assert.Empty(Directory.GetDirectories(DataFolder, "cache*"));
    }

    /// <summary>
    /// Values are trimmed and matched without case, Portuguese names and short forms map to the
    /// same tags, and null or blank falls to high.
    /// </summary>
    [Theory]
    [InlineData("low", "low")]
    [InlineData(" BAIXA ", "low")]
    [InlineData("med", "medium")]
    [InlineData("Media", "medium")]
    [InlineData("best", "best")]
    [InlineData("maxima", "best")]
    [InlineData("alta", "high")]
    [InlineData(null, "high")]
    [InlineData("  ", "high")]
    public void NormalizeGivesOneOfTheFourMenuTags(string value, string expected)
    {
        Assert.Equal(expected, QualityProfile.Normalize(value));
    }

    [Fact]
    public void LoadQualityFallsBackToHigh()
    {
        // Both a missing file and a value that is not a known quality must give the default.
        File.Delete(QualityFile);
        Assert.Equal("high", LauncherPreferences.LoadQuality());

        File.WriteAllText(QualityFile, "ultra");
        Assert.Equal("high", LauncherPreferences.LoadQuality());
    }

    /// <summary>
    /// These take the path as raw bytes, so the name need not be valid UTF-8.
    /// </summary>
    [DllImport("libc")]
    private static extern int mkdir(byte[] path, int mode);

    [DllImport("libc")]
    private static extern int rmdir(byte[] path);

    private static void RunMain()
    {
        // Main is private and static with no parameters, so it is found by binding flags and
        // invoked with a null argument list.
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    /// <summary>
    /// Calls inLoop once from the message loop that start runs (Application.Run or a MessageBox).
    /// </summary>
    private static void InLoop(Action start, Action inLoop)
    {
        // A Windows Forms timer ticks only while a message loop pumps, so its first tick, after
        // about 100 ms, lands inside the loop that start opens.
        using (var timer = new Timer { Interval = 100 })
        {
            // Stopping first keeps inLoop to one call even if it pumps messages itself.
            timer.Tick += delegate { timer.Stop(); inLoop(); };
            timer.Start();
            // start blocks until its loop ends, so inLoop must close the window that loop belongs
            // to, or the test hangs.
            start();
        }
    }

    /// <summary>
    /// Under Mono the box is a form in Application.OpenForms that keeps its text in msgbox_text.
    /// </summary>
    private static string MessageShownBy(Action show)
    {
        string text = null;
        InLoop(show, delegate
        {
            foreach (Form box in Application.OpenForms)
            {
                // The first open form with that private field is taken as the box; if none has it,
                // the result stays null.
                FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    text = (string)field.GetValue(box);
                    box.Close();
                    break;
                }
            }
        });
        return text;
    }

    private static ToolStripMenuItem Menu(Form form, string text)
    {
        return (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
    }

    private static void Click(Form form, string menu, string item)
    {
        // Single throws when no item or more than one has the text, so a renamed or duplicated
        // entry fails the test; PerformClick raises the item's Click.
        Menu(form, menu).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
    }

    private static ChromiumWebBrowser Browser(Form form)
    {
        // The form must hold exactly one browser control.
        return form.Controls.OfType<ChromiumWebBrowser>().Single();
    }

    private static string[] CheckedQualities(Form form)
    {
        // Every item in this menu is cast to ToolStripMenuItem, so a separator there would throw.
        return Menu(form, "Qualidade grafica").DropDownItems.Cast<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text).ToArray();
    }
}
