namespace BelleLin
{
    internal static class AppInfo
    {
        // A tool's page is BaseUrl/embed/Locale/SLUG.
        public const string BaseUrl = "https://tools.example";
        public const string Locale = "ar";
    }
}
