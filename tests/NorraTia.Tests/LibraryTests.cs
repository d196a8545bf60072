/*
 * Calls ToolsDLL.Instance directly against the simulated adapter over the shared link. Each test
 * opens its own sensors with OpenSensorEx and closes them again, so ids and register contents do
 * not carry over between tests. The constructor opens the link at 921600 baud only when no earlier
 * class left it open, and records this in the LibraryLink class fixture, which closes the link
 * after the class's last test. The tests at the end need no sensor: reply size checks on
 * IDLPacket, a short serial reply, the worker's error reports, a bool parameter's text, and the
 * output pipe.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IDLToolsDLL;
using Xunit;

namespace NorraTia.Tests
{
    /// <summary>
    /// Closes the link after the last LibraryTests test if one of them opened it, since other
    /// classes expect to find it closed.
    /// </summary>
    public sealed class LibraryLink : IDisposable
    {
        /// <summary>
        /// A single LibraryLink is shared by every LibraryTests instance, so the first constructor
        /// to open the link sets this.
        /// </summary>
        public bool Opened;

        public void Dispose()
        {
            if (Opened && ToolsDLL.Instance.IsRunning)
            {
                ToolsDLL.Instance.Close();
            }
        }
    }

    /// <summary>
    /// The library's calls through ToolsDLL.Instance against the adapter stand-in, asserting on
    /// what the stand-in computes (register map and formulas in stubs/AdapterSim).
    /// </summary>
    [Collection("adapter")]
    public class LibraryTests : IClassFixture<LibraryLink>
    {
        /// <summary>
        /// Register addresses used by the data buffer and power tests. Odr100Hz is the value
        /// written to CtrlAccel.
        /// </summary>
        private const int CtrlAccel = 0x10;
        private const int PwrCtrl = 0x12;
        private const int IntStatus = 0x1A;
        private const int DataFirst = 0x20;
        private const int Odr100Hz = 0x30;
        private static readonly ToolsDLL Dll = ToolsDLL.Instance;
        private readonly AdapterLink _link;

        public LibraryTests(AdapterLink link, LibraryLink own)
        {
            _link = link;
            if (!Dll.IsRunning)
            {
                Dll.Open(link.Port, 921600, new ListLogger(), null);
                own.Opened = true;
                Assert.True(Dll.IsRunning);
            }
        }

        private static int Open()
        {
            int id;
            // Opens sensor address 0x68 over I2C. A zero id would mean failure.
            Assert.True(Dll.OpenSensorEx(DLLInterfaceId.I2C, 4, 0x68, out id));
            Assert.NotEqual(0, id);
            return id;
        }

        /// <summary>
        /// Sum of the squared accelerations in g of one 12-byte ACCEL/GYRO record at +-2 g.
        /// </summary>
        private static double AccelSquares(byte[] data, int offset)
        {
            double sum = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                // Each axis is a little-endian Int16, and 16384 counts make 1 g. The gyro's six
                // bytes follow the accelerometer's six.
                double g = BitConverter.ToInt16(data, offset + 2 * axis) / 16384.0;
                sum += g * g;
            }
            return sum;
        }

        private static uint[] Power(int id)
        {
            // One 4-byte output buffer per current. Each is read as a UInt32 in host byte order,
            // and a return value of 1 means success.
            var buffers = new byte[5][];
            for (int i = 0; i < buffers.Length; i++)
            {
                buffers[i] = new byte[4];
            }
            Assert.Equal(1, Dll.GetPowerData(id, buffers[0], buffers[1], buffers[2], buffers[3], buffers[4]));
            return buffers.Select(b => BitConverter.ToUInt32(b, 0)).ToArray();
        }

        [Fact]
        public void Sensors_open_with_distinct_ids_and_a_closed_sensor_reads_0()
        {
            int a = Open();
            int b = Open();
            int sec;
            Assert.True(Dll.OpenSensorSecEx(DLLInterfaceId.I2C, 4, 0x69, 0, out sec));
            Assert.NotEqual(0, sec);
            Assert.Equal(3, new[] { a, b, sec }.Distinct().Count());

            Assert.True(Dll.PutRegByte(a, 0x50, 0x5A));
            Assert.Equal((byte)0x5A, Dll.GetRegByte(a, 0x50));
            Assert.True(Dll.CloseSensorEx(a));
            // A closed id reads 0 rather than failing, even for 0x0F, which reads 0x6A on the
            // still-open sensor b.
            Assert.Equal((byte)0, Dll.GetRegByte(a, 0x50));
            Assert.Equal((byte)0, Dll.GetRegByte(a, 0x0F));
            Assert.Equal((byte)0x6A, Dll.GetRegByte(b, 0x0F));
            Assert.True(Dll.CloseSensorEx(b));
            Assert.True(Dll.CloseSensorEx(sec));
            Assert.Equal((byte)0, Dll.GetRegByte(sec, 0x0F));
        }

        [Fact]
        public void Single_register_access_round_trips_and_is_per_sensor()
        {
            int a = Open();
            int b = Open();

            Assert.True(Dll.PutRegByte(a, 0x50, 0xA5));
            Assert.Equal((byte)0xA5, Dll.GetRegByte(a, 0x50));

            Assert.True(Dll.PutRegByte(b, 0x50, 0x3C));
            // Writing to sensor b leaves sensor a's register unchanged.
            Assert.Equal((byte)0xA5, Dll.GetRegByte(a, 0x50));
            Assert.Equal((byte)0x3C, Dll.GetRegByte(b, 0x50));

            Assert.True(Dll.CloseSensorEx(a));
            Assert.True(Dll.CloseSensorEx(b));
        }

        [Fact]
        public void Pres2_register_access_shares_memory_with_the_normal_calls()
        {
            int id = Open();

            // The Pres2 calls and the normal calls read and write the same register memory.
            Assert.True(Dll.PutRegBytePres2(id, 0x51, 0x3C));
            Assert.Equal((byte)0x3C, Dll.GetRegByte(id, 0x51));
            Assert.True(Dll.PutRegByte(id, 0x51, 0xC3));
            Assert.Equal((byte)0xC3, Dll.GetRegBytePres2(id, 0x51));
            Assert.Equal((byte)0x6A, Dll.GetRegBytePres2(id, 0x0F));
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void PutRegDataSingleTransaction_writes_consecutive_registers()
        {
            int id = Open();

            Assert.True(Dll.PutRegDataSingleTransaction(id, 0x52, 3, new byte[] { 0x11, 0x22, 0x33 }));

            // 0x51 and 0x56 stay 0, showing that exactly three bytes were written, starting at
            // 0x52.
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x00 }, Dll.GetRegData(id, 0x51, 5));
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void PutRawData_then_GetRawData_returns_the_bytes()
        {
            int id = Open();
            var bytes = new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0x01, 0x80 };
            // A fresh sensor's raw buffer reads as zeros.
            Assert.Equal(new byte[6], Dll.GetRawData(id, 6));

            Assert.True(Dll.PutRawData(id, bytes, bytes.Length));

            Assert.Equal(bytes, Dll.GetRawData(id, bytes.Length));
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void Data_buffer_queues_whole_accel_records_at_the_ODR_until_disabled()
        {
            int id = Open();
            Assert.True(Dll.PutRegByte(id, CtrlAccel, Odr100Hz));
            Assert.True(Dll.PutRegByte(id, PwrCtrl, 0x01));
            byte[] regs = Enumerable.Range(DataFirst, 12).Select(r => (byte)r).ToArray();
            var buffer = new byte[256];
            int received;
            try
            {
                // Watches bit 0x01 of IntStatus with a 245-byte buffer (5 + 12 × 20) and 12-byte
                // records read from registers 0x20–0x2B. A nonzero return means success.
                Assert.NotEqual(0, Dll.EnableDataBuf(id, IntStatus, 0x01, 5 + 12 * 20, 12, regs));
                Thread.Sleep(300);

                Assert.True(Dll.GetDataBuf(id, buffer.Length, buffer, out received));
                // At least one record must arrive in 300 ms at 100 Hz, and no more than 20 fit in
                // the buffer.
                Assert.InRange(received, 12, 240);
                Assert.Equal(0, received % 12);
                for (int offset = 0; offset < received; offset += 12)
                {
                    // The same 1.5 g² as in the board test, with a tighter tolerance. PwrCtrl 0x01
                    // turns on only the accelerometer (the power test uses 0x03 for both), so the
                    // gyro half stays zero.
                    Assert.InRange(AccelSquares(buffer, offset), 1.49, 1.51);
                    Assert.Equal(new byte[6], buffer.Skip(offset + 6).Take(6).ToArray());
                }
            }
            finally
            {
                // In finally, so streaming stops even when an assertion above fails.
                Assert.True(Dll.DisableDataBuf(id));
            }
            Thread.Sleep(100);
            Assert.True(Dll.GetDataBuf(id, buffer.Length, buffer, out received));
            // After disabling and a 100 ms wait, nothing is left queued.
            Assert.Equal(0, received);
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void GetPowerData_reports_the_currents_of_the_enabled_blocks()
        {
            int id = Open();

            // iddio, pd, iddcombo, iddxl, iddg in uA with accel and gyro on at 100 Hz: IO 10 + 100/2,
            // no power-down, accel 60 + 2 * 100, gyro 850 + 3 * 100.
            Assert.True(Dll.PutRegByte(id, CtrlAccel, Odr100Hz));
            Assert.True(Dll.PutRegByte(id, PwrCtrl, 0x03));
            // Trace: IO 10 + 100/2 = 60, power-down 0, accel 60 + 200 = 260, gyro 850 + 300 =
            // 1150, and the combined figure is 260 + 1150 = 1410.
            Assert.Equal(new uint[] { 60, 0, 1410, 260, 1150 }, Power(id));
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void SetOTP_returns_the_25_registers_from_0x60()
        {
            int id = Open();
            // Values 0xA0, 0xA3, 0xA6 and so on are all distinct, so any reordering or offset
            // shows up.
            byte[] otp = Enumerable.Range(0, 25).Select(i => (byte)(0xA0 + 3 * i)).ToArray();
            Assert.True(Dll.PutRegDataSingleTransaction(id, 0x60, otp.Length, otp));

            Assert.Equal(otp, Dll.setOTP(id));
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void SetSpecialMode_is_accepted_for_an_open_sensor()
        {
            int id = Open();

            Assert.True(Dll.setSpecialMode(id, (int)IDLToolsDLL.DllSpecialMode.Pedometer_Mode, 1, 2, 3, 4, 5));
            Assert.True(Dll.CloseSensorEx(id));
        }

        [Fact]
        public void Check_refuses_a_reply_whose_size_does_not_match_its_struct()
        {
            var packet = new IDLPacket();
            packet.packet_RspFWVersion.header.size = 5;
            // A firmware version reply (id 0x01) must be exactly 6 bytes. A raw write reply (0x0D)
            // must be at least 8, so 40 passes and 7 fails. An unknown id is refused.
            Assert.False(packet.Check(0x01));
            packet.packet_RspFWVersion.header.size = 6;
            Assert.True(packet.Check(0x01));

            packet.packet_RspRawWrite.header.size = 7;
            Assert.False(packet.Check(0x0D));
            packet.packet_RspRawWrite.header.size = 8;
            Assert.True(packet.Check(0x0D));
            packet.packet_RspRawWrite.header.size = 40;
            Assert.True(packet.Check(0x0D));

            Assert.False(packet.Check(0x7F));
        }

        [Fact]
        public void A_reply_cut_short_is_returned_as_far_as_it_came_when_the_timer_fires()
        {
            // The stand-in leaves id 0x7F unanswered; the test answers on its end of the link
            // with 3 of the 8 bytes after the length that the header claims.
            Task<byte[]> reply = Task.Run(() => new PortComm().Write(new byte[] { 3, 0, 0x7F }, 0, 3, 10));
            // Gives Write time to send its request before the reply appears.
            Thread.Sleep(20);
            // A buffer of 1 and FileShare.ReadWrite let the bytes go straight to the pty, even
            // though socat also holds it open.
            using (var sim = new FileStream(Path.Combine(_link.WorkDir, "ttyB"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
            {
                // The first two bytes are the little-endian length 10, but only 5 bytes arrive in
                // total.
                sim.Write(new byte[] { 10, 0, 0x7F, 1, 2 }, 0, 5);
            }
            Assert.True(reply.Wait(15000));
            // The returned packet is the 5 bytes that came, with its size field rewritten from 10
            // to 5.
            Assert.Equal(new byte[] { 5, 0, 0x7F, 1, 2 }, reply.Result);
        }

        [Fact]
        public void Worker_runs_Delay_reports_bad_calls_and_goes_on()
        {
            // Run queues a named call on the worker, and WaitTillFinished blocks until it
            // completes. Errors are reported on the returned DLLFunc, not thrown.
            DLLFunc ok = Dll.Run("Delay", new object[] { 20 });
            ok.WaitTillFinished();
            Assert.False(ok.IsError);
            Assert.Equal(0, ok.Result);

            DLLFunc unknown = Dll.Run("NoSuchFunction");
            unknown.WaitTillFinished();
            Assert.True(unknown.IsError);
            Assert.Equal("Function 'NoSuchFunction' not found", unknown.ErrorMessage);

            DLLFunc noparam = Dll.Run("Delay");
            noparam.WaitTillFinished();
            Assert.True(noparam.IsError);
            Assert.Equal("Wrong parameters count for 'Delay'. 1 expected.", noparam.ErrorMessage);

            // A good call after two failed ones shows that the worker kept running.
            DLLFunc again = Dll.Run("Delay", new object[] { 20 });
            again.WaitTillFinished();
            Assert.False(again.IsError);
            Assert.Equal(0, again.Result);
            Assert.True(Dll.IsRunning);
        }

        [Fact]
        public void A_bool_script_parameter_reads_as_text()
        {
            // The text "true" is parsed as a bool, and StrValue gives bool's own text, "True".
            Assert.Equal("True", new Param("true") { ParamType = typeof(bool) }.StrValue);
        }

        [Fact]
        public void Output_pipe_times_out_without_input_and_serves_again_after_a_reopen()
        {
            // A unique name keeps repeated runs from colliding on the same pipe.
            var pipe = new PipeServer("NorraTiaTest" + Guid.NewGuid().ToString("N"), new ListLogger(), null);
            pipe.Open();
            // No client writes anything, so the wait gives up and returns false.
            Assert.False(pipe.WaitInput(1, 50));
            pipe.Close();

            // The pipe can be opened again after Close.
            pipe.Open();
            Assert.True(pipe.IsOpen);
            pipe.Close();
        }
    }
}
