/*
 * Views a ConnectSettings array from a start offset, so code can treat a later position in a
 * shared array as index 0. Slices built by FromObject or Skip hold the same array as their source,
 * so indexer writes are shared. Two slices are equal only when they hold the same array object and
 * the same offset, with element contents never compared.
 */
using System;

namespace Buffers
{
    /// <summary>
    ///   ConnectSettings の配列と offset の組
    /// </summary>
    public struct ConnectSettingsSlice
    {

        /// <summary>実体の配列</summary>
        public ConnectSettings[] Items;
        /// <summary>offset</summary>
        public int Offset;

        /// <summary>
        ///   コンストラクタ
        /// </summary>
        public ConnectSettingsSlice(ConnectSettings[] a, int o)
        {
            // Neither argument is validated, and the array is kept by reference rather than
            // copied.
            this.Items = a;
            this.Offset = o;
        }


        /// <summary>
        ///   指定要素数の配列を作る。配列の要素はインスタンスができてる。
        /// </summary>
        public ConnectSettingsSlice(uint l)
        {

            // A failure during allocation or element construction, for example an oversized l, is
            // swallowed: Items ends up null and Offset is still set to 0.
            try
            {
                this.Items = new ConnectSettings[ l ];
                for ( uint i = 0; i < l; ++i )
                {
                    // Each slot gets its own instance, which the indexer setter needs because it
                    // calls CopyFrom on the existing element.
                    this.Items[ i ] = new ConnectSettings();
                }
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
        public static ConnectSettingsSlice FromObject( ValueType value )
        {
            if ( value == null )
            {
                return new ConnectSettingsSlice();
            }
            ConnectSettingsSlice other = ( ConnectSettingsSlice )value;
            // The new slice points at the same array and offset as the boxed one, so no elements
            // are copied.
            return new ConnectSettingsSlice( other.Items, other.Offset );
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
                // When only one side is a null box, the result is true only if the other slice has
                // a null Items; for example, null against (null, 3) is true.
                return ( ( ConnectSettingsSlice )b ).Items == null;
            }
            if ( b == null )
            {
                return ( ( ConnectSettingsSlice )a ).Items == null;
            }
            ConnectSettingsSlice left = ( ConnectSettingsSlice )a;
            ConnectSettingsSlice right = ( ConnectSettingsSlice )b;
            // Unboxed into locals because the ref overload needs variables to refer to.
            return IsEqual( ref left, ref right );
        }

        /// <summary>
        ///   同じ配列の同じ位置を指しているか
        /// </summary>
        public static bool IsEqual( ref ConnectSettingsSlice a, ref ConnectSettingsSlice b )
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
        public static bool IsNotEqual( ref ConnectSettingsSlice a, ref ConnectSettingsSlice b )
        {
            return !IsEqual( ref a, ref b );
        }

        /// <summary>
        ///   指定数だけ進めた位置
        /// </summary>
        public static ConnectSettingsSlice Skip( ref ConnectSettingsSlice slice, int count )
        {
            // The source slice is untouched; Offset 1 with count 4 yields a slice at Offset 5 on
            // the same array. Range is not checked here.
            return new ConnectSettingsSlice( slice.Items, slice.Offset + count );
        }

        /// <summary>
        ///   offset からの位置の要素。設定は要素の内容を書き換える。
        /// </summary>
        public ConnectSettings this[ int index ]
        {
            get
            {
                // Reads Items[Offset + index]; with Offset 2, index 0 returns Items[2].
                return this.Items[ this.Offset + index ];
            }
            set
            {
                // Writes go through CopyFrom on the element already in the slot, not by storing
                // value into the array.
                this.Items[ this.Offset + index ].CopyFrom( value );
            }
        }
    }
}
