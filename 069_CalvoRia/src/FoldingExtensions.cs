/*
 * Appends header-style text to a StringBuilder, breaking lines so that they stay within the
 * options' maximum length where possible.
 */
using System.Text;
using MimeKit;

internal static class FoldingExtensions
{
    /// <summary>
    /// If the builder ends in whitespace, the newline goes before that character so it starts the
    /// next line; otherwise a newline and a tab are appended. An empty builder is left as it is.
    /// </summary>
    public static StringBuilder AppendFoldingWhitespace(this StringBuilder builder, FormatOptions options)
    {
        if (builder.Length == 0)
        {
            return builder;
        }
        if (char.IsWhiteSpace(builder[builder.Length - 1]))
        {
            builder.Insert(builder.Length - 1, options.GetNewLine());
        }
        else
        {
            builder.Append(options.GetNewLine());
            builder.Append('\t');
        }
        return builder;
    }

    /// <summary>
    /// Splits text into words at whitespace, and a quoted string with backslash escapes counts as
    /// one word. Each run of whitespace becomes one space, and trailing whitespace is dropped.
    /// </summary>
    public static StringBuilder AppendFoldedText(this StringBuilder builder, FormatOptions options, string text, ref int lineLength)
    {
        int index = 0;
        while (index < text.Length)
        {
            int end = index;
            if (text[index] == '"')
            {
                end++;
                while (end < text.Length && text[end] != '"')
                {
                    if (text[end] == '\\')
                    {
                        end++;
                        if (end < text.Length)
                        {
                            end++;
                        }
                    }
                    else
                    {
                        end++;
                    }
                }
                if (end < text.Length)
                {
                    end++;
                }
            }
            else
            {
                while (end < text.Length && !char.IsWhiteSpace(text[end]))
                {
                    end++;
                }
            }
            int wordLength = end - index;
            // Folds only when the line already holds more than one character, so a word longer
            // than the limit is placed whole on its own line. Example: with limit 78, lineLength
            // 70 and a 10-character word, the line folds and lineLength becomes 11.
            if (lineLength > 1 && lineLength + wordLength > options.MaxLineLength)
            {
                AppendFoldingWhitespace(builder, options);
                lineLength = 1;
            }
            builder.Append(text, index, wordLength);
            lineLength += wordLength;
            index = end;
            while (index < text.Length && char.IsWhiteSpace(text[index]))
            {
                index++;
            }
            if (index < text.Length && index > end)
            {
                builder.Append(' ');
                lineLength++;
            }
        }
        return builder;
    }
}
