/*
 * Draws a receipt and an icon in software into packed RGB byte arrays, three bytes per pixel with
 * rows from the top, and encodes such arrays as PNG. Draw lays out a 960 by 704 receipt from a
 * Shift's totals and latest incidents. Png writes the signature, a header chunk, one zlib-wrapped
 * data chunk and an end chunk, computing CRC-32 and Adler-32 by hand. A private Canvas fills
 * rectangles and prints a 5 by 7 bitmap font that is parsed from a string table when the type is
 * first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ShiftSlip;

internal static class ReceiptArt
{
    /// <summary>
    /// Card size in pixels, which Plugin also uses for the texture and the screen layout.
    /// </summary>
    internal const int Width = 960;
    internal const int Height = 704;

    /// <summary>
    /// Colors are 0xRRGGBB integers, split into bytes by Canvas.Box.
    /// </summary>
    private const int Ink = 0x142522;
    private const int Paper = 0xEFE8D1;
    private const int Muted = 0x53625B;
    private const int Rule = 0xCDC5AD;
    private const int Moss = 0x116249;
    private const int Rust = 0x9F3A22;
    private const int Signal = 0xF3A45C;

    /// <summary>
    /// Returns a new Width by Height RGB array with the top row first. All coordinates are fixed,
    /// and each text call caps its character count.
    /// </summary>
    internal static byte[] Draw(Shift shift)
    {
        var image = new Canvas(Width, Height);
        image.Box(0, 0, Width, Height, 0x101C1B);
        for (var y = 18; y < Height; y += 24)
        {
            for (var x = 19; x < Width; x += 24)
            {
                image.Box(x, y, 2, 2, 0x2C3D38);
            }
        }

        // A dark copy sits 7 pixels right of and 6 pixels below the paper, and is drawn first so
        // the paper covers most of it.
        image.Box(55, 40, 858, 630, 0x0A1312);
        image.Box(48, 34, 858, 630, Paper);
        // Boxes 6 pixels wide every 12 pixels fill rows 662 to 666, three rows past the paper's
        // last row at 663, which leaves gaps along the bottom edge.
        for (var x = 48; x < 906; x += 12)
        {
            image.Box(x, 662, 6, 5, Paper);
        }

        image.Box(48, 34, 858, 122, Ink);
        image.Box(48, 34, 858, 5, Signal);
        Mark(image, 74, 63, 2, Signal, Ink);
        image.Text(132, 59, "SHIFTSLIP", 7, Paper);
        image.Text(134, 122, "SALVAGE INCIDENT RECEIPT", 2, 0xB9C9BB);
        image.Box(702, 65, 178, 34, Signal);
        // Centered on x 791, the middle of the 178-pixel badge that starts at 702.
        image.Center(791, 75, ReceiptText.Status(shift.End), 2, Ink);

        var number = "SHIFT " + shift.Floor.ToString("00", CultureInfo.InvariantCulture) +
            " / " + ReceiptText.Clock(shift.Seconds);
        image.Text(880, 120, number, 2, Paper, right: true);

        image.Text(76, 178, shift.Site, 3, Ink, 44);
        image.Box(76, 213, 804, 2, Rule);

        // Four metric boxes, each 183 pixels wide, stand 207 pixels apart, leaving 24-pixel gaps
        // between them.
        Metric(image, 76, "VALUE BANKED", ReceiptText.Money(shift.Banked), Moss);
        Metric(image, 283, "VALUE LOST", ReceiptText.Money(shift.Lost), Rust);
        Metric(image, 490, "SHATTERED", Count(shift.Shattered), Ink);
        Metric(image, 697, "DOWN / REVIVED", Count(shift.Downs) + " / " + Count(shift.Revivals), Ink);

        image.Box(76, 305, 804, 42, 0xE4D9BB);
        image.Box(76, 305, 5, 42, Rust);
        image.Text(93, 319, "BIGGEST LOSS", 2, Rust);
        if (shift.BiggestLoss == null)
        {
            image.Text(279, 319, "NO VALUE LOST", 2, Muted);
        }
        else
        {
            // At scale 2, a 35-character label spans at most 418 pixels, ending by x 697.
            image.Text(279, 319, shift.BiggestLoss.Label, 2, Ink, 35);
            image.Text(863, 319, ReceiptText.Delta(shift.BiggestLoss), 2, Rust, right: true);
        }

        image.Text(76, 368, "INCIDENTS", 2, Muted);
        image.Text(880, 368, Count(shift.IncidentCount) + " RECORDED", 2, Muted, right: true);
        image.Box(76, 391, 804, 2, Ink);

        // Only the last seven stored incidents are listed. hidden comes from IncidentCount rather
        // than the list length, so 10 stored and 12 recorded give visibleFrom 3 and hidden 5.
        var visibleFrom = Math.Max(0, shift.Incidents.Count - 7);
        var hidden = shift.IncidentCount - (shift.Incidents.Count - visibleFrom);
        if (shift.Incidents.Count == 0)
        {
            image.Center(478, 461, "NO INCIDENTS RECORDED", 2, Muted);
        }

        for (var i = visibleFrom; i < shift.Incidents.Count; i++)
        {
            var entry = shift.Incidents[i];
            // Rows are 30 pixels apart from y 398, so the seventh ends at 606, above the dashed
            // rule at 625.
            var row = 398 + (i - visibleFrom) * 30;
            // Deposits and revivals use moss, every other kind rust.
            var color = entry.Kind == IncidentKind.Deposit || entry.Kind == IncidentKind.Revival ? Moss : Rust;
            // Shading alternates by position on the card, so the first shown row is always shaded.
            if ((i - visibleFrom) % 2 == 0)
            {
                image.Box(76, row, 804, 29, 0xE8DFC7);
            }

            // The stamp is truncated to whole seconds for the clock.
            image.Text(89, row + 7, ReceiptText.Clock((int)entry.Stamp), 2, Muted);
            image.Box(182, row + 8, 8, 13, color);
            image.Text(203, row + 7, ReceiptText.Verb(entry.Kind), 2, color);
            image.Text(341, row + 7, entry.Label, 2, Ink, 32);
            image.Text(863, row + 7, ReceiptText.Delta(entry), 2, color, right: true);
        }

        for (var x = 76; x < 880; x += 12)
        {
            image.Box(x, 625, 7, 2, Rule);
        }

        image.Text(76, 640, "NORVOLIX / R.E.P.O.", 2, Muted);
        // Reports how many incidents are left out, when any are.
        image.Text(880, 640, hidden > 0
            ? "+" + Count(hidden) + " EARLIER INCIDENTS" : "LOCAL CREW LOG", 2, Muted, right: true);
        return image.Pixels;
    }

    /// <summary>
    /// A 256 by 256 image in the same RGB layout as Draw, built from boxes, the Mark shape at scale
    /// 6 and a "$" glyph.
    /// </summary>
    internal static byte[] Icon()
    {
        var image = new Canvas(256, 256);
        image.Box(0, 0, 256, 256, Ink);
        for (var y = 13; y < 256; y += 15)
        {
            for (var x = 13; x < 256; x += 15)
            {
                image.Box(x, y, 2, 2, 0x3A4A43);
            }
        }

        // Four 2-pixel lines frame the icon 14 pixels in from each edge.
        image.Box(14, 14, 228, 2, 0x658075);
        image.Box(14, 240, 228, 2, 0x658075);
        image.Box(14, 14, 2, 228, 0x658075);
        image.Box(240, 14, 2, 228, 0x658075);
        image.Box(69, 44, 130, 161, 0x0B1614);
        Mark(image, 63, 37, 6, Paper, Ink);
        image.Box(63, 37, 126, 12, Signal);
        image.Box(88, 69, 75, 7, Moss);
        image.Box(88, 86, 57, 6, Moss);
        image.Box(92, 113, 57, 54, Rust);
        image.Text(108, 125, "$", 4, Paper);
        image.Box(143, 150, 34, 30, Signal);
        image.Box(152, 163, 16, 4, Ink);
        return image.Pixels;
    }

    /// <summary>
    /// Text spans (length × 6 − 1) × scale pixels. At scale 3, nine characters take 159 of the 173
    /// pixels left after the 10-pixel inset, but ten take 177, so longer amounts drop to scale 2.
    /// </summary>
    private static void Metric(Canvas image, int x, string label, string amount, int color)
    {
        image.Box(x, 232, 183, 58, 0xE5DDC4);
        image.Text(x + 10, 239, label, 2, Muted);
        image.Text(x + 10, 262, amount, amount.Length > 9 ? 2 : 3, color);
    }

    /// <summary>
    /// Sizes are in units of scale pixels: a 21 by 24 block, seven 2-unit teeth below it every 3
    /// units, and three bars in the cut color. Scale 2 gives a shape 42 by 52 pixels.
    /// </summary>
    private static void Mark(Canvas image, int x, int y, int scale, int fill, int cut)
    {
        image.Box(x, y, 21 * scale, 24 * scale, fill);
        for (var tooth = 0; tooth < 7; tooth++)
        {
            image.Box(x + tooth * 3 * scale, y + 24 * scale, 2 * scale, 2 * scale, fill);
        }

        image.Box(x + 4 * scale, y + 6 * scale, 13 * scale, 2 * scale, cut);
        image.Box(x + 4 * scale, y + 10 * scale, 9 * scale, 2 * scale, cut);
        image.Box(x + 4 * scale, y + 16 * scale, 13 * scale, 2 * scale, cut);
    }

    /// <summary>
    /// Invariant culture keeps culture-specific characters out of the digits.
    /// </summary>
    internal static string Count(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Encodes rows top first as an 8-bit RGB PNG, color type 2 with no interlace, in a single IDAT
    /// chunk. pixels must hold width × height × 3 bytes.
    /// </summary>
    internal static byte[] Png(byte[] pixels, int width, int height)
    {
        using var file = new MemoryStream();
        // The standard eight-byte PNG signature.
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);

        using (var header = new MemoryStream())
        {
            Word(header, (uint)width);
            Word(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(file, "IHDR", header.ToArray());
        }

        using (var data = new MemoryStream())
        {
            // The zlib wrapper is these two header bytes, then the raw deflate stream, then a
            // big-endian Adler-32 of the uncompressed bytes, which DeflateStream does not write.
            data.WriteByte(0x78);
            data.WriteByte(0x9C);
            // The Adler-32 sums start at 1 and 0 and are reduced modulo 65521.
            var low = 1U;
            var high = 0U;
            // leaveOpen keeps data usable after this stream is disposed, and disposing flushes the
            // compressed output before the checksum is appended.
            using (var zip = new DeflateStream(data, CompressionLevel.Optimal, true))
            {
                var rowBytes = width * 3;
                for (var y = 0; y < height; y++)
                {
                    // Every row starts with filter type 0. That zero byte leaves low unchanged but
                    // still adds low to high, which is why high is updated before the row's bytes.
                    zip.WriteByte(0);
                    var row = y * rowBytes;
                    zip.Write(pixels, row, rowBytes);
                    high = (high + low) % 65521;
                    for (var i = row; i < row + rowBytes; i++)
                    {
                        low = (low + pixels[i]) % 65521;
                        high = (high + low) % 65521;
                    }
                }
            }

            Word(data, (high << 16) | low);
            Chunk(file, "IDAT", data.ToArray());
        }

        Chunk(file, "IEND", Array.Empty<byte>());
        return file.ToArray();
    }

    /// <summary>
    /// Writes length, type, data, and then a CRC-32 over the type and data only; the CRC starts at
    /// all ones and is inverted at the end.
    /// </summary>
    private static void Chunk(Stream output, string tag, byte[] bytes)
    {
        var name = Encoding.ASCII.GetBytes(tag);
        Word(output, (uint)bytes.Length);
        output.Write(name, 0, name.Length);
        output.Write(bytes, 0, bytes.Length);
        var crc = 0xFFFFFFFFU;
        foreach (var value in name)
        {
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }

        foreach (var value in bytes)
        {
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }

        Word(output, ~crc);
    }

    /// <summary>
    /// A big-endian 32-bit write, which PNG lengths, sizes and checksums need.
    /// </summary>
    private static void Word(Stream output, uint number)
    {
        output.WriteByte((byte)(number >> 24));
        output.WriteByte((byte)(number >> 16));
        output.WriteByte((byte)(number >> 8));
        output.WriteByte((byte)number);
    }

    /// <summary>
    /// A lookup table for the reflected CRC-32 polynomial, one entry per byte value, so Chunk
    /// handles each byte with one lookup.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < table.Length; n++)
        {
            var value = n;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value >> 1) ^ ((value & 1) == 0 ? 0 : 0xEDB88320U);
            }

            table[n] = value;
        }

        return table;
    }

    /// <summary>
    /// Read as whitespace-separated pairs: a character, then 14 hex digits giving seven row bytes.
    /// Text uses each byte's low five bits, with bit 4 as the leftmost column. A repeated character
    /// would make Dictionary.Add throw during type initialization, and space has no entry.
    /// </summary>
    private static Dictionary<char, byte[]> ReadGlyphs()
    {
        var data = (
            "A 0E11111F111111 B 1E11111E11111E C 0E11101010110E D 1E11111111111E " +
            "E 1F10101E10101F F 1F10101E101010 G 0E11101711110F H 1111111F111111 " +
            "I 0E04040404040E J 0702020212120C K 11121418141211 L 1010101010101F " +
            "M 111B1515111111 N 11191513111111 O 0E11111111110E P 1E11111E101010 " +
            "Q 0E11111115120D R 1E11111E141211 S 0F10100E01011E T 1F040404040404 " +
            "U 1111111111110E V 11111111110A04 W 11111115151B11 X 11110A040A1111 " +
            "Y 11110A04040404 Z 1F01020408101F " +
            "0 0E11131519110E 1 040C040404040E 2 0E11010204081F 3 1E01010601011E " +
            "4 02060A121F0202 5 1F10101E01011E 6 0E10101E11110E 7 1F010204080808 " +
            "8 0E11110E11110E 9 0E11110F01010E " +
            "- 0000001F000000 + 0004041F040400 $ 040F140E051E04 / 01010204081010 " +
            ": 000C0C000C0C00 . 00000000000C0C , 000000000C0C08 ? 0E110102040004 " +
            "( 02040808080402 ) 08040202020408 & 0C12140C15120D ' 04040800000000 " +
            "! 04040404040004 # 0A0A1F0A1F0A0A _ 0000000000001F").Split(
                (char[])null, StringSplitOptions.RemoveEmptyEntries);

        var glyphs = new Dictionary<char, byte[]>();
        for (var i = 0; i < data.Length; i += 2)
        {
            var rows = new byte[7];
            for (var row = 0; row < rows.Length; row++)
            {
                rows[row] = byte.Parse(data[i + 1].Substring(row * 2, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            glyphs.Add(data[i][0], rows);
        }

        return glyphs;
    }

    /// <summary>
    /// Built once, when the type is first used; neither builder reads the other.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrcTable();
    private static readonly Dictionary<char, byte[]> Glyphs = ReadGlyphs();

    private sealed class Canvas
    {
        /// <summary>
        /// Only width is kept, because offsets need the row length; the height only sizes the
        /// array.
        /// </summary>
        private readonly int width;

        internal Canvas(int width, int height)
        {
            this.width = width;
            Pixels = new byte[width * height * 3];
        }

        internal byte[] Pixels { get; }

        /// <summary>
        /// Nothing is clipped, so callers must keep every box inside the canvas. Bytes are written
        /// red, green, blue from the 0xRRGGBB value.
        /// </summary>
        internal void Box(int x, int y, int w, int h, int color)
        {
            for (var line = y; line < y + h; line++)
            {
                var offset = (line * width + x) * 3;
                for (var column = 0; column < w; column++)
                {
                    Pixels[offset++] = (byte)(color >> 16);
                    Pixels[offset++] = (byte)(color >> 8);
                    Pixels[offset++] = (byte)color;
                }
            }
        }

        /// <summary>
        /// Centers using (length × 6 − 1) × scale from the raw string length, so seven characters
        /// at scale 2 span 82 pixels and x moves left by 41.
        /// </summary>
        internal void Center(int x, int y, string value, int scale, int color)
        {
            Text(x - ((value.Length * 6 - 1) * scale / 2), y, value, scale, color);
        }

        internal void Text(int x, int y, string value, int scale, int color, int max = 100, bool right = false)
        {
            var printable = new StringBuilder(value.Length);
            // Decomposing to FormD and dropping nonspacing marks reduces accented letters to their
            // base letter, so "é" prints as E. Any other character without a glyph becomes '?'.
            var upper = value.Normalize(NormalizationForm.FormD).ToUpperInvariant();
            foreach (var character in upper)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                {
                    printable.Append(character == ' ' || Glyphs.ContainsKey(character) ? character : '?');
                }
            }

            // Longer text is cut to max − 3 characters plus "...", so the result is exactly max
            // characters long.
            if (printable.Length > max)
            {
                printable.Length = max - 3;
                printable.Append("...");
            }

            // Moves x left by the full width so the text ends at the given x.
            if (right)
            {
                x -= (printable.Length * 6 - 1) * scale;
            }

            foreach (var character in printable.ToString())
            {
                if (Glyphs.TryGetValue(character, out var rows))
                {
                    for (var row = 0; row < rows.Length; row++)
                    {
                        for (var column = 0; column < 5; column++)
                        {
                            if ((rows[row] & (1 << (4 - column))) != 0)
                            {
                                Box(x + column * scale, y + row * scale, scale, scale, color);
                            }
                        }
                    }
                }

                // Every character, spaces included, advances six scale units: five columns plus a
                // one-unit gap.
                x += 6 * scale;
            }
        }
    }
}
