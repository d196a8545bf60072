using System.Linq;
using System.Runtime.InteropServices;

namespace IDLToolsDLL
{
  //
  // This structure is used to read memory from an image sensor.
  // It includes a bank register for paging.
  //
  [StructLayout(LayoutKind.Explicit)]
  public struct IDLPREQ_REGREADWITHBANK
  {
    /// <summary>
    /// The payload starts at byte 3, so the header must occupy at most bytes 0 to 2; if IDLP_HEADER
    /// ever grows, it overlaps sensorid and the fields after it.
    /// </summary>
    [FieldOffset(0)] public IDLP_HEADER header;
    [FieldOffset(3)] public byte sensorid;     // SENSOR_ID
    [FieldOffset(4)] public byte bankaddr;     // BANK_ADDRESS
    [FieldOffset(5)] public byte bank;         // BANK
    [FieldOffset(6)] public byte addr;         // ADDRESS
  };

  //
  // This structure is used to write memory to an image sensor.
  // It includes a bank register for paging.
  //
  [StructLayout(LayoutKind.Explicit)]
  public struct IDLPREQ_REGWRITEWITHBANK
  {
    [FieldOffset(0)] public IDLP_HEADER header;
    [FieldOffset(3)] public byte sensorid;    // SENSOR_ID
    [FieldOffset(4)] public byte bankaddr;    // BANK_ADDRESS
    [FieldOffset(5)] public byte bank;        // BANK
    [FieldOffset(6)] public byte addr;        // ADDRESS
    /// <summary>
    /// The 16-bit register value is sent high byte first. For example, 0x1234 is sent as valueMSB
    /// 0x12, valueLSB 0x34.
    /// </summary>
    [FieldOffset(7)] public byte valueMSB;    // VALUE_MSB
    [FieldOffset(8)] public byte valueLSB;    // VALUE_LSB
  };

  /////////////////////////////////////////////////////////////////////////////
  // Read/write memory response structures
  /////////////////////////////////////////////////////////////////////////////
  //
  // This structure is used to read memory from an image sensor. This
  // structure is used as a response structure to IDLPREQ_REGREADWITHBANK
  //
  [StructLayout(LayoutKind.Explicit)]
  public struct IDLPRSP_REGREADWITHBANK
  {
    /// <summary>
    /// The read response carries no bank fields, so addr sits at offset 4 rather than 6 as in the
    /// request.
    /// </summary>
    [FieldOffset(0)] public IDLP_HEADER header;
    [FieldOffset(3)] public byte sensorid;     // SENSOR_ID
    [FieldOffset(4)] public byte addr;         // ADDRESS
    [FieldOffset(5)] public byte valueMSB;     // VALUE_MSB
    [FieldOffset(6)] public byte valueLSB;     // VALUE_LSB
  };

  //
  // This structure is used to write memory to an image sensor. This
  // structure is used as a response structure to IDLPREQ_REGWRITEWITHBANK
  //
  [StructLayout(LayoutKind.Explicit)]
  public struct IDLPRSP_REGWRITEWITHBANK
  {
    [FieldOffset(0)] public IDLP_HEADER header;
    [FieldOffset(3)] public byte sensorid;   // SENSOR_ID
    [FieldOffset(4)] public byte addr;       // ADDRESS
    /// <summary>
    /// This is the only byte at or after the header that reports the write outcome. The written
    /// value is not echoed back.
    /// </summary>
    [FieldOffset(5)] public byte result;     // RESULT
  };
}
