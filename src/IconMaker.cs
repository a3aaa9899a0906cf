using System.Buffers.Binary;
using System.IO;

namespace VesperLauncher;

/// <summary>The launcher's icon, drawn in code (a gold "V" on a dark disc) so no image tool is needed.</summary>
public static class IconMaker
{
    private static readonly int[] Sizes = [16, 24, 32, 48, 64, 128, 256];

    /// <summary>An .ico holding one 32-bit image for each of <see cref="Sizes"/>.</summary>
    public static byte[] BuildIco()
    {
        var images = Sizes.Select(Draw).ToList();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)Sizes.Length);   // reserved, type 1 = icon, count
        int offset = 6 + 16 * Sizes.Length;
        for (int i = 0; i < Sizes.Length; i++)
        {
            // 256 does not fit the byte, and the format writes it as 0.
            w.Write((byte)Sizes[i]); w.Write((byte)Sizes[i]);
            w.Write((byte)0); w.Write((byte)0);                                // no palette, reserved
            w.Write((short)1); w.Write((short)32);                             // planes, bits per pixel
            w.Write(images[i].Length); w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var img in images) w.Write(img);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>The image widths an .ico header lists, in order; null when the bytes are not an icon.</summary>
    public static List<int>? ReadSizes(byte[] ico)
    {
        if (ico.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(ico) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(2)) != 1) return null;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(4));
        if (n == 0 || ico.Length < 6 + 16 * n) return null;
        return Enumerable.Range(0, n).Select(i => ico[6 + 16 * i] == 0 ? 256 : ico[6 + 16 * i]).ToList();
    }

    /// <summary>One icon image: a BITMAPINFOHEADER, BGRA rows bottom-up, then the AND mask.</summary>
    private static byte[] Draw(int s)
    {
        int maskRow = (s + 31) / 32 * 4;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The height counts the colour rows and the mask rows together, hence twice the size.
        w.Write(40); w.Write(s); w.Write(s * 2); w.Write((short)1); w.Write((short)32);
        w.Write(0); w.Write(s * s * 4 + maskRow * s); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int y = s - 1; y >= 0; y--)
            for (int x = 0; x < s; x++)
            {
                // Coordinates from the centre, y pointing down, in units of the icon's size.
                double u = (x + 0.5) / s - 0.5, v = (y + 0.5) / s - 0.5;
                bool disc = u * u + v * v < 0.47 * 0.47;
                bool vee = Math.Min(Segment(u, v, -0.2), Segment(u, v, 0.2)) < 0.065;
                if (!disc) w.Write(0);
                else if (vee) w.Write([0x4A, 0xB8, 0xE8, 0xFF]);   // gold
                else w.Write([0x3A, 0x16, 0x1E, 0xFF]);            // dark violet
            }
        // The alpha channel carries the shape, so the AND mask stays all zero.
        w.Write(new byte[maskRow * s]);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Distance from (u, v) to one stroke of the V, from its top at (x, -0.22) to the point at (0, 0.22).</summary>
    private static double Segment(double u, double v, double x)
    {
        double dx = -x, dy = 0.44;
        double t = Math.Clamp(((u - x) * dx + (v + 0.22) * dy) / (dx * dx + dy * dy), 0, 1);
        return Math.Sqrt(Math.Pow(u - x - t * dx, 2) + Math.Pow(v + 0.22 - t * dy, 2));
    }
}
