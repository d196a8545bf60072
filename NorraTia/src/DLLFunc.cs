/*
 * Holds named function calls whose arguments are kept as text and converted to typed values on
 * demand, and loads or saves lists of them as XML. DLLFuncScript owns the DLLFunc array,
 * back-links each item after Load or SaveAs, and records the file's directory so FileName
 * parameters resolve against it. Each Param stores a raw object, converts it to ParamType on every
 * read, and formats it back to text by Style. DLLFunc exposes the converted argument array and
 * tracks one run through status and two ManualResetEvents, which Done or Error must signal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using System.Reflection;
#pragma warning disable CS0660, CS0661
namespace NorraTia
{
    /// <summary>
    /// Only StrValue is serialized, as the value element; Style, EnumType and ParamType must be
    /// assigned again after deserialization.
    /// </summary>
    [XmlType("param")]
    public class Param : INotifyPropertyChanged
    {
        public const string ENUMMARK = "@";
        /// <summary>
        /// Raw value as assigned, either a string from StrValue or XML or a typed object; it is
        /// never converted in place.
        /// </summary>
        private object _obj;
        [XmlIgnore]
        public ParamStyle Style;
        [XmlIgnore]
        public Type EnumType;
        [XmlIgnore]
        public Type ParamType;
        public Param() { }
        public Param(string strvalue)
        {
            StrValue = strvalue;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        [XmlElement("value")]
        public string StrValue
        {
            get
            {
                if (ObjValue != null)
                {
                    return ObjectToString(ObjValue, Style);
                }
                return string.Empty;
            }
            set
            {
                // The string is stored unconverted, so ParamType can be assigned later and still
                // control what ObjValue returns.
                ObjValue = value;
                RaisePropertyChanged("StrValue");
            }
        }
        [XmlIgnore]
        public object ObjValue
        {
            get
            {
                // Conversion runs on every read using the current ParamType; with ParamType null
                // the stored object comes back as is.
                return StringToObject(_obj, ParamType);
            }
            set
            {
                _obj = value;
                // Both views derive from _obj, so a single StrValue notification covers them.
                RaisePropertyChanged("StrValue");
            }
        }
        [XmlIgnore]
        public string Name { get; set; }
        [XmlIgnore]
        public string Description { get; set; }
        public const string HEXPREFIX = "0x";
        private const long ZERO = 0;
        public static long FromHEX(string str)
        {
            if (string.IsNullOrEmpty(str))
                return ZERO;
            // The prefix test ignores case, so "0XFF" and "0xff" both give 255.
            if (str.ToUpper().StartsWith(HEXPREFIX.ToUpper()))
            {
                if (str.Length == HEXPREFIX.Length)
                    return ZERO;
                str = str.Substring(HEXPREFIX.Length);
            }
            ulong x = 0;
            // Parsing as ulong then casting lets 16 hex digits wrap, so "FFFFFFFFFFFFFFFF" becomes
            // -1; malformed text gives 0.
            if (!ulong.TryParse(str, System.Globalization.NumberStyles.HexNumber, null, out x))
                return ZERO;
            return (long)x;
        }
        public static long FromANY(string str)
        {
            if (string.IsNullOrEmpty(str))
                return ZERO;
            // After lowercasing, a leading "0x" or "0X" selects hex; anything else is parsed as
            // decimal, and bad input yields 0.
            str = str.ToLower();
            if (str.StartsWith(HEXPREFIX))
            {
                // TrimStart removes any run of '0' and 'x' characters, so "0x00ff" reaches FromHEX
                // as "ff" and still gives 255.
                return FromHEX(str.TrimStart(HEXPREFIX.ToCharArray()));
            }
            else
                return FromDEC(str);

        }
        public static long FromDEC(string str)
        {
            if (string.IsNullOrEmpty(str))
                return ZERO;
            long x = 0;
            if (!long.TryParse(str, out x))
                return ZERO;
            return x;
        }
        public static double FromFloat(string str)
        {
            double x = 0;
            // Parsing uses the current culture and returns 0 for unparsable text.
            if (!double.TryParse(str.ToString(), out x))
                return 0;
            return x;
        }
        [XmlIgnore]
        public int IntValue
        {
            get
            {
                int x = 0;
                // int.TryParse accepts decimal only, so a Hex-styled value shown as "0xFF" yields
                // 0 here.
                int.TryParse(StrValue, out x);
                return x;
            }
        }
        /// <summary>
        /// Only string, integral, boolean and floating values are supported. Any other type
        /// throws, including from the StrValue getter.
        /// </summary>
        private static string ObjectToString(object obj, ParamStyle style)
        {
            if (obj is string)
                return (string)obj;
            if (obj is int || obj is uint || obj is long || obj is ulong)
                if (style == ParamStyle.Hex)
                    return string.Format("0x{0:X}", obj);
                else
                    return obj.ToString();
            if (obj is bool)
                return obj.ToString();
            if (obj is float || obj is double)
                return string.Format("{0:R}", obj);
            throw new NotImplementedException();
        }
        private static object StringToObject(object str, Type type)
        {
            if (type == null || str == null)
                return str;
            // A value already of the target type is returned unchanged, skipping text conversion.
            if (str.GetType() == type)
                return str;
            if (type == typeof(string))
                return str.ToString();

            if (type == typeof(int))
                return (int)FromANY(str.ToString());
            if (type == typeof(uint))
                return (uint)FromANY(str.ToString());
            if (type == typeof(long))
                return FromANY(str.ToString());
            if (type == typeof(ulong))
                return (ulong)FromANY(str.ToString());
            if (type == typeof(bool))
            {
                bool x = false;
                if (!bool.TryParse(str.ToString(), out x))
                {
                    // Text that is not "true" or "false" counts as a number, so "5" gives true and
                    // "abc" or "0" gives false.
                    return FromANY(str.ToString()) > 0;
                }
                return x;
            }
            if (type == typeof(float))
                return (float)FromFloat(str.ToString());
            if (type == typeof(double))
                return FromFloat(str.ToString());
            // Target types not listed here get the stored object back unconverted.
            return str;
        }
    }
}
namespace NorraTia
{
    /// <summary>
    /// Keeps the ordered function list plus the directory and file name of the last file loaded or
    /// saved.
    /// </summary>
    public class DLLFuncScript
    {
        public DLLFunc[] Data;
        public DLLFuncScript()
        {
            Clear();
        }
        public string Dir { get; set; }
        public string Name { get; set; }
        private void SetPath(string filename)
        {
            // Dir is the absolute directory of the file, used as the base for relative FileName
            // parameters.
            Dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Name = Path.GetFileName(filename);
        }
        private void Clear()
        {
            Dir = string.Empty;
            Name = string.Empty;
            Data = new DLLFunc[0];
        }
        /// <summary>
        /// Parent links are XmlIgnore, so they are rebuilt here after every load and save.
        /// </summary>
        private void UpdateParentValues()
        {
            if (Data == null) return;
            foreach (var item in Data)
            {
                item.Parent = this;
            }
        }
        public void Load(string filename)
        {
            // Clearing first resets Dir, Name and Data before the file is opened.
            Clear();
            XmlSerializer mySerializer = new XmlSerializer(typeof(DLLFunc[]));

            DLLFunc[] rez;
            using (FileStream myFileStream = System.IO.File.Open(filename, System.IO.FileMode.Open))
                rez = mySerializer.Deserialize(myFileStream) as DLLFunc[];
            Data = rez;
            UpdateParentValues();
            SetPath(filename);
        }
        public void SaveAs(string filename)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(DLLFunc[]));
            // FileMode.Create truncates an existing file before writing.
            using (FileStream myFileStream = System.IO.File.Open(filename, System.IO.FileMode.Create))
                mySerializer.Serialize(myFileStream, Data);
            UpdateParentValues();
            SetPath(filename);
        }
        private const int NOTFOUND = -1;
        /// <summary>
        /// Moves fnc by delta places and returns its new index, or -1 if fnc is absent or the
        /// target is out of range. With Data [A,B,C], Move(A, 2) gives [B,C,A] and returns 2, while
        /// Move(C, 1) targets 3 and returns -1.
        /// </summary>
        public int Move(DLLFunc fnc, int delta)
        {
            List<DLLFunc> list = new List<DLLFunc>(Data);
            int ind = list.IndexOf(fnc);
            if (ind < 0)
                return NOTFOUND;
            ind += delta;
            if (ind < 0 || ind >= Data.Length)
                return NOTFOUND;
            // The bounds check is against the original length, so after removal ind is still a
            // valid insert position.
            list.Remove(fnc);
            list.Insert(ind, fnc);
            Data = list.ToArray();
            return ind;
        }
        public bool Delete(DLLFunc fnc)
        {
            List<DLLFunc> list = new List<DLLFunc>(Data);
            if (list.IndexOf(fnc) < 0)
                return false;
            // Only the first occurrence is removed if the same instance appears twice.
            list.Remove(fnc);
            Data = list.ToArray();
            return true;
        }
        /// <summary>
        /// FillFnc populates the new function; if it flags IsError, nothing is appended. The added
        /// item's Parent stays null until the next Load or SaveAs, so its FileName parameters are
        /// not resolved against Dir.
        /// </summary>
        public bool Add(String fncname)
        {
            DLLFunc fnc = new DLLFunc();
            fnc.Name = fncname;
            ToolsDLLBase.FillFnc(fnc, true);
            if (fnc.IsError)
                return false;
            List<DLLFunc> list = new List<DLLFunc>(Data);
            list.Add(fnc);
            Data = list.ToArray();
            return true;
        }
    }
}
namespace NorraTia
{
    [XmlType("fnc")]
    public class DLLFunc : INotifyPropertyChanged
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlArray("parameters")]
        public Param[] Parameters;
        private ManualResetEvent _finished;
        private ManualResetEvent _started;
        private FncStatus _status;
        private bool _isenabled;

        [XmlIgnore]
        public bool IsProcessed;
        [XmlIgnore]
        public bool IsError;
        [XmlIgnore]
        public bool IsFilled;
        [XmlIgnore]
        public DLLFuncScript Parent;
        [XmlAttribute("enabled")]
        public bool IsEnabled
        {
            get { return _isenabled; }
            // Status reads depend on this flag, so both derived properties are notified.
            set
            {
                _isenabled = value;
                RaisePropertyChanged("StatusStr");
                RaisePropertyChanged("Icon");
            }
        }
        [XmlIgnore]
        public string Icon { get { return ICONPREFIX + StatusStr + ICONSUFFIX; } }
        private string ICONPREFIX = "/" + typeof(DLLFunc).Assembly.FullName + ";component/art/";
        private string ICONSUFFIX = ".png";
        private const char DRIVECHAR = ':';
        private static object[] EMPTY = new object[] { };
        /// <summary>
        /// A parameterless constructor is needed by XmlSerializer; it yields an empty name, no
        /// parameters and unsignalled events.
        /// </summary>
        public DLLFunc()
            : this(string.Empty, null)
        { }
        public DLLFunc(string name, object[] param)
        {
            Name = name;
            Params = param;
            _finished = new ManualResetEvent(false);
            _started = new ManualResetEvent(false);
            IsError = false;
            Result = null;
            IsProcessed = false;
            IsFilled = false;
            _status = FncStatus.Unknown;
        }
        [XmlIgnore]
        public object[] Params
        {
            // Builds a fresh array on each read; FileName-styled entries resolve against the
            // script directory, and the others are converted by their ParamType.
            get
            {
                if (Parameters == null) return EMPTY;
                object[] values = new object[Parameters.Length];
                for (int i = 0; i < Parameters.Length; i++)
                {
                    if (Parameters[i].Style == ParamStyle.FileName)
                        values[i] = RelativeToAbsolute(Parameters[i].StrValue);
                    else
                        values[i] = Parameters[i].ObjValue;
                }
                return values;
            }
            set
            {
                // Null and empty arrays both clear Parameters, so reading Params afterwards gives
                // the shared empty array.
                if (value == null || value.Length == 0)
                {
                    Parameters = null;
                    return;
                }
                Parameters = new Param[value.Length];
                for (int i = 0; i < value.Length; i++)
                {
                    Parameters[i] = new Param();
                    // The new Param has no ParamType, so ObjValue returns each value unconverted.
                    Parameters[i].ObjValue = value[i];
                }
            }
        }
        [XmlIgnore]
        public ManualResetEvent Finished
        {
            get { return _finished; }
        }
        [XmlIgnore]
        public ManualResetEvent Started
        {
            get { return _started; }
        }
        [XmlIgnore]
        public object Result { get; set; }
        [XmlIgnore]
        public string ErrorMessage { get; set; }
        [XmlIgnore]
        public string Description { get; set; }
        [XmlIgnore]
        public MethodInfo Method { get; set; }
        [XmlIgnore]
        public FncStatus Status
        {
            get
            {
                // Disabled masks the stored status without overwriting it, so re-enabling shows
                // the previous status again.
                if (!IsEnabled)
                    return FncStatus.Disabled;
                return _status;
            }
            set
            {
                _status = value;
                RaisePropertyChanged("StatusStr");
                RaisePropertyChanged("Icon");
            }
        }
        [XmlIgnore]
        public string StatusStr { get { return Status.ToString(); } }
        /// <summary>
        /// Marks the run as failed and signals both events, so threads waiting on either one are
        /// released.
        /// </summary>
        public void Error(string text)
        {
            ErrorMessage = text;
            IsError = true;
            Result = null;
            IsProcessed = true;
            Finished.Set();
            Started.Set();
            Status = FncStatus.Error;
        }
        public void Done(object result)
        {
            Result = result;
            IsProcessed = true;
            Finished.Set();
            Started.Set();
            // An Error status set earlier is kept rather than replaced by Processed.
            if (Status != FncStatus.Error)
                Status = FncStatus.Processed;
        }
        public void WaitTillFinished()
        {
            // The flag avoids waiting once processing is recorded; otherwise the call blocks with
            // no timeout until Done or Error sets Finished.
            if (IsProcessed) return;
            Finished.WaitOne();
        }
        [XmlIgnore]
        public IList<object> Items
        {
            get
            {
                // Returns a new list of the Param objects on each read; the Param instances are
                // shared, not copied.
                IList<object> rez = new List<object>();
                if (Parameters != null)
                {
                    foreach (var item in Parameters)
                    {
                        rez.Add(item);
                    }
                }
                return rez;
            }
        }
        private string RelativeToAbsolute(string filename)
        {
            if (Parent == null)
                return filename;
            // Any colon marks the name as absolute, so "C:\data.bin" is kept as is, while
            // "data.bin" becomes Parent.Dir combined with "data.bin".
            if (filename.Contains(DRIVECHAR))
                return filename;
            return Path.Combine(Parent.Dir, filename);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        public enum FncStatus
        {
            Unknown,
            Ready,
            Processing,
            Processed,
            Error,
            Waiting,
            Disabled
        }
    }
}
