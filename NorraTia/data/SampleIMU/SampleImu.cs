// Driver of the sample IMU board, compiled by the program at run time (BoardPlugin): C# 5, no
// warnings. The board's registers are listed in SampleIMU.regs.xml.
using System;
using NorraTia;

namespace SampleBoards
{
    [Version(1, 0, 0)]
    public class SampleImu : BoardBase
    {
        /// <summary>
        /// Defaults for the driver. The position of a value in ODR, AccelFSR or GyroFSR is the code
        /// written to the control registers, so 8 g is code 2 and 100 Hz is code 3.
        /// </summary>
        public class ImuSettings : BoardBase.SettingsBase
        {
            public ImuSettings() : base("SampleIMU")
            {
                isI2Cvalid = true;
                isSPIvalid = true;
                I2CAddress = 0x68;
                isDifferentModeSupported = false;
                isRunTimeChangeSupported = true;
                IsAccelerometer = true;
                IsGyroscope = true;
                ODR = new int[] { 12, 25, 50, 100, 200 };
                AccelFSR = new int[] { 2, 4, 8, 16 };
                GyroFSR = new int[] { 250, 500, 1000, 2000 };
                Accel_FSR_Options = AccelFSR;
                Gyro_FSR_Options = GyroFSR;
                ODRSelected = 50;
                AccelFSRSelected = 2;
                GyroFSRSelected = 250;
            }

            [System.ComponentModel.Description("Accelerometer")]
            public bool IsAccelerometer { get; set; }
            [System.ComponentModel.Description("Gyroscope")]
            public bool IsGyroscope { get; set; }
        }

        const int WHO_AM_I = 0x0F;
        const int CHIP_ID = 0x6A;
        const int CTRL_ACCEL = 0x10;
        const int CTRL_GYRO = 0x11;
        const int PWR_CTRL = 0x12;
        const int INT_STATUS = 0x1A;
        const int DATA_READY = 0x01;
        const int DATA_START = 0x20;
        /// <summary>
        /// One record is six 16-bit values, AX AY AZ GX GY GZ, read from registers DATA_START to
        /// DATA_START + 11.
        /// </summary>
        const int RECORD_SIZE = 12;
        const int TEMP_OUT = 0x30;
        /// <summary>
        /// 5 + 12 * 40 = 485 bytes, the size of 40 records plus 5.
        /// </summary>
        const int BUFFER_SIZE = 5 + RECORD_SIZE * 40;
        /// <summary>
        /// Raw count of a full-range reading: raw / 32768 * FSR gives units, e.g. 16384 at 4 g is 2
        /// g.
        /// </summary>
        const float FULL_SCALE = 32768;

        /// <summary>
        /// Both are created in Open, and Loop and changeAFSR use them, so Open must succeed first.
        /// </summary>
        ISensorDataReciver _table;
        ISensorDataReciver _plot;
        long _sample;

        public SampleImu() : base(new ImuSettings())
        {
        }

        ImuSettings S { get { return (ImuSettings)GetSettings(); } }

        public override bool Open()
        {
            // A failed read gives null, which is not equal to CHIP_ID, so a failed read also fails
            // Open.
            byte? id = GetRegByte(WHO_AM_I);
            if (id != CHIP_ID)
            {
                Log.WriteLine("Sample IMU not found");
                return false;
            }
            // CTRL_ACCEL holds the ODR code in bits 7-4 and the accel FSR code in bits 1-0, so the
            // defaults 50 Hz and 2 g give 0x20. CTRL_GYRO is not written if the first write fails.
            if (!PutRegByte(CTRL_ACCEL, (byte)((Array.IndexOf(S.ODR, S.ODRSelected) << 4) | Array.IndexOf(S.AccelFSR, S.AccelFSRSelected)))
                || !PutRegByte(CTRL_GYRO, (byte)Array.IndexOf(S.GyroFSR, S.GyroFSRSelected)))
            {
                return false;
            }
            // The table shows all six values, while the plot shows only the three accelerometer
            // ones.
            _table = Show.CreateTable(this, new SensorDataFormat("Table", new string[] { "AX", "AY", "AZ", "GX", "GY", "GZ" }));
            _plot = Show.CreatePlot(this, new SensorDataFormat("Accelerometer", new string[] { "X", "Y", "Z" }));
            _plot.setFSR(S.AccelFSRSelected, (int)FULL_SCALE);
            // Start uses Buff without a null check, so Open must succeed before Start.
            CreateBufferingFeature(INT_STATUS, DATA_READY, BUFFER_SIZE);
            return true;
        }

        public override bool Start()
        {
            base.Start();
            // Bit 0 is set for the accelerometer and bit 1 for the gyroscope, so both give 3 and
            // neither gives 0.
            int enable = (S.IsAccelerometer ? 1 : 0) | (S.IsGyroscope ? 2 : 0);
            if (!PutRegByte(PWR_CTRL, (byte)enable))
            {
                return false;
            }
            byte[] regs = new byte[RECORD_SIZE];
            for (int i = 0; i < RECORD_SIZE; i++)
            {
                regs[i] = (byte)(DATA_START + i);
            }
            return Buff.Enable(regs);
        }

        public override bool Stop()
        {
            // The buffer is disabled before PWR_CTRL is cleared, and only the result of that last
            // write is returned.
            base.Stop();
            if (Buff != null)
            {
                Buff.Disable();
            }
            return PutRegByte(PWR_CTRL, 0);
        }

        /// <summary>
        /// Hands every buffered record to the table and the plot, in g and dps when units are
        /// selected, else in LSB.
        /// </summary>
        public override bool Loop()
        {
            byte[] data = Buff == null ? null : Buff.Get();
            if (data == null)
            {
                return true;
            }
            DataChunks records = new DataChunks(data, RECORD_SIZE);
            // An invalid split fails the loop unless the data was empty.
            if (!records.IsValid)
            {
                return data.Length == 0;
            }
            bool units = S.UnitsSelected == 1;
            _plot.setUnit(S.UnitsSelected);
            foreach (byte[] r in records.Data)
            {
                float[] v = new float[6];
                for (int i = 0; i < 6; i++)
                {
                    // Value i sits in bytes 2i and 2i + 1; values 0-2 are accelerometer and 3-5
                    // are gyroscope.
                    v[i] = BitConverter.ToInt16(r, i * 2);
                    if (units)
                    {
                        // For example, raw 16384 at 250 dps gives 125 dps.
                        v[i] = v[i] * (i < 3 ? S.AccelFSRSelected : S.GyroFSRSelected) / FULL_SCALE;
                    }
                }
                _sample++;
                _table.SetData(new SensorData(_sample, v));
                _plot.SetData(new SensorData(_sample, v[0], v[1], v[2]));
            }
            return true;
        }

        public override bool changeAFSR(int value)
        {
            int index = Array.IndexOf(S.AccelFSR, value);
            // Only the two low bits of CTRL_ACCEL change, e.g. 16 g is code 3. A value not in
            // AccelFSR or a failed register access leaves the settings and the plot unchanged.
            if (index < 0 || !UpdateBits(CTRL_ACCEL, 0x03, index))
            {
                return false;
            }
            S.AccelFSRSelected = value;
            _plot.setFSR(value, (int)FULL_SCALE);
            return true;
        }

        public override bool changeGFSR(int value)
        {
            int index = Array.IndexOf(S.GyroFSR, value);
            // Only the two low bits of CTRL_GYRO change. The plot shows accelerometer data, so it
            // is not told.
            if (index < 0 || !UpdateBits(CTRL_GYRO, 0x03, index))
            {
                return false;
            }
            S.GyroFSRSelected = value;
            return true;
        }

        public override bool changeODR(int value)
        {
            int index = Array.IndexOf(S.ODR, value);
            // The code goes to bits 7-4 and leaves the FSR bits alone, e.g. 200 Hz is code 4,
            // written as 0x40.
            if (index < 0 || !UpdateBits(CTRL_ACCEL, 0xF0, index << 4))
            {
                return false;
            }
            S.ODRSelected = value;
            return true;
        }

        bool UpdateBits(int address, int mask, int value)
        {
            // Read-modify-write keeps bits outside mask, e.g. old 0x23 with mask 0x03 and value 1
            // gives 0x21. A failed read writes nothing.
            byte? old = GetRegByte(address);
            if (!old.HasValue)
            {
                return false;
            }
            return PutRegByte(address, (byte)((old.Value & ~mask) | (value & mask)));
        }

        [Description("Read temperature")]
        public void PROC_Read_Temperature(ILogger log)
        {
            // The two bytes are read as a signed count of hundredths of a degree, e.g. 2534 is
            // logged as 25.34 C.
            byte[] t = GetRegData(TEMP_OUT, 2);
            if (t == null)
            {
                log.WriteLine("Temperature read error");
                return;
            }
            log.WriteLine("Temperature = " + (BitConverter.ToInt16(t, 0) / 100.0).ToString("0.00") + " C");
        }
    }
}
