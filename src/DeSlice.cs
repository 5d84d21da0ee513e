/*
 * Treats a de array plus an offset as a movable cursor: Increment, Skip and Distance move or
 * compare positions, and CurrentRef and FirstItemRef hand out references into the array. GetItems
 * and GetOffset expose both fields as ICursor members. Every derived slice shares the source
 * array. Positions are compared only by array identity and offset.
 */
using System;

namespace Buffers
{
    /// <summary>
    ///   de の配列と offset の組
    /// </summary>
    public struct DeSlice : ICursor
    {

        /// <summary>実体の配列</summary>
        public de[] Items;
        /// <summary>offset</summary>
        public int Offset;

        /// <summary>
        ///   offset を 0 で コンストラクタ
        /// </summary>
        public DeSlice(de[] a)
            : this(a, 0)
        {
        }

        /// <summary>
        ///   コンストラクタ
        /// </summary>
        public DeSlice(de[] a, int o)
        {
            // The array is kept by reference, and o is not range-checked.
            this.Items = a;
            this.Offset = o;
        }


        /// <summary>
        ///   指定要素数を確保して、index が 0 をあらわす配列を構築。
        /// </summary>
        public DeSlice(uint l)
        {
            // Allocation failure, for example an l too large to allocate, is caught and leaves
            // Items null with Offset 0.
            try
            {
                // Unlike the options slices, no elements are constructed; each slot keeps de's
                // default value.
                this.Items = new de[ l ];
            }
            catch ( Exception )
            {
                this.Items = null;
            }
            this.Offset = 0;
        }

        /// <summary>
        ///   ボックス化された値からコピーを作る。null なら既定値。
        /// </summary>
        public static DeSlice FromObject( ValueType value )
        {
            if ( value == null )
            {
                return new DeSlice();
            }
            DeSlice other = ( DeSlice )value;
            // Shares the boxed slice's array; only the reference and offset are copied.
            return new DeSlice( other.Items, other.Offset );
        }

        /// <summary>
        ///   配列の先頭要素の参照
        /// </summary>
        public static ref de FirstItemRef( ref DeSlice slice )
        {
            // This reference always points to Items[0] and ignores Offset, so it can differ from
            // CurrentRef.
            return ref slice.Items[ 0 ];
        }

        /// <summary>
        ///   同じ配列の同じ位置を指しているか
        /// </summary>
        public static bool IsEqual( ValueType a, ValueType b )
        {
            if ( a == null && b == null )
            {
                return true;
            }
            if ( a == null )
            {
                // A null box equals a slice whose Items is null, whatever its Offset; for example,
                // null and (null, 2) compare equal.
                return ( ( DeSlice )b ).Items == null;
            }
            if ( b == null )
            {
                return ( ( DeSlice )a ).Items == null;
            }
            DeSlice left = ( DeSlice )a;
            DeSlice right = ( DeSlice )b;
            return IsEqual( ref left, ref right );
        }

        /// <summary>
        ///   同じ配列の同じ位置を指しているか
        /// </summary>
        public static bool IsEqual( ref DeSlice a, ref DeSlice b )
        {
            return a.Items == b.Items && a.Offset == b.Offset;
        }

        /// <summary>
        ///   IsEqual の否定
        /// </summary>
        public static bool IsNotEqual( ValueType a, ValueType b )
        {
            return !IsEqual( a, b );
        }

        /// <summary>
        ///   IsEqual の否定
        /// </summary>
        public static bool IsNotEqual( ref DeSlice a, ref DeSlice b )
        {
            return !IsEqual( ref a, ref b );
        }

        /// <summary>
        ///   指定数だけ進めた位置
        /// </summary>
        public static DeSlice Skip( ref DeSlice slice, int count )
        {
            // Offset 3 with count -1 gives Offset 2; bounds are left to the array on access.
            return new DeSlice( slice.Items, slice.Offset + count );
        }

        /// <summary>実体の配列</summary>
        public object GetItems()
        {
            // Returns the array as an object, so a caller through ICursor must cast it back to
            // de[].
            return this.Items;
        }

        /// <summary>offset</summary>
        public int GetOffset()
        {
            return this.Offset;
        }

        /// <summary>
        ///   ひとつ進めた位置
        /// </summary>
        public static DeSlice Increment( DeSlice slice )
        {
            // slice is a by-value copy, so the caller's variable is not moved; only the returned
            // value has Offset + 1.
            slice.Offset = slice.Offset + 1;
            return slice;
        }

        /// <summary>
        ///   offset の差
        /// </summary>
        public static int Distance( ref DeSlice a, ref DeSlice b )
        {
            // Only offsets are subtracted, and the arrays are not compared: a at 7 and b at 3 give
            // 4, and swapping them gives -4.
            return a.Offset - b.Offset;
        }

        /// <summary>
        ///   現在位置の要素の参照
        /// </summary>
        public static ref de CurrentRef( ref DeSlice slice )
        {
            // A reference to the element at the current position; writes through it change the
            // shared array.
            return ref slice.Items[ slice.Offset ];
        }
    }
}
