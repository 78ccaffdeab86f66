using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BelleLin
{
    [DataContract(Namespace = "")]
    internal sealed class AppSettings
    {
        public AppSettings()
        {
            Windows = new Dictionary<string, WindowState>();
        }

        [DataMember] public string LastTool { get; set; }
        [DataMember] public bool AlwaysOnTop { get; set; }
        [DataMember] public bool StartWithWindows { get; set; }
        // Keyed by tool slug; SettingsStore.Load keeps it non-null for files that lack it.
        [DataMember] public Dictionary<string, WindowState> Windows { get; set; }
    }
}
