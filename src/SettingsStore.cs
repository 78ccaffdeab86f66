using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace BelleLin
{
    internal static class SettingsStore
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(AppSettings));

        // Resolved on each call, so the folder follows the user's application data folder.
        private static string FilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "ObriRel", "DesktopWidgets", "settings.xml");
            }
        }

        public static AppSettings Load()
        {
            try
            {
                using (FileStream stream = File.OpenRead(FilePath))
                {
                    AppSettings settings = (AppSettings)Serializer.ReadObject(stream);
                    if (settings.Windows == null) settings.Windows = new Dictionary<string, WindowState>();
                    return settings;
                }
            }
            catch
            {
                // A missing or unreadable file starts the app with defaults rather than not at all.
                return new AppSettings();
            }
        }

        public static void Save(AppSettings settings)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = File.Create(path))
                {
                    Serializer.WriteObject(stream, settings);
                }
            }
            catch
            {
                // Save runs from a timer tick and from exit with no catch around it, so a failed
                // write is dropped; the next change tries again.
            }
        }
    }
}
