/*
 * Runs calls into a tools library on one dedicated worker thread. Callers queue DLLFunc objects
 * through Run, and the worker resolves each by name against static non-public methods of ToolsDLL
 * found by FillMethods, invokes it by reflection and marks it done. An error result clears the
 * queue, and GT_ERROR also ends the worker. StartThread must come before any calls: it opens the
 * output pipe, builds the callbacks and waits for the worker to start, and StopThread or Dispose
 * ends it. Data passed to DataProc is copied into a bounded queue read through TryDequeueData, and
 * PauseProc blocks its caller until ContinuePauseProc.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NorraTia
{
    public abstract class ToolsDLLBase : IDisposable
    {
        #region Delegates
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DataCallback(int id, IntPtr data, int size);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PauseCallback();
        #endregion
        #region Constants members
        /// <summary>
        /// Assembly used to resolve the enum types named in parameter styles; it is the assembly
        /// that holds ToolsDLL.
        /// </summary>
        private static Assembly _thisassembly = typeof(ToolsDLL).Assembly;
        public const string NOSCRIPT = "NOSCRIPT";
        /// <summary>
        /// Shared empty argument array for calls made with no parameters.
        /// </summary>
        private static object[] NOPARAMS = new object[0];
        public const int TRUE = 1;
        public const int FALSE = 0;
        /// <summary>
        /// A call that returns this int is treated as a fatal error that ends the worker thread.
        /// </summary>
        public const int GT_ERROR = -1;
        public const int GT_OK = 0;
            #endregion
        #region Members
        protected IAutoProcessor _con = null;
        protected ILogger _log = DummyLogger.Instance;
        private PipeServer _gtpipe = null;
        private ManualResetEvent _pauseprocevent = new ManualResetEvent(false);
        /// <summary>
        /// Worker state; Unknown means no worker is running, which is what IsRunning tests.
        /// </summary>
        private DLLStatus _status = DLLStatus.Unknown;
        protected Thread _thread = null;
        /// <summary>
        /// Set by StopThread; the worker checks it each time it wakes from waiting on the queue.
        /// </summary>
        protected bool _isneedtostop = false;
        private ManualResetEvent _threadstarted;
        private ManualResetEvent _threadstopped;
        /// <summary>
        /// The callback delegates are held in fields so they live as long as this instance, which
        /// matters when unmanaged code keeps pointers to them.
        /// </summary>
        protected DataCallback _dataproc = null;
        protected PauseCallback _pauseproc = null;
        public DeviceID DeviceId = DeviceID.Garnet;
        public int SecondaryDeviceType = disDeviceType.DEV_NONE; // Tools
        public int PrimaryDeviceType = disDeviceType.DEV_NONE; // Camera
        /// <summary>
        /// Pending calls, consumed only by the worker thread.
        /// </summary>
        private DLLFuncConcurrentQueue _fncqueue = new DLLFuncConcurrentQueue();
        /// <summary>
        /// Data blocks copied by DataProc, capped using MAXDLLDATA.
        /// </summary>
        private ConcurrentQueue<DLLData> _dlldata = new ConcurrentQueue<DLLData>();
        /// <summary>
        /// The call that returned GT_ERROR and so ended the worker.
        /// </summary>
        public DLLFunc LastErrorDLLFunc = default(DLLFunc);
        /// <summary>
        /// Set when the worker did not stop within the StopThread timeout and was aborted.
        /// </summary>
        private bool _ishangup = false;
        protected abstract string GetStdOutPipeName();
        protected abstract bool InitDLL();
        protected abstract void FinitDLL();
        protected abstract void PowerOffDLL();
        protected abstract void StopProcessDLL();
        /// <summary>
        /// Filled once by FillMethods and shared by all instances; FillFnc and the name properties
        /// need them filled first.
        /// </summary>
        private static MethodInfo[] _methods;
        private static string[] _methodnames;
        private static string[] _scriptmethodnames;
        #endregion
        #region Construction
        protected ToolsDLLBase()
        {
            
        }
        /// <summary>
        /// Collects the static non-public methods of ToolsDLL. The script-valid subset keeps only
        /// methods that carry an AttributesDescription whose function description does not contain
        /// NOSCRIPT, so a method with no description is never script-valid.
        /// </summary>
        protected static void FillMethods()
        {
            _methods = typeof(ToolsDLL).GetMethods(BindingFlags.Static | BindingFlags.NonPublic);
            _methodnames = _methods.Select(m => m.Name).ToArray();
          
            List<string> list = new List<string>();
            foreach (MethodInfo method in _methods)
            {
                AttributesDescription d = method.GetCustomAttributes(typeof(AttributesDescription), true).Cast<AttributesDescription>().FirstOrDefault();
                if (d != null)
                {
                    if (!d.FncDescription.Contains(NOSCRIPT))
                        list.Add(method.Name);
                }
            }
            _scriptmethodnames = list.ToArray();
        }
        public static string[] DLLFuncNames
        {
            get
            {
                return _methodnames;
            }
        }
        public static string[] ScriptValidDLLFuncNames
        {
            get
            {
                return _scriptmethodnames;
            }
        }

        /// <summary>
        /// True after StopThread had to abort a worker that did not stop in time.
        /// </summary>
        public bool IsHangup
        {
            get
            {
                return _ishangup;
            }
        }
        #endregion
        #region Function making
        /// <summary>
        /// Resolves fnc.Name to a method and fills in its description and each parameter's name,
        /// type, description and style. With isinitparams, a fresh empty Param is made for each
        /// method parameter; otherwise fnc.Parameters must already have exactly the method's count,
        /// or the call is marked as an error with no method. IsFilled is set even on failure, so
        /// the worker does not resolve it again. For example, a two-parameter method with a
        /// one-element Parameters array gives "Wrong parameters count ... 2 expected."
        /// </summary>
        public static void FillFnc(DLLFunc fnc , bool isinitparams = false)
        {
            if (fnc == null)
                return;

            fnc.IsFilled = true;

            MethodInfo method = _methods.FirstOrDefault(m => m.Name == fnc.Name);
            if (method == null)
            {
                fnc.Method = null;
                fnc.IsError = true;
                fnc.ErrorMessage = "Function '" + fnc.Name + "' not found";
                return;
            }
            fnc.Method = method;
            AttributesDescription desc = method.GetCustomAttributes(typeof(AttributesDescription), true).Cast<AttributesDescription>().FirstOrDefault();
            fnc.Description = desc == null ? string.Empty : desc.FncDescription;
            var methodparams = method.GetParameters();
            if (methodparams.Length == 0)
            {
                fnc.Parameters = null;
            }
            else
            {
                if (isinitparams)
                {
                    fnc.Parameters = new Param[methodparams.Length];
                    for (int i=0;i<methodparams.Length;++i)
                        fnc.Parameters[i] = new Param(string.Empty);
                }
                if (fnc.Parameters == null || fnc.Parameters.Length != methodparams.Length)
                {
                    fnc.Method = null;
                    fnc.IsError = true;
                    fnc.Status = DLLFunc.FncStatus.Error;

                    fnc.ErrorMessage = "Wrong parameters count for '" + fnc.Name + "'. " + methodparams.Length + " expected.";
                    return;
                }
                for (int i = 0; i < methodparams.Length; ++i)
                {
                    fnc.Parameters[i].Name = methodparams[i].Name;
                    fnc.Parameters[i].ParamType = methodparams[i].ParameterType;
                    if (desc == null)
                    {
                        fnc.Parameters[i].Description = string.Empty;
                        fnc.Parameters[i].Style = ParamStyle.Unknown;
                    }
                    else
                    {
                        // Parameters beyond the end of the description list get an empty
                        // description.
                        fnc.Parameters[i].Description = desc.ParamDescription.Length > i ? desc.ParamDescription[i] : string.Empty;
                        if (desc.ParamStyle == null)
                            fnc.Parameters[i].Style = ParamStyle.Unknown;
                        else
                        {
                            // A style that starts with ENUMMARK names an enum type; any other
                            // style string is parsed case-insensitively as a ParamStyle name, and
                            // a failed lookup or parse gives Unknown.
                            if (desc.ParamStyle[i].StartsWith(Param.ENUMMARK))
                            {
                                try
                                {
                                    // A style such as "@X" resolves to the type "NorraTia.X" in
                                    // this assembly.
                                    fnc.Parameters[i].EnumType = _thisassembly.GetType("NorraTia." + desc.ParamStyle[i].Substring(Param.ENUMMARK.Length), true);
                                    fnc.Parameters[i].Style = ParamStyle.Enum;
                                }
                                catch
                                {
                                    fnc.Parameters[i].Style = ParamStyle.Unknown;
                                }
                            }
                            else if (!Enum.TryParse(desc.ParamStyle[i], true,out fnc.Parameters[i].Style))
                                fnc.Parameters[i].Style = ParamStyle.Unknown;
                        }
                    }
                }
            }
            fnc.Status = DLLFunc.FncStatus.Ready;
        }
        #endregion
        #region Run function
        public DLLFunc Run(string fncname)
        {
            return Run(new DLLFunc(fncname,NOPARAMS));
        }
        public DLLFunc Run(string fncname, object[] parameters)
        {
            return Run(new DLLFunc(fncname, parameters));
        }
        /// <summary>
        /// Only queues the call and returns the same object; the worker runs it later, so callers
        /// wait on it with WaitTillFinished.
        /// </summary>
        public DLLFunc Run(DLLFunc fnc)
        {
            fnc.Status = DLLFunc.FncStatus.Waiting;
            _fncqueue.Enqueue(fnc);
            return fnc;
        }
        #endregion
        #region ReadMemory
        /// <summary>
        /// Runs ReadMem and waits for it. The called method fills the buffer passed as the third
        /// argument, and address and size are passed as uint. Returns null on error.
        /// </summary>
        public byte[] ReadMemory(DLLInterfaceIndex i, long address, long size)
        {
            byte[] data = new byte[size];
            DLLFunc fnc = Run("ReadMem", new object[4] { (int)i, (uint)address, data, (uint)size });
            fnc.WaitTillFinished();
            if (fnc.IsError)
                return null;
            return data;
        }
        public byte? ReadReg(DLLInterfaceIndex i, long address)
        {
            DLLFunc fnc = Run("ReadReg", new object[2] { (int)i, (uint)address });
            fnc.WaitTillFinished();
            if (fnc.IsError)
                return null;
            // The result is unboxed as int and narrowed to byte, so 0x1FF would give 0xFF.
            return (byte)((int)fnc.Result);
        }

        #endregion
        #region Output
        /// <summary>
        /// Returns null until StartThread has opened the pipe.
        /// </summary>
        public string GetOutput()
        {
            if (_gtpipe == null)
                return null;
            return _gtpipe.GetLine();
        }
        #endregion
        #region Pause
        /// <summary>
        /// Releases a thread blocked in PauseProc.
        /// </summary>
        public void ContinuePauseProc()
        {
            _pauseprocevent.Set();
        }
        #endregion
        #region Status
        public DLLStatus Status
        {
            get
            {
                return _status;
            }
        }
        #endregion
        #region Startstopthread
        /// <summary>
        /// Under a lock, opens the output pipe, creates the callbacks and fresh start and stop
        /// events, then initialises the library. If InitDLL fails, the pipe is closed and an
        /// exception is thrown before the thread starts. Otherwise it blocks until the worker
        /// signals that it is running.
        /// </summary>
        public void StartThread()
        {
            lock (this)
            {
                _gtpipe = new PipeServer(GetStdOutPipeName(),_log,_con);
                _gtpipe.Open();

                _pauseproc = new PauseCallback(PauseProc);
                _dataproc = new DataCallback(DataProc);

                _threadstarted = new ManualResetEvent(false);
                _threadstopped = new ManualResetEvent(false);

                _isneedtostop = false;
                _thread = new Thread(new ThreadStart(RunThread));
                _thread.Name = "Tools DLL thread";
                if (!InitDLL())
                {
                    _gtpipe.Close();
                    _thread = null;
                    throw new Exception("Tools DLL Init error");
                }
                _thread.Start();
                _threadstarted.WaitOne();
            }
        }
        /// <summary>
        /// Blocks the calling thread, with status shown as Pause, until ContinuePauseProc or
        /// StopThread sets the event, then restores the previous status.
        /// </summary>
        private void PauseProc()
        {
            if (_thread == null)
                return;
            // Reset first so that an earlier Set does not let this wait pass at once.
            _pauseprocevent.Reset();
            var lastst = _status;
            _status = DLLStatus.Pause;
            _pauseprocevent.WaitOne();
            _status = lastst;
        }
        const int MAXDLLDATA = 100;
        public bool TryDequeueData(out DLLData data)
        {
            return _dlldata.TryDequeue(out data);
        }
        /// <summary>
        /// Copies size bytes from the unmanaged pointer into a managed array. It then drops the
        /// oldest blocks while more than MAXDLLDATA are queued before adding the new one, so the
        /// queue holds at most MAXDLLDATA plus one.
        /// </summary>
        private void DataProc(int id,IntPtr data,int size)
        {
            var managedarray = new byte[size];
            for (int i = 0; i < size; ++i)
                managedarray[i] = Marshal.ReadByte(data, i);

            while (_dlldata.Count > MAXDLLDATA)
            {
                DLLData d;
                _dlldata.TryDequeue(out d);
            }

            _dlldata.Enqueue(new DLLData(id, managedarray));
        }
        /// <summary>
        /// Worker loop: waits for a call or a stop request, resolves the call if needed, invokes it
        /// and completes it. When the loop ends, by stop request or by GT_ERROR, new calls are
        /// refused, status returns to Unknown, and FinitDLL runs before the stopped event is set.
        /// </summary>
        private void RunThread()
        {
            // maybe data may left there
            _fncqueue.UnlockEnqueue();
            // Signalled once calls are taken and IsRunning is true, which StartThread's caller
            // reads next.
            _status = DLLStatus.Idle;
            _threadstarted.Set();

            while (true)
            {
                _status = DLLStatus.Idle;
                _fncqueue.WaitNotEmpty();
                _status = DLLStatus.Working;
                // CancelWait in StopThread wakes the wait, and this flag then ends the loop.
                if (_isneedtostop)
                    break;
                
                DLLFunc fnc = _fncqueue.Dequeue();
                if (fnc != null)
                {
                    if (!fnc.IsFilled)
                        FillFnc(fnc);

                    object funcresult;
                    if (fnc.IsError)
                        funcresult = null;
                    else
                    {
                        try
                        {
                            fnc.Status = DLLFunc.FncStatus.Processing;
                            // The methods are static, so no target object is passed.
                            funcresult = fnc.Method.Invoke(null, fnc.Params);
                        }
                        catch (Exception e)
                        {
                            funcresult = null;
                            fnc.Error(e.Message);
                        }
                    }
                    // A null result or GT_ERROR fails the call and discards every call still in
                    // the queue.
                    if (funcresult == null || (funcresult is int && (int)funcresult == GT_ERROR))
                    {
                        fnc.IsError = true;
                        fnc.Status = DLLFunc.FncStatus.Error;
                        _fncqueue.Clear();
                    }
                    // Done is called for failed calls as well as successful ones.
                    fnc.Done(funcresult);

                    // Only GT_ERROR, not a null result, ends the worker.
                    if (funcresult != null && (funcresult is int && (int)funcresult == GT_ERROR))
                    {
                        fnc.ErrorMessage += "Function returns GT_ERROR";
                        LastErrorDLLFunc = fnc;
                        break;
                    }
                }
            }

            // block additional not finished functions
            _fncqueue.LockEnqueue();
            _status = DLLStatus.Unknown;
            FinitDLL();
            _threadstopped.Set();
        }
        public bool IsRunning
        {
            get
            {
                return _status != DLLStatus.Unknown;
            }
        }
        /// <summary>
        /// Wakes a paused worker and the queue wait, then gives the worker 500 ms to finish. If it
        /// does not, the thread is aborted and IsHangup becomes true; otherwise the library is
        /// powered off. The pipe and events are closed afterwards, so StartThread must create new
        /// ones.
        /// </summary>
        public void StopThread() // or dispose
        {
            if (_thread == null)
                return;
            StopProcessDLL();
            // just in case
            _pauseprocevent.Set();

            _isneedtostop = true;
            _fncqueue.CancelWait();
            if (!_threadstopped.WaitOne(500))
            {
                _thread.Abort();
                _ishangup = true;
            }
            else
            {
                PowerOffDLL();
            }
            FinitDLL();
            _gtpipe.Close();
            _threadstarted.Close();
            _threadstopped.Close();
            _thread = null;
        }
        #endregion

        /// <summary>
        /// Same as StopThread; does nothing if no worker was started.
        /// </summary>
        public void Dispose()
        {
            StopThread();
        }
    }
    /// <summary>
    /// One block of data received through DataProc, with its numeric id cast to DLLDataType.
    /// </summary>
    public class DLLData
    {
        public DLLDataType Id;
        public byte[] Data;
        public DLLData(int id, byte[] data)
        {
            Id = (DLLDataType)id;
            Data = data;
        }
        /// <summary>
        /// Reads bytes from offset up to the first zero byte or the end, mapping each byte to the
        /// char with the same code. An offset at or past the end gives an empty string. For bytes
        /// 0x41 0x42 0x00 0x43 it gives "AB".
        /// </summary>
        public string GetString(int offset = 0)
        {
            if (Data == null || Data.Length <= offset)
                return string.Empty;
            var sb = new StringBuilder();
            for (int i = offset; i < Data.Length; ++i)
            {
                if (Data[i] == 0)
                    break;
                sb.Append(Convert.ToChar(Data[i]));
            }
            return sb.ToString();
        }
        public T ToStructure<T>() where T : struct
        {
            return ByteArrayToStructure<T>(Data);
        }
        /// <summary>
        /// Pins the array so its address stays fixed while the structure is marshalled from it,
        /// then frees the handle. The array must be at least the struct's unmanaged size.
        /// </summary>
        private T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return structure;
        }
    }
}
