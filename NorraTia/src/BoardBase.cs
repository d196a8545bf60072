/*
 * Defines the abstract base that sensor board drivers extend to reach registers through a shared
 * ToolsDLL instance. Register addresses carry a bank in bits 8 to 15, and PrepareBank switches to
 * that bank before each banked byte access. Named fields are resolved through an optional RegsDB
 * and packed or unpacked with the IByteConverter. Two nested helpers turn key/value text into
 * settings: SettingsDB, and SettingsBase, which exposes its Description-tagged properties by name
 * through reflection. Connect must supply the DLL before any register call, and the sensor id must
 * be nonzero before buffering can be set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace NorraTia
{
    public abstract partial class BoardBase : RegTransportProvider
    {
        public const int UNKNOWNBANK = -1;

        /// <summary>
        /// Stays null until Connect runs, and every register, raw, power and self-cal call goes
        /// through it, so Connect has to come first.
        /// </summary>
        protected ToolsDLL _dll = null;
        private ILogger _log = DummyLogger.Instance;
        private IDataVisualizer _show = null;
        /// <summary>
        /// Zero means no sensor is open. IsOpened and CreateBufferingFeature both test this, and
        /// every DLL call passes it as the target.
        /// </summary>
        protected int _sensorid = 0;
        private BufferingFeature _buff = null;
        private QuickRun _quickrunprocdata = null;
        protected ILogger Log { get { return _log; } }
        protected IDataVisualizer Show { get { return _show; } }
        protected BufferingFeature Buff { get { return _buff; } }
        public bool IsOpened { get { return _sensorid != 0; } }
        public string Version { get; set; }
        public  QuickRun QuickRunData { get { return _quickrunprocdata; } }
        /// <summary>
        /// Sets the byte order that Put and Get use for fields spanning several bytes. The default
        /// is the LE converter.
        /// </summary>
        public IByteConverter ByteConvert { get { return _bc; } set { _bc = value; } }
        public bool isPaused = false;
        
        /// <summary>
        /// Holds a flat string map serialized as key@value| entries. Its static Pack and Unpack are
        /// reused by SettingsBase with other separators.
        /// </summary>
        public class SettingsDB
        {
            private const char SPLITVAL = '@';
            private const char SPLITVAR = '|';

            Dictionary<string, string> _data = new Dictionary<string,string>();

            /// <summary>
            /// s must not be null, because Unpack calls Split on it.
            /// </summary>
            public SettingsDB(string s)
            {
                _data = Unpack(s, SPLITVAL, SPLITVAR);
            }

            /// <summary>
            /// Returns null for an unknown name, so callers cannot tell a missing key from a stored
            /// null.
            /// </summary>
            public string Get(string name)
            {
                if (!_data.Keys.Contains(name))
                {
                    return null;
                }

                return _data[name];
            }

            /// <summary>
            /// Adds the key or overwrites an existing one.
            /// </summary>
            public void Set(string name, string val)
            {
                _data[name] = val;
            }

            /// <summary>
            /// Every entry, including the last, is followed by splitvar. For example {a:1, b:2}
            /// packs as "a@1|b@2|", and Unpack drops the empty tail piece.
            /// </summary>
            public static string Pack(Dictionary<string, string> src, char splitval, char splitvar)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var kv in src)
                {
                    sb.Append(kv.Key);
                    sb.Append(splitval);
                    sb.Append(kv.Value);
                    sb.Append(splitvar);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Keeps only pieces that split into exactly two parts, so an empty piece or one with
            /// an extra splitval such as "c@x@y" is dropped silently. A repeated key keeps its last
            /// value. Pack does no escaping, so a key or value holding either separator will not
            /// survive a round trip.
            /// </summary>
            public static Dictionary<string, string> Unpack(string src, char splitval, char splitvar)
            {
                Dictionary<string, string> d = new Dictionary<string, string>();
                foreach (var s in src.Split(splitvar))
                {
                    var parts = s.Split(splitval);
                    if (parts.Length == 2)
                    {
                        d[parts[0]] = parts[1];
                    }
                }
                return d;
            }

            public override string  ToString()
            {
 	                return Pack(_data, SPLITVAL, SPLITVAR);
 	        }
        }

        /// <summary>
        /// Holds one board's configuration. Only properties carrying a DescriptionAttribute can be
        /// reached by name through Get, Set, FromString and ToString. The rest are plain state that
        /// the driver fills in.
        /// </summary>
        public class SettingsBase
        {
            #region settings from file
            public const int I2CADDRESNOTSET = 0;
            /// <summary>
            /// Marks the second I2C address as unset. The field below starts at this value, while
            /// the first address has no such default.
            /// </summary>
            public const int I2CADDRESS1NOTSET = 0xffff; 
            public const int INTOPTIONSDEFAULT = 4;
            public const int OPTIONSDEFAULT = 0;
            public const int OPTIONS_I2CPULLUP = 2;
            public const int OPTIONS_ADISPROTOCOL = 1;
       
            private bool _polling_mode;
            private int _current_ODR;
            private int _current_sec_ODR;
            private int _options;
            private int _options1;
            private int _i2caddress;
            private bool _specialModeSupported;
            private bool _isRunTimeChangeSupported;
            private bool _isGen2PressureSensor;
            private int _i2caddress1=I2CADDRESS1NOTSET;
            private bool _diffModeSupported = true;
            private bool _boardLocationSupported = true;

            private int[] _accel_fsr_options;
            private int[] _gyro_fsr_options;
            private int[] _temp_fsr_options;
            private int[] _pres_fsr_options;
            private int[] _comp_fsr_options;
            #endregion
                
            /// <summary>
            /// IntOptions starts at INTOPTIONSDEFAULT. The other numbers start at zero and the
            /// arrays at null.
            /// </summary>
            public SettingsBase(string id)
            {
                _id = id;
                IntOptions = INTOPTIONSDEFAULT;
            }

            /// <summary>
            /// The Description text on these properties is what GetPropertyDescription returns, and
            /// tagging a property is what makes it visible to the string round trip.
            /// </summary>
            [System.ComponentModel.Description("Sensor interface")]
            public DLLInterfaceId Interface { get; set; }
            [System.ComponentModel.Description("Sensor Location")]
            public DLLSensorLocationId SensorLocationSelected { get; set; }
            [System.ComponentModel.Description("Filter mode")]
            public DLLFilterModeId    FilterModeSelected { get; set; }
            [System.ComponentModel.Description("Special mode")]
            public DllSpecialMode SpecialModeSelected { get; set; }
            [System.ComponentModel.Description("ODR [Hz]")]
            public int ODRSelected { get; set; }
            [System.ComponentModel.Description("Sec ODR [Hz]")]
            public int Sec_ODRSelected { get; set; }
            [System.ComponentModel.Description("Accel FSR")]
            public int AccelFSRSelected { get; set; }
            [System.ComponentModel.Description("Gyro FSR")]
            public int GyroFSRSelected { get; set; }
            [System.ComponentModel.Description("Data Units")]
            public int UnitsSelected { get; set; }
            public int[] ODR { get; set; }
            public int[] ODRLP { get; set; }
            public int[] Sec_ODR { get; set; }
            public DLLSensorLocationId[] SensorLocation { get; set; }
            public DLLFilterModeId[] FilterMode { get; set; }
            public DllSpecialMode[] SpecialMode { get; set; }
            public int[] AccelFSR { get; set; }
            public int[] GyroFSR { get; set; }
            public bool isPollingOnly
            {
                get { return _polling_mode; }
                set { _polling_mode = value; }
            }
            public int  Current_ODR
            {
                get { return _current_ODR; }
                set { _current_ODR = value; }
            }
            public int  Current_Sec_ODR
            {
                get { return _current_sec_ODR; }
                set { _current_sec_ODR = value; }
            }
            /// <summary>
            /// Can only be written. Its value is read back through Options while Interface is I2C.
            /// </summary>
            public int I2CAddress
            {
                set { _i2caddress = value; }
            }
            public int I2CAddress1
            {
                get { return _i2caddress1; }
                set { _i2caddress1 = value; }
            }
            /// <summary>
            /// With an I2C interface this returns the I2C address instead of the stored options,
            /// and a write still goes to _options. For example, after Options = 1 and I2CAddress =
            /// 0x68, reading gives 0x68 under I2C and 1 otherwise.
            /// </summary>
            public int Options
            {
                get { return Interface == DLLInterfaceId.I2C ? _i2caddress : _options; }
                set { _options = value; }
            }
            /// <summary>
            /// Works like Options for the second address, which defaults to I2CADDRESS1NOTSET.
            /// </summary>
            public int Options1
            {
                get { return Interface == DLLInterfaceId.I2C ? _i2caddress1 : _options1; }
                set { _options1 = value; }
            }
            public int IntOptions
            {
                get ;
                set;
            }
            public int[] Accel_FSR_Options
            {
                get { return _accel_fsr_options; }
                set { _accel_fsr_options = value; }
            }
            public int[] Gyro_FSR_Options
            {
                get { return _gyro_fsr_options; }
                set { _gyro_fsr_options = value; }
            }
            public int[] Temp_FSR_Options
            {
                get { return _temp_fsr_options; }
                set { _temp_fsr_options = value; }
            }
            public int[] Pres_FSR_Options
            {
                get { return _pres_fsr_options; }
                set { _pres_fsr_options = value; }
            }
          
            public int[] Comp_FSR_Options
            {
                get { return _comp_fsr_options; }
                set { _comp_fsr_options = value; }
            }
            public bool isI2Cvalid { get; set; }
            public bool isSPIvalid { get; set; }
            public bool SelfCalSupported { get; set; }
            public bool isDifferentModeSupported
            {
                get { return _diffModeSupported; }
                set { _diffModeSupported = value; }
            }
            public bool isboardLocationSupported
            {
                get { return _boardLocationSupported; }
                set { _boardLocationSupported = value; }
            }
            public bool isSpecialModeSupported
            {
                get { return _specialModeSupported; }
                set { _specialModeSupported = value; }
            }
            public bool isRunTimeChangeSupported
            {
                get { return _isRunTimeChangeSupported; }
                set { _isRunTimeChangeSupported = value; }
            }
            public bool isGen2PressureSensor
            {
                get { return _isGen2PressureSensor; }
                set { _isGen2PressureSensor = value; }
            }
            
            /// <summary>
            /// These separators differ from SettingsDB's '@' and '|', so the two text formats are
            /// not interchangeable.
            /// </summary>
            private const char SPLITVAL = '=';
            private const char SPLITVAR = ';';

            #region rw properties
            /// <summary>
            /// Pairs a reflected property with its description. Name falls back to "Null" when Info
            /// is missing.
            /// </summary>
            private class Prop
            {
                public System.Reflection.PropertyInfo Info = null;
                public System.ComponentModel.DescriptionAttribute Descr = null;
                public string Name { get { return Info != null ? Info.Name : "Null"; } }
            }

            private string _id;
            public string Id { get { return _id; } }

            private Dictionary<string, Prop> _prop;
            /// <summary>
            /// Builds the name cache once per instance on first use, by scanning the runtime type.
            /// Tagged properties of a derived class are included as well. Key order follows
            /// reflection order.
            /// </summary>
            public string[] GetProperties()
            {
                if(_prop==null)
                {
                    _prop = new Dictionary<string, Prop>();
                    
                    var pi = GetType().GetProperties();
                    foreach(var p in pi)
                    {
                        var da = p.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true).Cast<System.ComponentModel.DescriptionAttribute>().FirstOrDefault();
                        if(da!=null)
                        {
                            _prop[p.Name]=new Prop() {Info=p, Descr=da };
                        }
                    }
                }
                return _prop.Keys.ToArray();
            }

            /// <summary>
            /// Returns false, with val null, for names that are not tagged. Otherwise the value is
            /// read by reflection.
            /// </summary>
            public bool Get(string name, out object val)
            {
                if(_prop==null)
                {
                    GetProperties();
                }

                val = null;
                if(!_prop.Keys.Contains(name))
                {
                    return false;
                }

                val = _prop[name].Info.GetValue(this);
                return true;
            }
            
            /// <summary>
            /// Any exception from SetValue, such as a value of the wrong type, is turned into
            /// false.
            /// </summary>
            public bool Set(string name, Object val)
            {
                if(_prop==null)
                {
                    GetProperties();
                }

                if (!_prop.Keys.Contains(name))
                {
                    return false;
                }

                try
                {
                    _prop[name].Info.SetValue(this, val);
                }
                catch
                {
                    return false;
                }
               
                return true;
            }

            public Type GetPropertyType(string name)
            {
                if(_prop==null)
                {
                    GetProperties();
                }
                
                if (_prop.Keys.Contains(name))
                {
                   return _prop[name].Info.PropertyType;
                } 
                
                return null;
            }

            public string GetPropertyDescription(string name)
            {
                if(_prop==null)
                {
                    GetProperties();
                }
                
                if (_prop.Keys.Contains(name))
                {
                   return _prop[name].Descr.Description;
                } 
                
                return null;
            }

             /// <summary>
             /// A null string is ignored. Entries whose names are not tagged properties are
             /// skipped.
             /// </summary>
             public void FromString(string str)
             {
                 if(str==null)
                 {
                     return;
                 }
                
                 var dct = SettingsDB.Unpack(str, SPLITVAL, SPLITVAR);
                 foreach(var kv in dct)
                 {
                     Type t = GetPropertyType(kv.Key);
                     if(t == null)   
                     {
                         continue;
                     }
                     
                     // Converts the text through the property type's TypeConverter, so
                     // "Interface=I2C" becomes the enum member and "ODRSelected=100" becomes an
                     // int. A conversion exception is not caught here, even though Set swallows
                     // errors from the assignment itself.
                     var val = System.ComponentModel.TypeDescriptor.GetConverter(t).ConvertFrom(kv.Value);
                     Set(kv.Key, val);
                 }
             }

             /// <summary>
             /// Writes each tagged property as name=value; with a trailing ';', which FromString
             /// can read back. Enum values are written by member name.
             /// </summary>
             public override string ToString()
             {
                 Dictionary<string, string> d = new Dictionary<string, string>();
                 foreach(var p in GetProperties())
                 {
                     object o;
                     if(Get(p, out o))
                     {
                         d[p]=o.ToString();
                     }
                 }

                 return SettingsDB.Pack(d, SPLITVAL, SPLITVAR);
             }
            #endregion
        }

        public SettingsBase GetSettings() { return _settings; } 
        protected SettingsBase _settings;

        /// <summary>
        /// Leaves the sensor id at 0, so IsOpened is false until a derived driver sets SensorId.
        /// </summary>
        public BoardBase(SettingsBase settings)
        {
            _sensorid = 0;
            _dll = null;
            this._log = DummyLogger.Instance;
            this._show = null;

            _settings = settings;
        }
            // allows sharing DLL instance among many SensorHub sensors
        public void Connect(ToolsDLL dll, ILogger log, IDataVisualizer show)
        {
            // Several boards may receive the same dll object, and each one addresses its own
            // sensor through _sensorid.
            _dll = dll;
            this._log = log;
            this._show = show;
        }

        /// <summary>
        /// Derived Open logic is expected to set this. A nonzero value marks the board as opened.
        /// </summary>
        public int SensorId { get { return _sensorid; } set { _sensorid = value; } }

        /// <summary>
        /// QuickRun gets a reference to this board. QuickRunData stays null until this is called.
        /// </summary>
        public void InitBase()
        {
            _quickrunprocdata = new QuickRun(this);
        }

        /// <summary>
        /// The base hooks do nothing and report success. Overrides supply the device logic.
        /// </summary>
        public virtual bool Open() 
        { 
            return true; 
        }
        
        public virtual bool changeAFSR(int value)
        {
            return true;
        }

        public virtual bool changeODR(int value)
        {
            return true;
        }
        public virtual bool changeGFSR(int value)
        {
            return true;
        }

        public virtual void Init() 
        {
        }

        /// <summary>
        /// Calls Stop only when Start ran without a matching Stop, then drops the buffering helper.
        /// Overrides should call the base so this pairing holds.
        /// </summary>
        public virtual bool Close() 
        { 
            if (toCallStop)
            {
                Stop();
            }

            _buff = null; 
            return true; 
        }

        /// <summary>
        /// Records that Close must later call Stop.
        /// </summary>
        public virtual bool Start() 
        { 
            toCallStop=true;
            return true; 
        }

        public virtual bool Stop() 
        {
            toCallStop=false;             
            return true; 
        }
        public virtual bool Loop() 
        { 
            return true; 
        }

        /// <summary>
        /// Set by Start and cleared by Stop, so Close never calls Stop twice.
        /// </summary>
        bool toCallStop = false;

        /// <summary>
        /// Splits a combined address into the low byte and the bank from bits 8 to 15. For example
        /// 0x0312 gives addr 0x12 and bank 3. Bits above 15 are dropped. Drivers with another
        /// layout override this.
        /// </summary>
        virtual protected bool SplitRegisterAddress(long address, out long addr, out long bank)
        {
            addr = address & 0xFF;
            bank = (address & 0xFF00) >> 8;
            return true;
        }

        public virtual bool FSRChnaged()
        {
            return true;
        }

        /// <summary>
        /// The base accepts any bank without touching the device. Drivers override this to write
        /// their bank-select register.
        /// </summary>
        virtual protected bool ChangeBank(long newbankvalue)
        {
            return true;
        }

        /// <summary>
        /// The default reports success with -99 as the value read.
        /// </summary>
        virtual protected bool getSpecialReg(int bank, int address, out int valueRead)
        {
            valueRead = -99;
            return true;
        }
        virtual protected bool setSpecialReg(int bank, int address, byte valueRead)
        {
            return true;
        }
        public bool ChangeRegBank(long newbankvalue)
        {
            return ChangeBank(newbankvalue);
        }
        
        /// <summary>
        /// Calls ChangeBank on every access, without comparing against _bank, and records the bank
        /// only when the switch succeeds.
        /// </summary>
        private bool ChangeBankEx(long newbankvalue)
        {
            bool r = ChangeBank(newbankvalue);
            if(r)
            {
                _bank = newbankvalue;
            }
            
            return r;
        }
        public const int NOTFOUND = -1;
        public const long UNDEFBANK = -1;

        public bool getSpecialRegister(int bank, int address,out int valueRead)
        {
            return getSpecialReg(bank, address, out valueRead);
        }
        /// <summary>
        /// Only the low 8 bits of data reach the register.
        /// </summary>
        public bool setSpecialRegister(int bank, int address, int data)
        {
            return setSpecialReg(bank, address, (byte)data);
        }
        /// <summary>
        /// On failure the untouched address is handed back and false is returned. Callers then give
        /// up without doing any I/O.
        /// </summary>
        private bool PrepareBank(long address, out long strippedaddress)
        {
            long intaddress;
            long newbank;
            if (!SplitRegisterAddress(address, out intaddress, out newbank))
            {
                strippedaddress = address;
                return false;
            }

            if(!ChangeBankEx(newbank))
            {
                strippedaddress = address;
                return false;
            }

            strippedaddress = intaddress;
            return true;
        }
        /// <summary>
        /// Starts at UNDEFBANK and afterwards holds the last bank switched to successfully.
        /// </summary>
        protected long _bank = UNDEFBANK;

        IByteConverter _bc = ByteConverter.LE;
        
        /// <summary>
        /// Goes through the banked path and writes the low byte of data.
        /// </summary>
        public virtual bool PutOneReg(long address, int data)
        {
            return PutRegByte(address, (byte)data);
        }

        /// <summary>
        /// Widens the byte to an int and keeps null when the read fails.
        /// </summary>
        public virtual int? GetOneReg(long address)
        {
            var r = GetRegByte(address);
            if (!r.HasValue)
            {
                return null;
            }
            return r.Value;
        }

        RegsDB _regsdb = null;
        public void SetRegsDB(RegsDB regsdb)
        {
            this._regsdb = regsdb;
        }

        /// <summary>
        /// Returns NOTFOUND (-1) both when no RegsDB is attached and when it has no entry for
        /// regnum.
        /// </summary>
        public int GetPORV(int regnum)
        {
            if (_regsdb == null)
            {
                return NOTFOUND;
            }

            int val;
            if (!_regsdb.GetPORV(regnum, out val))
            {
                return NOTFOUND;
            }

            return val;
        }

        /// <summary>
        /// Looks up the field's address, bit offset and bit size by name. The write fails with
        /// false if no RegsDB is attached or the name is unknown.
        /// </summary>
        public bool Put(string name, int value)
        {
            if(_regsdb==null)
            {
                return false;
            }

            long regaddr;
            int bitoffset;
            int bitsize;
            
            if (!_regsdb.Find(name, out regaddr, out bitoffset, out bitsize))
            {
                return false;
            }

            int regsize;
            // Byte count is bitoffset plus bitsize rounded up to whole bytes and capped at 4. For
            // example 12 bits at offset 0 gives 2 bytes, 8 bits at offset 4 gives 2, 40 bits gives 4.
            regsize = (bitoffset + bitsize)/8 + ((bitoffset + bitsize) %8 == 0 ? 0 : 1);
            
            // Limits the transfer to RegsDB.MAXBYTESPERREG bytes, which is 4 according to the
            // sizing comment above.
            if(regsize > RegsDB.MAXBYTESPERREG)
            {
                regsize = RegsDB.MAXBYTESPERREG;
            }

            // A byte-aligned field is written directly. Exactly 8 bits is a single banked byte
            // write, and wider fields are converted to regsize bytes with the current byte order.
            if (bitoffset==0 && bitsize % 8 == 0)
            {
                if (bitsize == 8)
                {
                    return PutRegByte(regaddr, (byte)value);
                }

                var bytesVal = _bc.ToByte(value, regsize);
                if (!PutRegData(regaddr, bytesVal, 0, regsize))
                {
                    return false;
                }

                return true;
            }
            else
            {
	            // An unaligned field is bit-copied into a fresh four-byte buffer using the field's
	            // offset and size, and regsize bytes of that buffer are written. Nothing is
	            // written if BitCopy fails.
	            var bytesVal = _bc.ToByte((uint)value);

	            var regVal = new byte[4];
                if (!RegsDB.BitCopy(regVal, bitoffset, bytesVal, 0, bitsize))
                {
                    return false;
                }

                if (!PutRegData(regaddr, regVal, 0, regsize))
                {
                    return false;
                }

                return true;
            }
        
        }



        /// <summary>
        /// Returns only the address of the named field. The bit offset and size are ignored, and
        /// null is returned when the name cannot be resolved.
        /// </summary>
        public long? GetRegAddr(string name)
        {
             if(_regsdb==null)
            {
                return null;
            }

            long regaddr;
            int bitoffset;
            int bitsize;
            
            if (!_regsdb.Find(name, out regaddr, out bitoffset, out bitsize))
            {
                return null;
            }
            return regaddr;
        }


        /// <summary>
        /// Reads a named field, returning null when there is no database, the name is unknown, or
        /// any read or conversion fails.
        /// </summary>
        public int? Get(string name)
        {
            if(_regsdb==null)
            {
                return null;
            }

            long regaddr;
            int bitoffset;
            int bitsize;
            
            if (!_regsdb.Find(name, out regaddr, out bitoffset, out bitsize))
            {
                return null;
            }

            int regsize;
            // Same sizing as Put: ceil((bitoffset + bitsize)/8), capped at 4 bytes.
            regsize = (bitoffset + bitsize)/8 + ((bitoffset + bitsize) %8 == 0 ? 0 : 1);
            
            if(regsize > RegsDB.MAXBYTESPERREG)
            {
                regsize = RegsDB.MAXBYTESPERREG;
            }

            // An aligned 8-bit field is one banked byte read. Wider aligned fields read regsize
            // bytes and convert them with the current byte order.
            if(bitoffset==0 && bitsize % 8 == 0)
            {
                if(bitsize==8)
                {
                    var regval = GetRegByte(regaddr);
                    if(!regval.HasValue)
                    {
                        return null;
                    }

                    return regval.Value;
                }
                else
                {
	                var bytesVal = GetRegData(regaddr,regsize);
	                var bitval = _bc.ToInt(bytesVal, 0, regsize);
	                if (!bitval.HasValue)
	                {
	                    return null;
	                }
	
	                return (int)bitval.Value;
                }
            }
            else
            {
	            // For an unaligned field at offset 4 with size 6, 10 bits span 2 bytes. Those 2
	            // bytes are read, the 6 bits are moved to bit 0, and only 1 byte is converted.
	            var regVal = GetRegData(regaddr,regsize);
	            if(regVal==null)
	            {
	                return null;
	            }
	
	            var convValue= new byte[4];
	            if (!RegsDB.BitCopy(convValue, 0, regVal, bitoffset, bitsize))
	            {
	                return null;
	            }
	
	            // The field now starts at bit 0, so its own byte count is converted.
	            var bitval = _bc.ToInt(convValue, 0, bitsize/8 + (bitsize %8 == 0 ? 0 : 1));
	            if (!bitval.HasValue)
	            {
	                return null;
	            }
	
	            return (int)bitval.Value;
            }
        }

        /// <summary>
        /// Uses the raw address with no bank split or switch, the same as PutRegByteNoBank.
        /// </summary>
        public bool PutReg(long address, byte data)
        {
            return _dll.PutRegByte(_sensorid, address, data);
        }

        /// <summary>
        /// Splits the address, switches the bank, and then writes to the in-bank address. For
        /// example 0x0312 selects bank 3 and writes register 0x12.
        /// </summary>
        public bool PutRegByte(long address, byte data)
        {
            long strippedaddress;

            if(!PrepareBank(address, out strippedaddress))
            {
               return false;
            }

            return _dll.PutRegByte(_sensorid, strippedaddress, data);
        }

        /// <summary>
        /// Sends the raw address to the DLL's Pres2 write, without bank handling.
        /// </summary>
        public bool PutRegBytePres2(long address, byte data)
        {
            return _dll.PutRegBytePres2(_sensorid, address, data);
        }

        public bool PutRegByteNoBank(long address, byte data)
        {
            return _dll.PutRegByte(_sensorid, address, data);
        }

        
        /// <summary>
        /// Banked read. Returns null when the bank switch fails, and otherwise returns whatever the
        /// DLL gives back.
        /// </summary>
        public byte? GetRegByte(long address)
        {
            long strippedaddress;

            if(!PrepareBank(address, out strippedaddress))
            {
                return null;
            }

            return _dll.GetRegByte(_sensorid, strippedaddress);
        }

        /// <summary>
        /// Reads the raw address without bank handling, the same as GetRegByteNoBank.
        /// </summary>
        public byte? GetReg(long address)
        {
            return _dll.GetRegByte(_sensorid, address);
        }

        public byte? GetRegBytePres2(long address)
        {
            return _dll.GetRegBytePres2(_sensorid, address);
        }

        public byte? GetRegByteNoBank(long address)
        {
            return _dll.GetRegByte(_sensorid, address);
        }

        /// <summary>
        /// Switches once to the bank of the start address and then reads size bytes in a single DLL
        /// call.
        /// </summary>
        public byte[] GetRegData(long address, int size)
        {
            long strippedaddress;

            if(!PrepareBank(address, out strippedaddress))
            {
                return null;
            }

            return _dll.GetRegData(_sensorid, strippedaddress, size);
        }
        
        /// <summary>
        /// Writes one banked byte at a time, so each address is split separately. Going from 0x01FF
        /// to 0x0200 switches from bank 1 to bank 2. It stops at the first failed byte, and the
        /// bytes already written stay written.
        /// </summary>
        public bool PutRegData(long address, byte[] data, int startindex, int size)
        {
            for (int i = 0; i < size; i++)
            {
                if (!PutRegByte(address + i, data[i + startindex]))
                {
                    return false;
                }
            }
            return true;
        }
       
        /// <summary>
        /// Sends all bytes in one DLL call with the raw address and no bank handling, and reports
        /// true once that call returns.
        /// </summary>
        public bool PutRegDataSingleTransaction(int address, int size,byte[] data)
        {
                _dll.PutRegDataSingleTransaction(_sensorid, address, size,data);
                return true;
        }

        /// <summary>
        /// data must not be null, because its Length sets the byte count.
        /// </summary>
        public bool PutRegData(long address, byte[] data)
        {
            return PutRegData(address, data, 0, data.Length);
        }

        protected byte[] GetRawData(int size)
        {
            return _dll.GetRawData(_sensorid, size);
        }

        protected bool PutRawData(byte[] data, int size)
        {
            return _dll.PutRawData(_sensorid, data, size);
        }

       public byte[] setOTP()
       {
           return _dll.setOTP(_sensorid);
       }

       /// <summary>
       /// This overridable hook does nothing in the base. setSelfCal below asks the DLL directly.
       /// </summary>
       public virtual bool doSelfCal()
       {
           return true;
       }

       
       public bool setSelfCal()
       {
           return _dll.doSelfCal(_sensorid);
       }

       /// <summary>
       /// Forwards the mode and up to five options, which default to 0, to the DLL for this sensor.
       /// </summary>
       public bool setSpecialMode(int spMode, int option1 = 0, int option2 = 0, int option3 = 0, int option4 = 0, int option5 = 0)
       {
           return _dll.setSpecialMode(_sensorid, spMode, option1, option2, option3, option4, option5);
       }
     
       /// <summary>
       /// The caller supplies the five arrays that the DLL fills. Only a zero error code counts as
       /// success, and the 50 ms pause happens on every call.
       /// </summary>
       public bool ReadPower(byte[] iddio, byte[] pd, byte[] iddcombo, byte[] iddxl, byte[] iddg)
       {
           var err = _dll.GetPowerData(_sensorid, iddio, pd, iddcombo, iddxl, iddg);
           Thread.Sleep(50); //we need some time to collect data. Otherwise, we can get errors
           if (err != 0)
           {
               return false;
           }

           return true;
       }

       /// <summary>
       /// Does nothing when no sensor is open, in which case Buff stays null. Otherwise it replaces
       /// any earlier buffering helper.
       /// </summary>
       protected void CreateBufferingFeature(int intregaddr, int intregdata, int buffersize)
       {
           if (_sensorid == 0)
           {
               return;
           }

           _buff = new BufferingFeature(_dll, _log, _sensorid, intregaddr, intregdata, buffersize);
       }
    }
}
