using System;
using System.Collections.ObjectModel;

namespace BelleLin
{
    internal static class ToolCatalog
    {
        // Menu order. The first entry, the clock, is the fallback for an unknown LastTool.
        public static readonly ReadOnlyCollection<ToolDefinition> Tools = Array.AsReadOnly(new ToolDefinition[]
        {
            new ToolDefinition("desktop-clock", "ساعة سطح المكتب", 420, 340),
            new ToolDefinition("stopwatch", "ساعة الإيقاف", 420, 460),
            new ToolDefinition("countdown-timer", "المؤقت التنازلي", 420, 460),
            new ToolDefinition("pomodoro-timer", "مؤقت بومودورو", 420, 500),
            new ToolDefinition("world-clock", "الساعة العالمية", 460, 520)
        });

        public static ToolDefinition Find(string slug)
        {
            // Exact, case-sensitive match: windows and saved places are keyed by the slug as it is.
            foreach (ToolDefinition tool in Tools)
            {
                if (tool.Slug == slug) return tool;
            }
            return null;
        }
    }
}
