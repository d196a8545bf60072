/*
 * Serves one client at a time over a named byte-mode pipe, and a dedicated worker thread owns all
 * pipe I/O. Open starts the worker and blocks until the pipe is listening. The worker then waits
 * for a client, issues asynchronous reads into the read AsyncBuf and performs writes queued
 * through the write AsyncBuf, reacting to completion callbacks that only raise NeedsAttention
 * events. Callers block in Write until the worker ends the write, and consume input through Read,
 * GetLine or WaitInput, while an optional IAutoProcessor receives fixed-size chunks as data
 * arrives. When a client disconnects the pipe is closed and recreated, and Close stops the worker
 * and waits for it to finish.
 */
using System;
using System.IO.Pipes;
using System.Threading;

namespace NorraTia
{
    public class PipeServer : IDisposable
    {
        /// <summary>
        /// Each BeginRead asks for at most 0x7800 (30720) bytes, a slice of the 0x7D000 (512000)
        /// byte buffers sized by PIPEBUFSIZE, which also sets the pipe's in and out buffer sizes.
        /// </summary>
        private const int MAXIMALREAD = 0x7800;
        private const int PIPEBUFSIZE = 0x7D000;

        private IAutoProcessor _dataprocessor;
        private NamedPipeServerStream _pipe;
        /// <summary>
        /// Set by the worker once the pipe is listening, and set again when the worker exits, so
        /// Open's wait is released either way.
        /// </summary>
        private ManualResetEvent _opened;
        /// <summary>
        /// Stop request, a manual-reset event that stays set, so every later WaitAny that includes
        /// it returns at once.
        /// </summary>
        private ManualResetEvent _needtostop;
        private ManualResetEvent _stopped;
        private ManualResetEvent _connection;
        private ManualResetEvent _input;
        /// <summary>
        /// Byte count that WaitInput is waiting for; after each read the worker sets _input once
        /// the buffered count reaches it.
        /// </summary>
        private int _inputthreshold;
        private Thread _thread;
        private IAsyncResult _connectionresult;
        private bool _isneedtoclose;
        private AsyncBuf _read;
        private AsyncBuf _write;
        private ILogger _log;
        private string _pipetitle;
        private bool _isconnected;
        private bool _isopened;
        private byte[] _readbuf;
        private const int CONNECTCHECKTIMEOUT = 10000;
        private const string LF = "\r\n";
        static char[] _lftrim = new[] { '\r', '\n' };

        public PipeServer(string name, ILogger log, IAutoProcessor processor)
        {
            _log = log;
            _pipetitle = name;
            _dataprocessor = processor;
        }

        /// <summary>
        /// Calling Open again while already open only logs. Fresh events and buffers are created on
        /// each call, and the worker clears _isopened when it ends, so the server can be opened
        /// again after Close. The call blocks until the worker has created the pipe and begun
        /// waiting for a client.
        /// </summary>
        public void Open()
        {
            if (_isopened)
            {
                _log.WriteLine("PIPE '" + _pipetitle + "' already started");
                return;
            }
            _isopened = true;
            _isconnected = false;
            _isneedtoclose = false;
            _opened = new ManualResetEvent(false);
            _needtostop = new ManualResetEvent(false);
            _stopped = new ManualResetEvent(false);
            _connection = new ManualResetEvent(false);
            _input = new ManualResetEvent(false);
            _read = new AsyncBuf(PIPEBUFSIZE);
            _write = new AsyncBuf();
            _readbuf = new byte[PIPEBUFSIZE];
            _thread = new Thread(Run);
            _thread.Name = "Named Pipe '" + _pipetitle + "' Thread";
            _thread.Start();
            _opened.WaitOne();
        }

        /// <summary>
        /// Reports the read buffer's ResultSize, the same figure that WaitInput and the worker
        /// compare with the threshold.
        /// </summary>
        public int InputDataSize
        {
            get
            {
                return _read.ResultSize;
            }
        }

        public bool WaitInput(int size, int timeout)
        {
            // Resetting before the size check means a Set from the worker after the check is still
            // seen. Returns false when a stop has been requested or the timeout expires.
            _input.Reset();
            _inputthreshold = size;
            if (_read.ResultSize >= size)
            {
                return true;
            }
            return (WaitHandle.WaitAny(new WaitHandle[] { _needtostop, _input }, timeout) == 1);
        }

        /// <summary>
        /// Each outer pass creates a single-instance pipe, waits for a client or a stop request,
        /// then services reads and writes until the client disconnects, the stop request is seen
        /// enough times, or an exception occurs. The pipe is then closed, and the pass repeats
        /// unless closing was requested.
        /// </summary>
        private void Run()
        {
            _log.WriteLine("PIPE '" + _pipetitle + "' started");
            WaitHandle[] waitpipe = new WaitHandle[] { _needtostop, _connection };
            WaitHandle[] waitrw   = new WaitHandle[] { _needtostop, _read.NeedsAttention, _write.NeedsAttention };
            int i;
            int attempt = 0;
            while (!_isneedtoclose)
            {
                try
                {
                    _read.Clear(PIPEBUFSIZE);
                    _write.Clear(0);
                    _pipe = new NamedPipeServerStream(_pipetitle,
                                                      PipeDirection.InOut,
                                                      1,
                                                      PipeTransmissionMode.Byte,
                                                      PipeOptions.WriteThrough | PipeOptions.Asynchronous,
                                                      PIPEBUFSIZE,
                                                      PIPEBUFSIZE);
                    _connection.Reset();
                    _isconnected = false;
                    _log.WriteLine("PIPE '" + _pipetitle + "' waits for connection");
                    // Released here rather than after a connection, so Open returns as soon as the
                    // server is listening and not when a client arrives.
                    _opened.Set();
                    _connectionresult = _pipe.BeginWaitForConnection(OnIncomingConnection, null);
                    // Index 0 is the stop request and index 1 the connection callback. Stopping
                    // here leaves the outer loop directly, and the pipe is closed after that loop.
                    i = WaitHandle.WaitAny(waitpipe);
                    if (i == 0)
                    {
                        _isneedtoclose = true;
                        break;
                    }
                    _pipe.EndWaitForConnection(_connectionresult);
                    _isconnected = true;
                }
                catch (Exception ex)
                {
                    _log.WriteLine("PIPE '" + _pipetitle + "' create error '" + ex.Message + "'");
                    _isneedtoclose = true;
                }
                _log.WriteLine("PIPE '" + _pipetitle + "' connected");
                try
                {
                    // Only one read is outstanding at a time; the callback merely signals
                    // NeedsAttention, and this thread calls EndRead.
                    _read.Start(_pipe.BeginRead(_readbuf, 0, MAXIMALREAD, OnRead, null));
                    while (!_isneedtoclose)
                    {
                        i = WaitHandle.WaitAny(waitrw);
                        // _needtostop stays set, so this branch repeats without blocking. Passes
                        // with attempt 0 to 9 continue; on the eleventh pass attempt is 10, the
                        // counter is reset and the loop ends.
                        if (i == 0)
                        {
                            if (attempt++ < 10)
                            {
                                continue;
                            }
                            attempt = 0;
                            _isneedtoclose = true;
                            break;
                        }
                        if (i == 1)
                        {
                            int result = _pipe.EndRead(_read.AsyncResult);
                            // A zero-byte read means the client closed its end. Both buffers are
                            // aborted so that a caller blocked in Process returns 0, the processor
                            // is cleared, and breaking out lets the pipe be closed and recreated
                            // for the next client.
                            if (result == 0)
                            {
                                _isconnected = false;
                                _write.Abort.Set();
                                _read.Abort.Set();
                                if (_dataprocessor != null)
                                {
                                    _dataprocessor.Clear();
                                }
                                _log.WriteLine("PIPE '" + _pipetitle + "' disconnected");
                                break;
                            }
                            _read.Put(_readbuf, result);
                            // Signals WaitInput only once enough bytes are buffered; with a
                            // threshold of 100, reads of 60 and then 50 bytes set _input on the
                            // second read.
                            if (_read.ResultSize >= _inputthreshold)
                            {
                                _input.Set();
                            }
                            AutoProcessPipeInput();
                            // Both events are reset before the next BeginRead, so a completion
                            // that fires quickly sets them again after the reset instead of being
                            // wiped out.
                            _read.OperationDone.Reset();
                            _read.NeedsAttention.Reset();
                            _read.Start(_pipe.BeginRead(_readbuf, 0, MAXIMALREAD, OnRead, null));
                        }
                        else if (i == 2)
                        {
                            // Reset first, so a completion callback that arrives while this branch
                            // runs is not lost.
                            _write.NeedsAttention.Reset();
                            // Ready means a caller has queued data, and the write is started.
                            // Waitng means a started write has completed, so it is ended and
                            // marked with Done. Any other status is ignored.
                            switch (_write.Status)
                            {
                                case AsyncBufStatus.Ready:
                                    _write.Start(_pipe.BeginWrite(_write.Data, _write.Index, _write.Size, OnWrite, null));
                                    break;

                                case AsyncBufStatus.Waitng:
                                    _pipe.EndWrite(_write.AsyncResult);
                                    _write.Done();
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.WriteLine("PIPE '" + _pipetitle + "' communication error '" + ex.Message + "'");
                }
                // The pipe is closed and disposed after every pass, whether the client
                // disconnected or an error occurred; the pipe allows one instance, so the next
                // pass could not otherwise create a pipe with the same name.
                try
                {
                    if (_pipe != null)
                    {
                        _pipe.Close();
                        _pipe.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _log.WriteLine("PIPE '" + _pipetitle + "' close error '" + ex.Message + "'");
                }
                _pipe = null;
            }
            // Reached after the stop branch's break, which skips the per-pass close.
            if (_pipe != null)
            {
                _pipe.Close();
            }
            _pipe = null;
            _log.WriteLine("PIPE '" + _pipetitle + "' stopped");
            _isopened = false;
            _opened.Set();
            _stopped.Set();
        }

        /// <summary>
        /// Drains the read buffer in chunks of exactly ProcessThreshold bytes; with a threshold of
        /// 64 and 150 bytes buffered, Process is called twice and 22 bytes remain for later reads.
        /// </summary>
        private void AutoProcessPipeInput()
        {
            if (_dataprocessor != null)
            {
                while (_read.ResultSize >= _dataprocessor.ProcessThreshold)
                {
                    byte[] buf = new byte[_dataprocessor.ProcessThreshold];
                    _read.Get(buf, 0, _dataprocessor.ProcessThreshold);
                    _dataprocessor.Process(buf);
                }
            }
        }

        /// <summary>
        /// The three callbacks only raise events; EndRead, EndWrite and EndWaitForConnection are
        /// all called on the worker thread.
        /// </summary>
        private void OnRead(IAsyncResult ar)
        {
            _read.NeedsAttention.Set();
        }

        private void OnWrite(IAsyncResult ar)
        {
            _write.NeedsAttention.Set();
        }

        private void OnIncomingConnection(IAsyncResult ar)
        {
            _log.WriteLine("OnIncomingConnection '" + _pipetitle + "'");
            _connection.Set();
        }

        public bool IsOpen
        {
            get
            {
                return _isopened;
            }
        }

        public bool IsConnected
        {
            get
            {
                return _isconnected;
            }
        }

        /// <summary>
        /// Signals and waits only when open, blocking until the worker has closed the pipe and set
        /// _stopped.
        /// </summary>
        public void Close()
        {
            if (_isopened)
            {
                _log.WriteLine("PIPE '" + _pipetitle + "' close");
                _needtostop.Set();
                _stopped.WaitOne();
            }
            _thread = null;
        }

        /// <summary>
        /// Write calls this with the write buffer. The data is handed over and the wait happens
        /// inside a lock on the buffer, so concurrent writers run one after another. It returns 0
        /// on a stop request (index 0) or on an abort after disconnect (index 1), and otherwise the
        /// ResultSize that the buffer reported.
        /// </summary>
        private int Process(AsyncBuf b, byte[] data, int size, int index)
        {
            int result;
            lock (b)
            {
                b.Set(data, data.Length, 0);
                result = WaitHandle.WaitAny(new WaitHandle[] { _needtostop, b.Abort, b.OperationDone });
            }
            if (result == 0) //application shutdown
            {
                return 0;
            }
            if (result == 1) //pipe shutdown
            {
                b.Clear(0);
                return 0;
            }
            int resultsize = b.ResultSize;
            b.Clear(0);
            // Flushed only after the worker reports the operation done, and only while a client is
            // still connected. The worker may close the pipe meanwhile, so it is read once.
            NamedPipeServerStream pipe = _pipe;
            try
            {
                if ((pipe != null) && (pipe.IsConnected))
                {
                    pipe.Flush();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            return resultsize;
        }

        /// <summary>
        /// Returns 0 without touching the pipe when no client is connected or closing has begun;
        /// otherwise it blocks until the worker completes the write.
        /// </summary>
        public int Write(byte[] data)
        {
            if (_isneedtoclose || !_isconnected)
            {
                return 0;
            }
            return Process(_write, data, data.Length, 0);
        }

        /// <summary>
        /// Takes only data already buffered by the worker, which is the only reader of the pipe
        /// itself.
        /// </summary>
        public int Read(byte[] data, int index, int size)
        {
            if (_isneedtoclose || !_isconnected)
            {
                return 0;
            }
            return _read.Get(data, index, size);
        }

        /// <summary>
        /// Returns null rather than a line when no client is connected or closing has begun.
        /// </summary>
        public string GetLine()
        {
            if (_isneedtoclose || !_isconnected)
            {
                return null;
            }
            return _read.GetLine();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
