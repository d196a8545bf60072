/*
 * Exposes one shared instance that forwards sensor, register and buffer operations to an
 * IDLToolsDLLCS object, turning some results into out parameters and fixed failure values. Open
 * records the serial port, baud rate, logger and processor and starts the base class thread.
 * InitDLL passes the stored port and rate, mode 1 and a per-process pipe name to the library's
 * Init. Self calibration is the one operation run through the base class's named-method Run rather
 * than called directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using IDLToolsDLL;
using System.Threading;

namespace NorraTia
{
    public class ToolsDLL : ToolsDLLBase
    {
        private string _comportstr;
        private int _baudrate;

        /// <summary>
        /// A single library object per ToolsDLL, used by every forwarding method.
        /// </summary>
        private IDLToolsDLL.IDLToolsDLLCS IDLTools = new IDLToolsDLLCS();

        /// <summary>
        /// Value written to the out sensor id when opening a sensor fails.
        /// </summary>
        public const int SENSORIDERROR = 0;

        /// <summary>
        /// Separator between the device entries that EnumerateDLLDevices splits.
        /// </summary>
        public const char DEVSPLIT = ';';

        public const char BAUDSPLIT = ',';

        private string _pipename;
        private static ToolsDLL _instance;

        /// <summary>
        /// Runs FillMethods once, before the type is first used.
        /// </summary>
        static ToolsDLL()
        {
            FillMethods();
        }

        /// <summary>
        /// Created on first access and returned on every later access.
        /// </summary>
        public static ToolsDLL Instance
        {
            get
            {                
                if (_instance == null)
                    _instance = new ToolsDLL();                
                return _instance;
            }
        }

        /// <summary>
        /// Private, so instances come only from Instance. The X08 format writes the process id as
        /// eight upper-case hex digits, so id 4660 gives MOTIONLINK00001234 and each process gets
        /// its own pipe name.
        /// </summary>
        ToolsDLL()
        {
            _pipename = string.Format("MOTIONLINK{0:X08}", Process.GetCurrentProcess().Id);            
        }

        protected override string GetStdOutPipeName()
        {
            return _pipename;
        }
        
        protected override void StopProcessDLL()
        {
             
        }

        public bool Init(string comport, int baudrate, int stdoutmode, string pipename)
        {
            return IDLTools.Init(comport, baudrate, stdoutmode, pipename);
        }

        /// <summary>
        /// Uses the port and baud rate stored by Open, so they are unset until Open has run.
        /// 0x00000001 is passed as the stdout mode, together with the name from GetStdOutPipeName.
        /// </summary>
        protected override bool InitDLL()
        {            
            return Init(_comportstr, _baudrate, 0x00000001, GetStdOutPipeName());
        }

        protected override void FinitDLL()
        {
            IDLTools.FinitDLL();
        }

        protected override void PowerOffDLL()
        {
        }

        /// <summary>
        /// Blocks the calling thread for the given milliseconds, then always returns GT_OK.
        /// </summary>
        [AttributesDescription(new string[] { "Delay", "Dec: milliseconds" })]
        protected static int Delay(int timems)
        {
            Thread.Sleep(timems);
            return GT_OK;
        }

        public int EnableDataBuf(int sensorid, int intregaddr, int intregdata, int buffersize, int size, byte[] data)
        {
            return IDLTools.EnableDataBuf(sensorid, intregaddr, intregdata, buffersize, size, data);
        }

        public bool DisableDataBuf(int sensorid)
        {
            return IDLTools.DisableDataBuf(sensorid);
        }

        /// <summary>
        /// On failure the out count is set to 0, whatever the library wrote.
        /// </summary>
        public bool GetDataBuf(int sensorid, int input_size, byte[] input, out int bytereceived)
        {
            int _bytereceived;
            if (IDLTools.GetDataBuf(sensorid, input_size, input, out _bytereceived))
            {
                bytereceived = _bytereceived;
                return true;                
            }
            else
            {
                bytereceived = 0;
                return false;
            }
        }

        public byte GetPowerData(int sensorid, byte[] iddio, byte[] pd, byte[] iddcombo, byte[] iddxl, byte[] iddg)
        {
            return IDLTools.GetPowerData(sensorid, iddio, pd, iddcombo, iddxl, iddg);
        }

        public string[] EnumerateDLLDevices()
        {
            // Collects bytes up to the first zero byte or 0x2710 (10000) bytes, decodes them as
            // ASCII, trims separators from both ends and splits on DEVSPLIT; a buffer holding A;B;
            // would give the two entries A and B.
            int maxsize = 0x02710;
            byte[] data = new byte[maxsize];
            char[] split = new[] { DEVSPLIT };
            
            var listresult = new List<byte>();

            int counter = 0;
            while ((counter < maxsize) && (data[counter] != 0))                
            {
                listresult.Add(data[counter]);
                counter++;
            }
            return Encoding.ASCII.GetString(listresult.ToArray()).Trim(split).Split(split);            
        }

        public byte[] GetRawData(int sensorid, int size)
        {
            return IDLTools.GetRawData(sensorid, size);
        }

        public bool PutRawData(int sensorid, byte[] data, int size)
        {
            return IDLTools.PutRawData(sensorid, data, size);
        }

        public byte[] GetRegData(int sensorid, long address, int size)
        {
            return IDLTools.GetRegData(sensorid, address, size);
        }

        public byte? GetRegByte(int sensorid, long address)
        {
            return IDLTools.GetRegByte(sensorid, address);
        }

        public bool PutRegByte(int sensorid, long address, byte data)
        {
            return IDLTools.PutRegByte(sensorid, address, data);
        }

        public bool PutRegDataSingleTransaction(int sensorid, int address, int size, byte[] data)
        {
            return IDLTools.PutMultiRegSingleTransaction(sensorid, address, size, data);
        }

        
        public byte? GetRegBytePres2(int sensorid, long address)
        { 
            return IDLTools.GetRegBytePres2(sensorid, address);
        }

        public bool PutRegBytePres2(int sensorid, long address, byte data)
        {
            return IDLTools.PutRegBytePres2(sensorid, address, data);
        }
        

        /// <summary>
        /// Runs SelfCal by name through the base class and waits for it. It returns true only when
        /// the call finished without error and its result equals GT_OK.
        /// </summary>
        public bool doSelfCal(int sensorid)
        {
            object[] parObject = {sensorid};

            var fn = Run("SelfCal", parObject);
            fn.WaitTillFinished();
            if (fn.IsError)
            {
                return false;
            }
            if ((int)fn.Result == GT_OK)
            {
                return true;
            }
            return false;
        }

        public byte[] setOTP(int sensorid)
        {
            return IDLTools.setOTP(sensorid);
        }

        public bool setSpecialMode(int sensorid, int spMode, int option1, int option2, int option3, int option4, int option5)
        {
            return IDLTools.setSpecialMode(sensorid, spMode, option1, option2, option3, option4, option5);
        }

        public int? Get(IDLToolsDLL.DLLParamId paramid)
        { 
            return IDLTools.Get(paramid);
        }

        public bool Set(IDLToolsDLL.DLLParamId paramid, int value = 0)
        {
            return IDLTools.Set(paramid);
        }

        
        
        /// <summary>
        /// I2C maps to 0 and SPI to 1, and any other interface id keeps 0, the I2C value. On
        /// failure the out id is SENSORIDERROR.
        /// </summary>
        public bool OpenSensorEx(DLLInterfaceId i, int intoptions, int options, out int sensorid)
        {
            int Interface = 0;
            if (i == DLLInterfaceId.I2C)
                Interface = 0;
            else if (i == DLLInterfaceId.SPI)
                Interface = 1;

            int outsensorid;
            if (IDLTools.OpenSensorEx(Interface, intoptions, options, out outsensorid))
            {
                sensorid = outsensorid;
                return true;
            }
            else
            {
                sensorid = SENSORIDERROR;
                return false;
            }
            
        }

        /// <summary>
        /// Uses the same interface mapping and failure handling as OpenSensorEx, with one extra
        /// option passed through.
        /// </summary>
        public bool OpenSensorSecEx(DLLInterfaceId i, int intoptions, int options, int options1, out int sensorid)
        {
            int Interface = 0;
            if (i == DLLInterfaceId.I2C)
                Interface = 0;
            else if (i == DLLInterfaceId.SPI)
                Interface = 1;

            int outsensorid;
            if (IDLTools.OpenSensorSecEx(Interface, intoptions, options, options1, out outsensorid))
            {
                sensorid = outsensorid;
                return true;
            }
            else
            {
                sensorid = SENSORIDERROR;
                return false;
            }
        }

        public bool CloseSensorEx(int sensorid)
        {
            return IDLTools.CloseSensorEx(sensorid);
        }

        /// <summary>
        /// Stores the settings that InitDLL uses and starts the base thread, then returns OK
        /// without checking the device.
        /// </summary>
        public DLLEResultCode Open(string comportstr, int baudrate, ILogger log, IAutoProcessor con)
        {
            _log = log;
            _con = con;
            _comportstr = comportstr;
            _baudrate = baudrate;
            StartThread();
            return DLLEResultCode.OK;
        }

        /// <summary>
        /// Stops the base thread that Open started.
        /// </summary>
        public void Close()
        {
            StopThread();
        }
    }
}
