// Stand-in for Windows.UI.Color from the Windows SDK contracts: a colour's channels.
namespace Windows.UI
{
    public struct Color
    {
        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }
    }
}
