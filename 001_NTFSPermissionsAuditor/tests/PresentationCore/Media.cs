// Test-only stand-in for the WPF colour types that the program's models build and name (Permission's and Folder's
// brushes, which the Excel export reads back as colours): with them EF Core can build its model on Linux and a
// Permission can be created.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromRgb(byte r, byte g, byte b) => new Color { A = 255, R = r, G = g, B = b };
    }

    public static class Colors
    {
        public static Color Black => Color.FromRgb(0, 0, 0);
        public static Color DarkGray => Color.FromRgb(169, 169, 169);
    }

    public class SolidColorBrush : Freezable
    {
        public SolidColorBrush(Color color) => Color = color;
        public Color Color { get; }
    }
}
