namespace DiskTools {
    using System;
    using System.IO;
    using System.Text;
    using Buffers;

    /// <summary>
    /// A run of encoded text: Length bytes at Data, without the terminator. The encoding codes are
    /// 0 Shift_JIS, 1 EUC-JP, 2 UTF-8, 3 UTF-16BE, 4 UTF-16LE, 5 UTF-32BE and 6 UTF-32LE.
    /// </summary>
    public struct TextSpan {
        /// <summary>The encoding of the helpers' overloads that take no code: UTF-8.</summary>
        public static uint DefaultEncoding = 2;
        /// <summary>The encoding in which file paths reach the file helpers: UTF-8.</summary>
        public static uint FileNameEncoding = 2;
        /// <summary>0 is the Windows path style (backslash, drive letters); any other value Unix.</summary>
        public static uint PathStyle = 0;

        public BytePtr Data;
        public uint Length;

        /// <summary>
        /// Encodes s in the encoding code into a new buffer that also holds a terminator.
        /// </summary>
        public TextSpan(string s, uint code) {
            byte[] text = EncodingTables.Encodings[code].GetBytes(s);
            byte[] bytes = new byte[text.Length + EncodingTables.TerminatorSizes[code]];
            Array.Copy(text, bytes, text.Length);
            Data = new BytePtr(new ByteArrayBuffer(bytes), 0);
            Length = (uint)text.Length;
        }

        /// <summary>
        /// Decodes the Length bytes at Data from the encoding code.
        /// </summary>
        public string ToText(uint code) {
            MemoryStream bytes = new MemoryStream();
            Data.WriteTo(bytes, (int)Length);
            return EncodingTables.Encodings[code].GetString(bytes.ToArray());
        }
    }

    /// <summary>
    /// An output buffer: Length bytes used of Capacity at Buffer.
    /// </summary>
    public struct TextBuilder {
        public MutableBytePtr Buffer;
        public uint Length;
        public uint Capacity;
    }

    public delegate byte CharCheckFunc(BytePtr p, uint size, ref uint charLength);
    public delegate uint CharLengthFunc(BytePtr p);
    public delegate int CharCompareFunc(BytePtr a, uint lengthA, BytePtr b, uint lengthB, byte ignoreCase);
    public delegate byte DigitParseFunc(BytePtr p, uint length, ref uint digit);
    public delegate byte CharTestFunc(BytePtr p, uint length);

    /// <summary>
    /// The per-encoding tables of the text helpers, each indexed by the encoding code 0 to 6.
    /// </summary>
    internal static class EncodingTables {
        public static readonly Encoding[] Encodings = {
            DiskHelper.GetEncoding("shift_jis"),
            DiskHelper.GetEncoding("euc-jp"),
            DiskHelper.GetEncoding("utf-8"),
            new UnicodeEncoding(true, false, true),
            new UnicodeEncoding(false, false, true),
            new UTF32Encoding(true, false, true),
            new UTF32Encoding(false, false, true),
        };
        public static readonly int[] TerminatorSizes = { 1, 1, 1, 2, 2, 4, 4 };

        public static CharCheckFunc[] CharCheckers = {
            DiskHelper.CheckSjisChar, DiskHelper.CheckEucChar, DiskHelper.CheckUtf8Char,
            DiskHelper.CheckUtf16BeChar, DiskHelper.CheckUtf16LeChar, DiskHelper.CheckUtf32BeChar, DiskHelper.CheckUtf32LeChar,
        };
        public static CharLengthFunc[] CharLengths = {
            DiskHelper.GetSjisCharSize, DiskHelper.GetEucCharSize, DiskHelper.GetUtf8CharSize,
            DiskHelper.GetUtf16BeCharSize, DiskHelper.GetUtf16LeCharSize, DiskHelper.GetUtf32BeCharSize, DiskHelper.GetUtf32LeCharSize,
        };
        public static CharCompareFunc[] CharComparers = {
            DiskHelper.CompareAsciiChar, DiskHelper.CompareAsciiChar, DiskHelper.CompareAsciiChar,
            DiskHelper.CompareUtf16BeChar, DiskHelper.CompareUtf16LeChar, DiskHelper.CompareUtf32BeChar, DiskHelper.CompareUtf32LeChar,
        };
        public static DigitParseFunc[] DigitParsers = {
            DiskHelper.ParseDigitSjis, DiskHelper.ParseDigitEuc, DiskHelper.ParseDigitUtf8,
            DiskHelper.ParseDigitUtf16Be, DiskHelper.ParseDigitUtf16Le, DiskHelper.ParseDigitUtf32Be, DiskHelper.ParseDigitUtf32Le,
        };
        public static CharTestFunc[] AlphaTests = {
            DiskHelper.IsAlphaSjis, DiskHelper.IsAlphaEuc, DiskHelper.IsAlphaUtf8,
            DiskHelper.IsAlphaUtf16Be, DiskHelper.IsAlphaUtf16Le, DiskHelper.IsAlphaUtf32Be, DiskHelper.IsAlphaUtf32Le,
        };

        public static BytePtr[] Terminators = Chars("");
        public static BytePtr[] Backslashes = Chars("\\");
        public static BytePtr[] Slashes = Chars("/");
        public static BytePtr[] AuxChars = Chars(".");

        public static TextSpan[] DelimiterSets = Texts("\r\n");
        public static TextSpan[] Delimiters = Texts("\r");
        public static TextSpan[] SecondaryDelimiters = Texts("\n");
        public static TextSpan[] WhitespaceSets = Texts(" \t\r\n");
        public static TextSpan[] ReservedTexts1 = Texts(".");
        public static TextSpan[] ParentDirTexts = Texts("..");
        public static TextSpan[] ReservedTexts2 = Texts("...");
        public static TextSpan[] DriveColons = Texts(":");
        public static TextSpan[] BackslashTexts = Texts("\\");
        public static TextSpan[] SlashTexts = Texts("/");
        public static TextSpan[] InvalidWindowsChars = Texts("<>:\"|?*");
        public static TextSpan[] InvalidUnixChars = Texts("\0");
        public static TextSpan[] InvalidWindowsSequences = Texts("\\\\");
        public static TextSpan[] InvalidUnixSequences = Texts("//");
        public static TextSpan[] PlusSigns = Texts("+");
        public static TextSpan[] MinusSigns = Texts("-");

        // The byte-order marks of the UTF-16 and UTF-32 codes; the other codes have none.
        public static TextSpan Lead3 = Bom(3);
        public static TextSpan Lead4 = Bom(4);
        public static TextSpan Lead5 = Bom(5);
        public static TextSpan Lead6 = Bom(6);
        public static TextSpan DefaultLead = new TextSpan("", 2);
        public static TextSpan Trail3 = new TextSpan("", 3);
        public static TextSpan Trail4 = new TextSpan("", 4);
        public static TextSpan Trail5 = new TextSpan("", 5);
        public static TextSpan Trail6 = new TextSpan("", 6);
        public static TextSpan DefaultTrail = new TextSpan("", 2);

        private static TextSpan[] Texts(string s) {
            TextSpan[] texts = new TextSpan[7];
            for (uint code = 0; code < 7; code++) {
                texts[code] = new TextSpan(s, code);
            }
            return texts;
        }

        private static BytePtr[] Chars(string s) {
            BytePtr[] chars = new BytePtr[7];
            for (uint code = 0; code < 7; code++) {
                chars[code] = new TextSpan(s, code).Data;
            }
            return chars;
        }

        private static TextSpan Bom(uint code) {
            TextSpan bom = new TextSpan("\uFEFF", code);
            return bom;
        }
    }
}
