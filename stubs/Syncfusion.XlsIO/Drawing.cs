// Stand-in for Syncfusion.Drawing (shipped with XlsIO): the colour, size and image types the timesheet export passes
// to XlsIO.
using System.IO;

namespace Syncfusion.Drawing
{
    public struct Color
    {
        public Color(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public static Color LightSeaGreen => new Color(255, 0x20, 0xB2, 0xAA);
    }

    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>Holds the bytes of the image read from the stream (the stream is rewound for its next reader).</summary>
    public class Image
    {
        public Image(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            Data = copy.ToArray();
        }

        internal byte[] Data { get; }
    }
}
