using System.Runtime.Serialization;

namespace BelleLin
{
    /// <summary>
    /// An empty contract namespace keeps the saved XML elements free of any namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    internal sealed class WindowState
    {
        [DataMember] public int X { get; set; }
        [DataMember] public int Y { get; set; }
        [DataMember] public int Width { get; set; }
        [DataMember] public int Height { get; set; }
    }
}
