/*
 * Passes on only the part of a byte stream from a line that exactly matches the start marker to a
 * line that exactly matches the end marker, both lines included, and drops the rest. Filter
 * returns the input array itself and marks the kept region with outputIndex and outputLength. Data
 * arrives in chunks, so three flags carry state between calls: whether the start was seen, whether
 * the end was seen, and whether the last chunk stopped inside a line that cannot be a marker. A
 * chunk tail that could still become a marker is held back with SaveRemainingInput, so it is seen
 * again with the next chunk.
 */
using MimeKit.IO.Filters;

internal sealed class BoundaryFilter : MimeFilterBase
{
    private readonly byte[] startMarker;
    private readonly byte[] endMarker;
    private bool foundStart;
    private bool complete;
    private bool midline;

    public BoundaryFilter(string start, string end)
    {
        startMarker = EncodingHelper.Utf8Encoding.GetBytes(start);
        endMarker = EncodingHelper.Utf8Encoding.GetBytes(end);
    }

    /// <summary>
    /// Returns true when the line is the marker followed by an optional CR and then LF; callers use
    /// it only after finding that line's LF.
    /// </summary>
    private static bool IsMarkerLine(byte[] input, int lineStart, byte[] marker)
    {
        int index = lineStart;
        for (int i = 0; i < marker.Length; i++)
        {
            if (input[index] != marker[i])
            {
                return false;
            }
            index++;
        }
        if (input[index] == (byte)'\r')
        {
            index++;
        }
        return input[index] == (byte)'\n';
    }

    /// <summary>
    /// Checks a tail that has no LF yet: it returns true when the tail is a prefix of the marker,
    /// optionally followed by CR, so for a marker END the tail EN qualifies.
    /// </summary>
    private static bool IsPartialMarker(byte[] input, int lineStart, int lineEnd, byte[] marker)
    {
        int index = lineStart;
        for (int i = 0; i < marker.Length && index < lineEnd; index++, i++)
        {
            if (input[index] != marker[i])
            {
                return false;
            }
        }
        if (index < lineEnd && input[index] == (byte)'\r')
        {
            index++;
        }
        return index == lineEnd;
    }

    protected override byte[] Filter(byte[] input, int startIndex, int length, out int outputIndex, out int outputLength, bool flush)
    {
        int inputEnd = startIndex + length;
        int index = startIndex;
        outputIndex = startIndex;
        outputLength = 0;
        if (complete || length == 0)
        {
            return input;
        }
        // The rest of a line that already could not match is skipped up to its LF, and it is
        // emitted only when it lies inside the kept region.
        if (midline)
        {
            while (index < inputEnd && input[index] != (byte)'\n')
            {
                index++;
            }
            if (index == inputEnd)
            {
                if (foundStart)
                {
                    outputLength = index - startIndex;
                }
                return input;
            }
            midline = false;
        }
        if (!foundStart)
        {
            do
            {
                int lineStart = index;
                while (index < inputEnd && input[index] != (byte)'\n')
                {
                    index++;
                }
                if (index == inputEnd)
                {
                    if (IsPartialMarker(input, lineStart, index, startMarker))
                    {
                        SaveRemainingInput(input, lineStart, index - lineStart);
                    }
                    else
                    {
                        midline = true;
                    }
                    return input;
                }
                index++;
                if (IsMarkerLine(input, lineStart, startMarker))
                {
                    // Output begins at the start-marker line itself.
                    outputLength = index - lineStart;
                    outputIndex = lineStart;
                    foundStart = true;
                    break;
                }
            } while (index < inputEnd);
            if (index == inputEnd)
            {
                return input;
            }
        }
        do
        {
            int lineStart = index;
            while (index < inputEnd && input[index] != (byte)'\n')
            {
                index++;
            }
            // With flush set no more data will follow, so an unterminated tail is emitted rather
            // than held back.
            if (index == inputEnd)
            {
                if (!flush)
                {
                    if (IsPartialMarker(input, lineStart, index, endMarker))
                    {
                        SaveRemainingInput(input, lineStart, index - lineStart);
                        outputLength = lineStart - outputIndex;
                    }
                    else
                    {
                        outputLength = index - outputIndex;
                        midline = true;
                    }
                    return input;
                }
                outputLength = index - outputIndex;
                return input;
            }
            index++;
            // The end-marker line is emitted as well, since index is already past its LF; complete
            // then makes every later call produce nothing.
            if (IsMarkerLine(input, lineStart, endMarker))
            {
                complete = true;
                break;
            }
        } while (index < inputEnd);
        outputLength = index - outputIndex;
        return input;
    }

    public override void Reset()
    {
        foundStart = false;
        complete = false;
        midline = false;
        base.Reset();
    }
}
