/*
 * Contracts for processing raw byte blocks, tagged logging, byte-level register access and
 * conversion between numbers and byte arrays.
 */
using System;

namespace NorraTia
{
    public interface IAutoProcessor
    {
        int ProcessThreshold
        {
            get;
        }
        void Process(byte[] data);
        void Clear();
    }
    public interface ILogger:ISimpleLogger
    {
        string Name { get; }
        void WriteLine(string line, long tags);
        /// <summary>
        /// The text comes from a delegate, so building it can be deferred until an implementation
        /// invokes it.
        /// </summary>
        void WriteLineIf(Func<string> logstr, long tags);
        long Mask { get; set; }

        string GetText();
    }
    public interface ISimpleLogger
    {
        void WriteLine(string text);
    }
    public interface RegTransportProvider
    {
        bool PutRegByte(long address, byte data);
        /// <summary>
        /// Reads return nullable bytes, so an implementation can report no value instead of a byte.
        /// </summary>
        byte? GetRegByte(long address);
        bool PutReg(long address, byte data);
        byte? GetReg(long address);
        bool PutRegBytePres2(long address, byte data);
        byte? GetRegBytePres2(long address);

        byte[] GetRegData(long address, int size);
    }
    public interface IByteConverter
    {
        byte[] ToByte(byte v);
        byte[] ToByte(UInt16 v);
        byte[] ToByte(short v);
        byte[] ToByte(uint v);
        byte[] ToByte(int v);
        /// <summary>
        /// The output width is passed in bytesize, unlike the fixed-width overloads above.
        /// </summary>
        byte[] ToByte(Int64 v,int bytesize);
        Int64? ToInt(byte[] v);
        Int64? ToInt(byte[] v, int startindex, int size);
        float? ToFloat(byte[] v);
        float? ToFloat(byte[] v, int startindex, int size);
    }
}
