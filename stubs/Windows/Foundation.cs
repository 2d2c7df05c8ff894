// Stands in for Windows (the WinRT API) on non-Windows builds: the Windows.Foundation value types
// the other stand-ins hand out or take.

namespace Windows.Foundation
{
    /// <summary>The type a BitmapTypedValue carries.</summary>
    public enum PropertyType
    {
        Single,
    }

    /// <summary>A width and height (a PDF page's in 1/96-inch units).</summary>
    public readonly struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }
}
