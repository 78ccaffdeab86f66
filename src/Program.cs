/*
 * Program entry point: allows only one running instance through a named mutex, reads an optional
 * tool argument, and runs the tray context until it exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace BelleLin
{
    internal static class Program
    {
        private static Mutex mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // A false createdNew means another instance holds the name, so this one shows a notice
            // and quits.
            mutex = new Mutex(true, "ObriRel.DesktopWidgets.SingleInstance", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("تطبيق لوحة الأدوات يعمل بالفعل.\n\nانقر بزر الفأرة الأيمن على أيقونته في شريط النظام لفتح الأدوات.", "لوحة الأدوات", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string startupTool = ParseToolArgument(args);
            using (AppContext context = new AppContext())
            {
                // Set after construction but before Run; the context's startup timer reads
                // LastTool later, so this tool is the one opened.
                if (!string.IsNullOrEmpty(startupTool)) context.Settings.LastTool = startupTool;
                Application.Run(context);
            }
            // Keeps the mutex referenced until Main returns, so the single-instance lock lasts for
            // the whole run.
            GC.KeepAlive(mutex);
        }

        /// <summary>
        /// Matches the prefix case-insensitively and trims the value; the first slug the catalog
        /// finds wins, e.g. "--TOOL= desktop-clock " yields "desktop-clock".
        /// </summary>
        private static string ParseToolArgument(string[] args)
        {
            if (args == null) return null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("--tool=", StringComparison.OrdinalIgnoreCase))
                {
                    string slug = arg.Substring("--tool=".Length).Trim();
                    if (ToolCatalog.Find(slug) != null) return slug;
                }
            }
            return null;
        }
    }
}
