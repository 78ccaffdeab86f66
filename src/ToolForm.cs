/*
 * Shows one web-based tool in its own window: a header strip of buttons above a WebView2 control
 * that loads the tool's page. The constructor places the window from saved bounds or a staggered
 * default, then builds the header and an uninitialised WebView. The first Shown event starts
 * asynchronous setup and navigation. Failed navigations get an inline HTML error page, a failed
 * runtime gets a WinForms notice panel, and crashed browser processes trigger a reload or a new
 * control. Moves and resizes write the bounds into the shared settings under the tool's slug, and
 * a user close hides the window instead of closing it.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelleLin
{
    /// <summary>
    /// One instance per open tool; the tool is identified by its slug, which keys both the saved
    /// bounds and the application's open-tool lookups.
    /// </summary>
    internal sealed class ToolForm : Form
    {
        private readonly AppContext app;
        private readonly ToolDefinition tool;
        private readonly ToolTip toolTip;
        private readonly Panel header;
        private readonly Label titleLabel;
        private readonly Button pinButton;
        private readonly Button toolsButton;
        private readonly Button minimizeButton;
        private readonly Button closeButton;
        private WebView2 webView;
        /// <summary>
        /// Set before the first await in OnShown so a later Show after hiding to the tray does not
        /// initialise the WebView a second time.
        /// </summary>
        private bool webViewInitialized;
        /// <summary>
        /// Stops ShowRuntimeError from stacking a second notice panel; ReloadTool clears it.
        /// </summary>
        private bool runtimeErrorShown;
        /// <summary>
        /// While true, RememberBounds returns at once, so the Move and Resize events raised by
        /// setting Bounds in ApplyInitialBounds do not write those bounds back to the settings.
        /// </summary>
        private bool suppressBoundsEvents;

        public string Slug
        {
            get { return tool.Slug; }
        }

        public ToolForm(AppContext appContext, ToolDefinition definition, int openWindowIndex)
        {
            app = appContext;
            tool = definition;
            toolTip = new ToolTip();
            toolTip.AutoPopDelay = 6000;
            toolTip.InitialDelay = 400;
            toolTip.ReshowDelay = 100;
            Text = "ObriRel — " + tool.Name;
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(6, 14, 28);
            ForeColor = Color.FromArgb(226, 232, 240);
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(300, 280);
            ShowIcon = true;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            DoubleBuffered = true;
            KeyPreview = true;

            // The flag must wrap the Bounds assignment because that assignment already raises
            // OnMove and OnResize, which call RememberBounds.
            suppressBoundsEvents = true;
            ApplyInitialBounds(openWindowIndex);
            suppressBoundsEvents = false;

            header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 38;
            header.BackColor = Color.FromArgb(11, 22, 40);
            header.Padding = new Padding(6, 3, 2, 3);

            titleLabel = new Label();
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Text = tool.Name;
            titleLabel.TextAlign = ContentAlignment.MiddleRight;
            titleLabel.ForeColor = Color.FromArgb(241, 245, 249);
            titleLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
            titleLabel.AutoEllipsis = true;
            titleLabel.Padding = new Padding(0, 0, 4, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Right;
            // The width fits the four buttons exactly: 34 + 34 + 38 + 70 = 176, plus a left margin
            // of 2 on each of the four = 184.
            buttons.Width = 184;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            buttons.BackColor = Color.Transparent;
            buttons.Padding = new Padding(0);

            closeButton = CreateHeaderButton("✕", 34, "إخفاء النافذة إلى شريط النظام");
            closeButton.Click += delegate { HideToTray(); };
            minimizeButton = CreateHeaderButton("—", 34, "تصغير النافذة");
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };
            toolsButton = CreateHeaderButton("☰", 38, "فتح أداة تخطيط أخرى");
            toolsButton.Click += delegate { ShowToolsMenu(); };
            pinButton = CreateHeaderButton("فوق الكل", 70, "إبقاء جميع النوافذ فوق بقية البرامج");
            pinButton.Font = new Font("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Point);
            // Flips the application-wide setting rather than this form's TopMost, so the choice is
            // made through AppContext and stored in its settings.
            pinButton.Click += delegate { app.SetAlwaysOnTop(!app.Settings.AlwaysOnTop); };

            // Close is added first so it takes the first slot of the right-to-left flow, followed
            // by minimize, tools and pin.
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(minimizeButton);
            buttons.Controls.Add(toolsButton);
            buttons.Controls.Add(pinButton);

            // The control added last is docked first, so the right-docked button strip claims its
            // width before the title label fills what is left.
            header.Controls.Add(titleLabel);
            header.Controls.Add(buttons);

            CreateWebView();

            // Same docking order at form level: the header, added last, docks to the top first and
            // the WebView fills the space below it.
            Controls.Add(webView);
            Controls.Add(header);

            ApplyTopMost();
        }

        private void CreateWebView()
        {
            // Shared by the constructor and RecreateWebView, so a replacement looks like the first.
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.FromArgb(6, 14, 28);
            webView.AllowExternalDrop = false;
        }

        private Button CreateHeaderButton(string text, int width, string tip)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 30;
            button.Margin = new Padding(2, 1, 0, 0);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 58, 138);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(23, 46, 110);
            button.BackColor = Color.Transparent;
            button.ForeColor = Color.FromArgb(226, 232, 240);
            button.Font = new Font("Segoe UI Symbol", 10f, FontStyle.Regular, GraphicsUnit.Point);
            button.Cursor = Cursors.Hand;
            button.TabStop = false;
            button.UseVisualStyleBackColor = false;
            toolTip.SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// Saved bounds are used only if they are at least the minimum size and still overlap a
        /// screen; otherwise the window goes near the bottom-right corner of the primary working
        /// area. Example: area 1920x1040 at 0,0, tool 400x600, index 7: offset = (7 % 6) * 26 = 26,
        /// width = min(400, max(300, 1888)) = 400, height = min(600, max(280, 1008)) = 600, left =
        /// 1920 - 400 - 24 - 26 = 1470, top = 1040 - 600 - 24 - 26 = 390.
        /// </summary>
        private void ApplyInitialBounds(int openWindowIndex)
        {
            WindowState saved;
            if (app.Settings.Windows.TryGetValue(tool.Slug, out saved)
                && saved.Width >= MinimumSize.Width
                && saved.Height >= MinimumSize.Height)
            {
                Rectangle bounds = new Rectangle(saved.X, saved.Y, saved.Width, saved.Height);
                if (IsOnAnyScreen(bounds))
                {
                    Bounds = bounds;
                    return;
                }
            }

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The modulo makes the cascade repeat every six windows; Math.Max guards a negative
            // index, since % keeps the sign of the dividend.
            int offset = Math.Max(0, openWindowIndex % 6) * 26;
            int width = Math.Min(tool.Width, Math.Max(MinimumSize.Width, area.Width - 32));
            int height = Math.Min(tool.Height, Math.Max(MinimumSize.Height, area.Height - 32));
            int left = area.Right - width - 24 - offset;
            int top = area.Bottom - height - 24 - offset;
            // Clamping to the area's left and top keeps the title bar reachable when the tool's
            // size nearly fills the screen.
            Bounds = new Rectangle(Math.Max(area.Left, left), Math.Max(area.Top, top), width, height);
        }

        /// <summary>
        /// A rectangle counts only if at least 80x80 pixels of it fall inside some screen's working
        /// area, so bounds saved on a monitor that is no longer attached, or nearly all off-screen,
        /// are rejected.
        /// </summary>
        private static bool IsOnAnyScreen(Rectangle bounds)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle intersection = Rectangle.Intersect(screen.WorkingArea, bounds);
                if (intersection.Width >= 80 && intersection.Height >= 80)
                {
                    return true;
                }
            }
            return false;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (webViewInitialized)
            {
                return;
            }
            webViewInitialized = true;
            await InitializeWebViewAsync();
        }

        /// <summary>
        /// Shares one environment through WebViewRuntime. Any exception, including a missing
        /// runtime, ends in ShowRuntimeError instead of escaping the async void caller. The event
        /// handlers are attached to each new CoreWebView2, so a recreated control gets them too.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            try
            {
                CoreWebView2Environment environment = await WebViewRuntime.GetEnvironmentAsync();
                await webView.EnsureCoreWebView2Async(environment);
                // Guards the case where the awaited call completes without producing a core; the
                // throw routes it to the same error panel.
                if (webView.CoreWebView2 == null)
                {
                    throw new InvalidOperationException("WebView2 did not initialize.");
                }
                webView.CoreWebView2.Settings.AreDevToolsEnabled = WebViewRuntime.Debugging;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
                NavigateToTool();
            }
            catch (Exception error)
            {
                ShowRuntimeError(error);
            }
        }

        private void WebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // A render process that exits is replaced by the reload. An exit of the whole browser
            // process closes this WebView for good, so a new one is made in its place. Other
            // failure kinds are left to the browser. BeginInvoke runs the recovery on the UI thread
            // after this event handler returns.
            if (IsDisposed)
            {
                return;
            }
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                WebViewRuntime.Reset();
                BeginInvoke((Action)RecreateWebView);
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                BeginInvoke((Action)ReloadTool);
            }
        }

        private async void RecreateWebView()
        {
            // The closed control is swapped for a new one in the same place, which
            // InitializeWebViewAsync sets up and navigates to the tool again.
            WebView2 closed = webView;
            CreateWebView();
            // BringToFront moves the new control to the start of the collection, so it docks after
            // the header and fills the space below it instead of under it.
            Controls.Add(webView);
            webView.BringToFront();
            // The closed control is disposed only after its replacement is in place, so the form
            // never shows an empty client area.
            closed.Dispose();
            await InitializeWebViewAsync();
        }

        /// <summary>
        /// Only failed navigations are handled; a successful one, including loading the error page
        /// itself, does nothing.
        /// </summary>
        private void WebViewNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess && !IsDisposed)
            {
                ShowNetworkError(e.WebErrorStatus);
            }
        }

        /// <summary>
        /// Builds a self-contained error page and loads it with NavigateToString, so it needs no
        /// network. Apostrophes in the tool URL become %27 so they cannot end the single-quoted
        /// script string in the retry button. location.replace swaps out the error page instead of
        /// adding it to history. The status enum name is printed as a small diagnostic code.
        /// </summary>
        private void ShowNetworkError(CoreWebView2WebErrorStatus status)
        {
            string target = ToolUrl().Replace("'", "%27");
            string html = "<!doctype html><html dir=\"rtl\" lang=\"ar\"><head><meta charset=\"utf-8\">"
                + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;"
                + "background:#060e1c;color:#e2e8f0;font-family:'Segoe UI',Tahoma,sans-serif;padding:24px;box-sizing:border-box}"
                + ".card{max-width:340px;text-align:center}.icon{width:52px;height:52px;border-radius:16px;"
                + "margin:0 auto 14px;display:flex;align-items:center;justify-content:center;background:#1e3a8a;font-size:24px}"
                + "h1{font-size:18px;margin:0 0 8px}p{font-size:13px;line-height:1.8;color:#94a3b8;margin:0 0 18px}"
                + "button{border:0;border-radius:12px;background:#436ff2;color:#fff;font-size:14px;font-weight:700;"
                + "padding:11px 22px;cursor:pointer}button:hover{background:#6f96fb}"
                + ".code{display:block;margin-top:14px;font-size:10px;color:#475569;direction:ltr}"
                + "</style></head><body><div class=\"card\"><div class=\"icon\">⚠</div>"
                + "<h1>تعذر تحميل الأداة</h1>"
                + "<p>تأكد من اتصال الإنترنت ثم أعد المحاولة. ستعمل الأداة مباشرة بعد عودة الاتصال.</p>"
                + "<button onclick=\"location.replace('" + target + "')\">إعادة المحاولة</button>"
                + "<span class=\"code\">" + status + "</span></div></body></html>";
            webView.NavigateToString(html);
        }

        /// <summary>
        /// Runs at most once until ReloadTool clears the flag. It hides the WebView and lays a
        /// notice panel over the client area. The panel holds the exception message and a link that
        /// opens the runtime download in the default browser; if starting that fails, the address
        /// is shown in a message box instead.
        /// </summary>
        private void ShowRuntimeError(Exception error)
        {
            if (runtimeErrorShown || IsDisposed)
            {
                return;
            }
            runtimeErrorShown = true;
            if (webView != null)
            {
                webView.Visible = false;
            }

            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = Color.FromArgb(6, 14, 28);
            panel.Padding = new Padding(24);

            Label message = new Label();
            message.Dock = DockStyle.Fill;
            message.ForeColor = Color.FromArgb(226, 232, 240);
            message.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            message.Text = "تعذر تشغيل عارض الويب المستخدم لعرض الأداة.\n\n"
                + "ثبّت Microsoft Edge WebView2 Runtime ثم أعد تشغيل التطبيق.\n\n" + error.Message;

            LinkLabel link = new LinkLabel();
            link.Dock = DockStyle.Bottom;
            link.Height = 34;
            link.Text = "تحميل WebView2 Runtime من مايكروسوفت";
            link.TextAlign = ContentAlignment.MiddleCenter;
            link.LinkColor = Color.FromArgb(159, 188, 255);
            link.ActiveLinkColor = Color.FromArgb(199, 216, 255);
            link.LinkClicked += delegate
            {
                try
                {
                    System.Diagnostics.Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                }
                catch
                {
                    MessageBox.Show(this, "افتح الرابط يدوياً:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                        "رقم لاب", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            panel.Controls.Add(message);
            panel.Controls.Add(link);
            Controls.Add(panel);
            // Same docking reason as in RecreateWebView: moved to the front, the panel docks after
            // the header and covers only the area below it.
            panel.BringToFront();
        }

        private string ToolUrl()
        {
            // Example shape: base URL, then "/embed/", the locale, and the slug, e.g. for slug
            // "grid" the path ends in /embed/<locale>/grid.
            return AppInfo.BaseUrl + "/embed/" + AppInfo.Locale + "/" + tool.Slug;
        }

        private void NavigateToTool()
        {
            // Before asynchronous initialisation finishes, or after disposal, there is no core to
            // navigate, so the call is a no-op.
            if (webView == null || webView.CoreWebView2 == null)
            {
                return;
            }
            webView.CoreWebView2.Navigate(ToolUrl());
        }

        /// <summary>
        /// Also does nothing until the core exists. Otherwise it clears the runtime-error flag,
        /// makes the WebView visible again in case ShowRuntimeError hid it, and navigates back to
        /// the tool page.
        /// </summary>
        public void ReloadTool()
        {
            if (webView == null || webView.CoreWebView2 == null)
            {
                return;
            }
            runtimeErrorShown = false;
            if (!webView.Visible)
            {
                webView.Visible = true;
            }
            NavigateToTool();
        }

        /// <summary>
        /// The menu is rebuilt on each click so the check marks reflect which tools are open at
        /// that moment. It is disposed when it closes and appears just below the tools button.
        /// </summary>
        private void ShowToolsMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.RightToLeft = RightToLeft.Yes;
            menu.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            menu.ShowImageMargin = false;
            // Without the image margin a check mark has no place to be drawn, so the ticks need their own.
            menu.ShowCheckMargin = true;

            foreach (ToolDefinition item in ToolCatalog.Tools)
            {
                ToolStripMenuItem menuItem = new ToolStripMenuItem(item.Name);
                // Copied into a local so each item's click handler captures its own slug rather
                // than the loop variable.
                string slug = item.Slug;
                menuItem.Checked = app.IsToolOpen(slug);
                menuItem.Click += delegate { app.OpenTool(slug, true); };
                menu.Items.Add(menuItem);
            }

            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem reload = new ToolStripMenuItem("إعادة تحميل الأداة");
            reload.Click += delegate { ReloadTool(); };
            menu.Items.Add(reload);
            ToolStripMenuItem hide = new ToolStripMenuItem("إخفاء هذه النافذة");
            hide.Click += delegate { HideToTray(); };
            menu.Items.Add(hide);

            menu.Closed += delegate { menu.Dispose(); };
            menu.Show(toolsButton, new Point(0, toolsButton.Height));
        }

        /// <summary>
        /// The form stays alive when hidden; the application is told so it can react, and
        /// ShowFromTray brings the window back.
        /// </summary>
        private void HideToTray()
        {
            Hide();
            app.NotifyHidden();
        }

        public void ApplyTopMost()
        {
            TopMost = app.Settings.AlwaysOnTop;
            // An amber background with dark text marks the pin button while windows are kept on
            // top.
            pinButton.BackColor = TopMost ? Color.FromArgb(245, 158, 11) : Color.Transparent;
            pinButton.ForeColor = TopMost ? Color.FromArgb(24, 24, 27) : Color.FromArgb(226, 232, 240);
        }

        /// <summary>
        /// The window is shown before it is un-minimised, then activated and raised, so it ends up
        /// visible, restored and in front.
        /// </summary>
        public void ShowFromTray()
        {
            if (!Visible)
            {
                Show();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Skipped while suppressed or minimised. When maximised, RestoreBounds is used, so the
        /// normal-state size is kept rather than the full-screen one. Bounds below the minimum size
        /// are dropped, matching the check in ApplyInitialBounds. Each call overwrites the slug's
        /// entry and asks the application to schedule a save.
        /// </summary>
        public void RememberBounds()
        {
            if (suppressBoundsEvents || WindowState == FormWindowState.Minimized)
            {
                return;
            }
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            if (bounds.Width < MinimumSize.Width || bounds.Height < MinimumSize.Height)
            {
                return;
            }
            WindowState state = new WindowState();
            state.X = bounds.X;
            state.Y = bounds.Y;
            state.Width = bounds.Width;
            state.Height = bounds.Height;
            app.Settings.Windows[tool.Slug] = state;
            app.ScheduleSave();
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Every move step calls RememberBounds, so a drag can schedule many saves in a row.
            RememberBounds();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RememberBounds();
        }

        /// <summary>
        /// Any user close, while the application is not exiting, is cancelled and turned into
        /// hiding to the tray. Any other close saves the bounds and lets the close go ahead.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!app.IsExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
            }
            else
            {
                RememberBounds();
                base.OnFormClosing(e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (toolTip != null)
                {
                    toolTip.Dispose();
                }
                if (webView != null)
                {
                    webView.Dispose();
                    // Nulling the field makes the null guards in NavigateToTool and ReloadTool
                    // skip any late calls after disposal.
                    webView = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
