/*
 * Turns one command's request struct into a byte array by marshaling it through a temporary
 * unmanaged block, and checks that a received response reports the size its struct marshals to.
 * The instance holds one request field and, for most commands, one response field per command id,
 * plus the shared buffers bytearr and regdata. A caller fills the request field for an id, and
 * regdata for commands that carry a payload, then calls ObjToBytes with that id and sends the
 * returned array. Once the matching response field is filled, Check with the same id compares its
 * header.size against Marshal.SizeOf of that struct. ArrToObj does not parse anything and returns
 * the instance as it stands.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace IDLToolsDLL
{
    //IDL Struct Packet Class
    public class IDLPacket
    {
        //chung Struct Packet
        public IDLP_HEADER header;
        /// <summary>
        /// Output of ObjToBytes: every handled id replaces this field with a new array, and the
        /// same array is returned, so it holds only the most recently serialized request.
        /// </summary>
        public byte[] bytearr;
        /// <summary>
        /// Payload that ObjToBytes appends directly after the request struct for ids 0x0D, 0x15 and
        /// 0x09; it must be non-null before those calls, because its Length is read while sizing
        /// the buffer.
        /// </summary>
        public Byte[] regdata;

        //Struct Packet
        public IDLPREQ_RESET packet_ReqReset; //0x06
        /// <summary>
        /// Each request and response field is matched to the id in its trailing comment, and
        /// ObjToBytes and Check select the field by that id.
        /// </summary>
        public IDLPRSP_RESET packet_RspReset; //0x06
        public IDLPREQ_FWVERSION packet_ReqFWVersion; //0x01
        public IDLPRSP_FWVERSION packet_RspFWVersion; //0x01
        public IDLPREQ_OPENSENSOR packet_ReqOpenSensor; //0x07
        /// <summary>
        /// Id 0x0E has no response field of its own; Check validates it against
        /// packet_RspOpenSensor, the same field used for 0x07.
        /// </summary>
        public IDLPREQ_OPENSENSORSEC packet_ReqOpenSensorSec; //0x0E
        public IDLPRSP_OPENSENSOR packet_RspOpenSensor; //0x07
        public IDLPREQ_CLOSESENSOR packet_ReqCloseSensor; //0x08
        public IDLPRSP_CLOSESENSOR packet_RspCloseSensor; //0x08
        public IDLPREQ_REGWRITE packet_ReqSingleRegWrite; //0x03
        public IDLPRSP_REGWRITE packet_RspSingleRegWrite; //0x03
        public IDLPREQ_REGREAD packet_ReqSingleRegRead; //0x02
        public IDLPRSP_REGREAD packet_RspSingleRegRead; //0x02
        public IDLPREQ_MULREGWRITE packet_ReqMultiRegWrite; //0x05
        public IDLPRSP_MULREGWRITE packet_RspMultiRegWrite; //0x05
        public IDLPREQ_MULREGWRITESINGLETRANSACTION packet_ReqMultiRegWriteSingleTransaction; //0x15
        public IDLPRSP_MULREGWRITESINGLETRANSACTION packet_RspMultiRegWriteSingleTransaction; //0x15
        public IDLPREQ_MULREGREAD packet_ReqMultiRegRead; //0x04
        public IDLPRSP_MULREGREAD packet_RspMultiRegRead; //0x04
        public IDLPREQ_RAWWRITE packet_ReqRawWrite; //0x0D
        public IDLPRSP_RAWWRITE packet_RspRawWrite; //0x0D
        public IDLPREQ_RAWREAD packet_ReqRawRead; //0x0C
        public IDLPRSP_RAWREAD packet_RspRawRead; //0x0C
        public IDLPREQ_ENABLEDATABUF packet_ReqEnableDataBuf; //0x09
        public IDLPRSP_ENABLEDATABUF packet_RspEnableDataBuf; //0x09
        public IDLPREQ_GETDATABUF packet_ReqGetDataBuf; //0x0A
        public IDLPRSP_GETDATABUF packet_RspGetDataBuf; //0x0A
        public IDLPREQ_DISABLEDATABUF packet_ReqDisableDataBuf; //0x0B
        public IDLPRSP_DISABLEDATABUF packet_RspDisableDataBuf; //0x0B
        public IDLPREQ_SETOTP packet_ReqSetOtp; //0x13
        public IDLPRSP_SETOTP packet_RspSetOtp; //0x13
        public IDLPREQ_SETSPMODE packet_ReqSetSpMode; //0x14
        public IDLPRSP_SETSPMODE packet_RspSetSpMode; //0x14
        /// <summary>
        /// Ids 0x11 and 0x12 have no response fields of their own; Check reads
        /// packet_RspSingleRegWrite and packet_RspSingleRegRead for them.
        /// </summary>
        public IDLPREQ_REGWRITEPRES2 packet_ReqRegWritePres2; //0x11
        public IDLPREQ_REGREADPRES2 packet_ReqRegReadPres2; //0x12
        public IDLPREQ_READPOWER packet_ReqReadPower; //0x10
        public IDLPRSP_READPOWER packet_RspReadPower; //0x10

        // Object To Bytes
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public byte[] ObjToBytes(byte packetid)
        {
            // Every case follows the same steps: get the marshaled size, allocate that many
            // unmanaged bytes, write the struct with StructureToPtr, copy the bytes into a new
            // managed array, then free the block. The byte layout therefore follows the struct's
            // marshaling attributes, not its managed field order.
            int nSize;
            IntPtr allochglobal;

            // An id with no case falls to default and leaves bytearr untouched, so the method
            // returns whatever array the previous call produced, or null if none has been made.
            switch (packetid)
            {
                case 0x01:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_FWVERSION));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqFWVersion, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x06:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_RESET));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqReset, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x07:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_OPENSENSOR));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqOpenSensor, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x0E:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_OPENSENSORSEC));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqOpenSensorSec, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x08:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_CLOSESENSOR));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqCloseSensor, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x03:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_REGWRITE));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqSingleRegWrite, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x02:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_REGREAD));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqSingleRegRead, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x05:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_MULREGWRITE));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqMultiRegWrite, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x04:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_MULREGREAD));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqMultiRegRead, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x0D:
                    // The buffer holds the struct followed by the payload. For example, a 10-byte
                    // struct with a 6-byte regdata gives nSize 16: bytes 0 to 9 come from the
                    // struct, and bytes 10 to 15 are copied from the unwritten end of the
                    // unmanaged block.
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_RAWWRITE)) + regdata.Length;
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqRawWrite, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    // Writes regdata over the tail starting at the struct's size, replacing the
                    // unwritten bytes. This must come after Marshal.Copy, which would otherwise
                    // overwrite the payload.
                    Buffer.BlockCopy(regdata, 0, bytearr, Marshal.SizeOf(typeof(IDLPREQ_RAWWRITE)), regdata.Length);
                    break;

                case 0x15:
                    // Same layout as 0x0D: the marshaled struct, then regdata at offset
                    // Marshal.SizeOf of the struct.
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_MULREGWRITESINGLETRANSACTION)) + regdata.Length;
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqMultiRegWriteSingleTransaction, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    Buffer.BlockCopy(regdata, 0, bytearr, Marshal.SizeOf(typeof(IDLPREQ_MULREGWRITESINGLETRANSACTION)), regdata.Length);
                    break;

                case 0x0C:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_RAWREAD));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqRawRead, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x09:
                    // Payload-bearing like 0x0D, so regdata must be set; unlike 0x0D, it also
                    // destroys the marshaled structure before freeing the block.
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_ENABLEDATABUF)) + regdata.Length;
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqEnableDataBuf, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    // DestroyStructure releases any memory the marshaler allocated for the
                    // struct's reference fields inside the block. It must run before FreeHGlobal
                    // because it reads the block to find those allocations.
                    Marshal.DestroyStructure(allochglobal, typeof(IDLPREQ_ENABLEDATABUF));
                    Marshal.FreeHGlobal(allochglobal);
                    // The payload is copied into the managed array after the unmanaged block is
                    // gone, so freeing the block does not affect it.
                    Buffer.BlockCopy(regdata, 0, bytearr, Marshal.SizeOf(typeof(IDLPREQ_ENABLEDATABUF)), regdata.Length);
                    break;

                case 0x0A:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_GETDATABUF));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqGetDataBuf, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    // Same release step as 0x09, for a request with no payload.
                    Marshal.DestroyStructure(allochglobal, typeof(IDLPREQ_GETDATABUF));
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x0B:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_DISABLEDATABUF));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqDisableDataBuf, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.DestroyStructure(allochglobal, typeof(IDLPREQ_DISABLEDATABUF));
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x13:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_SETOTP));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqSetOtp, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.DestroyStructure(allochglobal, typeof(IDLPREQ_SETOTP));
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x14:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_SETSPMODE));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqSetSpMode, allochglobal, false);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.DestroyStructure(allochglobal, typeof(IDLPREQ_SETSPMODE));
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x11:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_REGWRITEPRES2));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqRegWritePres2, allochglobal, true);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x12:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_REGREADPRES2));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqRegReadPres2, allochglobal, true);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;

                case 0x10:
                    nSize = Marshal.SizeOf(typeof(IDLPREQ_READPOWER));
                    bytearr = new byte[nSize];
                    allochglobal = Marshal.AllocHGlobal(nSize);
                    Marshal.StructureToPtr(this.packet_ReqReadPower, allochglobal, true);
                    Marshal.Copy(allochglobal, bytearr, 0, nSize);
                    Marshal.FreeHGlobal(allochglobal);
                    break;


                default:
                    break;
            }

            // Callers that keep an earlier return value keep that array's contents, because each
            // handled id assigns a fresh array to bytearr rather than reusing the old one.
            return bytearr;
        }

        // Object from Bytes
        public IDLPacket ArrToObj(byte[] arr)
        {
            // The arr argument is ignored; the instance comes back unchanged, so response fields
            // must be filled by other means before Check is called.
            return this;

        }

        // Check Packet Size
        public bool Check(byte packetid)
        {
            // b starts false, so an id with no case returns false without printing anything.
            bool b = false;
            // Each case compares the length the device wrote into the response header with the
            // marshaled size of the local response struct. Any difference in either direction
            // fails, except for 0x0D.
            switch (packetid)
            {
                case 0x01:
                    // For example, if the FW version response struct marshals to 20 bytes and
                    // header.size reads 20, b is true; a header.size of 18 gives false and prints
                    // the message.
                    b = (packet_RspFWVersion.header.size == Marshal.SizeOf(packet_RspFWVersion));
                    // The message only goes to the console; the returned bool is the only result
                    // the caller gets.
                    if (!b) Console.WriteLine("Wrong size FW Version\r\n");
                    break;

                case 0x06:
                    b = (packet_RspReset.header.size == Marshal.SizeOf(packet_RspReset));
                    if (!b) Console.WriteLine("Wrong size RESET\r\n");
                    break;

                case 0x07:
                    b = (packet_RspOpenSensor.header.size == Marshal.SizeOf(packet_RspOpenSensor));
                    if (!b) Console.WriteLine("Wrong size OpenSensor\r\n");
                    break;

                case 0x0E:
                    // Validates against the 0x07 response field, so the 0x0E reply must already
                    // sit in packet_RspOpenSensor when this runs.
                    b = (packet_RspOpenSensor.header.size == Marshal.SizeOf(packet_RspOpenSensor));
                    if (!b) Console.WriteLine("Wrong size OpenSensorSec\r\n");
                    break;

                case 0x08:
                    b = (packet_RspCloseSensor.header.size == Marshal.SizeOf(packet_RspCloseSensor));
                    if (!b) Console.WriteLine("Wrong size CloseSensor\r\n");
                    break;

                case 0x03:
                    b = (packet_RspSingleRegWrite.header.size == Marshal.SizeOf(packet_RspSingleRegWrite));
                    if (!b) Console.WriteLine("Wrong size SingleRegWrite\r\n");
                    break;

                case 0x02:
                    b = (packet_RspSingleRegRead.header.size == Marshal.SizeOf(packet_RspSingleRegRead));
                    if (!b) Console.WriteLine("Wrong size SingleRegRead\r\n");
                    break;

                case 0x05:
                    b = (packet_RspMultiRegWrite.header.size == Marshal.SizeOf(packet_RspMultiRegWrite));
                    if (!b) Console.WriteLine("Wrong size MultiRegWrite\r\n");
                    break;

                case 0x04:
                    b = (packet_RspMultiRegRead.header.size == Marshal.SizeOf(packet_RspMultiRegRead));
                    if (!b) Console.WriteLine("Wrong size MultiRegRead\r\n");
                    break;

                case 0x0D:
                    // Uses >= rather than ==, so a raw-write response is accepted when it reports
                    // more bytes than its struct, for example 24 against a 16-byte struct, but
                    // rejected when it reports fewer.
                    b = (packet_RspRawWrite.header.size >= Marshal.SizeOf(packet_RspRawWrite));
                    if (!b) Console.WriteLine("Wrong size RawWrite\r\n");
                    break;

                case 0x15:
                    // Strict equality here, even though the matching request is sent with a
                    // variable-length regdata tail.
                    b = (packet_RspMultiRegWriteSingleTransaction.header.size == Marshal.SizeOf(packet_RspMultiRegWriteSingleTransaction));
                    if (!b) Console.WriteLine("Wrong size MultiRegWriteSingleTransaction\r\n");
                    break;

                case 0x0C:
                    b = (packet_RspRawRead.header.size == Marshal.SizeOf(packet_RspRawRead));
                    if (!b) Console.WriteLine("Wrong size RawRead\r\n");
                    break;

                case 0x09:
                    // Only the response size is checked; the payload length sent with the 0x09
                    // request does not enter the comparison.
                    b = (packet_RspEnableDataBuf.header.size == Marshal.SizeOf(packet_RspEnableDataBuf));
                    if (!b) Console.WriteLine("Wrong size EnableDataBuf\r\n");
                    break;

                case 0x0A:
                    b = (packet_RspGetDataBuf.header.size == Marshal.SizeOf(packet_RspGetDataBuf));
                    if (!b) Console.WriteLine("Wrong size GetDataBuf\r\n");
                    break;

                case 0x0B:
                    b = (packet_RspDisableDataBuf.header.size == Marshal.SizeOf(packet_RspDisableDataBuf));
                    if (!b) Console.WriteLine("Wrong size DisableDataBuf\r\n");
                    break;

                case 0x13:
                    b = (packet_RspSetOtp.header.size == Marshal.SizeOf(packet_RspSetOtp));
                    if (!b) Console.WriteLine("Wrong size SetOtp\r\n");
                    break;

                case 0x14:
                    b = (packet_RspSetSpMode.header.size == Marshal.SizeOf(packet_RspSetSpMode));
                    if (!b) Console.WriteLine("Wrong size SetSpMode\r\n");
                    break;

                case 0x11:
                    // Id 0x11 reuses the single register write response, so the reply must match
                    // that struct's marshaled size.
                    b = (packet_RspSingleRegWrite.header.size == Marshal.SizeOf(packet_RspSingleRegWrite));
                    if (!b) Console.WriteLine("Wrong size RegWritePres2\r\n");
                    break;

                case 0x12:
                    // Id 0x12 likewise reuses the single register read response field and its
                    // size.
                    b = (packet_RspSingleRegRead.header.size == Marshal.SizeOf(packet_RspSingleRegRead));
                    if (!b) Console.WriteLine("Wrong size RegReadPres2\r\n");
                    break;

                case 0x10:
                    // Last handled id; any id after this has no case and keeps b false.
                    b = (packet_RspReadPower.header.size == Marshal.SizeOf(packet_RspReadPower));
                    if (!b) Console.WriteLine("Wrong size ReadPower\r\n");
                    break;
            }

            return b;
        }




    }
}
