/*
 * Keeps a byte buffer that one side fills and another drains, and a logger that passes text on to
 * a ConsoleTextBox. Set, Start and Done move Status through Ready, Waitng and Done and signal
 * NeedsAttention and OperationDone to waiting threads. Put appends at Index and drops the oldest
 * bytes when space runs out, while Get and GetLine take bytes from the front and shift the rest
 * down. The locking members lock on the Data array, and the NoLock variants do no locking of their
 * own.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

namespace NorraTia
{
    /// <summary>
    /// Every WriteLine overload ignores its tags and adds the text straight to the text box, and
    /// Mask reads 0 and ignores writes.
    /// </summary>
    internal class ConsoleLogger : ILogger, ISimpleLogger
    {
        ConsoleTextBox _tb;
        public const string NAME = "Console";

        public ConsoleLogger(ConsoleTextBox tb)
        {
            _tb = tb;
        }

        public void WriteLine(string text)
        {
            _tb.Add(text);
        }

        public void WriteLine(string line, long tags)
        {
            _tb.Add(line);
        }

        public string Name => NAME;


        /// <summary>
        /// The delegate is called every time, whatever the tags.
        /// </summary>
        public void WriteLineIf(Func<string> logstr, long tags)
        {
            _tb.Add(logstr());
        }
        public long Mask { get => 0; set { } }


        public string GetText()
        {
            return _tb.GetText();
        }
    }



    public class AsyncBuf
    {
        public byte[] Data;
        public ManualResetEvent Abort;
        public ManualResetEvent NeedsAttention;
        public ManualResetEvent OperationDone;
        public int ResultSize;
        public int Size;
        public int Index;
        public IAsyncResult AsyncResult;
        public AsyncBufStatus Status;

        public AsyncBuf()
        {
            NeedsAttention = new ManualResetEvent(false);
            // Starts signalled, since no operation is pending yet; Set resets it and Done sets it
            // again.
            OperationDone = new ManualResetEvent(true);
            Abort = new ManualResetEvent(false);
            Status = AsyncBufStatus.Empty;
        }

        public AsyncBuf(int size)
          : this()
        {
            // One byte more than size, because PutNoLock caps Index and ResultSize at Data.Length
            // - 1.
            Data = new byte[size + 1];
            ResultSize = 0;
            Size = size;
            Index = 0;
            Status = AsyncBufStatus.Waitng;
        }


        public void Set(byte[] data,int size, int index)
        {
            Data = data;
            ResultSize = 0;
            Size = size;
            Index = index;
            Status = AsyncBufStatus.Ready;
            OperationDone.Reset();
            NeedsAttention.Set();
        }

        public void Start(IAsyncResult ar)
        {
            AsyncResult = ar;
            Status = AsyncBufStatus.Waitng;
        }


        public void Done()
        {
            Done(Size);
        }

        public void Done(int bytesread)
        {
            Status = AsyncBufStatus.Done;
            ResultSize = bytesread;
            OperationDone.Set();
        }


        /// <summary>
        /// Copies only what fits. With Length 9, Index 6 and size 5, 3 bytes are copied and
        /// returned, and Index becomes 9, which is capped to 8.
        /// </summary>
        public  int PutNoLock(byte[] newdata,int size)
        {
            int avail2put = Data.Length - Index;
            if (size > avail2put)
                size = avail2put;
            Array.Copy(newdata, 0, Data, Index, size);
            ResultSize += size;
            Index += size;
            if (Index >= Data.Length) Index = Data.Length - 1;
            if (ResultSize >= Data.Length) ResultSize = Data.Length - 1;
            OperationDone.Set();
            return size;
        }

        public void Put(byte[] newdata, int size)
        {
            // Discards the oldest bytes first, down to the capped Data.Length - 1: with Index 6,
            // size 5 and Length 9, 3 are dropped.
            if (Index + size > Data.Length - 1)
            {
                // A null destination makes Get drop the oldest bytes without copying them.
                Get(null, 0, Index + size - (Data.Length - 1));
            }

            lock (Data)
            {
                PutNoLock(newdata, size);
            }

        }

        /// <summary>
        /// Size is clamped to ResultSize. With ResultSize 5 and size 3, it copies bytes 0 to 2,
        /// moves bytes 3 and 4 to the front, and sets Index and ResultSize to 2.
        /// </summary>
        public int GetNoLock(byte[] data, int index, int size)
        {
            if (size > ResultSize) size = ResultSize;

            int availinbuffer = ResultSize - size;
            if (availinbuffer >= 0)
            {
                if (data != null)
                {
                    Array.Copy(Data, 0, data, index, size);
                }

                if (availinbuffer > 0)
                {
                    Array.Copy(Data, size, Data, 0, availinbuffer);
                }

                Index = availinbuffer;
                ResultSize = availinbuffer;
                return size;
            }
            else
            {
                return 0;
            }
        }


        public int Get(byte[] data, int index, int size)
        {
            lock (Data)
            {
                return GetNoLock(data, index, size);
            }
        }


        /// <summary>
        /// Returns the first line, with its '\n' byte, as ASCII text and moves the rest to the
        /// front; it returns null if no newline lies within ResultSize bytes.
        /// </summary>
        public string GetLine()
        {
            string str=null;
            lock (Data)
            {
                for (int i = 0; i < ResultSize; i++)
                {
                    if (Data[i] == 0xa) //EOL
                    {
                        str = Encoding.ASCII.GetString(Data, 0, i + 1);
                        int availinbuffer = ResultSize - (i + 1);
                        if (availinbuffer > 0)
                        {
                            Array.Copy(Data, i + 1, Data, 0, availinbuffer);
                        }

                        Index = availinbuffer;
                        ResultSize = availinbuffer;
                        break;
                    }

                }
            }
            return str;
        }

        public void Clear(int newsize=0)
        {
            // A newsize of 0 leaves Data null, so Put, Get and GetLine need a later Clear with a
            // size, or a Set, before use.
            Data = newsize==0?null:new byte[newsize];
            Size = newsize;
            Index = 0;
            Status = AsyncBufStatus.Empty;
            ResultSize = 0;
            Abort.Reset();
            NeedsAttention.Reset();
            // Signalled so that nothing waiting on the buffer stays blocked after a reset.
            OperationDone.Set();
        }


    }

}
