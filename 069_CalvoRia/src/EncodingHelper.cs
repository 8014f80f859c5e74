using System;
using System.Collections.Generic;
using System.Text;

using MimeKit;
using MimeKit.Utils;

static partial class EncodingHelper
{
	static readonly Dictionary<string, int> codepages;

	/// <summary>
	/// An encoding that uses the same rules as Latin1, except encoding is not permitted
	/// for codepoints outside U+0000 to U+00FF. Encoding characters in that range will result
	/// in an exception.
	/// </summary>
	/// <remarks>
	/// <para>Use this encoding if you want to protect yourself from inserting unknown encoding byte
	/// sequences while outputting Latin1, since encoding is limited to valid Latin1 codepoints
	/// in the range between U+0000 to U+00FF.</para>
	/// </remarks>
	public static readonly Encoding Latin1Encoding;

	/// <summary>
	/// A UTF-8 encoding that throws an exception on invalid input.
	/// </summary>
	public static readonly Encoding Utf8Encoding;

	/// <summary>
	/// Initializes the <see cref="EncodingHelper"/> class.
	/// </summary>
	/// <remarks>
	/// Initialize the supported character encodings.
	/// </remarks>
	static EncodingHelper ()
	{
		// 28591 is tried first. If this runtime lacks it, 1252 stands in, still with throwing
		// fallbacks, so Latin1Encoding is set whenever either code page exists.
		try {
			Latin1Encoding = Encoding.GetEncoding (28591, new EncoderExceptionFallback (), new DecoderExceptionFallback ());
		} catch (NotSupportedException) {
			Latin1Encoding = Encoding.GetEncoding (1252, new EncoderExceptionFallback (), new DecoderExceptionFallback ());
		}

		// Exception fallbacks make both encodings throw on bytes or chars they cannot map, rather
		// than substituting.
		Utf8Encoding = Encoding.GetEncoding (65001, new EncoderExceptionFallback (), new DecoderExceptionFallback ());

		// Lookups ignore case, so "UTF-8" and "utf-8" are one key. Each name may be added only
		// once across all the calls below, because Dictionary.Add throws on a duplicate and that
		// would fail the type initializer.
		codepages = new Dictionary<string, int> (MimeUtils.OrdinalIgnoreCase);

		// UTF-8
		AddCodepage (codepages, 65001, -1, new string[] { "utf-8", "utf8" });
		AddCodepage (codepages, 20127, -1, new string[] { StringResolver.ya (-523405229) });
		AddCodepage (codepages, 28591, -1, new string[] { "iso-8859-1", "latin1" });
		AddCodepage (codepages, 10000, -1, new string[] { StringResolver.ya (-523403372) });
		AddCodepage (codepages, 10079, -1, new string[] { StringResolver.ya (-523403356) });
		AddCodepage (codepages, 51949, -1, new string[] {
			StringResolver.ya (-523403342), StringResolver.ya (-523403313), StringResolver.ya (-523403301),
			StringResolver.ya (-523403273), StringResolver.ya (-523403514), StringResolver.ya (-523403511),
			StringResolver.ya (-523403482), StringResolver.ya (-523403470), StringResolver.ya (-523403442),
			"ks_c_5601-1987"
		});

		// Chinese (Traditional)
		AddCodepage (codepages, 950, -1, new string[] { "big5", "csbig5", "big-5", "bigfive", "big-five" });

		// Chinese (Simplified)
		int gb2312 = AddCodepage (codepages, 936, -1, new string[] {
			StringResolver.ya (-523403594), StringResolver.ya (-523403589), StringResolver.ya (-523403575),
			StringResolver.ya (-523403560), StringResolver.ya (-523403544)
		});
		// 51936 and 52936 reuse whatever 936 resolved to, so if 936 is unavailable too, their
		// names map to -1.
		AddCodepage (codepages, 51936, gb2312, new string[] {
			StringResolver.ya (-523403772), StringResolver.ya (-523403767), StringResolver.ya (-523403747),
			StringResolver.ya (-523403743)
		});
		AddCodepage (codepages, 52936, gb2312, new string[] { StringResolver.ya (-523403733), StringResolver.ya (-523403708) });

		// GB18030
		AddCodepage (codepages, 54936, -1, new string[] { "gb18030", "cp54936" });

		// EUC
		AddCodepage (codepages, 51932, -1, new string[] {
			StringResolver.ya (-523403670), StringResolver.ya (-523403656), StringResolver.ya (-523403891),
			StringResolver.ya (-523403886)
		});

		// Shift-JIS
		AddCodepage (codepages, 932, -1, new string[] { "csShiftJIS", "shift_jis", "shift-jis", "ms_kanji" });

		// Japanese - misc
		AddCodepage (codepages, 50220, -1, new string[] { "iso-2022-jp" });
	}

	/// <summary>
	/// Any exception, not just NotSupportedException, counts as unavailable.
	/// </summary>
	static bool TryGetEncoding (int codepage)
	{
		try {
			Encoding.GetEncoding (codepage);
			return true;
		} catch {
			return false;
		}
	}

	/// <summary>
	/// Maps every name to codepage when the runtime provides it, otherwise to the value in aliases,
	/// where -1 means unsupported. Returns the stored value so a later call can reuse it as its own
	/// fallback.
	/// </summary>
	static int AddCodepage (Dictionary<string, int> used, int codepage, int aliases, string[] names)
	{
		int cp = TryGetEncoding (codepage) ? codepage : aliases;

		for (int i = 0; i < names.Length; i++)
			used.Add (names[i], cp);

		return cp;
	}

	/// <summary>
	/// Gets the name that should be used for the specified encoding.
	/// </summary>
	/// <remarks>
	/// Gets the lowercase web name of the encoding, with a fixed name for some Japanese and Korean code pages.
	/// </remarks>
	/// <returns>The encoding name.</returns>
	/// <param name="encoding">The encoding.</param>
	/// <exception cref="System.ArgumentNullException">
	/// The <paramref name="encoding"/> is <c>null</c>.
	/// </exception>
	public static string GetWebName (Encoding encoding)
	{
		if (encoding == null)
			throw new ArgumentNullException (nameof (encoding));

		// These code pages get a fixed name instead of their WebName; every other encoding's
		// WebName is lowercased with the invariant culture.
		switch (encoding.CodePage) {
		case 932:
			return "iso-2022-jp";
		case 949:
			return "ks_c_5601-1987";
		case 50220:
			return "iso-2022-jp";
		case 50221:
			return "iso-2022-jp";
		case 50225:
			return "ks_c_5601-1987";
		default:
			return encoding.WebName.ToLowerInvariant ();
		}
	}

	/// <summary>
	/// Returns the canonical lowercase name, or the input unchanged when the charset is unknown. A
	/// null charset still throws ArgumentNullException from GetCodePage, since only
	/// NotSupportedException is caught.
	/// </summary>
	public static string NormalizeCharset (string charset)
	{
		try {
			return GetWebName (GetEncodingByName (charset));
		} catch (NotSupportedException) {
			return charset;
		}
	}

	/// <summary>
	/// Parses "&lt;number&gt;[-_]&lt;suffix&gt;". 10646 gives 1201 whatever follows. "2022-jp"
	/// gives 50220 and "2022-kr" gives 50225. "8859-N" accepts N of 1–9 or 13–15 and gives 28590 +
	/// N, so "8859-15" is 28605. Anything else, or fewer than five characters, gives -1.
	/// </summary>
	static int ParseKoi8 (string name)
	{
		int value;

		if (name.Length < 5)
			return -1;

		int hyphen = name.IndexOfAny (new[] { '-', '_' });
		// Without a separator the whole string is the number, and the suffix check below then
		// fails unless the number was 10646.
		if (hyphen == -1)
			hyphen = name.Length;

		if (!int.TryParse (name.Substring (0, hyphen), out value))
			return -1;

		if (value == 10646)
			return 1201;

		// At least one character must follow the separator.
		if (hyphen + 2 > name.Length)
			return -1;

		var format = name.Substring (hyphen + 1);

		switch (value) {
		case 2022:
			switch (format.ToLowerInvariant ()) {
			case "jp": return 50220;
			case "kr": return 50225;
			default: return -1;
			}
		case 8859:
			if (!int.TryParse (format, out value))
				return -1;

			if (value <= 0 || (value > 9 && value < 13) || value > 15)
				return -1;

			return 28590 + value;
		default:
			return -1;
		}
	}

	/// <summary>
	/// Returns -1 when no prefix matches or the digits do not parse.
	/// </summary>
	internal static int ParseCodePageNumber (string name)
	{
		int codepage;

		if (name.StartsWith (StringResolver.ya (-523404014), StringComparison.OrdinalIgnoreCase)) {
			int i = 7;

			if (i == name.Length)
				return -1;

			// A separator that ends the name is rejected here instead of being left to
			// int.TryParse.
			if (name[i] == '-' || name[i] == '_') {
				if (i + 1 == name.Length)
					return -1;

				i++;
			}

			// Only a lowercase "cp" is skipped, and only when at least one character follows it.
			if (i + 2 < name.Length && name[i] == 'c' && name[i + 1] == 'p')
				i += 2;

			if (int.TryParse (name.Substring (i), out codepage))
				return codepage;
		} else if (name.StartsWith (StringResolver.ya (-523404000), StringComparison.OrdinalIgnoreCase)) {
			int i = 3;

			if (i == name.Length)
				return -1;

			if (name[i] == '-' || name[i] == '_')
				i++;

			if (int.TryParse (name.Substring (i), out codepage))
				return codepage;
		} else if (name.StartsWith (StringResolver.ya (-523403990), StringComparison.OrdinalIgnoreCase)) {
			int i = 3;

			if (i == name.Length)
				return -1;

			if (name[i] == '-' || name[i] == '_')
				i++;

			if ((codepage = ParseKoi8 (name.Substring (i))) != -1)
				return codepage;
		} else if (name.StartsWith (StringResolver.ya (-523403972), StringComparison.OrdinalIgnoreCase)) {
			int i = 2;

			if (i == name.Length)
				return -1;

			if (name[i] == '-' || name[i] == '_')
				i++;

			if (int.TryParse (name.Substring (i), out codepage))
				return codepage;
		} else if (name.Equals ("latin1", StringComparison.OrdinalIgnoreCase)) {
			return 28591;
		}

		return -1;
	}

	/// <summary>
	/// Resolution order is cached name, then numeric parse, then Encoding.GetEncoding by name. The
	/// result, including -1 for an unknown name, is stored under the given name, so a failing name
	/// is not retried. The encoding's WebName is also added as a key when absent.
	/// </summary>
	public static int GetCodePage (string name)
	{
		if (name == null)
			throw new ArgumentNullException (nameof (name));

		int codepage;

		// Lookups write to the dictionary, so every access has to hold this lock.
		lock (codepages) {
			if (!codepages.TryGetValue (name, out codepage)) {
				if ((codepage = ParseCodePageNumber (name)) == -1) {
					try {
						var encoding = Encoding.GetEncoding (name);
						codepage = encoding.CodePage;
						if (!codepages.ContainsKey (encoding.WebName))
							codepages[encoding.WebName] = codepage;
					} catch {
						codepage = -1;
					}
				} else {
					try {
						// A number that parsed but has no encoding on this runtime becomes -1.
						var encoding = Encoding.GetEncoding (codepage);
						if (!codepages.ContainsKey (encoding.WebName))
							codepages[encoding.WebName] = codepage;
					} catch {
						codepage = -1;
					}
				}

				if (!codepages.ContainsKey (name))
					codepages[name] = codepage;
			}
		}

		return codepage;
	}

	public static Encoding GetEncodingWithReplacement (string name, string replacement)
	{
		if (name == null)
			throw new ArgumentNullException (nameof (name));

		if (replacement == null)
			throw new ArgumentNullException (nameof (replacement));

		int codepage = GetCodePage (name);

		if (codepage == -1)
			throw new NotSupportedException (string.Format ("The \"{0}\" encoding is not supported.", name));

		var encoder = new EncoderReplacementFallback (replacement);
		var decoder = new DecoderReplacementFallback (replacement);

		return Encoding.GetEncoding (codepage, encoder, decoder);
	}

	/// <summary>
	/// Every failure, including a code page number that cannot be created, surfaces as
	/// NotSupportedException, which NormalizeCharset relies on.
	/// </summary>
	public static Encoding GetEncodingByName (string name)
	{
		int codepage;

		if ((codepage = GetCodePage (name)) == -1)
			throw new NotSupportedException (string.Format ("The \"{0}\" encoding is not supported.", name));

		try {
			return Encoding.GetEncoding (codepage);
		} catch (Exception ex) {
			throw new NotSupportedException (string.Format ("The \"{0}\" encoding is not supported.", name), ex);
		}
	}

	/// <summary>
	/// Gets the <see cref="System.Text.Encoding"/> for the specified codepage with the specified replacement string for illegal byte sequences.
	/// </summary>
	/// <remarks>
	/// Gets the <see cref="System.Text.Encoding"/> for the specified codepage with the specified replacement string for illegal byte sequences.
	/// </remarks>
	/// <returns>The <see cref="System.Text.Encoding"/>.</returns>
	/// <param name="codepage">The codepage.</param>
	/// <param name="replacement">The replacement.</param>
	/// <exception cref="System.ArgumentNullException">
	/// The <paramref name="replacement"/> is <c>null</c>.
	/// </exception>
	public static Encoding GetEncodingWithReplacement (int codepage, string replacement)
	{
		if (replacement == null)
			throw new ArgumentNullException (nameof (replacement));

		var encoder = new EncoderReplacementFallback (replacement);
		var decoder = new DecoderReplacementFallback (replacement);

		return Encoding.GetEncoding (codepage, encoder, decoder);
	}

	/// <summary>
	/// Gets the <see cref="System.Text.Encoding"/> for the specified codepage.
	/// </summary>
	/// <remarks>
	/// Gets the <see cref="System.Text.Encoding"/> for the specified codepage.
	/// </remarks>
	/// <returns>The <see cref="System.Text.Encoding"/>.</returns>
	/// <param name="codepage">The codepage.</param>
	public static Encoding GetEncodingByCodePage (int codepage)
	{
		return Encoding.GetEncoding (codepage);
	}

	/// <summary>
	/// Candidates run in the order UTF-8, the configured charset, Latin1. Because the comparison is
	/// strict, a tie keeps the earlier candidate, and a candidate with a count of zero ends the
	/// search.
	/// </summary>
	internal static char[] DecodeBestFit (ParserOptions options, byte[] text, int startIndex, int length, out int charCount)
	{
		var fallback = new CountingDecoderFallback ();
		var charsetEncoding = options.CharsetEncoding;
		int[] codepagesToTry;
		int bestCount = int.MaxValue;
		int bestCharCount = 0;
		int bestCodepage = -1;
		char[] converted;
		Decoder d;

		// The configured charset is tried only when it differs from both fixed candidates, so no
		// code page is decoded twice.
		if (charsetEncoding != null && charsetEncoding.CodePage != 65001 && charsetEncoding.CodePage != 28591)
			codepagesToTry = new int[] { 65001, charsetEncoding.CodePage, 28591 };
		else
			codepagesToTry = new int[] { 65001, 28591 };

		for (int i = 0; i < codepagesToTry.Length; i++) {
			d = Encoding.GetEncoding (codepagesToTry[i], new EncoderReplacementFallback (" "), fallback).GetDecoder ();

			// Flushing makes an incomplete trailing sequence go through the fallback as well.
			int n = d.GetCharCount (text, startIndex, length, true);

			if (fallback.InvalidCount () < bestCount) {
				// save this as the best candidate so far since it had the fewest replacement chars...
				bestCount = fallback.InvalidCount ();
				bestCharCount = n;
				bestCodepage = codepagesToTry[i];

				if (bestCount == 0)
					break;
			}

			fallback.Reset ();
		}

		// Second pass with a plain " " replacement. Each invalid sequence yields one space in both
		// passes, so bestCharCount is the exact array size needed.
		d = GetEncodingWithReplacement (bestCodepage, " ").GetDecoder ();
		converted = new char[bestCharCount];

		charCount = d.GetChars (text, startIndex, length, converted, 0, true);

		return converted;
	}

	/// <summary>
	/// Convert the specified buffer into a Unicode string.
	/// </summary>
	/// <remarks>
	/// <para>This method is particularly useful for converting such things as display names
	/// and atoms, which are supposed to be 7bit US-ASCII, but are actually using some other
	/// encoding such as Latin1, KOI-8, etc.</para>
	/// <para>This method has fairly similar method signature to the <see cref="Encoding.GetString (byte[],int,int)"/>
	/// method except that it makes a best effort at detecting the encoding of the text before
	/// decoding it.</para>
	/// </remarks>
	/// <returns>The decoded string.</returns>
	/// <param name="options">The parser options to use.</param>
	/// <param name="text">The text buffer.</param>
	/// <param name="startIndex">The index of the start of the text buffer.</param>
	/// <param name="length">The length of the text to decode.</param>
	/// <exception cref="System.ArgumentNullException">
	/// <para><paramref name="options"/> is <c>null</c>.</para>
	/// <para>-or-</para>
	/// <para><paramref name="text"/> is <c>null</c>.</para>
	/// </exception>
	/// <exception cref="System.ArgumentOutOfRangeException">
	/// <para><paramref name="startIndex"/> is not within the range of the <paramref name="text"/> buffer.</para>
	/// <para>-or-</para>
	/// <para><paramref name="length"/> is not within the range of the <paramref name="text"/> buffer.</para>
	/// </exception>
	public static string DecodeToString (ParserOptions options, byte[] text, int startIndex, int length)
	{
		if (options == null)
			throw new ArgumentNullException (nameof (options));

		if (text == null)
			throw new ArgumentNullException (nameof (text));

		// startIndex may equal text.Length when length is 0, which yields an empty string.
		if (startIndex < 0 || startIndex > text.Length)
			throw new ArgumentOutOfRangeException (nameof (startIndex));

		if (length < 0 || length > (text.Length - startIndex))
			throw new ArgumentOutOfRangeException (nameof (length));

		int converted;

		return new string (DecodeBestFit (options, text, startIndex, length, out converted), 0, converted);
	}

	/// <summary>
	/// Sizes the buffer with a counting pass, then decodes into it; charCount is the number of
	/// chars actually written.
	/// </summary>
	internal static char[] DecodeChars (Encoding charset, byte[] text, int startIndex, int length, out int charCount)
	{
		var decoder = charset.GetDecoder ();
		char[] converted;

		converted = new char[decoder.GetCharCount (text, startIndex, length, true)];
		charCount = decoder.GetChars (text, startIndex, length, converted, 0, true);

		return converted;
	}

	/// <summary>
	/// A codepage of -1, or one the runtime cannot create, falls back to best-fit detection instead
	/// of throwing.
	/// </summary>
	internal static char[] DecodeWithCodePage (ParserOptions options, int codepage, byte[] text, int startIndex, int length, out int charCount)
	{
		Encoding charset = null;

		if (codepage != -1) {
			try {
				charset = GetEncodingByCodePage (codepage);
			} catch (NotSupportedException) {
			} catch (ArgumentException) {
			}
		}

		if (charset == null)
			return DecodeBestFit (options, text, startIndex, length, out charCount);

		return DecodeChars (charset, text, startIndex, length, out charCount);
	}

	/// <summary>
	/// Convert the specified buffer into a Unicode string using the specified charset.
	/// </summary>
	/// <remarks>
	/// Convert the specified buffer into a Unicode string using the specified charset.
	/// </remarks>
	/// <returns>The decoded string.</returns>
	/// <param name="charset">The charset encoding to use.</param>
	/// <param name="text">The text to decode.</param>
	/// <param name="startIndex">The index of the start of the text.</param>
	/// <param name="length">The length of the text to decode.</param>
	/// <exception cref="System.ArgumentNullException">
	/// <para><paramref name="charset"/> is <c>null</c>.</para>
	/// <para>-or-</para>
	/// <para><paramref name="text"/> is <c>null</c>.</para>
	/// </exception>
	/// <exception cref="System.ArgumentOutOfRangeException">
	/// <para><paramref name="startIndex"/> is not within the range of the <paramref name="text"/> buffer.</para>
	/// <para>-or-</para>
	/// <para><paramref name="length"/> is not within the range of the <paramref name="text"/> buffer.</para>
	/// </exception>
	public static string DecodeToString (Encoding charset, byte[] text, int startIndex, int length)
	{
		if (charset == null)
			throw new ArgumentNullException (nameof (charset));

		if (text == null)
			throw new ArgumentNullException (nameof (text));

		if (startIndex < 0 || startIndex > text.Length)
			throw new ArgumentOutOfRangeException (nameof (startIndex));

		if (length < 0 || length > (text.Length - startIndex))
			throw new ArgumentOutOfRangeException (nameof (length));

		int count;

		return new string (DecodeChars (charset, text, startIndex, length, out count), 0, count);
	}

	sealed partial class CountingDecoderFallback : DecoderFallback
	{
		int invalidCount;

		public CountingDecoderFallback ()
		{
			Reset ();
		}

		public override DecoderFallbackBuffer CreateFallbackBuffer ()
		{
			return new CountingFallbackBuffer (this);
		}

		public override int MaxCharCount {
			get { return 1; }
		}

		/// <summary>
		/// Replaces each invalid byte sequence with one space and updates the owning fallback
		/// through InvalidCount on every Fallback call. MaxCharCount of 1 must stay in step with that single
		/// character.
		/// </summary>
		internal sealed class CountingFallbackBuffer : DecoderFallbackBuffer
		{
			readonly CountingDecoderFallback fallback;
			bool fallingBack;
			int charIndex;

			public CountingFallbackBuffer (CountingDecoderFallback fallback)
			{
				this.fallback = fallback;
			}

			/// <summary>
			/// Always returns true so the decoder carries on past invalid input.
			/// </summary>
			public override bool Fallback (byte[] buffer, int index)
			{
				fallback.InvalidCount (fallback.InvalidCount () + 1);
				fallingBack = true;
				charIndex = 0;
				return true;
			}

			public override char GetNextChar ()
			{
				// '\0' tells the decoder that no fallback characters remain.
				if (!fallingBack)
					return '\0';

				if (charIndex == 1)
					return '\0';

				return " "[charIndex++];
			}

			public override bool MovePrevious ()
			{
				if (charIndex == 0)
					return false;

				charIndex--;

				return true;
			}

			public override int Remaining {
				// One character is pending right after Fallback, and none once it has been read.
				get { return fallingBack ? 1 - charIndex : 0; }
			}

			public override void Reset ()
			{
				fallingBack = false;
				charIndex = 0;

				base.Reset ();
			}
		}
	}
}
