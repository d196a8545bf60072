using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

namespace NorraTia
{
    /// <summary>
    /// Attributes of register.
    /// </summary>
    public class RegInfo
    {
        private const int MAXBITWIDTH = 32;
        private const int MINBITWIDTH = 8;

        private static RegBitInfo[] EMPTY = new RegBitInfo[0];

        public class RegBitInfo
        {
            public int pos; // 0:shifted by 0, 1: shifted by 1,...
            public int? index;   // index in text
            public string name;
            public string description;
            int _parentvalue;
            public RegBitInfo() { }
            /// <summary>
            /// Reads bit pos of the last value pushed through ParentValue, so every bit reads false
            /// until RegInfo.Value is assigned.
            /// </summary>
            public bool Value
            {
                get
                {
                    return (_parentvalue & (1 << pos)) != 0;
                }
            }
            public int ParentValue
            { set { _parentvalue = value; } }
        }

        int? _value;        // the current value of this register
        bool _isvalueupdated;       // true if the value was set from file and the Value property should be shown in the UI
        int bitwidth;
        public int bank;    // bank number
        public int address; // character within bank. The BankAndAddress is a concatanation of Bank:address, see pdf 
        public string name;
        public bool canread;    // true if this register can be read
        public bool canwrite;   // true if the register can be written
        public bool isPressure2;// true if this register is only for pressure2
        public int porv;        // "Power On Reset Value", the value of the register after reset - for verification only
        RegBitInfo[] bit;

        public RegInfo()
        {
            // Starts with one byte of unnamed bits, pos 0..7; a deserialized Bits array replaces
            // them.
            bitwidth = MINBITWIDTH;
            bit = EMPTY;
            canread = canwrite = false;
            isPressure2 = false;
            RepackBits(bitwidth);
        }

        [XmlElement("bitwidth")]
        public int BitWidth
        {
            get
            { return bitwidth; }
            set
            {
                bitwidth = value;
                // Widths under 8 are raised to 8, so BytesWidth is at least 1.
                if (bitwidth < MINBITWIDTH)
                    bitwidth = MINBITWIDTH;
            }
        }
        [XmlIgnore]
        public int BytesWidth 
        { get { return BitWidth / 8; } }

        [XmlArray("bit")]
        public RegBitInfo[] Bits
        {
            get
            {
                return bit;
            }
            set
            {
                bit = value;
            }
        }

        /// <summary>
        /// Extends the array through RepackBits before indexing; any added bits have no name and no
        /// text index.
        /// </summary>
        public RegBitInfo GetBit(int index)
        {
            RepackBits(index + 1);
            return bit[index];
        }


        /// <summary>
        /// Grows the bit array to newwidth rounded up to a multiple of 8, e.g. 13 gives 16.
        /// Existing RegBitInfo objects are kept, and only the added ones get pos equal to their
        /// slot.
        /// </summary>
        private void RepackBits(int newwidth)
        {
            // Never shrinks: an array already longer than newwidth is left as it is.
            if (newwidth < bit.Length)
                return; // already sufficient size

            // align newwidth to 8
            int w = (newwidth / 8 + (newwidth % 8 == 0 ? 0 : 1)) * 8;
            RegBitInfo[] newbit = new RegBitInfo[w];
            for (int i = 0; i < w; i++)
            {
                if (i < bit.Length)
                    newbit[i] = bit[i];
                else
                {
                    newbit[i] = new RegBitInfo();
                    newbit[i].pos = i; // 0..msb (little endian bit order)
                    newbit[i].index = null;
                }
            }
            bit = newbit;
        }

        /// <summary>
        /// enumerates the bits of the register, ordered from LSB to MSB
        /// </summary>
        /// <returns></returns>
        public IEnumerable<RegBitInfo> GetAllBits()
        {
            return bit;
        }


        #region Value operations

        public int Value
        {
            // Reads as 0 when never assigned; ValueHEX tells the two cases apart by returning an
            // empty string.
            get { return _value.GetValueOrDefault(); }
            set
            {
                // Any assignment, including one made while deserializing, marks the value as
                // updated and refreshes each bit's copy used by RegBitInfo.Value.
                _isvalueupdated = true;
                _value = value;
                foreach (RegBitInfo b in bit)
                    b.ParentValue = value;
            }
        }

        public string HexFormat
        {
            get
            {
                // Builds a fixed-width hex specifier with two digits per byte, e.g. a 16-bit
                // register gives "X04" and 0x1A prints as 001A.
                return string.Format("X0{0}", BytesWidth * 2);
            }
        }

        public string ValueHEX
        {
            get
            {
                if (_value.HasValue)
                    return string.Format("0x{0:" + HexFormat + "}", _value);
                else
                    return string.Empty;
            }
        }
        public string ValuePORV
        {
            get
            {
                return string.Format("0x{0:" + HexFormat + "}", porv);
            }
        }
        /// <summary>
        /// IsPORVMet and IsPORVNotMet are both false while no value has been set or the flag was
        /// cleared, so one is not the negation of the other.
        /// </summary>
        public bool IsPORVMet
        {
            get { return _value.HasValue && _isvalueupdated && porv == _value.Value; }
        }
        public bool IsPORVNotMet
        {
            get { return _value.HasValue && _isvalueupdated && porv != _value.Value; }
        }

        public string Name { get { return name; } }
        public string Address { get { return string.Format("{0:X02}", address); } }
        public int Bank { get { return bank; } }
        public bool IsValueUpdated { get { return _isvalueupdated; } set { _isvalueupdated = value; } }

        #endregion

        public int BankAndAddress {
            get {
                return ConcatenateBankAndAddress(bank, address);
            }
        }

        /// <summary>
        /// Bank goes in the bits above the low 8, e.g. bank 2, address 0x10 gives 0x210; an address
        /// above 0xFF would overlap the bank bits.
        /// </summary>
        public static int ConcatenateBankAndAddress(int bank, int address)
        {
            return bank << 8 | address;
        }
    }
    /// <summary>
    /// This class encapsulates the registers data objects as a whole, loaded from an external xml.
    /// </summary>
    public class RegsPool 
    {
        public RegInfo[] Regs;

        public bool IsEnabled; // True if register monitoring is enabled

        /// <summary>
        /// The register manager utility such as name search and so on.
        /// </summary>
        private RegsDB _db;
        public RegsDB DB
        {
            get
            {
                return _db; 
            }
        }

        public void Load(string filename)
        {
            XmlSerializer ser = new XmlSerializer(typeof(RegInfo[]));
            using (FileStream fs = File.Open(filename, FileMode.Open))
                Regs = ser.Deserialize(fs) as RegInfo[];
            // Clears the updated flags that any Value elements in the file set during
            // deserialization, so PORV checks reflect only values assigned afterwards.
            DisableValueFlags();

            // The lookup tables are rebuilt from the newly loaded Regs; a RegsDB obtained earlier
            // keeps the old tables.
            _db = new RegsDB(this);
            _db.Init();
        }

        // call this before reading registers
        public void DisableValueFlags()
        {
            if (Regs != null)
                foreach (RegInfo r in Regs)
                    r.IsValueUpdated = false;
        }

    }

    /// <summary>
    /// Enables to find a register attributes if his name is given
    /// </summary>
    public class RegsDB
    {
        public const int MAXBYTESPERREG = 4;

        /// <summary>
        /// key is the concatanation of bank and address, value is the regiister attributes
        /// </summary>
        Dictionary<long, RegInfo> _addrtab;

        /// <summary>
        /// key is the register name, value is the regiister attributes
        /// </summary>
        Dictionary<string, RegInfo> _nametab;
        private RegsPool _pool;

        /// <summary>
        /// A bit-level symbol may span multiple registers and also have sub-register offset and also an arbitrary bit-width.
        /// In addition, a bit-level symbol MAY be smaller than 8 bits.
        /// </summary>
        private class SymInfo
        {
            public string name;
            /// <summary>
            /// The address for the register RegInfo.BankAndAddress.
            /// </summary>
            public long address;
            public int bitoffset;
            public int bitwidth;
        }
        /// <summary>
        /// bit-level symbol info.
        /// </summary>
        Dictionary<string, SymInfo> _symtab;

        /// <summary>
        /// Bits are numbered LSB first within each byte, e.g. bitnum 11 is mask 0x08 of buf[1].
        /// </summary>
        static private void SetBit(byte[] buf, int bitnum, bool ishigh)
        {
            byte mask = (byte)(1 << (bitnum % 8));
            if (ishigh)
                buf[bitnum / 8] |= mask;    // overwrite
            else
                buf[bitnum / 8] &= (byte)(~mask&0xFF); // clear cell
        }

        static private bool GetBit(byte[] buf, int bitnum)
        {
            return (buf[bitnum / 8] & (1 << (bitnum % 8))) != 0;
        }


        /// <summary>
        /// Copies one bit at a time, so offsets need no byte alignment. Both buffers must cover
        /// offset plus bitwidth bits, e.g. offset 3 and width 6 touch bytes 0 and 1. Returns true
        /// in every case.
        /// </summary>
        static public bool BitCopy(byte[] dst, int dstbitoffset, byte[] src, int srcbitoffset, int bitwidth)
        {
            for (int i = 0; i < bitwidth; i++)
            {
                SetBit(dst, dstbitoffset++, GetBit(src, srcbitoffset++));
            }
            return true;
        }


        /// <summary>
        /// Create the object.
        /// </summary>
        /// <param name="pool">the registers data object</param>
        public RegsDB(RegsPool pool)
        {
            _pool = pool;
        }

        /// <summary>
        /// Initialize the internal data structures according to the RegsPool
        /// </summary>
        public void Init()
        {
            _addrtab = new Dictionary<long, RegInfo>();
            // A later register with the same BankAndAddress replaces the earlier one.
            foreach (RegInfo r in _pool.Regs)
                _addrtab[r.BankAndAddress] = r;

            _nametab = new Dictionary<string, RegInfo>();
            // A later register with the same name replaces the earlier one; unnamed registers
            // cannot be found by name.
            foreach (RegInfo r in _pool.Regs)
                if (r.Name != null)
                    _nametab[r.Name] = r;

            // create a 'reg info per bit' regarding Bits for bit symbols (does not conflict with RegInfo).
            SymInfo prev;
            prev = null;
            _symtab = new Dictionary<string, SymInfo>();
            // Registers are walked in ascending BankAndAddress, so a field whose bits run on into
            // the next register becomes one symbol that starts at the first register's address.
            foreach (RegInfo reg in _pool.Regs.OrderBy(r=>r.BankAndAddress))
                foreach (RegInfo.RegBitInfo bit in reg.Bits)
                    if (bit.name != null)
                    {
                        // A change of name closes the current symbol. If the same name reappears
                        // later, it starts a new SymInfo that replaces the earlier entry.
                        if (prev != null && prev.name != bit.name)
                        {
                            _symtab[prev.name] = prev;
                            prev = null;
                        }
                        if (prev == null)
                        {
                            prev = new SymInfo { name = bit.name, address = reg.BankAndAddress, bitoffset = bit.pos, bitwidth = 1 };
                        }
                        else
                        {
                            prev.bitwidth++;
                        }
                    }
            // Stores the run still open after the last register.
            if (prev != null)
                _symtab[prev.name] = prev;
        }

        public RegInfo GetReg(int bank, int address)
        {
            return GetReg(RegInfo.ConcatenateBankAndAddress(bank, address));
        }

        public RegInfo GetReg(int bankandaddress)
        {
            // Returns null when no registers are loaded instead of consulting the table.
            if (_pool.Regs == null)
                return null;

            if (!_addrtab.Keys.Contains(bankandaddress))
                return null;
            return _addrtab[bankandaddress];
        }

        public bool GetPORV(int bankandaddress, out int porv)
        {
            RegInfo r;
            r = GetReg(bankandaddress);
            if (r == null)
            {
                // porv is 0 when the register is unknown, so check the return value.
                porv = 0;
                return false;
            }
            porv = r.porv;
            return true;
        }

        public long? GetRegAddr(string regname)
        {
            if (!_nametab.Keys.Contains(regname))
                return null;

            return _nametab[regname].BankAndAddress;
        }


        /// <summary>
        /// find the register and return its address.
        ///  Address is BankAndAddress concatenation.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="addr"></param>
        /// <returns></returns>
        public bool Find(string name, out long addr)
        {
            if (!_nametab.Keys.Contains(name))
            {
                addr = 0;
                return false;
            }
            RegInfo r = _nametab[name];
            addr = r.BankAndAddress;
            return true;
        }

        public bool Find(string name, out long addr, out int bitoffset, out int bitwidth)
        {
            // Register names take precedence over bit symbols with the same name; a whole register
            // reports offset 0 and its full BitWidth.
            if (_nametab.Keys.Contains(name))
            {
                RegInfo r = _nametab[name];
                addr = r.BankAndAddress;
                bitwidth = r.BitWidth;
                bitoffset = 0;
            }
            else if (_symtab.Keys.Contains(name))
            {
                SymInfo s = _symtab[name];
                addr = s.address;
                bitwidth = s.bitwidth;
                bitoffset = s.bitoffset;
            }
            else
            {
                addr = 0;
                bitwidth = 0;
                bitoffset = 0;
                return false;
            }

            return true;
        }

    }
}
