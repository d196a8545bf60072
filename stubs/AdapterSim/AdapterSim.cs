// Stand-in for the adapter board's firmware, for tests on a machine with no board. It serves the
// IDLToolsDLL serial protocol on one end of a pty pair (socat pty,raw,echo=0,link=A
// pty,raw,echo=0,link=B; the library opens A, this program opens B) until the pty closes or the
// program is killed. Usage: dotnet AdapterSim.dll <pty-path>
//
// Protocol: every frame starts with a 2-byte little-endian length counting the whole frame, then
// the packet id; a reply echoes the request id. Answered ids: 0x01 FW version (1.0.24), 0x02 and
// 0x12 single register read, 0x03 and 0x11 single register write, 0x04 multi-register read, 0x06
// reset, 0x07 and 0x0E open sensor, 0x08 close sensor, 0x09, 0x0A and 0x0B data buffer enable, get
// and disable, 0x0C and 0x0D raw read and write, 0x10 read power, 0x13 set OTP, 0x14 special mode,
// 0x15 multi-register write in one transaction. Any other id gets no reply and a line on stderr.
// Requests for a sensor id that is not open get a well-formed reply whose result, value or data
// is 0.
//
// What it models, all computed from state and elapsed time (nothing is canned):
// - Open sensor hands out ids 1, 2, 3, ... (never 0), each with its own 256 bytes of register
//   memory, a 256-byte raw area and a data buffer. Close forgets the sensor; reset forgets all
//   and ids start again at 1.
// - The sample IMU board the program ships, with this register map:
//     0x0F       WHO_AM_I    0x6A at open, read-only (writes ignored)
//     0x10       CTRL_ACCEL  bits 1:0 ACCEL_FSR (0..3 = +-2/4/8/16 g),
//                            bits 7:4 ODR (index 0..4 = 12/25/50/100/200 Hz; above 4 reads as 4)
//     0x11       CTRL_GYRO   bits 1:0 GYRO_FSR (0..3 = 250/500/1000/2000 dps)
//     0x12       PWR_CTRL    bit0 ACCEL_EN, bit1 GYRO_EN
//     0x1A       INT_STATUS  bit0 DATA_READY: reads 1 whenever ACCEL_EN or GYRO_EN is set
//     0x20..0x2B ACCEL_X, ACCEL_Y, ACCEL_Z, GYRO_X, GYRO_Y, GYRO_Z: signed 16-bit, low byte first,
//                computed when read. Accel: 1 g sines at 0.5 Hz, 120 degrees apart, LSB per g =
//                32768 / range. Gyro: 30 dps sines at 0.1 Hz, 120 degrees apart, LSB per dps =
//                32768 / range. Zero while that sensor's EN bit is clear.
//     0x30..0x31 TEMP_OUT    signed 16-bit, low byte first, 0.01 degC per LSB: 25 degC plus a
//                            1.5 degC sine drift with a 120 s period (2500 = 25.00 degC)
//     other      plain read/write memory (0x50..0x51 for bit-field tests; 0x60..0x78 is the
//                25-byte block that set OTP returns)
//   Writes read back, except WHO_AM_I, INT_STATUS and the data registers, which ignore writes.
// - Data buffer: samples are taken at the CTRL_ACCEL ODR, worked out from elapsed time when a get
//   request comes in; a sample is queued only when (register[intregaddr] & intregdata) != 0, as
//   a record of the current bytes of the listed registers. Nothing older than 1 s is kept. A get
//   returns whole records only, as many as fit in buffersize - 5 (and in 4096 bytes, see Sensor).
// - Read power (sensor id 0 = the whole adapter): currents in uA worked out from each open
//   sensor's PWR_CTRL and ODR, see Sensor.AddCurrents.
// - Set OTP returns the sensor's registers 0x60..0x78. Special mode is stored per sensor; its
//   reply carries the sensor id, or 0 if it is not open.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace AdapterSim
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AdapterSim <pty-path>");
                return 2;
            }
            try
            {
                // bufferSize 0: no FileStream buffering, every reply goes out in one write.
                using (var port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0))
                {
                    Console.Error.WriteLine("AdapterSim: serving " + args[0]);
                    new Adapter().Serve(port);
                }
            }
            catch (EndOfStreamException)
            {
                Console.Error.WriteLine("AdapterSim: port closed");
            }
            catch (IOException e)
            {
                Console.Error.WriteLine("AdapterSim: port closed: " + e.Message);
            }
            return 0;
        }
    }

    public sealed class Adapter
    {
        private const byte FwMajor = 1;
        private const byte FwMinor = 0;
        private const byte FwBuild = 24;
        private const int OtpSize = 25;

        private readonly Dictionary<int, Sensor> _sensors = new Dictionary<int, Sensor>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private int _nextid = 1;

        private double Now
        {
            get { return _clock.Elapsed.TotalSeconds; }
        }

        public void Serve(Stream port)
        {
            var head = new byte[2];
            while (true)
            {
                port.ReadExactly(head, 0, 2);
                int length = head[0] | (head[1] << 8);
                if (length < 3)
                {
                    Console.Error.WriteLine("AdapterSim: frame length " + length + " ignored");
                    continue;
                }
                var frame = new byte[length];
                frame[0] = head[0];
                frame[1] = head[1];
                port.ReadExactly(frame, 2, length - 2);
                byte[] reply = Handle(frame);
                if (reply != null)
                {
                    port.Write(reply, 0, reply.Length);
                    port.Flush();
                }
            }
        }

        /// <summary>
        /// Answers one request frame; returns null for an unknown packet id.
        /// </summary>
        public byte[] Handle(byte[] frame)
        {
            byte id = frame[2];
            byte sensorid = Arg(frame, 3);
            Sensor sensor = Find(sensorid);
            double now = Now;

            switch (id)
            {
                case 0x01:
                    return Reply(id, FwMajor, FwMinor, FwBuild);

                case 0x02:
                case 0x12:
                {
                    byte addr = Arg(frame, 4);
                    byte value = sensor != null ? sensor.Read(addr, now) : (byte)0;
                    return Reply(id, sensorid, addr, value);
                }

                case 0x03:
                case 0x11:
                {
                    byte addr = Arg(frame, 4);
                    if (sensor != null)
                    {
                        sensor.Write(addr, Arg(frame, 5));
                    }
                    return Reply(id, sensorid, addr, Flag(sensor != null));
                }

                case 0x04:
                case 0x0C:
                {
                    // 0x04 reads the registers, 0x0C the raw area.
                    byte addr = Arg(frame, 4);
                    byte stride = Arg(frame, 5);
                    byte size = Arg(frame, 6);
                    var data = new byte[size];
                    for (int i = 0; i < size && sensor != null; i++)
                    {
                        data[i] = id == 0x04 ? sensor.Read(addr + i * stride, now) : sensor.ReadRaw(addr + i * stride);
                    }
                    return Reply(id, new byte[] { sensorid, addr, stride, size }, data);
                }

                case 0x15:
                {
                    // Writes size consecutive registers from addr.
                    byte addr = Arg(frame, 4);
                    byte size = Arg(frame, 5);
                    for (int i = 0; i < size && 6 + i < frame.Length && sensor != null; i++)
                    {
                        sensor.Write(addr + i, frame[6 + i]);
                    }
                    return Reply(id, sensorid, addr, size);
                }

                case 0x06:
                    _sensors.Clear();
                    _nextid = 1;
                    return Reply(id);

                case 0x07:
                case 0x0E:
                    return Reply(id, Open(Arg(frame, 3)));

                case 0x08:
                    return Reply(id, Flag(_sensors.Remove(sensorid)));

                case 0x09:
                {
                    int buffersize = Arg(frame, 6) | (Arg(frame, 7) << 8);
                    byte regscount = Arg(frame, 8);
                    bool ok = sensor != null && regscount > 0 && 9 + regscount <= frame.Length;
                    if (ok)
                    {
                        var regs = new byte[regscount];
                        Buffer.BlockCopy(frame, 9, regs, 0, regscount);
                        ok = sensor.EnableBuffer(Arg(frame, 4), Arg(frame, 5), buffersize, regs, now);
                    }
                    return Reply(id, sensorid, Flag(ok));
                }

                case 0x0A:
                {
                    bool more = false;
                    byte[] data = sensor != null ? sensor.TakeRecords(now, out more) : new byte[0];
                    return Reply(id, new byte[] { sensorid, Flag(!more) }, data);
                }

                case 0x0B:
                    return Reply(id, sensorid, Flag(sensor != null && sensor.DisableBuffer()));

                case 0x0D:
                {
                    byte addr = Arg(frame, 4);
                    byte stride = Arg(frame, 5);
                    byte size = Arg(frame, 6);
                    int written = 0;
                    for (; written < size && 7 + written < frame.Length && sensor != null; written++)
                    {
                        sensor.WriteRaw(addr + written * stride, frame[7 + written]);
                    }
                    return Reply(id, sensorid, addr, stride, size, Flag(sensor != null && written == size));
                }

                case 0x10:
                    return ReadPower(sensorid);

                case 0x13:
                    return Reply(id, new byte[] { sensorid }, sensor != null ? sensor.OtpBlock(OtpSize) : new byte[OtpSize]);

                case 0x14:
                {
                    if (sensor != null)
                    {
                        sensor.SpecialMode = Arg(frame, 4);
                        Console.Error.WriteLine("AdapterSim: sensor " + sensorid + " special mode " + sensor.SpecialMode);
                    }
                    return Reply(id, sensor != null ? sensorid : (byte)0);
                }

                default:
                    Console.Error.WriteLine("AdapterSim: unknown packet id 0x" + id.ToString("X2") + " (" + frame.Length + " bytes), no reply");
                    return null;
            }
        }

        private byte Open(byte interfaceid)
        {
            for (int tries = 0; tries < 255; tries++)
            {
                int id = _nextid;
                _nextid = _nextid == 255 ? 1 : _nextid + 1;
                if (!_sensors.ContainsKey(id))
                {
                    _sensors[id] = new Sensor();
                    Console.Error.WriteLine("AdapterSim: sensor " + id + " opened on interface " + interfaceid);
                    return (byte)id;
                }
            }
            return 0;
        }

        private byte[] ReadPower(byte sensorid)
        {
            // iddio, pd, iddcombo, iddxl, iddg in uA; the whole adapter adds its own IO current.
            var currents = new uint[5];
            if (sensorid == 0)
            {
                currents[0] = Sensor.AdapterIoCurrent;
                foreach (Sensor sensor in _sensors.Values)
                {
                    sensor.AddCurrents(currents);
                }
            }
            else if (Find(sensorid) != null)
            {
                Find(sensorid).AddCurrents(currents);
            }
            var body = new byte[25];
            body[0] = sensorid;
            // body[1..4] is the reply's unused dummy word.
            for (int i = 0; i < currents.Length; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(body, 5 + 4 * i, 4), currents[i]);
            }
            return Reply(0x10, body);
        }

        private Sensor Find(int sensorid)
        {
            Sensor sensor;
            return _sensors.TryGetValue(sensorid, out sensor) ? sensor : null;
        }

        private static byte Arg(byte[] frame, int index)
        {
            return index < frame.Length ? frame[index] : (byte)0;
        }

        private static byte Flag(bool value)
        {
            return value ? (byte)1 : (byte)0;
        }

        private static byte[] Reply(byte id, params byte[] body)
        {
            return Reply(id, body, new byte[0]);
        }

        private static byte[] Reply(byte id, byte[] body, byte[] data)
        {
            var reply = new byte[3 + body.Length + data.Length];
            reply[0] = (byte)(reply.Length & 0xFF);
            reply[1] = (byte)(reply.Length >> 8);
            reply[2] = id;
            Buffer.BlockCopy(body, 0, reply, 3, body.Length);
            Buffer.BlockCopy(data, 0, reply, 3 + body.Length, data.Length);
            return reply;
        }
    }
}
