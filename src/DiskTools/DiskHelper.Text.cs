namespace DiskTools {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Buffers;

    /// <summary>
    /// The pointer, character and conversion helpers that the rest of DiskHelper calls.
    /// </summary>
    internal partial class DiskHelper {
        public static string ToPathString(BytePtr path) {
            TextSpan p = default(TextSpan);
            InitText(ref p, path, TextSpan.FileNameEncoding);
            String s = p.ToText(TextSpan.FileNameEncoding);
            return s;
        }

        /// <summary>
        /// Bit bitIndex of an allocation bitmap: byte bitIndex / 8, lowest bit first.
        /// </summary>
        public static byte IsBitSet(uint bitIndex, BytePtr bitmap) {
            byte b = bitmap.Source.ReadByte(bitmap.Offset + (int)(bitIndex / 8));
            byte ret = (0 != (b & (1 << (int)(bitIndex % 8)))) ? (byte)1 : (byte)0;
            return ret;
        }

        public static byte IsZeroFilled(BytePtr p, uint len) {
            for (uint i = 0; i < len; i++) {
                if (0 != p.Source.ReadByte(p.Offset + (int)i)) {
                    return 0;
                }
            }
            return 1;
        }

        public static ushort ReadUInt16Raw(BytePtr p) {
            ushort x = p.Source.ReadUInt16(p.Offset);
            return x;
        }

        public static uint ReadUInt32Raw(BytePtr p) {
            uint x = p.Source.ReadUInt32(p.Offset);
            return x;
        }

        public static ulong ReadUInt64Raw(BytePtr p) {
            ulong x = p.Source.ReadUInt64(p.Offset);
            return x;
        }

        public static void WriteUInt16Raw(ushort val, MutableBytePtr p) {
            p.Sink.WriteUInt16(p.Offset, val);
        }

        public static void WriteUInt32Raw(uint val, MutableBytePtr p) {
            p.Sink.WriteUInt32(p.Offset, val);
        }

        public static void WriteUInt64Raw(ulong val, MutableBytePtr p) {
            p.Sink.WriteUInt64(p.Offset, val);
        }

        /// <summary>
        /// Copies size bytes from cmap into n.
        /// </summary>
        public static void ProcessSpanCore(ULongSpan cmap, MutableULongSpan n, uint size) {
            MutableULongSpan.CopyFrom(ref cmap, ref n, (int)size);
        }

        public static void ProcessSpanCore(UIntSpan cmap, MutableUIntSpan n, uint size) {
            MutableUIntSpan.CopyFrom(ref cmap, ref n, (int)size);
        }

        public static void ProcessSpanCore(UShortSpan cmap, MutableUShortSpan n, uint size) {
            MutableUShortSpan.CopyFrom(ref cmap, ref n, (int)size);
        }

        private static uint ByteAt(BytePtr p, uint i) {
            uint b = p.Source.ReadByte(p.Offset + (int)i);
            return b;
        }

        /// <summary>
        /// Shift_JIS: a lead byte 0x81-0x9F or 0xE0-0xFC takes a trail byte 0x40-0x7E or 0x80-0xFC;
        /// ASCII and the half-width katakana 0xA1-0xDF stand alone.
        /// </summary>
        public static byte CheckSjisChar(BytePtr ap, uint size, ref uint pc) {
            if (size < 1) {
                return 0;
            }
            uint b = ByteAt(ap, 0);
            if (b < 0x80 || (0xA1 <= b && b <= 0xDF)) {
                pc = 1;
                return 1;
            }
            if (2 != GetSjisCharSize(ap) || size < 2) {
                return 0;
            }
            uint t = ByteAt(ap, 1);
            if (t < 0x40 || t == 0x7F || t > 0xFC) {
                return 0;
            }
            pc = 2;
            return 1;
        }

        /// <summary>
        /// EUC-JP: 0x8E and one byte 0xA1-0xDF, 0x8F and two bytes 0xA1-0xFE, or two bytes
        /// 0xA1-0xFE; ASCII stands alone.
        /// </summary>
        public static byte CheckEucChar(BytePtr ap, uint size, ref uint pc) {
            if (size < 1) {
                return 0;
            }
            uint b = ByteAt(ap, 0);
            if (b < 0x80) {
                pc = 1;
                return 1;
            }
            uint n = GetEucCharSize(ap);
            if (1 == n || size < n) {
                return 0;
            }
            for (uint i = 1; i < n; i++) {
                uint t = ByteAt(ap, i);
                if (t < 0xA1 || t > 0xFE || (0x8E == b && t > 0xDF)) {
                    return 0;
                }
            }
            pc = n;
            return 1;
        }

        /// <summary>
        /// UTF-8: a lead byte and its continuation bytes, with no overlong two-byte form, no
        /// surrogate and nothing past 0x10FFFF.
        /// </summary>
        public static byte CheckUtf8Char(BytePtr ap, uint size, ref uint pc) {
            if (size < 1) {
                return 0;
            }
            uint b = ByteAt(ap, 0);
            uint n = GetUtf8CharSize(ap);
            if (1 == n) {
                if (b >= 0x80) {
                    return 0;
                }
                pc = 1;
                return 1;
            }
            if (size < n || b < 0xC2 || b > 0xF4) {
                return 0;
            }
            uint cp = b & (0xFFu >> (int)(n + 1));
            for (uint i = 1; i < n; i++) {
                uint t = ByteAt(ap, i);
                if (0x80 != (t & 0xC0)) {
                    return 0;
                }
                cp = (cp << 6) | (t & 0x3F);
            }
            if ((3 == n && (cp < 0x800 || (0xD800 <= cp && cp <= 0xDFFF))) || (4 == n && (cp < 0x10000 || cp > 0x10FFFF))) {
                return 0;
            }
            pc = n;
            return 1;
        }

        /// <summary>
        /// A high surrogate needs the low surrogate after it; a lone low surrogate is invalid.
        /// </summary>
        public static byte CheckUtf16Char(BytePtr ap, uint size, ref uint pc, byte isBE) {
            if (size < 2) {
                return 0;
            }
            uint c = ReadUtf16Char(ap, isBE);
            if (0xDC00 <= c && c <= 0xDFFF) {
                return 0;
            }
            if (0xD800 <= c && c <= 0xDBFF) {
                if (size < 4) {
                    return 0;
                }
                uint c2 = ReadUtf16Char(BytePtr.Advance(ref ap, 2), isBE);
                if (c2 < 0xDC00 || c2 > 0xDFFF) {
                    return 0;
                }
                pc = 4;
                return 1;
            }
            pc = 2;
            return 1;
        }

        public static uint GetSjisCharSize(BytePtr ap) {
            uint b = ByteAt(ap, 0);
            uint ret = ((0x81 <= b && b <= 0x9F) || (0xE0 <= b && b <= 0xFC)) ? 2u : 1u;
            return ret;
        }

        public static uint GetEucCharSize(BytePtr ap) {
            uint b = ByteAt(ap, 0);
            uint ret;
            if (0x8F == b) {
                ret = 3;
            } else if (0x8E == b || (0xA1 <= b && b <= 0xFE)) {
                ret = 2;
            } else {
                ret = 1;
            }
            return ret;
        }

        public static uint GetUtf8CharSize(BytePtr ap) {
            uint b = ByteAt(ap, 0);
            uint ret;
            if (0xC0 == (b & 0xE0)) {
                ret = 2;
            } else if (0xE0 == (b & 0xF0)) {
                ret = 3;
            } else if (0xF0 == (b & 0xF8)) {
                ret = 4;
            } else {
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// 2, or 4 for a high surrogate that starts a pair.
        /// </summary>
        public static uint GetUtf16CharSize(BytePtr ap, byte isBE) {
            uint c = ReadUtf16Char(ap, isBE);
            uint ret = (0xD800 <= c && c <= 0xDBFF) ? 4u : 2u;
            return ret;
        }

        /// <summary>
        /// A single byte compares by code point, ASCII letters folded when ignoreCase is set; a
        /// multibyte character compares byte by byte, the shorter first.
        /// </summary>
        public static int CompareAsciiCharCore(BytePtr ap, uint lap, BytePtr ct, uint lct, byte ignoreCase) {
            int ret;
            if (1 == lap && 1 == lct) {
                ret = CompareCodePoints(ReadSingleByteChar(ap), ReadSingleByteChar(ct), ignoreCase);
            } else {
                ret = CompareBytes(ap, lap, ct, lct);
            }
            return ret;
        }

        public static uint ReadSingleByteChar(BytePtr ap) {
            uint ret = ByteAt(ap, 0);
            return ret;
        }

        public static uint ReadUtf16Char(BytePtr ap, byte isBE) {
            uint b0 = ByteAt(ap, 0);
            uint b1 = ByteAt(ap, 1);
            uint ret = (0 != isBE) ? ((b0 << 8) | b1) : ((b1 << 8) | b0);
            return ret;
        }

        public static uint ReadUtf32Char(BytePtr ap, byte isBE) {
            uint ret = 0;
            for (uint i = 0; i < 4; i++) {
                uint b = ByteAt(ap, (0 != isBE) ? i : 3 - i);
                ret = (ret << 8) | b;
            }
            return ret;
        }

        /// <summary>
        /// Raw comparison: the first differing byte decides, then the shorter run sorts first.
        /// </summary>
        public static int CompareBytes(BytePtr a, uint la, BytePtr b, uint lb) {
            uint n = (la < lb) ? la : lb;
            int ret = a.Source.Compare(a.Offset, b.Source, b.Offset, (int)n);
            if (0 == ret && la != lb) {
                ret = (la < lb) ? -1 : 1;
            }
            return ret;
        }

        public static uint FindUnquoted(BytePtr data, uint len, ref TextSpan set, byte polarity, ref TextSpan quote, byte escape, uint code) {
            uint quotePos = 0;
            uint ret = FindUnquoted(data, len, ref set, polarity, ref quote, escape, ref quotePos, code);
            return ret;
        }

        /// <summary>
        /// Finds the first character outside quotes that is in set (polarity 1) or not in set
        /// (polarity 0). Quote characters open and close a quoted run and never match; with escape
        /// set, a doubled quote inside a run stands for itself. quotePos gets the offset of a quote
        /// left open at the end, or 0xFFFFFFFF when the quotes are balanced.
        /// </summary>
        public static uint FindUnquoted(BytePtr data, uint len, ref TextSpan set, byte polarity, ref TextSpan quote, byte escape, ref uint quotePos, uint code) {
            uint idx = 0;
            quotePos = 0xFFFFFFFF;
            while (idx < len) {
                BytePtr p = BytePtr.Advance(ref data, (int)idx);
                uint lp = GetCharSize(p, code);
                if (0 != quote.Length && 0 == CompareChar(p, lp, quote.Data, quote.Length, 0, code)) {
                    if (0xFFFFFFFF == quotePos) {
                        quotePos = idx;
                    } else if (0 != escape && idx + lp < len && 0 == CompareChar(BytePtr.Advance(ref p, (int)lp), lp, quote.Data, quote.Length, 0, code)) {
                        idx += lp;
                    } else {
                        quotePos = 0xFFFFFFFF;
                    }
                } else if (0xFFFFFFFF == quotePos && (0 != IsCharInSet(p, lp, ref set, code)) == (0 != polarity)) {
                    return idx;
                }
                idx += lp;
            }
            return 0xFFFFFFFF;
        }

        /// <summary>
        /// The offset of the last character that is in set (polarity 1) or not in set (polarity
        /// 0), or 0xFFFFFFFF.
        /// </summary>
        public static uint FindLast(ref TextSpan ap, ref TextSpan set, byte polarity, uint code) {
            uint ret = 0xFFFFFFFF;
            uint idx = 0;
            while (idx < ap.Length) {
                BytePtr p = BytePtr.Advance(ref ap.Data, (int)idx);
                uint lp = GetCharSize(p, code);
                if ((0 != IsCharInSet(p, lp, ref set, code)) == (0 != polarity)) {
                    ret = idx;
                }
                idx += lp;
            }
            return ret;
        }

        /// <summary>
        /// Encodes s into the buffer already at dst.Data, followed by a terminator, and sets the
        /// length.
        /// </summary>
        public static void SetTextFromString(ref TextSpan dst, string s, uint code) {
            TextSpan src = new TextSpan(s, code);
            MutableBytePtr p = MutableBytePtr.FromReadOnly(ref dst.Data);
            MutableBytePtr.Copy(ref src.Data, ref p, (int)src.Length + EncodingTables.TerminatorSizes[code]);
            dst.Length = src.Length;
        }

        public static byte ParseDigitByte(BytePtr ap, uint len, ref uint digit) {
            uint b = ByteAt(ap, 0);
            byte ret = ParseDigitCode(b, len, 1, ref digit);
            return ret;
        }

        public static byte ParseDigitUtf8(BytePtr ap, uint len, ref uint digit) {
            byte ret = ParseDigitByte(ap, len, ref digit);
            return ret;
        }

        public static byte ParseDigitUtf16(BytePtr ap, uint len, ref uint digit, byte isBE) {
            byte ret = ParseDigitCode(ReadUtf16Char(ap, isBE), len, 2, ref digit);
            return ret;
        }

        public static byte ParseDigitUtf32(BytePtr ap, uint len, ref uint digit, byte isBE) {
            byte ret = ParseDigitCode(ReadUtf32Char(ap, isBE), len, 4, ref digit);
            return ret;
        }

        private static byte ParseDigitCode(uint c, uint len, uint size, ref uint digit) {
            if (len != size || c < '0' || c > '9') {
                return 0;
            }
            digit = c - '0';
            return 1;
        }

        public static byte IsAlphaByte(BytePtr ap, uint len) {
            byte ret = IsAlphaCode(ByteAt(ap, 0), len, 1);
            return ret;
        }

        public static byte IsAlphaUtf8(BytePtr ap, uint len) {
            byte ret = IsAlphaByte(ap, len);
            return ret;
        }

        public static byte IsAlphaUtf16(BytePtr ap, uint len, byte isBE) {
            byte ret = IsAlphaCode(ReadUtf16Char(ap, isBE), len, 2);
            return ret;
        }

        private static byte IsAlphaCode(uint c, uint len, uint size) {
            byte ret = (len == size && (('A' <= c && c <= 'Z') || ('a' <= c && c <= 'z'))) ? (byte)1 : (byte)0;
            return ret;
        }

        /// <summary>
        /// Points the last span at a new buffer holding the others joined by sep, with no second
        /// separator where the left part already ends in one.
        /// </summary>
        public static void JoinPathCore(ref TextSpan left, ref TextSpan right, ref TextSpan joined, BytePtr sep, uint code) {
            TextSpan[] parts = { left, right };
            JoinParts(parts, ref joined, sep, code);
        }

        public static void JoinPath3Core(ref TextSpan first, ref TextSpan second, ref TextSpan third, ref TextSpan joined, BytePtr sep, uint code) {
            TextSpan[] parts = { first, second, third };
            JoinParts(parts, ref joined, sep, code);
        }

        private static void JoinParts(TextSpan[] parts, ref TextSpan joined, BytePtr sep, uint code) {
            uint lsep = GetCharSize(sep, code);
            uint size = (uint)EncodingTables.TerminatorSizes[code];
            foreach (TextSpan part in parts) {
                size += part.Length + lsep;
            }
            TextBuilder b = default(TextBuilder);
            InitBuilder(ref b, new MutableBytePtr(size), 0, size);
            for (int i = 0; i < parts.Length; i++) {
                if (0 != i && 0 != b.Length) {
                    TextSpan written = default(TextSpan);
                    BuilderToText(ref b, ref written);
                    BytePtr last = BytePtr.Advance(ref written.Data, (int)(written.Length - lsep));
                    if (written.Length < lsep || 0 != CompareChar(last, lsep, sep, lsep, 0, code)) {
                        AppendChar(ref b, sep, code);
                    }
                }
                AppendText(ref b, ref parts[i]);
            }
            AppendTerminator(ref b, code);
            BuilderToText(ref b, ref joined);
        }
    
        /// <summary>
        /// Appends one ASCII character in the encoding code; 1 on success, 0 when it does not fit.
        /// </summary>
        public static byte AppendAscii(ref TextBuilder b, byte c, uint code) {
            byte ret = (0xFFFFFFFF != AppendCodePoint(c, ref b, code)) ? (byte)1 : (byte)0;
            return ret;
        }

        /// <summary>
        /// Reverses the builder's text in whole code units of the encoding (1, 2 or 4 bytes).
        /// </summary>
        public static void ReverseBuilder(ref TextBuilder b, uint code) {
            int unit = EncodingTables.TerminatorSizes[code];
            int count = (int)b.Length / unit;
            for (int i = 0, j = count - 1; i < j; i++, j--) {
                for (int k = 0; k < unit; k++) {
                    int x = b.Buffer.Offset + i * unit + k;
                    int y = b.Buffer.Offset + j * unit + k;
                    byte t = b.Buffer.Sink.ReadByte(x);
                    b.Buffer.Sink.WriteByte(x, b.Buffer.Sink.ReadByte(y));
                    b.Buffer.Sink.WriteByte(y, t);
                }
            }
        }

        /// <summary>
        /// Writes the segments of rest to output, one separator of the path style between them:
        /// empty and "." segments are dropped, ".." removes the segment before it, and a ".." with
        /// nothing before it is kept only in a relative path. 0 when the output does not fit.
        /// </summary>
        public static byte NormalizeSegments(ref TextSpan rest, ref TextBuilder output, byte isRelative, uint code, uint pathStyle) {
            ref TextSpan sep = ref GetSeparatorText(code, pathStyle);
            ref TextSpan dot = ref GetReservedText1(code);
            ref TextSpan parent = ref GetParentDirText(code);
            List<TextSpan> kept = new List<TextSpan>();
            TextSpan left = rest;
            for (;;) {
                uint pos = IndexOfText(ref left, ref sep, code);
                TextSpan segment = left;
                if (0xFFFFFFFF != pos) {
                    segment.Length = pos;
                }
                if (0 == segment.Length || 0 == CompareText(ref segment, ref dot, uint.MaxValue, 0, code)) {
                    // Nothing to keep.
                } else if (0 == CompareText(ref segment, ref parent, uint.MaxValue, 0, code)) {
                    TextSpan previous = (0 != kept.Count) ? kept[kept.Count - 1] : parent;
                    if (0 != CompareText(ref previous, ref parent, uint.MaxValue, 0, code)) {
                        kept.RemoveAt(kept.Count - 1);
                    } else if (0 != isRelative) {
                        kept.Add(segment);
                    }
                } else {
                    kept.Add(segment);
                }
                if (0xFFFFFFFF == pos) {
                    break;
                }
                SkipText(ref left, pos + sep.Length);
            }
            for (int i = 0; i < kept.Count; i++) {
                TextSpan segment = kept[i];
                if ((0 != i && 0 == AppendText(ref output, ref sep)) || 0 == AppendText(ref output, ref segment)) {
                    return 0;
                }
            }
            return 1;
        }
    
        /// <summary>
        /// Converts both paths into code in scratch, then writes second into output relative to
        /// first when both are absolute on the same drive, or as it is otherwise, terminated.
        /// </summary>
        public static byte ProcessPathPair(ref TextSpan first, uint firstCode, ref TextSpan second, uint secondCode, ref TextBuilder scratch, ref TextBuilder output, uint code, uint pathStyle) {
            byte ret;
            TextSpan from = default(TextSpan);
            TextSpan to = default(TextSpan);
            scratch.Length = 0;
            if (0xFFFFFFFF == ConvertText(ref first, firstCode, ref scratch, code)) {
                return 0;
            }
            uint split = scratch.Length;
            if (0xFFFFFFFF == ConvertText(ref second, secondCode, ref scratch, code)) {
                return 0;
            }
            BuilderToText(ref scratch, ref from);
            from.Length = split;
            to.Data = BytePtr.Advance(ref from.Data, (int)split);
            to.Length = scratch.Length - split;
            if (0 != IsAbsolutePath(ref from, code, pathStyle) && 0 != IsAbsolutePath(ref to, code, pathStyle)
             && (0 != pathStyle || 0 != HaveSameWindowsDrive(ref from, ref to, code))) {
                ret = MakeRelativePath(ref from, ref to, ref output, code, pathStyle);
            } else {
                ret = AssignText(ref output, ref to);
            }
            if (0 != ret) {
                ret = AppendTerminator(ref output, code);
            }
            return ret;
        }

        /// <summary>
        /// Converts src from srcCode and appends it to dst in dstCode. Returns the bytes written,
        /// or 0xFFFFFFFF when the text cannot be converted or does not fit.
        /// </summary>
        public static uint ConvertText(ref TextSpan src, uint srcCode, ref TextBuilder dst, uint dstCode) {
            uint ret = ConvertCaught(ref src, EncodingTables.Encodings[srcCode], ref dst, EncodingTables.Encodings[dstCode]);
            return ret;
        }

        public static uint ConvertEncoding(ref TextSpan ss, string srcName, ref TextBuilder output, string dstName) {
            uint ret = ConvertCaught(ref ss, GetEncoding(srcName), ref output, GetEncoding(dstName));
            return ret;
        }

        /// <summary>
        /// Appends ss, decoded with src and encoded with dst, to output. Returns the bytes written,
        /// or 0xFFFFFFFF when they do not fit. Text the encodings reject throws.
        /// </summary>
        public static uint ConvertEncoding(ref TextSpan ss, Encoding src, ref TextBuilder output, Encoding dst) {
            MemoryStream input = new MemoryStream();
            ss.Data.WriteTo(input, (int)ss.Length);
            byte[] bytes = dst.GetBytes(src.GetString(input.ToArray()));
            uint ret = AppendBytes(ref output, bytes);
            return ret;
        }

        private static uint AppendBytes(ref TextBuilder output, byte[] bytes) {
            TextSpan text = default(TextSpan);
            text.Data = new BytePtr(new ByteArrayBuffer(bytes), 0);
            text.Length = (uint)bytes.Length;
            uint ret = (0 != AppendText(ref output, ref text)) ? text.Length : 0xFFFFFFFF;
            return ret;
        }

        private static Encoding Utf16(byte isBE) {
            return EncodingTables.Encodings[(0 != isBE) ? 3 : 4];
        }

        private static Encoding Utf32(byte isBE) {
            return EncodingTables.Encodings[(0 != isBE) ? 5 : 6];
        }

        private static uint ConvertCaught(ref TextSpan ss, Encoding src, ref TextBuilder output, Encoding dst) {
            uint ret;
            try {
                ret = ConvertEncoding(ref ss, src, ref output, dst);
            }
            catch {
                ret = 0xFFFFFFFF;
            }
            return ret;
        }

        public static uint ConvertToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, string encName) {
            uint ret = ConvertCaught(ref ss, GetEncoding(encName), ref output, Utf32(endian));
            return ret;
        }

        public static uint ConvertFromUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, string encName) {
            uint ret = ConvertCaught(ref ss, Utf32(endian), ref output, GetEncoding(encName));
            return ret;
        }

        public static uint Utf8ToUtf32(ref TextSpan ss, ref TextBuilder output, byte endian, byte bom) {
            uint ret;
            if (0 != bom) {
                ret = ConvertCaught(ref ss, GetEncoding("utf-8"), ref output, new UTF32Encoding(0 == endian, false));
            } else {
                ret = ConvertToUtf32(ref ss, ref output, endian, "utf-8");
            }
            return ret;
        }

        public static uint Utf32ToUtf8(ref TextSpan ss, ref TextBuilder output, byte endian, byte bom) {
            uint ret;
            if (0 != bom) {
                ret = ConvertCaught(ref ss, new UTF32Encoding(0 == endian, false), ref output, GetEncoding("utf-8"));
            } else {
                ret = ConvertFromUtf32(ref ss, ref output, endian, "utf-8");
            }
            return ret;
        }

        /// <summary>
        /// UTF-16 (big-endian when isBE is set) to UTF-32 in the byte order endian.
        /// </summary>
        public static uint ConvertUtf16(ref TextSpan ss, byte isBE, ref TextBuilder output, byte endian) {
            uint ret = ConvertCaught(ref ss, Utf16(isBE), ref output, Utf32(endian));
            return ret;
        }

        /// <summary>
        /// UTF-32 in the byte order endian to UTF-16 (big-endian when isBE is set).
        /// </summary>
        public static uint ConvertUtf16Out(ref TextSpan ss, byte isBE, ref TextBuilder output, byte endian) {
            uint ret = ConvertCaught(ref ss, Utf32(endian), ref output, Utf16(isBE));
            return ret;
        }

        public static uint ConvertUtf32In(ref TextSpan ss, byte isBE, ref TextBuilder output, byte endian) {
            uint ret = ConvertCaught(ref ss, Utf32(isBE), ref output, Utf32(endian));
            return ret;
        }

        public static uint ConvertUtf32Out(ref TextSpan ss, byte isBE, ref TextBuilder output, byte endian) {
            uint ret = ConvertCaught(ref ss, Utf32(endian), ref output, Utf32(isBE));
            return ret;
        }

        /// <summary>
        /// Writes a code point up to 0xFF as one byte; returns 1, or 0xFFFFFFFF.
        /// </summary>
        public static uint AppendCodePointByte(uint cp, ref TextBuilder output) {
            if (cp > 0xFF) {
                return 0xFFFFFFFF;
            }
            uint ret = AppendBytes(ref output, new byte[] { (byte)cp });
            return ret;
        }

        public static uint AppendCodePointUtf16(uint cp, ref TextBuilder output, byte isBE) {
            uint ret;
            try {
                ret = AppendBytes(ref output, Utf16(isBE).GetBytes(char.ConvertFromUtf32((int)cp)));
            }
            catch {
                ret = 0xFFFFFFFF;
            }
            return ret;
        }

        public static uint AppendCodePointUtf32(uint cp, ref TextBuilder output, byte isBE) {
            byte[] bytes = new byte[4];
            for (int i = 0; i < 4; i++) {
                bytes[(0 != isBE) ? 3 - i : i] = (byte)(cp >> (8 * i));
            }
            uint ret = AppendBytes(ref output, bytes);
            return ret;
        }

        /// <summary>
        /// 1 when the first character of text is one of the characters of set.
        /// </summary>
        public static byte MatchesAny(ref TextSpan text, ref TextSpan set, int reserved, uint code) {
            uint index = 0;
            byte ret = MatchesAnyAt(ref text, ref set, reserved, ref index, code);
            return ret;
        }

        /// <summary>
        /// Like MatchesAny, and index gets the position of the match in set, counted in characters.
        /// </summary>
        public static byte MatchesAnyAt(ref TextSpan text, ref TextSpan set, int reserved, ref uint index, uint code) {
            if (0 == text.Length) {
                return 0;
            }
            uint lt = GetCharSize(text.Data, code);
            uint n = 0;
            uint idx = 0;
            while (idx < set.Length) {
                BytePtr p = BytePtr.Advance(ref set.Data, (int)idx);
                uint lp = GetCharSize(p, code);
                if (0 == CompareChar(p, lp, text.Data, lt, 0, code)) {
                    index = n;
                    return 1;
                }
                idx += lp;
                n++;
            }
            return 0;
        }
    }
}
