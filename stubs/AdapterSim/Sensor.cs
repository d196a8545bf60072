using System;
using System.Collections.Generic;

namespace AdapterSim
{
    /// <summary>
    /// One opened sensor: the sample IMU board's registers (map in AdapterSim.cs), a raw area, a
    /// data buffer and its share of the adapter's power figures.
    /// </summary>
    public sealed class Sensor
    {
        public const byte WhoAmI = 0x0F;
        public const byte CtrlAccel = 0x10;
        public const byte CtrlGyro = 0x11;
        public const byte PwrCtrl = 0x12;
        public const byte IntStatus = 0x1A;
        public const byte DataFirst = 0x20;
        public const byte DataLast = 0x2B;
        public const byte TempOut = 0x30;
        public const byte OtpFirst = 0x60;
        public const byte WhoAmIValue = 0x6A;

        /// <summary>
        /// The adapter's own IO current in uA, counted once when the whole adapter is read.
        /// </summary>
        public const uint AdapterIoCurrent = 350;

        /// <summary>
        /// Samples older than this many seconds are dropped rather than left to pile up.
        /// </summary>
        private const double MaxAge = 1.0;

        /// <summary>
        /// A pty hands the reader at most 4095 bytes at a time and the library waits for a whole
        /// reply to be buffered, so a data-buffer reply is kept to 4096 bytes (2 length bytes read
        /// first, then the rest).
        /// </summary>
        private const int PtyReplyLimit = 4096;

        private static readonly int[] OdrHz = { 12, 25, 50, 100, 200 };

        private readonly byte[] _regs = new byte[256];
        private readonly byte[] _raw = new byte[256];

        private bool _buffering;
        private byte _intregaddr;
        private byte _intregdata;
        private int _buffersize;
        private byte[] _bufregs;
        private double _nextsample;
        private readonly Queue<Record> _queue = new Queue<Record>();

        private sealed class Record
        {
            public double Time;
            public byte[] Bytes;
        }

        public Sensor()
        {
            _regs[WhoAmI] = WhoAmIValue;
        }

        public byte SpecialMode { get; set; }

        private bool AccelEnabled
        {
            get { return (_regs[PwrCtrl] & 0x01) != 0; }
        }

        private bool GyroEnabled
        {
            get { return (_regs[PwrCtrl] & 0x02) != 0; }
        }

        private int Odr
        {
            get { return OdrHz[Math.Min(_regs[CtrlAccel] >> 4, OdrHz.Length - 1)]; }
        }

        /// <summary>
        /// Register value as the board would return it at time t (seconds).
        /// </summary>
        public byte Read(int addr, double t)
        {
            addr &= 0xFF;
            if (addr == IntStatus)
            {
                return (byte)(AccelEnabled || GyroEnabled ? 0x01 : 0x00);
            }
            if (addr >= DataFirst && addr <= DataLast)
            {
                short value = Axis((addr - DataFirst) / 2, t);
                return (byte)((addr & 1) == 0 ? value & 0xFF : (value >> 8) & 0xFF);
            }
            if (addr == TempOut || addr == TempOut + 1)
            {
                short value = Clamp((25.0 + 1.5 * Math.Sin(2 * Math.PI * t / 120.0)) * 100.0);
                return (byte)((addr & 1) == 0 ? value & 0xFF : (value >> 8) & 0xFF);
            }
            return _regs[addr];
        }

        public void Write(int addr, byte value)
        {
            addr &= 0xFF;
            bool computed = addr == WhoAmI || addr == IntStatus
                || (addr >= DataFirst && addr <= DataLast) || addr == TempOut || addr == TempOut + 1;
            if (!computed)
            {
                _regs[addr] = value;
            }
        }

        public byte ReadRaw(int addr)
        {
            return _raw[addr & 0xFF];
        }

        public void WriteRaw(int addr, byte value)
        {
            _raw[addr & 0xFF] = value;
        }

        public byte[] OtpBlock(int size)
        {
            var otp = new byte[size];
            Buffer.BlockCopy(_regs, OtpFirst, otp, 0, size);
            return otp;
        }

        /// <summary>
        /// Adds this sensor's currents in uA to iddio, pd, iddcombo, iddxl, iddg.
        /// </summary>
        public void AddCurrents(uint[] currents)
        {
            bool active = AccelEnabled || GyroEnabled;
            uint odr = (uint)Odr;
            uint pd = active ? 0u : 5u;
            uint xl = AccelEnabled ? 60 + 2 * odr : 0;
            uint g = GyroEnabled ? 850 + 3 * odr : 0;
            currents[0] += 10 + (active ? odr / 2 : 0);
            currents[1] += pd;
            currents[2] += pd + xl + g;
            currents[3] += xl;
            currents[4] += g;
        }

        public bool EnableBuffer(byte intregaddr, byte intregdata, int buffersize, byte[] regs, double now)
        {
            if (buffersize < 5 + regs.Length)
            {
                return false;
            }
            _buffering = true;
            _intregaddr = intregaddr;
            _intregdata = intregdata;
            _buffersize = buffersize;
            _bufregs = regs;
            _queue.Clear();
            _nextsample = now + 1.0 / Odr;
            return true;
        }

        /// <summary>
        /// Stops buffering; true if the buffer was on.
        /// </summary>
        public bool DisableBuffer()
        {
            bool was = _buffering;
            _buffering = false;
            _queue.Clear();
            return was;
        }

        /// <summary>
        /// Samples up to now, then takes as many whole records as fit in the reply.
        /// </summary>
        public byte[] TakeRecords(double now, out bool more)
        {
            more = false;
            if (!_buffering)
            {
                return new byte[0];
            }
            Sample(now);
            int fit = (Math.Min(_buffersize, PtyReplyLimit) - 5) / _bufregs.Length;
            int count = Math.Min(fit, _queue.Count);
            var data = new byte[count * _bufregs.Length];
            for (int i = 0; i < count; i++)
            {
                Buffer.BlockCopy(_queue.Dequeue().Bytes, 0, data, i * _bufregs.Length, _bufregs.Length);
            }
            more = _queue.Count > 0;
            return data;
        }

        private void Sample(double now)
        {
            if (_nextsample < now - MaxAge)
            {
                _nextsample = now - MaxAge;
            }
            while (_nextsample <= now)
            {
                double t = _nextsample;
                if ((Read(_intregaddr, t) & _intregdata) != 0)
                {
                    var bytes = new byte[_bufregs.Length];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = Read(_bufregs[i], t);
                    }
                    _queue.Enqueue(new Record { Time = t, Bytes = bytes });
                }
                _nextsample += 1.0 / Odr;
            }
            while (_queue.Count > 0 && _queue.Peek().Time < now - MaxAge)
            {
                _queue.Dequeue();
            }
        }

        /// <summary>
        /// Axis 0..2 accel X/Y/Z, 3..5 gyro X/Y/Z, in LSB for the selected full-scale range.
        /// </summary>
        private short Axis(int axis, double t)
        {
            double phase = (axis % 3) * 2.0 * Math.PI / 3.0;
            if (axis < 3)
            {
                if (!AccelEnabled)
                {
                    return 0;
                }
                double rangeg = 2 << (_regs[CtrlAccel] & 0x03);
                return Clamp(Math.Sin(2 * Math.PI * 0.5 * t + phase) * 32768.0 / rangeg);
            }
            if (!GyroEnabled)
            {
                return 0;
            }
            double rangedps = 250 << (_regs[CtrlGyro] & 0x03);
            return Clamp(30.0 * Math.Sin(2 * Math.PI * 0.1 * t + phase) * 32768.0 / rangedps);
        }

        private static short Clamp(double value)
        {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value)));
        }
    }
}
