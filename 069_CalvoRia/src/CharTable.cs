/*
 * Builds a 256-entry flag table indexed by byte value in the static constructor, then answers
 * classification queries by testing masks against it. The constructor first assigns flags from
 * numeric byte ranges, then adjusts them with SetFlags and ClearFlags over resolved character
 * strings, so later calls override earlier ones. HexValue alone uses arithmetic rather than a
 * table lookup.
 */
using System;

internal static class CharTable
{
    /// <summary>
    /// One entry per possible byte value, filled once before any query can read it.
    /// </summary>
    private static readonly CharFlags[] Flags;

    static CharTable()
    {
        Flags = new CharFlags[256];
        for (int i = 0; i < 256; i++)
        {
            // Bytes 0 to 126 get flags by range. Bytes 127 and above get bit 16, plus bit 1 for
            // 127 or bit 2 for 128 to 255.
            if (i < 127)
            {
                if (i < 32)
                {
                    Flags[i] |= (CharFlags)16;
                }
                if (i > 32)
                {
                    Flags[i] |= (CharFlags)4;
                }
                // Byte 61 is the only byte from 32 to 126 left without bits 128 and 256 here.
                if ((i >= 33 && i <= 60) || (i >= 62 && i <= 126) || i == 32)
                {
                    Flags[i] |= (CharFlags)384;
                }
                if ((i >= 48 && i <= 57) || (i >= 97 && i <= 122) || (i >= 65 && i <= 90))
                {
                    Flags[i] |= (CharFlags)66;
                }
                if ((i >= 48 && i <= 57) || (i >= 97 && i <= 102) || (i >= 65 && i <= 70))
                {
                    Flags[i] |= (CharFlags)8192;
                }
                Flags[i] |= (CharFlags)1;
                continue;
            }
            if (i == 127)
            {
                Flags[i] |= (CharFlags)1;
            }
            else
            {
                Flags[i] |= (CharFlags)2;
            }
            Flags[i] |= (CharFlags)16;
        }
        Flags[9] |= (CharFlags)264;
        Flags[32] |= (CharFlags)520;
        SetFlags(StringResolver.ya(-523405104), (CharFlags)4096, default(CharFlags), false);
        SetFlags(StringResolver.ya(-523405824), (CharFlags)2, default(CharFlags), false);
        SetFlags(StringResolver.ya(-523405093), (CharFlags)2048, (CharFlags)16, false);
        SetFlags(StringResolver.ya(-523380194), (CharFlags)1024, default(CharFlags), false);
        SetFlags(StringResolver.ya(-523405071), (CharFlags)32, default(CharFlags), true);
        // Runs after the SetFlags call with the same string, so those bytes keep bit 1024 but lose
        // bit 2.
        ClearFlags(StringResolver.ya(-523380194), (CharFlags)2);
        ClearFlags(StringResolver.ya(-523405306), (CharFlags)128);
        ClearFlags(StringResolver.ya(-523405283), (CharFlags)4);
        SetFlags(StringResolver.ya(-523405258), (CharFlags)64, default(CharFlags), false);
    }

    private static void ClearFlags(string characters, CharFlags flag)
    {
        for (int i = 0; i < characters.Length; i++)
        {
            // The character is cast to a byte first, so a character above 255 clears flags on its
            // low byte rather than failing.
            Flags[(int)(byte)characters[i]] &= ~flag;
        }
    }

    /// <summary>
    /// With invert, every byte below 128 gains newFlags except the listed characters, and bytes 128
    /// to 255 are left unchanged. Otherwise the listed characters gain newFlags. When expandedCheck
    /// is nonzero, every byte already carrying it also gains newFlags; for example, bit 2048
    /// spreads to all bytes with bit 16.
    /// </summary>
    private static void SetFlags(string characters, CharFlags newFlags, CharFlags expandedCheck, bool invert)
    {
        if (invert)
        {
            for (int i = 0; i < 128; i++)
            {
                Flags[i] |= newFlags;
            }
            for (int j = 0; j < characters.Length; j++)
            {
                Flags[(int)characters[j]] &= ~newFlags;
            }
        }
        else
        {
            for (int k = 0; k < characters.Length; k++)
            {
                // Indexes with the full char value, so a character above 255 would throw here.
                Flags[(int)characters[k]] |= newFlags;
            }
            if ((int)expandedCheck != 0)
            {
                for (int l = 0; l < 256; l++)
                {
                    if ((Flags[l] & expandedCheck) != (CharFlags)0)
                    {
                        Flags[l] |= newFlags;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Requires bits 1 and 2 together. Bytes 128 to 255 never receive bit 1 in this table, so they
    /// never qualify.
    /// </summary>
    public static bool IsTokenChar(this byte ch)
    {
        return (Flags[ch] & (CharFlags)3) == (CharFlags)3;
    }

    public static bool IsHighByte(this byte ch)
    {
        return (Flags[ch] & (CharFlags)2) != (CharFlags)0;
    }

    public static bool IsVisibleChar(this byte ch)
    {
        return (Flags[ch] & (CharFlags)4) != (CharFlags)0;
    }

    public static bool IsDecimalMarked(this byte ch)
    {
        return (Flags[ch] & (CharFlags)8) != (CharFlags)0;
    }

    public static bool IsControlChar(this byte ch)
    {
        return (Flags[ch] & (CharFlags)16) != (CharFlags)0;
    }

    public static bool IsSafeChar(this byte ch)
    {
        return (Flags[ch] & (CharFlags)32) != (CharFlags)0;
    }

    public static bool IsHorizontalSpace(this byte ch)
    {
        return (Flags[ch] & (CharFlags)256) != (CharFlags)0;
    }

    public static bool IsPlainText(this byte ch)
    {
        // 6160 combines bits 16, 2048 and 4096. The result is true only when none of them is set.
        return (Flags[ch] & (CharFlags)6160) == (CharFlags)0;
    }

    public static bool HasFlags(this byte ch, CharFlags flag)
    {
        return (Flags[ch] & flag) != (CharFlags)0;
    }

    public static bool IsSeparatorChar(this byte ch)
    {
        return (Flags[ch] & (CharFlags)4096) != (CharFlags)0;
    }

    public static bool IsHexDigit(this byte ch)
    {
        return (Flags[ch] & (CharFlags)8192) != default(CharFlags);
    }

    /// <summary>
    /// Nothing is validated, so the input must already be a hex digit: '7' (55) gives 7, 'a' (97)
    /// gives 10 and 'F' (70) gives 15, while 'g' (103) would give 16.
    /// </summary>
    public static byte HexValue(this byte ch)
    {
        if (ch < 65)
        {
            return (byte)(ch - 48);
        }
        if (ch >= 97)
        {
            return (byte)(ch - 87);
        }
        return (byte)(ch - 55);
    }
}
