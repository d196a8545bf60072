using System;
using System.Linq;

namespace NorraTia
{
    public static class ByteConverter
    {
        /// <summary>
        /// Shared instances. The converters keep no state.
        /// </summary>
        public static IByteConverter LE = new ByteConverterLE();
        public static IByteConverter BE = new ByteConverterBE();
    }
    /// <summary>
    /// Base class for endian converter
    /// </summary>
    abstract class ByteConverterBase
    {
        /// <summary>
        /// Shuffle byte array as big / little
        /// </summary>
        /// <param name="LEdata">byte array in LE</param>
        abstract protected byte[] Shuffle(byte[] LEdata);

        /// <summary>
        /// Convert an int to byte buffer
        /// </summary>
        /// <param name="v">Source value</param>
        /// <param name="bytesize">bytesize 1,2,4</param>
        public byte[] ToByte(long v, int bytesize)
        {
            // Only sizes 1, 2 and 4 are handled. Other sizes give null. Higher bits are dropped:
            // 0x12345 at size 2 keeps 0x2345, giving BE bytes 23 45.
            switch (bytesize)
            {
                case 1:
                    return new byte[] { (byte)v };
                case 2:
                    return Shuffle(BitConverter.GetBytes((ushort)v));
                case 4:
                    return Shuffle(BitConverter.GetBytes((uint)v));
                default:
                    return null;
            }
        }
        /// <summary>
        /// Convert an int from byte buffer
        /// </summary>
        /// <param name="v">byte value</param>
        public Nullable<long> ToInt(byte[] v)
        {
            switch (v.Length)
            {
                case 1:
                    // A single byte reads unsigned (0..255), while 2 and 4 bytes read signed. So
                    // FF gives 255, but FF FF gives -1.
                    return (long)v[0];
                case 2:
                    return BitConverter.ToInt16(Shuffle(v), 0);
                case 4:
                    return BitConverter.ToInt32(Shuffle(v), 0);
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Convert an float from byte buffer
        /// </summary>
        public float? ToFloat(byte[] v)
        {
            switch (v.Length)
            {
                case 1:
                    return (float)v[0];
                case 2:
                    // Two bytes become the float of the signed 16-bit integer, not a
                    // half-precision value.
                    return (float)BitConverter.ToInt16(Shuffle(v), 0);
                case 4:
                    return BitConverter.ToSingle(Shuffle(v), 0);
                default:
                    return null;
            }
        }
        /// <summary>
        /// LINQにもArray.Copyにも配列を切り出すやり方が見つからない。
        /// </summary>
        byte[] SubArray(byte[] data, int index, int length)
        {
            var result = new byte[length];
            // Throws if index plus length runs past the end of data.
            Array.Copy(data , index, result, 0, length);
            return result;
        }
        /// <summary>
        /// Convert an int from byte buffer
        /// </summary>
        public long? ToInt(byte[] v, int startindex, int size)
        {
			return this.ToInt(this.SubArray(v, startindex, size));
        }
        /// <summary>
        /// Convert an parameter value from byte buffer
        /// </summary>
        public float? ToFloat(byte[] v, int startindex, int size)
        {
			return this.ToFloat(this.SubArray(v, startindex, size));
        }

        public byte[] ToByte(byte v)
        {
            return ToByte(v, 1);
        }
        public byte[] ToByte(ushort v)
        {
            // short and ushort both pass through long. The (ushort) cast in ToByte restores the
            // 16-bit pattern, so -1 gives FF FF.
            return ToByte(v, 2);
        }
        public byte[] ToByte(short v)
        {
            return ToByte(v, 2);
        }
        public byte[] ToByte(uint v)
        {
            return ToByte(v, 4);
        }
        public byte[] ToByte(int v)
        {
            return ToByte(v, 4);
        }
    }
    class ByteConverterLE : ByteConverterBase, IByteConverter
    {
		// >>for LE default
        protected override byte[] Shuffle(byte[] LEdata)
        {
            // Returns the same array instance that was passed in.
            return LEdata;
        }
    }
    class ByteConverterBE : ByteConverterBase, IByteConverter
    {
        protected override byte[] Shuffle(byte[] LEdata)
        {
            // Reverses the whole array, so it works for any width. ToArray leaves the input array
            // unchanged.
            return LEdata.Reverse<byte>().ToArray<byte>();
        }
    }
}
