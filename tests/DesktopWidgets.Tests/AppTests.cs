using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// WinForms windows are made one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelleLin.Tests
{
    public sealed class AppTests : IDisposable
    {
        private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "ObriRel.DesktopWidgets";
        private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "DesktopWidgets.Tests");
        /// <summary>
        /// This path follows the XDG_CONFIG_HOME folder set in the static constructor.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(DataFolder, "config", "ObriRel", "DesktopWidgets", "settings.xml");
        private readonly object userRunValue;
        private AppContext app;

        static AppTests()
        {
            // Mono resolves ApplicationData and LocalApplicationData from these on each call, so
            // the settings file and browser data go to a temporary folder, not the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataFolder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataFolder, "data"));
        }

        public AppTests()
        {
            // Each test starts without settings or browser data left by an earlier one.
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
            // HKCU is the user's own, so the Run value is put back as it was after each test.
            userRunValue = Registry.GetValue(RunKey, RunValueName, null);
        }

        public void Dispose()
        {
            if (app != null)
            {
                // Exit runs before Dispose so each test's windows are closed and its settings
                // written.
                app.ExitApplication();
                app.Dispose();
            }
            // If the user had no Run value before, any value a test wrote is removed.
            if (userRunValue != null) Registry.SetValue(RunKey, RunValueName, userRunValue);
            else StartupManager.SetEnabled(false);
        }

        private static string RunValue()
        {
            return (string)Registry.GetValue(RunKey, RunValueName, null);
        }

        [Fact]
        public void OpenTool_OpensOneWindowPerKnownTool()
        {
            app = new AppContext();
            ToolForm form = app.OpenTool("stopwatch", true);

            Assert.Contains("ساعة الإيقاف", form.Text);
            Assert.True(form.Visible);
            // A second open of the same slug returns the same form and adds no window.
            Assert.Same(form, app.OpenTool("stopwatch", true));
            Assert.Equal(1, app.OpenWindowCount);
            Assert.True(app.IsToolOpen("stopwatch"));
            Assert.False(app.IsToolOpen("world-clock"));
            Assert.Equal("stopwatch", app.Settings.LastTool);
            // Slugs match exactly, so another case is an unknown tool.
            Assert.Null(app.OpenTool("Stopwatch", true));
            Assert.Equal(1, app.OpenWindowCount);
        }

        [Fact]
        public void UnknownSavedLastTool_FallsBackToClock()
        {
            AppSettings saved = new AppSettings();
            saved.LastTool = "nope";
            SettingsStore.Save(saved);

            app = new AppContext();

            // A saved slug that names no known tool is replaced with "desktop-clock" at start.
            Assert.Equal("desktop-clock", app.Settings.LastTool);
        }

        [Fact]
        public void ToolArgument_TakesFirstKnownSlug()
        {
            // ParseToolArgument is private and static, so it is reached by reflection.
            MethodInfo parse = typeof(AppContext).Assembly.GetType("BelleLin.Program")
                .GetMethod("ParseToolArgument", BindingFlags.NonPublic | BindingFlags.Static);

            // The first known slug wins. The option name matches in any case, and the value is
            // trimmed. So " world-clock " is taken here, even though "--tool=stopwatch" comes
            // later.
            string[] args = { "--other", "--tool=nope", "--TOOL= world-clock ", "--tool=stopwatch" };

            Assert.Equal("world-clock", parse.Invoke(null, new object[] { args }));
            // An empty value gives null, not an empty slug.
            Assert.Null(parse.Invoke(null, new object[] { new string[] { "--tool=" } }));
        }

        [Fact]
        public void HideAndShowAllWindows()
        {
            app = new AppContext();
            ToolForm clock = app.OpenTool("desktop-clock", false);
            ToolForm watch = app.OpenTool("stopwatch", false);

            app.HideAllWindows();
            Assert.False(clock.Visible || watch.Visible);

            app.ShowAllWindows();
            Assert.True(clock.Visible && watch.Visible);

            // A user close only hides the window; the tool stays open for the tray.
            watch.Close();
            Assert.False(watch.Visible);
            Assert.False(watch.IsDisposed);
            Assert.True(app.IsToolOpen("stopwatch"));
        }

        [Fact]
        public void ShowAllWindows_WithNoWindow_ReopensLastTool()
        {
            app = new AppContext();
            app.Settings.LastTool = "world-clock";

            // With no window open, showing all windows opens the last tool instead.
            app.ShowAllWindows();

            Assert.True(app.IsToolOpen("world-clock"));
        }

        [Fact]
        public void SetAlwaysOnTop_AppliesToEveryWindowAndIsSaved()
        {
            app = new AppContext();
            ToolForm clock = app.OpenTool("desktop-clock", false);
            ToolForm watch = app.OpenTool("stopwatch", false);

            app.SetAlwaysOnTop(true);
            // Exit writes the settings, so the stored AlwaysOnTop can be read back right away.
            app.ExitApplication();

            Assert.True(clock.TopMost);
            Assert.True(watch.TopMost);
            Assert.True(SettingsStore.Load().AlwaysOnTop);
        }

        [Fact]
        public void SetStartWithWindows_WritesAndRemovesRunValue()
        {
            app = new AppContext();

            app.SetStartWithWindows(true);
            // The Run value is the executable path wrapped in double quotes.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
            Assert.True(app.Settings.StartWithWindows);

            app.SetStartWithWindows(false);
            Assert.Null(RunValue());
            Assert.False(app.Settings.StartWithWindows);
        }

        [Fact]
        public void Start_RewritesStaleRunPath()
        {
            // This is a quoted path that is not this executable. Starting the app counts the value
            // as enabled and rewrites it to the current path.
            Registry.SetValue(RunKey, RunValueName, "\"/moved/DesktopWidgets.exe\"");

            app = new AppContext();

            Assert.True(app.Settings.StartWithWindows);
            Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
        }

        [Fact]
        public void SettingsStore_LoadsWhatSaveWrote()
        {
            AppSettings saved = new AppSettings();
            saved.LastTool = "pomodoro-timer";
            saved.AlwaysOnTop = true;
            saved.StartWithWindows = true;
            saved.Windows["stopwatch"] = Place(10, 20, 400, 300);

            SettingsStore.Save(saved);
            AppSettings loaded = SettingsStore.Load();

            Assert.Equal("pomodoro-timer", loaded.LastTool);
            Assert.True(loaded.AlwaysOnTop);
            Assert.True(loaded.StartWithWindows);
            WindowState read = loaded.Windows["stopwatch"];
            Assert.Equal(new Rectangle(10, 20, 400, 300), new Rectangle(read.X, read.Y, read.Width, read.Height));
        }

        [Fact]
        public void SettingsStore_MissingOrUnreadableFile_GivesDefaults()
        {
            AppSettings missing = SettingsStore.Load();
            Assert.Null(missing.LastTool);
            Assert.Empty(missing.Windows);

            SettingsStore.Save(new AppSettings());
            // Truncated XML must fall back to defaults, with Windows still an empty, non-null map.
            File.WriteAllText(SettingsPath, "<AppSettings><AlwaysOnTop>yes");
            AppSettings unreadable = SettingsStore.Load();
            Assert.False(unreadable.AlwaysOnTop);
            Assert.NotNull(unreadable.Windows);
        }

        [Fact]
        public void SettingsStore_FailedWriteDoesNotThrow()
        {
            // A file where the settings folder belongs makes the write fail.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetDirectoryName(SettingsPath)));
            File.WriteAllText(Path.GetDirectoryName(SettingsPath), "");

            SettingsStore.Save(new AppSettings());
        }

        [Fact]
        public void ExitApplication_SavesWindowBounds()
        {
            app = new AppContext();
            ToolForm form = app.OpenTool("stopwatch", true);
            form.Bounds = new Rectangle(50, 60, 400, 380);

            app.ExitApplication();

            WindowState saved = SettingsStore.Load().Windows["stopwatch"];
            Assert.Equal(form.Bounds, new Rectangle(saved.X, saved.Y, saved.Width, saved.Height));
            // Saving on exit must not move or resize the window.
            Assert.Equal(new Rectangle(50, 60, 400, 380), form.Bounds);
        }

        [Fact]
        public void SaveWithNothingChanged_SchedulesNoOtherSave()
        {
            app = new AppContext();
            app.OpenTool("desktop-clock", true);
            // Opening a tool starts the private save timer, so the check reaches it by reflection.
            Timer saveTimer = (Timer)typeof(AppContext).GetField("saveTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            Assert.True(saveTimer.Enabled);

            typeof(AppContext).GetMethod("SaveSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);

            Assert.True(File.Exists(SettingsPath));
            // A direct save writes the file and stops the pending timer, so no second write
            // follows.
            Assert.False(saveTimer.Enabled);
        }

        [Fact]
        public void NewWindows_TakeSavedPlaceOnScreenElseCascadeFromCorner()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            app = new AppContext();
            app.Settings.Windows["stopwatch"] = Place(area.Right + 200, area.Top, 400, 400);
            app.Settings.Windows["countdown-timer"] = Place(area.Left, area.Top, 200, 400);
            app.Settings.Windows["world-clock"] = Place(area.Left + 40, area.Top + 30, 460, 420);

            ToolForm first = app.OpenTool("desktop-clock", false);
            ToolForm offScreen = app.OpenTool("stopwatch", false);
            ToolForm tooSmall = app.OpenTool("countdown-timer", false);
            ToolForm restored = app.OpenTool("world-clock", false);

            // The first new window sits with its bottom-right corner 24 px inside the working
            // area's corner. Each later new window steps 26 px further up and left, so the second
            // is at -26 and the third at -52. A saved place is skipped here if it lies off the
            // screen or is 200 wide.
            Assert.Equal(new Point(area.Right - 24, area.Bottom - 24), new Point(first.Right, first.Bottom));
            Assert.Equal(new Point(first.Right - 26, first.Bottom - 26), new Point(offScreen.Right, offScreen.Bottom));
            Assert.Equal(new Point(first.Right - 52, first.Bottom - 52), new Point(tooSmall.Right, tooSmall.Bottom));
            // A saved place that fits on the screen is used exactly, size included.
            Assert.Equal(new Rectangle(area.Left + 40, area.Top + 30, 460, 420), restored.Bounds);
        }

        private static WindowState Place(int x, int y, int width, int height)
        {
            WindowState place = new WindowState();
            place.X = x;
            place.Y = y;
            place.Width = width;
            place.Height = height;
            return place;
        }
    }
}
