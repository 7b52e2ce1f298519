/*
 * Computes a table-driven CRC-32. A 256-entry lookup table is built once, when the static field
 * initialises, and Compute folds each input byte through it. ComputeHex encodes the text as ASCII
 * and returns the checksum as eight uppercase hex digits.
 */
using System.Globalization;
using System.Text;

namespace NetReporter.Payments;

/// <summary>
/// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).
/// </summary>
internal static class Crc32Checksum
{
    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint crc = uint.MaxValue;
        foreach (byte b in data)
        {
            // The low byte of crc XOR the input byte selects the table entry, and the remaining
            // bits of crc shift down by eight.
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    /// <summary>
    /// Encoding.ASCII turns any character outside ASCII into '?', so such text is checksummed as
    /// question marks.
    /// </summary>
    public static string ComputeHex(string asciiText)
    {
        return Compute(Encoding.ASCII.GetBytes(asciiText)).ToString("X8", CultureInfo.InvariantCulture);
    }

    private static uint[] BuildTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < table.Length; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    private static readonly uint[] Table = BuildTable();
}
