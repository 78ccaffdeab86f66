namespace BelleLin
{
    internal sealed class ToolDefinition
    {
        public ToolDefinition(string slug, string name, int width, int height)
        {
            Slug = slug;
            Name = name;
            Width = width;
            Height = height;
        }

        public string Slug { get; private set; }
        public string Name { get; private set; }
        // The preferred window size; ToolForm caps it to the screen's working area.
        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
