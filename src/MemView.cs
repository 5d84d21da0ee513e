/*
 * Presents strings, StringBuilders and ushort arrays as byte-addressable memory, where each 16-bit
 * element holds two bytes: an even byte address picks the low byte of element address / 2, and an
 * odd address picks its high byte. Multi-byte reads and writes take a whole-element fast path at
 * even addresses. At odd addresses they combine an edge byte, the whole elements in between and a
 * closing edge byte. SourceSlice and SourceCursor are read-only and writable cursors over these
 * sources, with a stride counted in 4-byte units. SourceCursor.CopyBlock hands block copies to the
 * sink's Compare, which UShortNibbles turns into one Buffer.BlockCopy when the source exposes a
 * backing array.
 */
namespace Buffers
{
    using System;
    using System.Windows.Forms;
    using System.Text;
    using DiskTools;

    /// <summary>
    /// Writes go straight into the shared Builder, so every holder of that StringBuilder sees them.
    /// Each byte address used must fall below twice Builder.Length, or the indexer throws.
    /// </summary>
    public class StringBuilderNibbles : ByteSink
    {
        public StringBuilder Builder;

        public StringBuilderNibbles(StringBuilder builder)
        {
            this.Builder = builder;
        }
        public override byte ReadByte(int ip)
        {
            // Example: ip 5 reads the high byte of Builder[2], and ip 4 reads its low byte.
            if (ip % 2 == 0)
            {
                return DiskHelper.GetLowByte(Builder[ip / 2]);
            }
            return DiskHelper.GetHighByte(Builder[ip / 2]);
        }
        public override void WriteByte(int ip, byte v)
        {
            byte v2, v1;
            // A char cannot be half-written, so the other byte of the same char is read first and
            // both are recombined. They are passed in address order (even byte, then odd byte), as
            // the odd-address ReadUInt16 does. Example: writing ip 3 keeps byte 2 and replaces the
            // high byte of Builder[1].
            if (ip % 2 == 0)
            {
                v1 = ReadByte(ip + 1);
                v2 = v;
            }
            else
            {
                v1 = v;
                v2 = ReadByte(ip - 1);
            }
            Builder[ip / 2] = (char)DiskHelper.MakeUInt16(v2, v1);
        }
        public override ushort ReadUInt16(int ip)
        {
            ushort v;
            // An even address covers exactly one char, which is returned whole. An odd address
            // straddles two chars, so bytes ip and ip + 1 are read separately.
            if (ip % 2 == 0)
            {
                v = Builder[ip / 2];
            }
            else
            {
                byte v1 = ReadByte(ip);
                byte v2 = ReadByte(ip + 1);
                v = DiskHelper.MakeUInt16(v1, v2);
            }
            return v;
        }
        public override void WriteUInt16(int ip, ushort v)
        {
            if (ip % 2 == 0)
            {
                Builder[ip / 2] = (char)v;
            }
            else
            {
                // The low byte goes to the lower address ip and the high byte to ip + 1, matching
                // the order ReadUInt16 reassembles.
                byte v1 = DiskHelper.GetHighByte(v);
                byte v2 = DiskHelper.GetLowByte(v);
                WriteByte(ip, v2);
                WriteByte(ip + 1, v1);
            }
        }
        public override uint ReadUInt32(int ip)
        {
            uint v;
            if (ip % 2 == 0)
            {
                v = DiskHelper.MakeUInt32(Builder[ip / 2], Builder[ip / 2 + 1]);
            }
            else
            {
                // At an odd address the four bytes span parts of three chars. Example: ip 3 takes
                // the high byte of char 1, all of char 2 (bytes 4 and 5) and the low byte of char
                // 3 (byte 6).
                v = DiskHelper.MakeUInt32(ReadByte(ip), Builder[(ip + 1) / 2], ReadByte(ip + 3));
            }
            return v;
        }
        public override void WriteUInt32(int ip, uint v)
        {
            if (ip % 2 == 0)
            {
                Builder[ip / 2] = (char)DiskHelper.GetLowWord(v);
                Builder[ip / 2 + 1] = (char)DiskHelper.GetHighWord(v);
            }
            else
            {
                // Mirrors the odd read. The edge bytes go through WriteByte so their neighbouring
                // bytes survive, and the middle two bytes fill char (ip + 1) / 2 directly.
                WriteByte(ip, DiskHelper.GetByte0(v));
                Builder[(ip + 1) / 2] = (char)DiskHelper.GetMiddleWord(v);
                WriteByte(ip + 3, DiskHelper.GetByte3(v));
            }
        }
        public override ulong ReadUInt64(int ip)
        {
            ulong v;
            if (ip % 2 == 0)
            {
                int i = ip / 2;
                v = DiskHelper.MakeUInt64(Builder[i], Builder[i + 1], Builder[i + 2], Builder[i + 3]);
            }
            else
            {
                int i = (ip + 1) / 2;
                // Example: for ip 3 this reads byte 3, chars 2 to 4 (bytes 4 to 9) and byte 10,
                // which is ip + 7.
                v = DiskHelper.MakeUInt64(ReadByte(ip), Builder[i], Builder[i + 1], Builder[i + 2], ReadByte(ip + 7));
            }
            return v;
        }
        public override void WriteUInt64(int ip, ulong v)
        {
            if (ip % 2 == 0)
            {
                int i = ip / 2;
                Builder[i] = (char)DiskHelper.GetWord0(v); Builder[i + 1] = (char)DiskHelper.GetWord16(v); Builder[i + 2] = (char)DiskHelper.GetWord32(v);
                Builder[i + 3] = (char)DiskHelper.GetWord48(v);
            }
            else
            {
                int i = (ip + 1) / 2;
                // Only the two edge bytes share chars with neighbouring data, so only they go
                // through WriteByte; the three inner chars are overwritten whole.
                WriteByte(ip, DiskHelper.GetByte0(v));
                Builder[i] = (char)DiskHelper.GetWord8(v); Builder[i + 1] = (char)DiskHelper.GetWord24(v);
                Builder[i + 2] = (char)DiskHelper.GetWord40(v); WriteByte(ip + 7, DiskHelper.GetByte7(v));
            }
        }
    }
    /// <summary>
    /// Read-only counterpart over a string, using the same byte addressing and the same even and
    /// odd paths as the writable views.
    /// </summary>
    public class StringNibbles : ByteSource
    {
        public string Text;

        public StringNibbles(string text)
        {
            this.Text = text;
        }
        public override byte ReadByte(int ip)
        {
            if (ip % 2 == 0) { return DiskHelper.GetLowByte(Text[ip / 2]); }
            return DiskHelper.GetHighByte(Text[ip / 2]);
        }
        public override ushort ReadUInt16(int ip)
        {
            if (ip % 2 == 0)
            {
                return Text[ip / 2];
            }
            else
            {
                byte v1 = ReadByte(ip), v2 = ReadByte(ip + 1);
                ushort v = DiskHelper.MakeUInt16(v1, v2);
                return v;
            }
        }
        public override uint ReadUInt32(int ip)
        {
            uint v;
            if (ip % 2 == 0)
            {
                v = DiskHelper.MakeUInt32(Text[ip / 2], Text[ip / 2 + 1]);
            }
            else
            {
                v = DiskHelper.MakeUInt32(ReadByte(ip), Text[(ip + 1) / 2], ReadByte(ip + 3));
            }
            return v;
        }
        public override ulong ReadUInt64(int ip)
        {
            ulong v;
            if (ip % 2 == 0)
            {
                int i = ip / 2;
                v = DiskHelper.MakeUInt64(Text[i], Text[i + 1], Text[i + 2], Text[i + 3]);
            }
            else
            {
                int i = (ip + 1) / 2;
                v = DiskHelper.MakeUInt64(ReadByte(ip), Text[i], Text[i + 1], Text[i + 2], ReadByte(ip + 7));
            }
            return v;
        }
    }
    public class ValueSlot
    {
        public NodeList First;
        public object Data;
        public InvokeHandler Second;
        public object State;
        public object Extra;

        public static ValueSlot Identity(ValueSlot slot)
        {
            return slot;
        }
        /// <summary>
        /// Passes slot through Identity, which returns it unchanged, and hands it together with
        /// this to DiskHelper.CopyFields. It then returns this so calls can be chained.
        /// </summary>
        public ValueSlot Attach(ValueSlot slot)
        {
            DiskHelper.CopyFields(Identity(slot), this);
            return this;
        }
    }
    internal class PackedRecord
    {
        public IntPtr Connection;
        public object Owner;
        public ulong ErrorCode;
    }
    /// <summary>
    /// Uses the same addressing over a ushort array held by reference. GetBackingArray exposes that
    /// array, so another UShortNibbles can serve as the source of a bulk copy.
    /// </summary>
    public class UShortNibbles : ByteSink, IByteSource
    {
        private ushort[] values;

        public UShortNibbles(ushort[] values)
        {
            this.values = values;
        }
        public override byte ReadByte(int ip)
        {
            byte v;
            if (ip % 2 == 0)
            {
                v = DiskHelper.GetLowByte(values[ip / 2]);
            }
            else
            {
                v = DiskHelper.GetHighByte(values[ip / 2]);
            }
            return v;
        }
        /// <summary>
        /// Same read-merge-write as the StringBuilder view: element ip / 2 is rebuilt from the new
        /// byte and its surviving neighbour.
        /// </summary>
        public override void WriteByte(int ip, byte v)
        {
            byte v2, v1;
            if (ip % 2 == 0)
            {
                v1 = ReadByte(ip + 1);
                v2 = v;
            }
            else
            {
                v1 = v;
                v2 = ReadByte(ip - 1);
            }
            values[ip / 2] = DiskHelper.MakeUInt16(v2, v1);
        }
        public override ushort ReadUInt16(int ip)
        {
            ushort v;
            if (ip % 2 == 0)
            {
                v = values[ip / 2];
            }
            else
            {
                byte v1 = ReadByte(ip);
                byte v2 = ReadByte(ip + 1);
                v = DiskHelper.MakeUInt16(v1, v2);
            }
            return v;
        }
        public override void WriteUInt16(int ip, ushort v)
        {
            if (ip % 2 == 0)
            {
                values[ip / 2] = v;
            }
            else
            {
                byte v1 = DiskHelper.GetHighByte(v);
                byte v2 = DiskHelper.GetLowByte(v);
                WriteByte(ip, v2);
                WriteByte(ip + 1, v1);
            }
        }
        /// <summary>
        /// Reads follow the same even/odd split as the StringBuilder view; only the storage
        /// differs.
        /// </summary>
        public override uint ReadUInt32(int ip)
        {
            uint v;
            if (ip % 2 == 0)
            {
                v = DiskHelper.MakeUInt32(values[ip / 2], values[ip / 2 + 1]);
            }
            else
            {
                v = DiskHelper.MakeUInt32(ReadByte(ip), values[(ip + 1) / 2], ReadByte(ip + 3));
            }
            return v;
        }
        public override void WriteUInt32(int ip, uint v)
        {
            if (ip % 2 == 0)
            {
                values[ip / 2] = DiskHelper.GetLowWord(v);
                values[ip / 2 + 1] = DiskHelper.GetHighWord(v);
            }
            else
            {
                WriteByte(ip, DiskHelper.GetByte0(v));
                values[(ip + 1) / 2] = DiskHelper.GetMiddleWord(v);
                WriteByte(ip + 3, DiskHelper.GetByte3(v));
            }
        }
        public override ulong ReadUInt64(int ip)
        {
            ulong v;
            if (ip % 2 == 0)
            {
                int i = ip / 2;
                v = DiskHelper.MakeUInt64(values[i], values[i + 1], values[i + 2], values[i + 3]);
            }
            else
            {
                int i = (ip + 1) / 2;
                v = DiskHelper.MakeUInt64(ReadByte(ip), values[i], values[i + 1], values[i + 2], ReadByte(ip + 7));
            }
            return v;
        }
        public override void WriteUInt64(int ip, ulong v)
        {
            if (ip % 2 == 0)
            {
                int i = ip / 2;
                values[i] = DiskHelper.GetWord0(v); values[i + 1] = DiskHelper.GetWord16(v); values[i + 2] = DiskHelper.GetWord32(v);
                values[i + 3] = DiskHelper.GetWord48(v);
            }
            else
            {
                int i = (ip + 1) / 2;
                WriteByte(ip, DiskHelper.GetByte0(v));
                values[i] = DiskHelper.GetWord8(v); values[i + 1] = DiskHelper.GetWord24(v);
                values[i + 2] = DiskHelper.GetWord40(v); WriteByte(ip + 7, DiskHelper.GetByte7(v));
            }
        }

        /// <summary>
        /// When source exposes a backing array, copies length bytes, starting at byte offset offset
        /// in that array, into values starting at byte offset ip. Buffer.BlockCopy counts in bytes,
        /// which matches this class's byte addressing, and it throws if either range runs past its
        /// array. Any other source falls back to the base implementation. SourceCursor.CopyBlock
        /// reaches this method.
        /// </summary>
        public override void Compare(int ip, ByteSource source, int offset, int length)
        {
            IByteSource backed = source as IByteSource;
            if (backed == null)
            {
                base.Compare(ip, source, offset, length);
                return;
            }

            Buffer.BlockCopy(backed.GetBackingArray(), offset, values, ip, length);
        }


        /// <summary>
        /// Returns the live array, not a copy, so writes through it change this view.
        /// </summary>
        public virtual Array GetBackingArray()
        {
            Array a = (Array)(this.values);
            return a;
        }

    }

	/// <summary>
	/// A read-only position (Source, plus Offset in bytes) with a Stride. The indexer and Advance
	/// move by Stride * 4 bytes per step. Distance divides the byte gap by x.Stride * 4 and
	/// truncates, so offsets 40 and 16 with stride 2 give 3. A zero stride makes Distance throw
	/// DivideByZeroException.
	/// </summary>
	public struct SourceSlice
	{
		public ByteSource Source;
		public int Offset;
		public int Stride;
		public SourceSlice(ByteSource m, int i, int s)
		{
			this.Source = m;
			this.Offset = i;
			this.Stride = s;
		}
		public SourceSlice(int ne) : this()
		{
			Stride = ne;
		}

		public static SourceSlice FromValue(ValueType x)
		{
			SourceSlice v;
			// A null box yields an empty slice with no source and stride 0. Any other value must
			// be a boxed SourceSlice, or the unboxing cast throws.
			if (object.ReferenceEquals(x, null))
			{
				SourceSlice a = new SourceSlice(0);
				v = (a);
			}
			else
			{
				SourceSlice m = new SourceSlice(((SourceSlice)(x)).Source, ((SourceSlice)(x)).Offset, ((SourceSlice)(x)).Stride);
				v = (m);
			}
			return v;
		}
		public static bool AreEqual(ValueType x, ValueType y)
		{
			bool at;
			// Only Source identity and Offset decide equality; Stride is ignored. A null box
			// matches a slice whose Source is null, so null and an empty slice compare equal.
			if (object.ReferenceEquals(x, null) && object.ReferenceEquals(y, null)) { at = true; }
			else if (object.ReferenceEquals(y, null)) { at = object.ReferenceEquals(((SourceSlice)(x)).Source, null); }
			else if (object.ReferenceEquals(x, null)) { at = object.ReferenceEquals(((SourceSlice)(y)).Source, null); }
			else
			{
				int tmp;
				if (object.ReferenceEquals(((SourceSlice)(x)).Source, ((SourceSlice)(y)).Source) && ((SourceSlice)(x)).Offset == ((SourceSlice)(y)).Offset)
				{ tmp = 1; }
				else
				{ tmp = 0; }
				at = tmp != 0;
			}
			return at;
		}
		public static bool AreEqual(ref SourceSlice x, ref SourceSlice y)
		{
			int tmp;
			if (object.ReferenceEquals(x.Source, y.Source) && x.Offset == y.Offset)
			{
				tmp = 1;
			}
			else
			{
				tmp = 0;
			}
			bool v = tmp != 0;
			return v;
		}
		public static bool AreNotEqual(ValueType x, ValueType y)
		{
			bool v = (AreEqual(x, y) ? 0 : 1) != 0;
			return v;
		}
		public static bool AreNotEqual(ref SourceSlice x, ref SourceSlice y)
		{
			bool v = (AreEqual(ref x, ref y) ? 0 : 1) != 0;
			return v;
		}
		
		/// <summary>
		/// Example: with Offset 8, Stride 3 and i 2, the UIntSpan starts at byte 8 + 3 * 4 * 2 =
		/// 32.
		/// </summary>
		public UIntSpan this[int i] { get { UIntSpan v = new UIntSpan(Source, Offset + Stride * 4 * i); return v; } }

		// [op]
		public static SourceSlice Advance(ref SourceSlice x, int y) { SourceSlice v = new SourceSlice(x.Source, x.Offset + x.Stride * 4 * y, x.Stride); return v; }

		// [op]
		public static int Distance(ref SourceSlice x, ref SourceSlice y) { int v = (x.Offset - y.Offset) / (x.Stride * 4); return v; }

		/// <summary>
		/// Drops the stride and keeps only the source and the byte offset.
		/// </summary>
		public static BytePtr ToRowView(ref SourceSlice x) { BytePtr v = new BytePtr(x.Source, x.Offset); return v; }

	}
	/// <summary>
	/// Writable twin of SourceSlice over a ByteSink, with the same stride arithmetic, equality
	/// rules and Distance behaviour.
	/// </summary>
	public struct SourceCursor
	{
		public ByteSink Source;
		public int Offset;
		public int Stride;
		public SourceCursor(ref MutableBytePtr x, uint i) : this()
		{
			this.Stride = (int)i;
			// Source and Offset are copied only when MutableBytePtr.IsNotEqual reports that x
			// differs from null; otherwise they stay null and 0, and only Stride is set.
			if (MutableBytePtr.IsNotEqual((ValueType)x, (ValueType)null))
			{
				this.Source = x.Sink;
				this.Offset = x.Offset;
			}
		}
		public SourceCursor(ByteSink m, int i, int s)
		{
			this.Source = m;
			this.Offset = i;
			this.Stride = s;
		}
		public SourceCursor(int ne) : this()
		{
			Stride = ne;
		}

		public static SourceCursor FromSlice(ref SourceSlice x)
		{
			// The as cast leaves Source null when the slice's source is not a ByteSink, such as a
			// StringNibbles.
			SourceCursor v = new SourceCursor(x.Source as ByteSink, x.Offset, x.Stride);
			return v;
		}
		public static SourceCursor FromValue(ValueType x)
		{
			SourceCursor v;
			// A null box gives a cursor with no sink and stride 0; any other value must be a boxed
			// SourceCursor.
			if (object.ReferenceEquals(x, null))
			{
				SourceCursor a = new SourceCursor(0);
				v = (a);
			}
			else
			{
				SourceCursor m = new SourceCursor(((SourceCursor)(x)).Source, ((SourceCursor)(x)).Offset, ((SourceCursor)(x)).Stride);
				v = (m);
			}
			return v;
		}
		public static bool AreEqual(ValueType x, ValueType y)
		{
			bool at;
			// Same rules as SourceSlice.AreEqual: sink identity and Offset decide, Stride is
			// ignored, and a null box matches a null Source.
			if (object.ReferenceEquals(x, null) && object.ReferenceEquals(y, null)) { at = true; }
			else if (object.ReferenceEquals(y, null)) { at = object.ReferenceEquals(((SourceCursor)(x)).Source, null); }
			else if (object.ReferenceEquals(x, null)) { at = object.ReferenceEquals(((SourceCursor)(y)).Source, null); }
			else
			{
				int tmp;
				if (object.ReferenceEquals(((SourceCursor)(x)).Source, ((SourceCursor)(y)).Source) && ((SourceCursor)(x)).Offset == ((SourceCursor)(y)).Offset)
				{ tmp = 1; }
				else
				{ tmp = 0; }
				at = tmp != 0;
			}
			return at;
		}
		public static bool AreEqual(ref SourceCursor x, ref SourceCursor y)
		{
			int tmp;
			if (object.ReferenceEquals(x.Source, y.Source) && x.Offset == y.Offset)
			{
				tmp = 1;
			}
			else
			{
				tmp = 0;
			}
			bool v = tmp != 0;
			return v;
		}
		public static bool AreNotEqual(ValueType x, ValueType y)
		{
			bool v = (AreEqual(x, y) ? 0 : 1) != 0;
			return v;
		}
		public static bool AreNotEqual(ref SourceCursor x, ref SourceCursor y)
		{
			bool v = (AreEqual(ref x, ref y) ? 0 : 1) != 0;
			return v;
		}

		// [idx]
		public MutableUIntSpan this[int i] { get { MutableUIntSpan v = new MutableUIntSpan(Source, Offset + Stride * 4 * i); return v; } }

		// [op]
		public static SourceCursor Advance(ref SourceCursor x, int y) { SourceCursor v = new SourceCursor(x.Source, x.Offset + x.Stride * 4 * y, x.Stride); return v; }

		// [op]
		public static int Distance(ref SourceCursor x, ref SourceCursor y) { int v = (x.Offset - y.Offset) / (x.Stride * 4); return v; }

		public static SourceSlice ToRegion(ref SourceCursor x) { SourceSlice v = new SourceSlice(x.Source, x.Offset, x.Stride); return v; }
		public static void CopyBlock(ref SourceSlice x, ref SourceCursor y, int z)
		{
			// Copies z bytes from slice x to cursor y by calling the destination sink's Compare,
			// destination offset first. With a UShortNibbles destination and an IByteSource
			// source, this becomes one Buffer.BlockCopy.
			y.Source.Compare(y.Offset, x.Source, x.Offset, z);
		}
		public static void FillNibbles(SourceCursor x, byte y, int z)
		{
			// Writes byte y to z consecutive byte addresses starting at x.Offset, ignoring Stride;
			// a z of zero or less writes nothing. x is taken by value, so the caller's cursor does
			// not move.
			int i = 0;
			while (i < z)
			{
				x.Source.WriteByte(x.Offset + (i), y); ++i;
			}
		}
		/// <summary>
		/// Both conversions drop the stride and keep the sink and byte offset.
		/// </summary>
		public static MutableBytePtr ToMutableBytePtr(ref SourceCursor x) { MutableBytePtr v = new MutableBytePtr(x.Source, x.Offset); return v; }
		public static BytePtr ToRowView(ref SourceCursor x) { BytePtr v = new BytePtr(x.Source, x.Offset); return v; }

	}
	/// <summary>
	/// Holds a MutableUIntSpan position and a size. Each constructor sets only one of them and
	/// leaves the other at its default.
	/// </summary>
	internal class CursorHandle
	{
		private MutableUIntSpan position;
		private uint size;
		public CursorHandle(uint i)
		{
			this.size = i;
		}
		public CursorHandle(CursorHandle x)
		{
			// Copies only x.position, so size stays 0; the ref local assigns straight into this
			// handle's field.
			ref MutableUIntSpan tmp = ref position;
			tmp = x.position;
		}
		public CursorHandle(MutableUIntSpan x)
		{
			position = x;
		}
		public static void Reset(ref CursorHandle r, uint i)
		{
			// Replaces the caller's variable with a new handle of size i, so every other holder of
			// the old handle keeps it unchanged.
			r = new CursorHandle(i);
		}
		/// <summary>
		/// Returns a reference to the handle's own field, so callers can read and move the position
		/// in place.
		/// </summary>
		public static ref MutableUIntSpan GetPositionRef(CursorHandle handle)
		{ return ref handle.position; }
	}



	/// <summary>
	/// An array of Cursor plus a start Offset. Copies of the struct share the same array. Advance
	/// shifts only Offset, by y elements, with no 4-byte scaling.
	/// </summary>
	public struct CellBuffer
	{
		public Cursor[] Items;
		public int Offset;
		public CellBuffer(Cursor[] d, int s)
		{
			this.Items = d;
			this.Offset = s;
		}
		public CellBuffer(uint l)
		{
			try
			{
				this.Items = new Cursor[l];
				// Fills every slot with a new Cursor. If the allocation or any constructor throws,
				// Items becomes null instead of passing the exception on, so callers need to check
				// Items.
				uint i = 0; while (i < l) { Items[i] = new Cursor(); ++i; }
			}
			catch (System.Exception)
			{ this.Items = null; }
			this.Offset = 0;
		}

		public static CellBuffer FromValue(ValueType x)
		{
			CellBuffer v;
			if (object.ReferenceEquals(x, null))
			{
				// A null box gives a default buffer with null Items and Offset 0.
				CellBuffer x2 = new CellBuffer();
				v = (x2);
			}
			else
			{
				CellBuffer m = new CellBuffer(((CellBuffer)(x)).Items, ((CellBuffer)(x)).Offset);
				v = (m);
			}
			return v;
		}
		public static bool AreEqual(ValueType x, ValueType y)
		{
			bool at;
			// Equality is array identity plus Offset; element contents are never compared.
			if (object.ReferenceEquals(x, null) && object.ReferenceEquals(y, null)) { at = true; }
			else if (object.ReferenceEquals(y, null)) { at = object.ReferenceEquals(((CellBuffer)(x)).Items, null); }
			else if (object.ReferenceEquals(x, null)) { at = object.ReferenceEquals(((CellBuffer)(y)).Items, null); }
			else
			{
				int tmp;
				if (object.ReferenceEquals(((CellBuffer)(x)).Items, ((CellBuffer)(y)).Items) && ((CellBuffer)(x)).Offset == ((CellBuffer)(y)).Offset)
				{ tmp = 1; }
				else
				{ tmp = 0; }
				at = tmp != 0;
			}
			return at;
		}
		public static bool AreEqual(ref CellBuffer x, ref CellBuffer y)
		{
			int tmp;
			if (object.ReferenceEquals(x.Items, y.Items) && x.Offset == y.Offset)
			{
				tmp = 1;
			}
			else
			{
				tmp = 0;
			}
			bool v = tmp != 0;
			return v;
		}
		public static bool AreNotEqual(ValueType x, ValueType y)
		{
			bool v = (AreEqual(x, y) ? 0 : 1) != 0;
			return v;
		}
		public static bool AreNotEqual(ref CellBuffer x, ref CellBuffer y)
		{
			bool v = (AreEqual(ref x, ref y) ? 0 : 1) != 0;
			return v;
		}

		public static CellBuffer Advance(ref CellBuffer x, int y) { CellBuffer v = new CellBuffer(x.Items, x.Offset + y); return v; }
		
		//[idx.set]
		public Cursor this[int i] {
			// Index i is relative to Offset: with Offset 3, this[2] is Items[5].
			get { Cursor v = Items[Offset + i]; return v; }
			// Setting does not store value in the slot; it calls Chain with value on the Cursor
			// already held there.
			set { Items[Offset + i].Chain(value); }
		}

	}
}
