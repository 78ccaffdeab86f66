/*
 * Keeps the app running as a tray icon instead of as a main window. It loads settings, builds a
 * context menu with an entry for each catalog tool and the global toggles, and opens the last used
 * tool once the message loop is running. The list of ToolForm windows is the single record of what
 * is open, and the menu's ticks are recomputed from it and from Settings after every open, close,
 * visibility change or toggle. Settings writes are debounced through one timer, and
 * ExitApplication performs a final synchronous save before closing every window and the tray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelleLin
{
    internal sealed class AppContext : ApplicationContext
    {
        /// <summary>
        /// Holds every form OpenTool created until its FormClosed fires, so hidden windows stay
        /// listed and counted.
        /// </summary>
        private readonly List<ToolForm> forms = new List<ToolForm>();
        /// <summary>
        /// Keyed by slug so RefreshTrayMenu can tick each tool's item; a duplicate slug in the
        /// catalog would keep only the last item.
        /// </summary>
        private readonly Dictionary<string, ToolStripMenuItem> toolMenuItems = new Dictionary<string, ToolStripMenuItem>();
        private readonly NotifyIcon notifyIcon;
        private readonly ContextMenuStrip trayMenu;
        private readonly Timer saveTimer;
        private readonly Timer startupTimer;
        private readonly Icon trayIcon;
        private readonly ToolStripMenuItem topMostItem;
        private readonly ToolStripMenuItem startupItem;
        /// <summary>
        /// Set once by ExitApplication; it blocks re-entry and stops ScheduleSave from queuing
        /// writes after the final save.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Limits the tray balloon to one showing per run.
        /// </summary>
        private bool hiddenNoticeShown;

        public AppSettings Settings { get; private set; }
        public bool IsExiting { get { return exiting; } }

        public AppContext()
        {
            Settings = SettingsStore.Load();
            // A stored slug the catalog does not know falls back to a fixed tool, so the startup
            // timer always has something valid to open.
            if (ToolCatalog.Find(Settings.LastTool) == null)
            {
                Settings.LastTool = "desktop-clock";
            }

            // The system's actual startup state replaces whatever the settings file said.
            Settings.StartWithWindows = StartupManager.IsEnabled();
            try
            {
                // Any failure here is swallowed so a startup-entry problem cannot stop the app
                // from launching.
                StartupManager.RefreshPathIfEnabled();
            }
            catch
            {
            }

            saveTimer = new Timer();
            // Debounce: ScheduleSave restarts this countdown, so calls at 0, 300 and 600 ms
            // produce one write at about 1500 ms.
            saveTimer.Interval = 900;
            saveTimer.Tick += delegate
            {
                saveTimer.Stop();
                SaveSettings();
            };

            trayIcon = LoadApplicationIcon();
            trayMenu = new ContextMenuStrip();
            // The menu is laid out right to left to match its labels.
            trayMenu.RightToLeft = RightToLeft.Yes;
            trayMenu.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            trayMenu.ShowImageMargin = false;
            // Without the image margin a check mark has no place to be drawn, so the ticks need their own.
            trayMenu.ShowCheckMargin = true;

            ToolStripMenuItem openToolsMenu = new ToolStripMenuItem("فتح أداة");
            foreach (ToolDefinition tool in ToolCatalog.Tools)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(tool.Name);
                // The handler captures this per-iteration local, so each item opens its own tool.
                string slug = tool.Slug;
                item.Click += delegate { OpenTool(slug, true); };
                openToolsMenu.DropDownItems.Add(item);
                toolMenuItems[slug] = item;
            }
            trayMenu.Items.Add(openToolsMenu);
            trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem showAll = new ToolStripMenuItem("إظهار كل النوافذ");
            showAll.Click += delegate { ShowAllWindows(); };
            trayMenu.Items.Add(showAll);

            ToolStripMenuItem hideAll = new ToolStripMenuItem("إخفاء كل النوافذ");
            hideAll.Click += delegate { HideAllWindows(); };
            trayMenu.Items.Add(hideAll);
            trayMenu.Items.Add(new ToolStripSeparator());

            topMostItem = new ToolStripMenuItem("دائماً فوق النوافذ");
            // Ticks come only from RefreshTrayMenu reading Settings, so a failed toggle cannot
            // leave a wrong tick.
            topMostItem.CheckOnClick = false;
            topMostItem.Click += delegate { SetAlwaysOnTop(!Settings.AlwaysOnTop); };
            trayMenu.Items.Add(topMostItem);

            startupItem = new ToolStripMenuItem("البدء مع ويندوز");
            startupItem.CheckOnClick = false;
            startupItem.Click += delegate { SetStartWithWindows(!Settings.StartWithWindows); };
            trayMenu.Items.Add(startupItem);
            trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem openSite = new ToolStripMenuItem("فتح موقع لوحة الأدوات");
            openSite.Click += delegate
            {
                // If the shell cannot launch the address, it is shown in a message box instead.
                try { System.Diagnostics.Process.Start("https://tools.example/ar/category/time"); }
                catch
                {
                    MessageBox.Show("افتح الرابط يدوياً:\nhttps://tools.example/ar/category/time", "لوحة الأدوات", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            trayMenu.Items.Add(openSite);

            ToolStripMenuItem exitItem = new ToolStripMenuItem("خروج");
            exitItem.Click += delegate { ExitApplication(); };
            trayMenu.Items.Add(exitItem);

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = trayIcon;
            notifyIcon.Text = "لوحة الأدوات — أدوات سطح المكتب";
            notifyIcon.Visible = true;
            notifyIcon.ContextMenuStrip = trayMenu;
            // Double-click reopens the last tool when no window exists.
            notifyIcon.DoubleClick += delegate { ShowAllWindows(); };
            RefreshTrayMenu();

            startupTimer = new Timer();
            // Opening is deferred until after Application.Run starts the loop, which also lets
            // Main override LastTool after construction.
            startupTimer.Interval = 60;
            startupTimer.Tick += delegate
            {
                startupTimer.Stop();
                // The timer is one-shot and disposes itself after its only tick.
                startupTimer.Dispose();
                OpenTool(Settings.LastTool, true);
            };
            startupTimer.Start();
        }

        /// <summary>
        /// Falls back to a clone of the system icon, so disposing trayIcon at exit never disposes
        /// the shared system instance.
        /// </summary>
        private static Icon LoadApplicationIcon()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) return icon;
            }
            catch
            {
            }
            return (Icon)SystemIcons.Application.Clone();
        }

        /// <summary>
        /// Includes hidden windows, since forms leave the list only when closed.
        /// </summary>
        public int OpenWindowCount { get { return forms.Count; } }

        /// <summary>
        /// Returns null and changes nothing for an unknown slug; otherwise it reuses the live form
        /// for that slug or creates one, records it as LastTool and schedules a save.
        /// </summary>
        public ToolForm OpenTool(string slug, bool activate)
        {
            ToolDefinition def = ToolCatalog.Find(slug);
            if (def == null) return null;
            ToolForm form = null;
            foreach (ToolForm item in forms)
            {
                if (item.Slug == slug && !item.IsDisposed)
                {
                    form = item;
                    break;
                }
            }

            if (form == null)
            {
                // The third argument is the count before adding, e.g. 2 for a third window.
                form = new ToolForm(this, def, forms.Count);
                form.FormClosed += delegate
                {
                    // Removal lets a later OpenTool build a fresh form for this slug.
                    forms.Remove(form);
                    RefreshTrayMenu();
                };
                form.VisibleChanged += delegate { RefreshTrayMenu(); };
                forms.Add(form);
            }

            Settings.LastTool = slug;
            // A hidden form is shown; activate additionally runs ShowFromTray to bring it forward.
            if (!form.Visible) form.Show();
            if (activate) form.ShowFromTray();
            RefreshTrayMenu();
            ScheduleSave();
            return form;
        }

        /// <summary>
        /// True for any listed, undisposed form, hidden or visible.
        /// </summary>
        public bool IsToolOpen(string slug)
        {
            foreach (ToolForm form in forms)
            {
                if (form.Slug == slug && !form.IsDisposed) return true;
            }
            return false;
        }

        public void SetAlwaysOnTop(bool value)
        {
            // Stored first so each form's ApplyTopMost runs with the new value in place.
            Settings.AlwaysOnTop = value;
            foreach (ToolForm form in forms) form.ApplyTopMost();
            RefreshTrayMenu();
            ScheduleSave();
        }

        public void SetStartWithWindows(bool value)
        {
            try
            {
                StartupManager.SetEnabled(value);
                // Only reached if the system change succeeded; on failure the setting and tick
                // keep their old value.
                Settings.StartWithWindows = value;
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر تعديل إعداد البدء مع ويندوز.\n\n" + ex.Message, "لوحة الأدوات", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshTrayMenu();
            ScheduleSave();
        }

        public void ShowAllWindows()
        {
            // With no windows open there is nothing to reveal, so the last tool is reopened
            // instead.
            if (forms.Count == 0)
            {
                OpenTool(Settings.LastTool, true);
                return;
            }
            foreach (ToolForm form in forms) form.ShowFromTray();
            RefreshTrayMenu();
        }

        public void HideAllWindows()
        {
            // Hiding keeps each form and its state in the list; the app stays alive in the tray.
            foreach (ToolForm form in forms) form.Hide();
            NotifyHidden();
            RefreshTrayMenu();
        }

        public void NotifyHidden()
        {
            if (hiddenNoticeShown) return;
            hiddenNoticeShown = true;
            // Balloon failures are ignored; the flag is already set, so no retry happens.
            try
            {
                notifyIcon.BalloonTipTitle = "لوحة الأدوات";
                notifyIcon.BalloonTipText = "التطبيق يعمل في شريط النظام. انقر بزر الفأرة الأيمن على الأيقونة لفتح أي أداة.";
                notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                notifyIcon.ShowBalloonTip(4500);
            }
            catch
            {
            }
        }

        private void RefreshTrayMenu()
        {
            topMostItem.Checked = Settings.AlwaysOnTop;
            startupItem.Checked = Settings.StartWithWindows;
            foreach (KeyValuePair<string, ToolStripMenuItem> pair in toolMenuItems)
            {
                pair.Value.Checked = IsToolOpen(pair.Key);
            }
        }

        public void ScheduleSave()
        {
            // Nothing is queued after ExitApplication's final save.
            if (exiting) return;
            saveTimer.Stop();
            saveTimer.Start();
        }

        /// <summary>
        /// Each live form records its bounds into Settings before the single write.
        /// </summary>
        private void SaveSettings()
        {
            foreach (ToolForm form in forms)
            {
                if (!form.IsDisposed) form.RememberBounds();
            }
            // RememberBounds schedules a save, and this one already writes what it stored, so
            // a save with nothing changed after it schedules no other.
            saveTimer.Stop();
            SettingsStore.Save(Settings);
        }

        public void ExitApplication()
        {
            if (exiting) return;
            exiting = true;
            saveTimer.Stop();
            // Saving before closing captures the bounds while the forms still exist.
            SaveSettings();

            // Iterates a copy because each FormClosed handler removes its form from the list.
            foreach (ToolForm form in new List<ToolForm>(forms))
            {
                form.Close();
            }
            forms.Clear();

            // Hidden before disposal so the icon does not linger in the notification area.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            trayMenu.Dispose();
            trayIcon.Dispose();
            // Ends the message loop, letting Application.Run in Main return.
            ExitThread();
        }

        /// <summary>
        /// Runs when Main's using block disposes the context and releases the timers and tray
        /// objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (saveTimer != null) saveTimer.Dispose();
                if (startupTimer != null) startupTimer.Dispose();
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }
                if (trayMenu != null) trayMenu.Dispose();
                if (trayIcon != null) trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
