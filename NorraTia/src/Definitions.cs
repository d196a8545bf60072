/*
 * Enumerations and one constant class shared across NorraTia, giving typed names to adapters, data
 * formats, device modes, statuses and interface choices.
 */
namespace NorraTia
{
    #region ENUMS
    public enum DLLType
    {
        None,
        Cheetah,
        Cheetah0,
        Cheetah1,
        VirtualPrototipe,
        FTDI,
        AardvarkSPI,
        AardvarkI2C
    }
    public enum DataFormat
    {
        Default,
        HEX,
        DEC,
        REAL,
    }
    public enum DllSpecialMode
    {
        /// <summary>
        /// Only NormalMode is pinned; the members after it take 1 through 5 in declaration order,
        /// so reordering them changes their numeric values.
        /// </summary>
        NormalMode = 0,
        Wake_on_motion,
        Fifo_Mode,
        Pedometer_Mode,
        Tilt_Mode,
        SelfTest_Mode
    }
    public enum DLLStatus
    {
        Unknown,
        Idle,
        Working,
        Pause,
        Error
    }
    public enum DeviceID
    {
        /// <summary>
        /// These values are explicit and not contiguous, so casting an arbitrary int can yield a
        /// value with no named member.
        /// </summary>
        Garnet = 0x01,
        Geneva = 0x02,
        Columbo = 0x0A
    }

    public enum DLLInterfaceIndex
    {
        PRIMARY = 0,
        SECONDARY = 1
    }

    public enum DLLInterfaceId
    {
        I2C = 0,
        SPI = 1
    }


    public enum DLLFilterModeId
    {
        NORMAL = 0,
        LOW_NOISE = 1,
        LOW_POWER = 2,
        ULTRA_LOW_NOISE = 3
    }


    public enum DLLSensorLocationId
    {
        ONBOARD = 0,
        EXTERNAL_EVB = 1,
        FAT_BOARD = 2
    }


    public enum DLLPowerStatus
    {
        Off = 0,
        SPI = 1,
        M0 = 2
    }


    public enum DLLEYesNo
    {
        No = 0,
        Yes = 1
    }

    public enum AsyncBufStatus
    {
        Empty,
        Waitng,
        Ready,
        Done
    }

    public enum DLLDataType
    {
        Unknown = 0
    }

    /// <summary>
    /// Device type codes of the tools and camera sides; ints, as ToolsDLLBase stores them.
    /// </summary>
    public static class disDeviceType
    {
        /// <summary>
        /// As a const, this value is copied into each referencing assembly at compile time, so
        /// changing it means rebuilding those assemblies.
        /// </summary>
        public const int DEV_NONE = 0;
    }
    #endregion
}
