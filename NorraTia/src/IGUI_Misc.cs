/*
 * Provides small helpers: DataChunks splits a byte buffer into equal-size copies, SensorDataFormat
 * pairs a name with column names and one DataFormat per column, two attributes carry a version
 * string and description text, and QuickRun gathers an object's public methods whose names start
 * with the PROC_ prefix as QuickRunProc delegates. QuickRun reads DescriptionAttribute to label
 * each method; the other types stand alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorraTia
{
    public class DataChunks
    {
        #region constructor
        public DataChunks(byte[] data, int size)
        {
            // Null, empty or buffers that are not a whole multiple of size leave the object
            // invalid with Data returning null; a size of zero throws DivideByZeroException here.
            if (data == null || data.Length == 0 || data.Length % size != 0)
            {
                _isvalid = false;
                _chunks = null;
                return;
            }

            _chunks=new List<byte[]>();

            // Each chunk is a separate copy, e.g. 12 bytes with size 4 gives k = 3 chunks copied
            // from offsets 0, 4 and 8.
            int k = data.Length / size;
            for (int i = 0; i < k; i++)
            {
                byte[] chunk =new byte[size];
                Array.Copy(data, size * i, chunk, 0, size);
                _chunks.Add(chunk);
            }
            _isvalid = true;
        }
        #endregion

        #region public methods
        public bool IsValid
        {
            get { return _isvalid; }
        }
        public IEnumerable<byte[]> Data
        {
            get { return _chunks; }
        }
        #endregion

        #region Privates
        private List<byte[]> _chunks = null;
        private bool _isvalid = false;
        #endregion
    }

    public class SensorDataFormat
    {
        private static string[] NOCOLUMNS = new string[] { };
        private static DataFormat[] NOFORMAT = new DataFormat[] { };
        /// <summary>
        /// A count of zero returns the shared empty array rather than allocating; otherwise every
        /// slot holds the same value f.
        /// </summary>
        public static DataFormat[] GenerateFormat(int n, DataFormat f)
        {
            if (n == 0)
                return NOFORMAT;
            DataFormat[] fs = new DataFormat[n];
            for (int i = 0; i < n; i++)
            {
                fs[i] = f;
            }
            return fs;
        }
        /// <summary>
        /// With the shared empty column list, GenerateFormat also yields the empty format array, so
        /// ColNames and Format stay the same length.
        /// </summary>
        public SensorDataFormat(string name): this(name, NOCOLUMNS)
        {
        }
        public SensorDataFormat(string name, string[] colnames): this(name, colnames, GenerateFormat(colnames.Length, DataFormat.Default))
        {
        }
        public SensorDataFormat(string name, string[] colnames, DataFormat format): 
            this(name, colnames, GenerateFormat(colnames.Length, format))
        {            
        }
        public SensorDataFormat(string name, string[] colnames, DataFormat[] format)
        {
            Name = name;
            ColNames = colnames;
            Format = format;
        }
        public string Name { set; get; }
        public bool NoDisplayLogOnly = false;
        public string[] ColNames;
        public DataFormat[] Format;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class VersionAttribute : Attribute
    {
        private string _version = null;
        public string Version { get { return _version; } }
        public VersionAttribute(int vermaj, int vermin, int verbld)
        {
            // For example, arguments 1, 2, 3 produce "1.2.3".
            _version = string.Format("{0}.{1}.{2}", vermaj, vermin, verbld);
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class DescriptionAttribute : Attribute
    {
        private string _text = null;
        public string Text { get { return _text; } }
        public DescriptionAttribute(string text)
        {
            _text = text;
        }
    }

    public class QuickRun
    {
        private const string QUICKRUNPROCPREFIX = "PROC_";
        public struct Info
        {
            public QuickRunProc Proc;
            public string Name;
            public string Description;
        }
        protected List<Info> _qrunproclist = new List<Info>();

        public QuickRun(object parent)
        {
            Fill(parent);
        }
        public IEnumerable<Info> Get()
        {
            return _qrunproclist;
        }
        private string CreateName(string fncname)
        {
            // Fill passes only prefixed names, so from there the prefix is stripped and
            // underscores are kept, e.g. "PROC_Run_Test" becomes "Run_Test".
            if (!fncname.StartsWith(QUICKRUNPROCPREFIX))
                return fncname.Replace("_", " ");
            else
                return fncname.Substring(QUICKRUNPROCPREFIX.Length);
        }
        private void Fill(object parent)
        {
            // GetMethods returns public methods, including inherited ones, so any public method
            // with the prefix is picked up.
            System.Reflection.MethodInfo[] miarray = parent.GetType().GetMethods().Where(m => m.Name.StartsWith(QUICKRUNPROCPREFIX)).ToArray();
            foreach (System.Reflection.MethodInfo mi in miarray)
            {
                DescriptionAttribute da = mi.GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().FirstOrDefault();
                // The delegate is bound to the parent instance by method name; a method whose
                // signature does not match QuickRunProc makes CreateDelegate throw
                // ArgumentException.
                QuickRunProc proc = System.Delegate.CreateDelegate(typeof(QuickRunProc), parent, mi.Name) as QuickRunProc;
                // Without a DescriptionAttribute, the description falls back to the same display
                // name.
                _qrunproclist.Add(new Info { Proc = proc, Description = da == null ? CreateName(mi.Name) : da.Text, Name = CreateName(mi.Name) });
            }
        }
        public bool IsEmpty
        {
            get { return _qrunproclist.Count() == 0; }
        }
    }
}
