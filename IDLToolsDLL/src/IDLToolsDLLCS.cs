/*
 * Turns the sensor adapter's commands into method calls over one shared PortComm connection. Each
 * command method fills the matching request struct inside a new IDLPacket. It sets the header's
 * size to the marshalled struct length plus any trailing data, size1 to 0 and packetid to the
 * DLLPacketId value. It then passes portcomm.getBytes of that packet to portcomm.Write together
 * with the request length and the expected reply length. Most methods marshal the returned array
 * into the reply struct through a pinned handle, and IDLPacket.Check, given the request id,
 * decides success. The bulk readers instead check the little-endian length in bytes 0-1 and the
 * echoed id in byte 2 before copying payload bytes out.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Linq;
using System.Timers;

namespace IDLToolsDLL
{
    /// <summary>
    /// Apart from the portcomm field, no request or reply data outlives a call, because each
    /// command builds its own IDLPacket and discards it on return.
    /// </summary>
    public class IDLToolsDLLCS
    {
        /// <summary>
        /// OpenSensorEx and OpenSensorSecEx put this value in their out sensorid when Check fails.
        /// Only their boolean return separates that case from a device that answers with id 0.
        /// </summary>
        public const int SENSORIDERROR = 0;
        public const char DEVSPLIT = ';';
        public const char BAUDSPLIT = ',';
        /// <summary>
        /// Every command goes through this one object: getBytes serialises the packet, and the
        /// array that Write returns is parsed as the reply. Calls on the same instance therefore
        /// share one port.
        /// </summary>
        PortComm portcomm = new PortComm();

        /// <summary>
        /// Returns PortComm.Init's result unchanged. The stdoutmode and pipename arguments are only
        /// passed along and are not read here.
        /// </summary>
        public bool Init(string comport, int baudrate, int stdoutmode, string pipename)
        {
            return portcomm.Init(comport, baudrate, stdoutmode, pipename);
        }

        /// <summary>
        /// Forwards to portcomm.Finit. The field is never reassigned in this class, so a later Init
        /// call reaches the same PortComm object.
        /// </summary>
        public void FinitDLL()
        {
            portcomm.Finit();
        }

        /// <summary>
        /// Sends the 9-byte IDLPREQ_ENABLEDATABUF with data appended as trailing register bytes.
        /// regscount takes size while the header length counts data.Length, so the two are
        /// independent. For example, size 3 with a 3-byte data array gives a header size of 9 + 3 =
        /// 12. On a passing Check it returns the device's result byte.
        /// </summary>
        public int EnableDataBuf(int sensorid, int intregaddr, int intregdata, int buffersize, int size, byte[] data)
        {
            IDLPacket packetobj = new IDLPacket();
            // size1 is the high byte of the 16-bit length that the readers below rebuild from
            // bytes 0 and 1. Keeping it 0 limits each request to the 255 bytes that size alone can
            // state.
            packetobj.packet_ReqEnableDataBuf.header.size1 = 0;
            packetobj.packet_ReqEnableDataBuf.header.packetid = (byte)DLLPacketId.PACKETID_REQ_ENABLEDATABUF;
            packetobj.packet_ReqEnableDataBuf.sensorid = (byte)sensorid;
            packetobj.packet_ReqEnableDataBuf.intregaddr = (byte)intregaddr;
            packetobj.packet_ReqEnableDataBuf.intregdata = (byte)intregdata;
            // Buffer size is sent as two bytes, low first; 0x1234 goes out as 0x34 then 0x12, and
            // any bits above 16 are dropped.
            packetobj.packet_ReqEnableDataBuf.buffersize0 = (byte)(buffersize & 0xff);
            packetobj.packet_ReqEnableDataBuf.buffersize1 = (byte)((buffersize & 0xff00) >> 8);
            packetobj.packet_ReqEnableDataBuf.regscount = (byte)size;
            // regdata holds the trailing bytes and reaches getBytes inside packetobj. ToArray
            // gives the packet its own copy, so later changes to the caller's array do not alter
            // the request. data.Length throws first if data is null.
            packetobj.regdata = new byte[data.Length];
            packetobj.regdata = data.ToArray();
            // The header size covers the fixed request struct plus the trailing register bytes and
            // is cast to a byte, so the whole request must stay under 256 bytes.
            packetobj.packet_ReqEnableDataBuf.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqEnableDataBuf) + data.Length);
            // Write gets the serialised request, a start offset of 0, the byte count from
            // header.size and the expected reply length, here the 5 bytes of
            // IDLPRSP_ENABLEDATABUF. Every command below uses the same argument pattern.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_ENABLEDATABUF, packetobj), 0, packetobj.packet_ReqEnableDataBuf.header.size, Marshal.SizeOf(packetobj.packet_RspEnableDataBuf));
            // The response array is pinned so its address stays fixed while it is marshalled into
            // the response struct; the handle is freed right after.
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspEnableDataBuf = (IDLPRSP_ENABLEDATABUF)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_ENABLEDATABUF));
            gcHandle.Free();
            // A failed check returns OK, whose value 0 callers read as failure, as they do a
            // device result of 0.
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_ENABLEDATABUF))
            {
                return packetobj.packet_RspEnableDataBuf.result;
            }
            else
            {
                return (int)DLLEResultCode.OK;
            }
        }

        /// <summary>
        /// Sends the 4-byte disable request and reports only whether Check accepts the 5-byte
        /// reply. The reply's result byte is marshalled but not returned.
        /// </summary>
        public bool DisableDataBuf(int sensorid)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqDisableDataBuf.header.size1 = 0;
            packetobj.packet_ReqDisableDataBuf.header.packetid = (byte)DLLPacketId.PACKETID_REQ_DISABLEDATABUF;
            packetobj.packet_ReqDisableDataBuf.sensorid = (byte)sensorid;
            packetobj.packet_ReqDisableDataBuf.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqDisableDataBuf));
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_DISABLEDATABUF, packetobj), 0, packetobj.packet_ReqDisableDataBuf.header.size, Marshal.SizeOf(packetobj.packet_RspDisableDataBuf));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspDisableDataBuf = (IDLPRSP_DISABLEDATABUF)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_DISABLEDATABUF));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_DISABLEDATABUF))
            {
                // Assigning to the by-value parameter has no effect outside this method.
                sensorid = packetobj.packet_RspDisableDataBuf.sensorid;
                return true;
            }
            else
            {
                sensorid = SENSORIDERROR;
                return false;
            }
        }



        /// <summary>
        /// Copies queued report bytes into the caller's input buffer, parsing the reply straight
        /// from the array Write returns instead of marshalling a struct. bytereceived is assigned
        /// on every path, as an out parameter requires.
        /// </summary>
        public bool GetDataBuf(int sensorid, int input_size, byte[] input, out int bytereceived)
        {
                IDLPacket packetobj = new IDLPacket();
                packetobj.packet_ReqGetDataBuf.header.size1 = 0;
                packetobj.packet_ReqGetDataBuf.header.packetid = (byte)DLLPacketId.PACKETID_REQ_GETDATABUF;
                packetobj.packet_ReqGetDataBuf.sensorid = (byte)sensorid;
                packetobj.packet_ReqGetDataBuf.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqGetDataBuf));
                // The expected length passed is the 5-byte fixed reply size. The real payload
                // length comes from the reply's own size bytes, read next.
                var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_GETDATABUF, packetobj), 0, packetobj.packet_ReqGetDataBuf.header.size, Marshal.SizeOf(packetobj.packet_RspGetDataBuf));
                // The first two response bytes are the total packet length, little-endian; for
                // example 0x0A, 0x00 means 10 bytes including these two.
                var packetsize = (byteArray[0] | (byteArray[1] << 8));
                // The declared size must fit the caller's buffer and the id byte must echo the
                // request, otherwise nothing is copied and false is returned.
                if ((packetsize <= input_size) && (byteArray[((int)IDLP_HEADER_INDEX.IDL_PACKET_HEADER_ID)] == (byte)DLLPacketId.PACKETID_REQ_GETDATABUF))
                {
                    // Payload length is the packet size minus a 3-byte header and 2 more fixed
                    // bytes; a 10-byte packet carries 5 payload bytes, which start at offset 5.
                    var input_bytesize = packetsize - 3 - 2;
                    // An empty payload, or a response whose real length differs from its declared
                    // size, reports success with zero bytes rather than failure.
                    if ((input_bytesize == 0) || (byteArray.Count() != packetsize))
                    {
                        bytereceived = 0;
                        return true;
                    }
                    // Offset 5 skips the three header bytes, sensorid and eom. The eom byte is not
                    // examined by this method.
                    Buffer.BlockCopy(byteArray, 5, input, 0, input_bytesize);
                    bytereceived = input_bytesize;
                    return true;
                }
                else
                {
                    bytereceived = 0;
                    return false;
                }
        }



        /// <summary>
        /// Reads the 28-byte power reply and hands five of its six uints to caller arrays. Each
        /// array needs 4 bytes to receive a whole uint.
        /// </summary>
        public byte GetPowerData(int sensorid, byte[] iddio, byte[] pd, byte[] iddcombo, byte[] iddxl, byte[] iddg)
        {
            IDLPacket packetobj = new IDLPacket();
            // The header size is set before the other fields; it counts only the fixed request
            // struct since this request has no trailing data.
            packetobj.packet_ReqReadPower.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqReadPower));
            packetobj.packet_ReqReadPower.header.size1 = 0;
            packetobj.packet_ReqReadPower.header.packetid = (byte)DLLPacketId.PACKETID_REQ_READPOWER;
            packetobj.packet_ReqReadPower.sensorid = (byte)sensorid;

            // The request is the 4-byte IDLPREQ_READPOWER, and the reply is expected to be the
            // 28-byte IDLPRSP_READPOWER.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_READPOWER, packetobj), 0, packetobj.packet_ReqReadPower.header.size, Marshal.SizeOf(packetobj.packet_RspReadPower));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            // Marshalling places the six uints at offsets 4-27. The dummy field at offset 4 is
            // read but never handed out.
            packetobj.packet_RspReadPower = (IDLPRSP_READPOWER)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_READPOWER));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_READPOWER))
            {
                // Each reading is copied as the native bytes of its field; a null target is
                // skipped and a short target receives only its first bytes.
                CopyOut(BitConverter.GetBytes(packetobj.packet_RspReadPower.iddio), iddio);
                CopyOut(BitConverter.GetBytes(packetobj.packet_RspReadPower.pd), pd);
                CopyOut(BitConverter.GetBytes(packetobj.packet_RspReadPower.iddcombo), iddcombo);
                CopyOut(BitConverter.GetBytes(packetobj.packet_RspReadPower.iddxl), iddxl);
                CopyOut(BitConverter.GetBytes(packetobj.packet_RspReadPower.iddg), iddg);
                // Returns 1 on success and 10 on a failed check, not a DLLEResultCode value.
                return 1;
            }
            else
            {
                return 10;
            }
        }

        /// <summary>
        /// Copies at most as many bytes as both arrays hold, so a mismatched target never
        /// overflows.
        /// </summary>
        private static void CopyOut(byte[] source, byte[] target)
        {
            if (target != null)
            {
                Buffer.BlockCopy(source, 0, target, 0, Math.Min(source.Length, target.Length));
            }
        }

        /// <summary>
        /// Reads size raw bytes starting at address 0. It returns a new array of exactly size
        /// bytes, or null on any length or id mismatch. new byte[size] runs before anything is
        /// sent, so a negative size throws OverflowException without any I/O.
        /// </summary>
        public byte[] GetRawData(int sensorid, int size)
        {
            byte[] dataout = new byte[size];

            IDLPacket packetobj = new IDLPacket();
            // The request is the fixed 7 bytes of header, sensorid, addr, stride and size, with no
            // trailing data.
            packetobj.packet_ReqRawRead.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqRawRead));
            packetobj.packet_ReqRawRead.header.size1 = 0;
            packetobj.packet_ReqRawRead.header.packetid = (byte)DLLPacketId.PACKETID_REQ_RAWREAD;
            packetobj.packet_ReqRawRead.sensorid = (byte)sensorid;
            // Raw transfers always start at address zero with stride one; only the length comes
            // from the caller.
            packetobj.packet_ReqRawRead.addr = 0x00;
            packetobj.packet_ReqRawRead.stride = 1;
            packetobj.packet_ReqRawRead.size = (byte)size;
            // The expected reply length is the 7-byte IDLPRSP_RAWREAD fixed part. The data bytes
            // follow it in the returned array.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_RAWREAD, packetobj), 0, packetobj.packet_ReqRawRead.header.size, Marshal.SizeOf(packetobj.packet_RspRawRead));
            // Bytes 0 and 1 form a little-endian length, so 0x0D, 0x00 reads as 13.
            var packetsize = (byteArray[0] | (byteArray[1] << 8));
            // The declared size must exceed the requested count and the echoed id must match
            // before any bytes are taken from the response.
            if ((packetsize > size) && (byteArray[(int)IDLP_HEADER_INDEX.IDL_PACKET_HEADER_ID] == (byte)DLLPacketId.PACKETID_REQ_RAWREAD))
            {
                // Payload starts after 3 header bytes and 4 fixed bytes; for size 6 the packet
                // must declare exactly 13 bytes, and any other length yields null.
                if (packetsize - 3 - 4 == size)
                {
                    Buffer.BlockCopy(byteArray, 7, dataout, 0, size);
                    return dataout;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Writes size bytes from data to the sensor from address 0 with stride 1. The return is
        /// Check's verdict, and the reply's result byte is marshalled but not consulted here.
        /// </summary>
        public bool PutRawData(int sensorid, byte[] data, int size)
        {
            IDLPacket packetobj = new IDLPacket();
            // Starts at the 7-byte fixed size and is replaced below once the payload length is
            // added.
            packetobj.packet_ReqRawWrite.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqRawWrite));
            packetobj.packet_ReqRawWrite.header.size1 = 0;
            packetobj.packet_ReqRawWrite.header.packetid = (byte)DLLPacketId.PACKETID_REQ_RAWWRITE;
            packetobj.packet_ReqRawWrite.sensorid = (byte)sensorid;
            packetobj.packet_ReqRawWrite.addr = 0x00;
            packetobj.packet_ReqRawWrite.stride = 1;
            packetobj.packet_ReqRawWrite.size = (byte)size;
            packetobj.regdata = new byte[size];
            // Throws if data holds fewer than size bytes.
            Buffer.BlockCopy(data, 0, packetobj.regdata, 0, size);
            // The size is recomputed to add the payload after the initial assignment; the byte
            // cast limits request plus data to 255.
            packetobj.packet_ReqRawWrite.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqRawWrite) + size);
            // The reply is expected as the 8-byte IDLPRSP_RAWWRITE, which carries one more byte
            // than the request's fixed part.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_RAWWRITE, packetobj), 0, packetobj.packet_ReqRawWrite.header.size, Marshal.SizeOf(packetobj.packet_RspRawWrite));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspRawWrite = (IDLPRSP_RAWWRITE)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_RAWWRITE));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_RAWWRITE))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Writes size bytes from data to registers starting at address, using the stride-less
        /// layout. For size 4 the header size is 6 + 4 = 10. Success depends only on Check.
        /// </summary>
        public bool PutMultiRegSingleTransaction(int sensorid, int address, int size, byte[] data)
        {

            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqMultiRegWriteSingleTransaction.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqMultiRegWriteSingleTransaction));
            packetobj.packet_ReqMultiRegWriteSingleTransaction.header.size1 = 0;
            packetobj.packet_ReqMultiRegWriteSingleTransaction.header.packetid = (byte)DLLPacketId.PACKETID_REQ_MULREGWRITESINGLETRANSACTION;
            packetobj.packet_ReqMultiRegWriteSingleTransaction.sensorid = (byte)sensorid;
            packetobj.packet_ReqMultiRegWriteSingleTransaction.addr = (byte)address;
            packetobj.packet_ReqMultiRegWriteSingleTransaction.size = (byte)size;
            // BlockCopy throws if data holds fewer than size bytes, before anything is sent.
            packetobj.regdata = new byte[size];
            Buffer.BlockCopy(data, 0, packetobj.regdata, 0, size);
            // Header size grows by the payload length, so the register bytes after the struct are
            // included in what is written.
            packetobj.packet_ReqMultiRegWriteSingleTransaction.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqMultiRegWriteSingleTransaction) + size);
            // The reply is expected as the 6-byte IDLPRSP_MULREGWRITESINGLETRANSACTION.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_MULREGWRITESINGLETRANSACTION, packetobj), 0, packetobj.packet_ReqMultiRegWriteSingleTransaction.header.size, Marshal.SizeOf(packetobj.packet_RspMultiRegWriteSingleTransaction));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspMultiRegWriteSingleTransaction = (IDLPRSP_MULREGWRITESINGLETRANSACTION)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_MULREGWRITESINGLETRANSACTION));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_MULREGWRITESINGLETRANSACTION))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads size consecutive registers from address with stride 1. It applies the same
        /// validation as GetRawData, returning size bytes copied from offset 7 or null.
        /// </summary>
        public byte[] GetRegData(int sensorid, long address, int size)
        {
            byte[] dataout = new byte[size];

            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqMultiRegRead.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqMultiRegRead));
            packetobj.packet_ReqMultiRegRead.header.size1 = 0;
            packetobj.packet_ReqMultiRegRead.header.packetid = (byte)DLLPacketId.PACKETID_REQ_MULREGREAD;
            packetobj.packet_ReqMultiRegRead.sensorid = (byte)sensorid;
            // Addresses are truncated to one byte, so only 0 to 255 reach the board even though a
            // long is accepted.
            packetobj.packet_ReqMultiRegRead.addr = (byte)address;
            packetobj.packet_ReqMultiRegRead.stride = 1;
            packetobj.packet_ReqMultiRegRead.size = (byte)size;
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_MULREGREAD, packetobj), 0, packetobj.packet_ReqMultiRegRead.header.size, Marshal.SizeOf(packetobj.packet_RspMultiRegRead));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            // The reply is also marshalled into packet_RspMultiRegRead, but the returned bytes and
            // the length check come from byteArray directly.
            packetobj.packet_RspMultiRegRead = (IDLPRSP_MULREGREAD)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_MULREGREAD));
            gcHandle.Free();
            // Size is read through the header index enum here, while the other readers use raw
            // offsets 0 and 1.
            var packetsize = (byteArray[(int)IDLP_HEADER_INDEX.IDL_PACKET_HEADER_SIZE1] | (byteArray[(int)IDLP_HEADER_INDEX.IDL_PACKET_HEADER_SIZE2] << 8));
            if ((packetsize > size) && (byteArray[(int)IDLP_HEADER_INDEX.IDL_PACKET_HEADER_ID] == (byte)DLLPacketId.PACKETID_REQ_MULREGREAD))
            {
                // Same layout as the raw read: 7 leading bytes, so the declared size must equal
                // size + 7 or the result is null.
                if (packetsize - 3 - 4 == size)
                {
                    Buffer.BlockCopy(byteArray, 7, dataout, 0, size);
                    return dataout;
                }
                return null;
            }
            return null;
        }


        /// <summary>
        /// Sends a 5-byte request of header, sensorid and addr, and expects the 6-byte
        /// IDLPRSP_REGREAD. The register value is the byte at offset 5.
        /// </summary>
        public Nullable<byte> GetRegByte(int sensorid, long address)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqSingleRegRead.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqSingleRegRead));
            packetobj.packet_ReqSingleRegRead.header.size1 = 0;
            packetobj.packet_ReqSingleRegRead.header.packetid = (byte)DLLPacketId.PACKETID_REQ_SINMGLEREGREAD;
            packetobj.packet_ReqSingleRegRead.sensorid = (byte)sensorid;
            packetobj.packet_ReqSingleRegRead.addr = (byte)address;

            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_SINMGLEREGREAD, packetobj), 0, packetobj.packet_ReqSingleRegRead.header.size, Marshal.SizeOf(packetobj.packet_RspSingleRegRead));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspSingleRegRead = (IDLPRSP_REGREAD)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_REGREAD));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_SINMGLEREGREAD))
            {
                return packetobj.packet_RspSingleRegRead.value;
            }
            else
            {
                // A failed check returns 0 rather than null, so it cannot be told apart from a
                // register that reads 0.
                return 0;
            }
        }

        /// <summary>
        /// Writes one register with a 6-byte request. The reply's six bytes are copied into
        /// packet_RspSingleRegWrite before Check runs, and the method returns Check's result.
        /// </summary>
        public bool PutRegByte(int sensorid, long address, byte data)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqSingleRegWrite.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqSingleRegWrite));
            packetobj.packet_ReqSingleRegWrite.header.size1 = 0;
            packetobj.packet_ReqSingleRegWrite.header.packetid = (byte)DLLPacketId.PACKETID_REQ_SINMGLEREGWRITE;
            packetobj.packet_ReqSingleRegWrite.sensorid = (byte)sensorid;
            packetobj.packet_ReqSingleRegWrite.addr = (byte)address;
            packetobj.packet_ReqSingleRegWrite.value = data;
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_SINMGLEREGWRITE, packetobj), 0, packetobj.packet_ReqSingleRegWrite.header.size, Marshal.SizeOf(packetobj.packet_RspSingleRegWrite));
            // The response is filled field by field from fixed offsets 0 to 5 instead of
            // marshalling a struct.
            packetobj.packet_RspSingleRegWrite.header.size = byteArray[0];
            packetobj.packet_RspSingleRegWrite.header.size1 = byteArray[1];
            packetobj.packet_RspSingleRegWrite.header.packetid = byteArray[2];
            packetobj.packet_RspSingleRegWrite.sensorid = byteArray[3];
            packetobj.packet_RspSingleRegWrite.addr = byteArray[4];
            packetobj.packet_RspSingleRegWrite.result = byteArray[5];

            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_SINMGLEREGWRITE))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same steps as GetRegByte, but the request carries the PRES2 read id (18). The reply is
        /// parsed with the ordinary IDLPRSP_REGREAD layout, and Check is given the PRES2 id.
        /// </summary>
        public Nullable<byte> GetRegBytePres2(int sensorid, long address)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqRegReadPres2.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqRegReadPres2));
            packetobj.packet_ReqRegReadPres2.header.size1 = 0;
            packetobj.packet_ReqRegReadPres2.header.packetid = (byte)DLLPacketId.PACKETID_PRES2_REQ_REGREAD;
            packetobj.packet_ReqRegReadPres2.sensorid = (byte)sensorid;
            packetobj.packet_ReqRegReadPres2.addr = (byte)address;

            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_PRES2_REQ_REGREAD, packetobj), 0, packetobj.packet_ReqRegReadPres2.header.size, Marshal.SizeOf(packetobj.packet_RspSingleRegRead));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspSingleRegRead = (IDLPRSP_REGREAD)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_REGREAD));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_PRES2_REQ_REGREAD))
            {
                return packetobj.packet_RspSingleRegRead.value;
            }
            else
            {
                // As with the single-register read, failure yields 0, not null.
                return 0;
            }
        }

        /// <summary>
        /// Same steps as PutRegByte, but with the PRES2 write id (17). The reply is still read into
        /// packet_RspSingleRegWrite at offsets 0 to 5.
        /// </summary>
        public bool PutRegBytePres2(int sensorid, long address, byte data)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqRegWritePres2.header.size = (byte)(Marshal.SizeOf(packetobj.packet_ReqRegWritePres2));
            packetobj.packet_ReqRegWritePres2.header.size1 = 0;
            packetobj.packet_ReqRegWritePres2.header.packetid = (byte)DLLPacketId.PACKETID_PRES2_REQ_REGWRITE;
            packetobj.packet_ReqRegWritePres2.sensorid = (byte)sensorid;
            packetobj.packet_ReqRegWritePres2.addr = (byte)address;
            packetobj.packet_ReqRegWritePres2.value = data;
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_PRES2_REQ_REGWRITE, packetobj), 0, packetobj.packet_ReqRegWritePres2.header.size, Marshal.SizeOf(packetobj.packet_RspSingleRegWrite));
            packetobj.packet_RspSingleRegWrite.header.size = byteArray[0];
            packetobj.packet_RspSingleRegWrite.header.size1 = byteArray[1];
            packetobj.packet_RspSingleRegWrite.header.packetid = byteArray[2];
            packetobj.packet_RspSingleRegWrite.sensorid = byteArray[3];
            packetobj.packet_RspSingleRegWrite.addr = byteArray[4];
            packetobj.packet_RspSingleRegWrite.result = byteArray[5];
            if (packetobj.Check((byte)DLLPacketId.PACKETID_PRES2_REQ_REGWRITE))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the 4-byte OTP request and always returns a 25-byte array, filled from the reply's
        /// vals when Check passes.
        /// </summary>
        public byte[] setOTP(int sensorid)
        {
            // A 25-byte zeroed array is returned when the check fails; on success it is replaced
            // by a copy of the response values.
            byte[] otp = new byte[25];
            IDLPacket packetobj = new IDLPacket();
            // Sizing by type gives the same 4 bytes as sizing the instance, since IDLPREQ_SETOTP
            // holds only the header and sensorid.
            packetobj.packet_ReqSetOtp.header.size = (byte)Marshal.SizeOf(typeof(IDLPREQ_SETOTP));
            packetobj.packet_ReqSetOtp.header.size1 = 0;
            packetobj.packet_ReqSetOtp.header.packetid = (byte)DLLPacketId.PACKETID_REQ_OTP;
            packetobj.packet_ReqSetOtp.sensorid = (byte)sensorid;
            // The expected reply length is 29 bytes: 4 fixed bytes plus the 25-byte inline vals
            // array.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_OTP, packetobj), 0, packetobj.packet_ReqSetOtp.header.size, Marshal.SizeOf(packetobj.packet_RspSetOtp));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspSetOtp = (IDLPRSP_SETOTP)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_SETOTP));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_OTP))
            {
                // This assignment only changes the local copy of the parameter.
                sensorid = packetobj.packet_RspSetOtp.sensorid;
              
              
                // ToArray copies vals, so the returned array is separate from the marshalled
                // struct.
                otp = packetobj.packet_RspSetOtp.vals.ToArray();

            }
            else
            {
                sensorid = SENSORIDERROR;
                
            }
            return otp;
        }

        /// <summary>
        /// Each int argument is truncated to its low byte, so option1 = 0x1FF goes out as 0xFF. The
        /// request is 10 bytes, the expected reply is 4, and the return is Check's verdict.
        /// </summary>
        public bool setSpecialMode(int sensorid, int spMode, int option1, int option2, int option3, int option4, int option5)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqSetSpMode.header.size = (byte)Marshal.SizeOf(typeof(IDLPREQ_SETSPMODE));
            packetobj.packet_ReqSetSpMode.header.size1 = 0;
            packetobj.packet_ReqSetSpMode.header.packetid = (byte)DLLPacketId.PACKETID_REQ_SPMODE;
            packetobj.packet_ReqSetSpMode.sensorid = (byte)sensorid;
            packetobj.packet_ReqSetSpMode.spMode = (byte)spMode;
            packetobj.packet_ReqSetSpMode.option1 = (byte)option1;
            packetobj.packet_ReqSetSpMode.option2 = (byte)option2;
            packetobj.packet_ReqSetSpMode.option3 = (byte)option3;
            packetobj.packet_ReqSetSpMode.option4 = (byte)option4;
            packetobj.packet_ReqSetSpMode.option5 = (byte)option5;

            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_SPMODE, packetobj), 0, packetobj.packet_ReqSetSpMode.header.size, Marshal.SizeOf(packetobj.packet_RspSetSpMode));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspSetSpMode = (IDLPRSP_SETSPMODE)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_SETSPMODE));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_SPMODE))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Only FWVERSION talks to the device. Any other paramid, including Unknown and RESET,
        /// returns NOTSUPPORTED (-400) without I/O. These paths never return null. A version always
        /// lies in 0 to 0xFFFFFF, so a negative result marks failure.
        /// </summary>
        public Nullable<int> Get(DLLParamId paramid)
        {
            switch (paramid)
            {
                case DLLParamId.FWVERSION:
                    IDLPacket packetobj = new IDLPacket();
                    // The firmware request is the bare 3-byte header, and the reply is expected to
                    // be the 6-byte IDLPRSP_FWVERSION.
                    packetobj.packet_ReqFWVersion.header.size = (byte)Marshal.SizeOf(typeof(IDLPREQ_FWVERSION));
                    packetobj.packet_ReqFWVersion.header.size1 = 0;
                    packetobj.packet_ReqFWVersion.header.packetid = (byte)DLLPacketId.PACKETID_REQ_FWVERSION;
                    var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_FWVERSION, packetobj), 0, packetobj.packet_ReqFWVersion.header.size, Marshal.SizeOf(packetobj.packet_RspFWVersion));
                    GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
                    packetobj.packet_RspFWVersion = (IDLPRSP_FWVERSION)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_FWVERSION));
                    gcHandle.Free();
                    if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_FWVERSION))
                    {
                        // The version packs into one int as major, minor and build bytes: 1.2.3
                        // becomes 0x010203.
                        return ((packetobj.packet_RspFWVersion.major & 0xFF) << 16) | ((packetobj.packet_RspFWVersion.minor & 0xFF) << 8) | (packetobj.packet_RspFWVersion.build & 0xFF);
                    }
                    // A failed firmware query returns the NOTSUPPORTED code, the same value as an
                    // unknown parameter id.
                    return (int)DLLEResultCode.NOTSUPPORTED;
            }
            return (int)DLLEResultCode.NOTSUPPORTED;
        }

        /// <summary>
        /// Only RESET sends anything. Any other paramid returns false without touching the port.
        /// </summary>
        public bool Set(DLLParamId paramid)
        {
            switch (paramid)
            {
                case DLLParamId.RESET:
                    IDLPacket packetobj = new IDLPacket();
                    // Both the reset request and its expected reply are the bare 3-byte header.
                    packetobj.packet_ReqReset.header.size = (byte)Marshal.SizeOf(typeof(IDLPREQ_RESET));
                    packetobj.packet_ReqReset.header.size1 = 0;
                    packetobj.packet_ReqReset.header.packetid = (byte)DLLPacketId.PACKETID_REQ_RESET;
                    var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_RESET, packetobj), 0, packetobj.packet_ReqReset.header.size, Marshal.SizeOf(packetobj.packet_RspReset));
                    GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
                    packetobj.packet_RspReset = (IDLPRSP_RESET)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_RESET));
                    gcHandle.Free();
                    // Reset succeeds only if the reply passes the check for the reset packet id.
                    return packetobj.Check((byte)DLLPacketId.PACKETID_REQ_RESET);
            }
            return false;
        }

        /// <summary>
        /// i becomes the interface id byte, and intoptions and options are truncated to bytes.
        /// sensorid is assigned on both paths, as an out parameter requires.
        /// </summary>
        public bool OpenSensorEx(int i, int intoptions, int options, out int sensorid)
        {
            IDLPacket packetobj = new IDLPacket();
            // The plain open request is 6 bytes: header, interfaceid, intopt and options.
            packetobj.packet_ReqOpenSensor.header.size = (byte)Marshal.SizeOf(packetobj.packet_ReqOpenSensor);
            packetobj.packet_ReqOpenSensor.header.size1 = 0;
            packetobj.packet_ReqOpenSensor.header.packetid = (byte)DLLPacketId.PACKETID_REQ_OPENSENSOR;
            packetobj.packet_ReqOpenSensor.interfaceid = (byte)i;
            packetobj.packet_ReqOpenSensor.intopt = (byte)intoptions;
            packetobj.packet_ReqOpenSensor.options = (byte)options;
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_OPENSENSOR, packetobj), 0, packetobj.packet_ReqOpenSensor.header.size, Marshal.SizeOf(packetobj.packet_RspOpenSensor));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspOpenSensor = (IDLPRSP_OPENSENSOR)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_OPENSENSOR));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_OPENSENSOR))
            {
                // Only the low byte of the returned sensor id is kept.
                sensorid = packetobj.packet_RspOpenSensor.sensorid;
                return true;
            }
            else
            {
                // Zero is the failure id, matching SENSORIDERROR.
                sensorid = SENSORIDERROR;
                return false;
            }
        }

        /// <summary>
        /// Same steps as OpenSensorEx, with options1 added to make a 7-byte request. Check is given
        /// the OPENSENSORSEC id.
        /// </summary>
        public bool OpenSensorSecEx(int i, int intoptions, int options, int options1, out int sensorid)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqOpenSensorSec.header.size = (byte)Marshal.SizeOf(packetobj.packet_ReqOpenSensorSec);
            packetobj.packet_ReqOpenSensorSec.header.size1 = 0;
            packetobj.packet_ReqOpenSensorSec.header.packetid = (byte)DLLPacketId.PACKETID_REQ_OPENSENSORSEC;
            packetobj.packet_ReqOpenSensorSec.interfaceid = (byte)i;
            packetobj.packet_ReqOpenSensorSec.intopt = (byte)intoptions;
            packetobj.packet_ReqOpenSensorSec.options = (byte)options;
            packetobj.packet_ReqOpenSensorSec.options1 = (byte)options1;
            // The secure open reuses the plain open's response struct and its size as the expected
            // length.
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_OPENSENSORSEC, packetobj), 0, packetobj.packet_ReqOpenSensorSec.header.size, Marshal.SizeOf(packetobj.packet_RspOpenSensor));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspOpenSensor = (IDLPRSP_OPENSENSOR)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_OPENSENSOR));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_OPENSENSORSEC))
            {
                sensorid = packetobj.packet_RspOpenSensor.sensorid;
                return true;
            }
            else
            {
                sensorid = SENSORIDERROR;
                return false;
            }
        }

        /// <summary>
        /// Closes a sensor with the 4-byte IDLPREQ_CLOSESENSOR defined at the end of this file. The
        /// reply's result byte is marshalled, but only Check decides the return.
        /// </summary>
        public bool CloseSensorEx(int sensorid)
        {
            IDLPacket packetobj = new IDLPacket();
            packetobj.packet_ReqCloseSensor.header.size = (byte)Marshal.SizeOf(packetobj.packet_ReqCloseSensor);
            packetobj.packet_ReqCloseSensor.header.size1 = 0;
            packetobj.packet_ReqCloseSensor.header.packetid = (byte)DLLPacketId.PACKETID_REQ_CLOSESENSOR;
            packetobj.packet_ReqCloseSensor.sensorid = (byte)sensorid;
            var byteArray = portcomm.Write(portcomm.getBytes((byte)DLLPacketId.PACKETID_REQ_CLOSESENSOR, packetobj), 0, packetobj.packet_ReqCloseSensor.header.size, Marshal.SizeOf(packetobj.packet_RspCloseSensor));
            GCHandle gcHandle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            packetobj.packet_RspCloseSensor = (IDLPRSP_CLOSESENSOR)Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(IDLPRSP_CLOSESENSOR));
            gcHandle.Free();
            if (packetobj.Check((byte)DLLPacketId.PACKETID_REQ_CLOSESENSOR))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// OK is 0 and every error code is negative, which keeps them apart from the non-negative
    /// firmware version that Get returns.
    /// </summary>
    public enum DLLEResultCode
    {
        OK = 0,
        ERROR = -1,
        STDOUTERROR = -100,
        DEVICEOPENERROR = -200,
        NOTINITEDERROR = -300,
        NOTSUPPORTED = -400,
    };
    public enum DLLConst
    {
        IDL_PACKET_DEFAULTDATASIZE = 1
    };
    /// <summary>
    /// Get acts only on FWVERSION and Set only on RESET. Unknown matches neither switch.
    /// </summary>
    public enum DLLParamId
    {
        Unknown = 0,
        FWVERSION = 1,
        RESET = 2
    }
    /// <summary>
    /// Values 0 to 4, each small enough for the one-byte spMode field that setSpecialMode sends.
    /// </summary>
    public enum DllSpecialMode
    {
        NormalMode = 0,
        Wake_on_motion = 1,
        Fifo_Mode = 2,
        Pedometer_Mode = 3,
        Tilt_Mode = 4,

    }
    #region Packets definition
    /// <summary>
    /// Sequential layout gives 4 bytes: the header at 0-2 and sensorid at 3, the same shape as
    /// IDLPREQ_GETDATABUF and IDLPREQ_DISABLEDATABUF.
    /// </summary>
    public struct IDLPREQ_CLOSESENSOR
    {
        public IDLP_HEADER header;
        public byte sensorid;
    };
    #endregion
}
