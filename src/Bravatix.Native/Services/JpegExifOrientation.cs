/*
 * Reads the EXIF orientation value (1–8) from raw JPEG bytes, and returns 1 (unrotated) whenever
 * there is no usable value. Read walks the JPEG marker segments up to the start of scan. For each
 * APP1 segment with an "Exif\0\0" header, it passes the TIFF block to ReadTiffOrientation, which
 * may read no further than that segment's end. ReadTiffOrientation picks the byte order from the
 * TIFF header and searches the first IFD for the orientation tag, using Read16 and Read32 for
 * every multi-byte field.
 */
namespace Bravatix.Native.Services;

/// <summary>Baca tag orientasi EXIF JPEG (HP sering simpan rotasi di EXIF).</summary>
internal static class JpegExifOrientation
{
    public static int Read(byte[] bytes)
    {
        // Data shorter than 12 bytes, or without the 0xFF 0xD8 start-of-image marker, is treated
        // as unrotated.
        if (bytes.Length < 12 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            return 1;

        var offset = 2;
        // The +4 bound keeps the marker bytes and both length bytes inside the array.
        while (offset + 4 < bytes.Length)
        {
            if (bytes[offset] != 0xFF)
                break;

            byte marker = bytes[offset + 1];
            // Start of scan or end of image ends the header area, so EXIF data after it is never
            // looked for.
            if (marker == 0xDA || marker == 0xD9)
                break;

            // These markers have no length field, so only their two bytes are skipped.
            if (marker == 0x00 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
            {
                offset += 2;
                continue;
            }

            if (offset + 3 >= bytes.Length)
                break;

            // The length is big-endian and counts its own two bytes but not the marker. For
            // example, 0x00 0x10 at offset 2 gives 16, so the next marker sits at 2 + 2 + 16 = 20.
            int segLen = (bytes[offset + 2] << 8) | bytes[offset + 3];
            if (segLen < 2 || offset + 2 + segLen > bytes.Length)
                break;

            if (marker == 0xE1 && segLen >= 8)
            {
                var tiffStart = offset + 4;
                if (tiffStart + 6 < bytes.Length
                    && bytes[tiffStart] == 'E'
                    && bytes[tiffStart + 1] == 'x'
                    && bytes[tiffStart + 2] == 'i'
                    && bytes[tiffStart + 3] == 'f'
                    && bytes[tiffStart + 4] == 0
                    && bytes[tiffStart + 5] == 0)
                {
                    // The TIFF data starts right after the six-byte Exif header, and the segment
                    // end is passed as the limit so the IFD scan cannot run into the next segment.
                    var o = ReadTiffOrientation(bytes, tiffStart + 6, offset + 2 + segLen);
                    // A value outside 1–8 is ignored, and the scan goes on to later segments.
                    if (o is >= 1 and <= 8)
                        return o;
                }
            }

            offset += 2 + segLen;
        }

        return 1;
    }

    private static int ReadTiffOrientation(byte[] bytes, int tiffStart, int limit)
    {
        // The 8-byte TIFF header (byte-order mark, the number 42, the IFD offset) must fit before
        // the limit.
        if (tiffStart + 8 > limit)
            return 1;

        bool le = bytes[tiffStart] == 'I' && bytes[tiffStart + 1] == 'I';
        bool be = bytes[tiffStart] == 'M' && bytes[tiffStart + 1] == 'M';
        if (!le && !be)
            return 1;

        if (Read16(bytes, tiffStart + 2, le) != 42)
            return 1;

        uint ifdOffset = Read32(bytes, tiffStart + 4, le);
        // The IFD offset is relative to the TIFF start. A value above int.MaxValue turns negative
        // in the cast, and the ifd < tiffStart test rejects it.
        int ifd = tiffStart + (int)ifdOffset;
        if (ifd < tiffStart || ifd + 2 > limit)
            return 1;

        int n = Read16(bytes, ifd, le);
        int p = ifd + 2;
        // Each IFD entry is 12 bytes: a tag, a type, a count and a 4-byte value field; p + 12 >
        // limit stops before a partial entry.
        for (int i = 0; i < n; i++)
        {
            if (p + 12 > limit)
                break;
            int tag = Read16(bytes, p, le);
            if (tag == 0x0112)
            {
                int type = Read16(bytes, p + 2, le);
                uint count = Read32(bytes, p + 4, le);
                if (count < 1)
                    return 1;
                // Type 3 is a 16-bit SHORT held in the first two bytes of the value field. Other
                // types are read as 32 bits and left to the caller's 1–8 check.
                if (type == 3)
                    return (int)Read16(bytes, p + 8, le);
                return (int)Read32(bytes, p + 8, le);
            }

            p += 12;
        }

        return 1;
    }

    /// <summary>
    /// For example, bytes 0x2A 0x00 give 42 in II (little-endian) order and 10752 in MM order.
    /// </summary>
    private static int Read16(byte[] bytes, int offset, bool le)
        => le ? bytes[offset] | (bytes[offset + 1] << 8) : (bytes[offset] << 8) | bytes[offset + 1];

    private static uint Read32(byte[] bytes, int offset, bool le)
        => le
            ? (uint)bytes[offset] | ((uint)bytes[offset + 1] << 8) | ((uint)bytes[offset + 2] << 16) |
              ((uint)bytes[offset + 3] << 24)
            : ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) |
              (uint)bytes[offset + 3];
}
