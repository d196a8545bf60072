using System.Runtime.InteropServices;

namespace IDLToolsDLL
{
    /// <summary>
    /// Ids count up by one from 0x01, so each unnumbered member takes the previous value plus one.
    /// Inserting or reordering a member shifts every id after it up to the next explicit value and
    /// breaks the wire format.
    /// </summary>
    public enum DLLPacketId
    {
        IDL_PACKET_FWVERSION    = 0x01,     /**< @brief IOCTL Firmware version packet id */
        IDL_PACKET_SINGLEREGREAD, /**< @brief IOCTL Read a single sensor register packet id */
        IDL_PACKET_SINGLEREGWRITE, /**< @brief IOCTL Write to a sensor register packet id */
        IDL_PACKET_MULREGREAD, /**< @brief IOCTL Read multiple sensor registers packet id */
        IDL_PACKET_MULREGWRITE, /**< @brief IOCTL Write to multiple sensor registers packet id */
        IDL_PACKET_RESET, /**< @brief IOCTL Reset packet id */
        IDL_PACKET_OPENSENSOR, /**< @brief IOCTL Open a sensor packet id */
        IDL_PACKET_CLOSESENSOR, /**< @brief IOCTL Close a sensor packet id */
        IDL_PACKET_ENABLEDATABUF, /**< @brief IOCTL Enable Data buffer transfer packet id */
        IDL_PACKET_GETDATABUF, /**< @brief IOCTL Get Data buffer packet id */
        IDL_PACKET_DISABLEDATABUF, /**< @brief IOCTL Disable Data buffer transfer packet id */
        IDL_PACKET_RAWREAD, /**< @brief IOCTL Raw read packet id */
        IDL_PACKET_RAWWRITE, /**< @brief IOCTL Raw write packet id */
        IDL_PACKET_OPENSENSORSEC, /**< @brief IOCTL Open a sensor packet id, optional seconday interface */
        /// <summary>
        /// The explicit 16 leaves 15 unused after IDL_PACKET_OPENSENSORSEC (14). The members after
        /// this one continue at 17, 18, 19 and 20.
        /// </summary>
        IDL_PACKET_READPOWER = 16, /*<@ IOCTL to read Power mode */
        IDL_PACKET_SINGLEREGWRITE_PRES2, /**< @brief Write to a sensor register packet id */
        IDL_PACKET_SINGLEREGREAD_PRES2, /**< @brief Read a single sensor register packet id */
        IDL_PACKET_SETOTP, /**< @brief Set the sensor's OTP setting in the adapter's EEPROM */
        IDL_PACKET_SETSPMODE, /**< @brief Set specific mode packet id */
        IDL_PACKET_MULREGWRITESINGLETRANSACTION, /**< @brief Write to mulitple sensor registers in a single SPI or I2C transaction       */

        PACKETID_REQ_FWVERSION = IDL_PACKET_FWVERSION,
        PACKETID_REQ_SINMGLEREGREAD = IDL_PACKET_SINGLEREGREAD,
        PACKETID_REQ_SINMGLEREGWRITE = IDL_PACKET_SINGLEREGWRITE,
        PACKETID_REQ_MULREGREAD = IDL_PACKET_MULREGREAD,
        PACKETID_REQ_RESET = IDL_PACKET_RESET,
        PACKETID_REQ_OPENSENSOR = IDL_PACKET_OPENSENSOR,
        PACKETID_REQ_CLOSESENSOR = IDL_PACKET_CLOSESENSOR,
        PACKETID_REQ_ENABLEDATABUF = IDL_PACKET_ENABLEDATABUF,
        PACKETID_REQ_GETDATABUF = IDL_PACKET_GETDATABUF,
        PACKETID_REQ_DISABLEDATABUF = IDL_PACKET_DISABLEDATABUF,
        PACKETID_REQ_RAWREAD = IDL_PACKET_RAWREAD,
        PACKETID_REQ_RAWWRITE = IDL_PACKET_RAWWRITE,
        PACKETID_REQ_OPENSENSORSEC = IDL_PACKET_OPENSENSORSEC,
        PACKETID_REQ_READPOWER = IDL_PACKET_READPOWER,
        PACKETID_PRES2_REQ_REGWRITE = IDL_PACKET_SINGLEREGWRITE_PRES2,
        PACKETID_PRES2_REQ_REGREAD = IDL_PACKET_SINGLEREGREAD_PRES2,
        PACKETID_REQ_OTP = IDL_PACKET_SETOTP,
        PACKETID_REQ_SPMODE = IDL_PACKET_SETSPMODE,
        PACKETID_REQ_MULREGWRITESINGLETRANSACTION = IDL_PACKET_MULREGWRITESINGLETRANSACTION,
    }

    /// <summary>
    /// Byte offsets of the IDLP_HEADER fields in a packet.
    /// </summary>
    public enum IDLP_HEADER_INDEX
    {
        IDL_PACKET_HEADER_SIZE1 = 0,
        IDL_PACKET_HEADER_SIZE2 = 1,
        IDL_PACKET_HEADER_ID = 2,
    }

    /**
    * @brief describes first byte of each request and response packet. All IDL related packets must have this header. 
    */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLP_HEADER
    {
        /// <summary>
        /// The header is 3 bytes: size at 0, size1 at 1 and the id at 2. Every packet's own fields
        /// therefore start at offset 3, which the explicit offsets in the structs below rely on.
        /// </summary>
        [FieldOffset(0)]
        public byte size;
		[FieldOffset(1)]
		public byte size1;
		/// <summary>
		/// Holds a DLLPacketId value narrowed to a byte, so an id above 255 cannot be sent.
		/// </summary>
		[FieldOffset(2)]
		public byte packetid;    /**< @brief packet id */
    };

    /**
    * @brief Request from host to IDL device for firmware version 
    */
    public struct IDLPREQ_FWVERSION
    {
        /// <summary>
        /// Structs without a StructLayout attribute use sequential layout. Because the header holds
        /// only bytes, it packs to 3 bytes with no padding, and the next field lands at offset 3 as
        /// in the explicit structs.
        /// </summary>
        public IDLP_HEADER header; /**< @brief packet header */
    };

    /**
     * @brief describes response for firmware version request (IDLPREQ_FWVERSION) 
     */
    public struct IDLPRSP_FWVERSION
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte major;  /**< @brief firmware major version */
        public byte minor; /**< @brief firmware minor version */
        /// <summary>
        /// With default sequential layout this response is 6 bytes: header, then major, minor and
        /// build at offsets 3, 4 and 5.
        /// </summary>
        public byte build;
    };

    /**
     * @brief Request from host to IDL device for single register read 
     */
    public struct IDLPREQ_REGREAD
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address */
    };

    /// <summary>
    /// Same byte layout as IDLPREQ_REGREAD; the two differ only in the packet id placed in the
    /// header.
    /// </summary>
    public struct IDLPREQ_REGREADPRES2
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address */
    };
    /**
     * @brief describes response for single register read request (IDLPREQ_REGREAD)
     */
    public struct IDLPRSP_REGREAD
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address */
        public byte value; /**< @brief a return value for the register read */
    };

    /**
     * @brief Request from host to IDL device for single register write
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPREQ_REGWRITE
    {
        /// <summary>
        /// Explicit offsets fix this request at 6 bytes: header 0-2, sensorid 3, addr 4, value 5.
        /// </summary>
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address */
		[FieldOffset(5)]
		public byte value; /**< @brief a value that needs to the written */
    };

    /// <summary>
    /// Same layout as IDLPREQ_REGWRITE; it is told apart only by its packet id.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPREQ_REGWRITEPRES2
    {
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address */
		[FieldOffset(5)]
		public byte value; /**< @brief a value that needs to the written */
    };

    /**
     * @brief describes response for single register write request (IDLPREQ_REGWRITE)
     */

    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPRSP_REGWRITE
    {
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address */
		/// <summary>
		/// Offsets match the request, so sensorid and addr sit where the request placed them.
		/// </summary>
		[FieldOffset(5)]
		public byte result; /**< @brief a boolean value for the register write */
    };

    /**
     * @brief Request from host to IDL device for multiple register read 
     */
    public struct IDLPREQ_MULREGREAD
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address on sensor */
        public byte stride;
        /// <summary>
        /// A single byte, so one packet can describe at most 255 data bytes.
        /// </summary>
        public byte size; /**< @brief number of bytes to read */
    };  

    /**
     * @brief describes response for sensor multiple register read request (IDLPREQ_MULREGREAD)
     * @note This packet response expectes to send the data read after the packet response. receiver of this packet will detect packet type
     * and retirve the data from source specificied in the packet.
     */
    public struct IDLPRSP_MULREGREAD
    {
        /// <summary>
        /// The read data follows this fixed part rather than being a field of it, so the marshalled
        /// struct alone is 7 bytes.
        /// </summary>
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address on sensor */
        public byte stride;
        public byte size; /**< @brief number of bytes to read */
    };

    /**
     * @brief Request from host to IDL device for multiple register write
     * @note This packet request expectes to send the data to write after the packet request. receiver of this packet will detect packet type
     * and retirve the data destination to write from the packet.
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPREQ_MULREGWRITE
    {
        /// <summary>
        /// The 7-byte fixed part is followed by the data to write; size counts those trailing
        /// bytes.
        /// </summary>
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address on sensor */
		[FieldOffset(5)]
		public byte stride;
		[FieldOffset(6)]
		public byte size; /**< @brief number of bytes to write */
    };

    /**
     * @brief Request from host to IDL device for multiple register write
     * @note This packet request expectes to send the data to write after the packet request. receiver of this packet will detect packet type
     * and retirve the data destination to write from the packet.
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPREQ_MULREGWRITESINGLETRANSACTION
    {
        /// <summary>
        /// This layout has no stride, so size sits at offset 5 rather than 6 and the fixed part is
        /// 6 bytes. Code that builds this packet from IDLPREQ_MULREGWRITE must not copy its
        /// offsets.
        /// </summary>
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address on sensor */
		[FieldOffset(5)]
		public byte size; /**< @brief number of bytes to write */
    };

    /**
     * @brief describes response for sensor multiple register write request (IDLPREQ_MULREGWRITE) 
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPRSP_MULREGWRITE
    {
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address on sensor */
		[FieldOffset(5)]
		public byte stride;
		[FieldOffset(6)]
		public byte size; /**< @brief number of bytes to write */
    };

    /**
     * @brief describes response for sensor multiple register write request (IDLPREQ_MULREGWRITE) 
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPRSP_MULREGWRITESINGLETRANSACTION
    {
        /// <summary>
        /// Matches the request layout, with size at offset 5 and no stride.
        /// </summary>
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address on sensor */
		[FieldOffset(5)]
		public byte size; /**< @brief number of bytes to write */
    };

    /**
     * @brief Request from host to IDL device for reset 
     */
    public struct IDLPREQ_RESET
    {
        public IDLP_HEADER header; /**< @brief packet header */
    } ;

    /**
     * @brief describes response for IDL device reset 
     */
    public struct IDLPRSP_RESET
    {
        public IDLP_HEADER header; /**< @brief packet header */
    } ;

    /**
     * @brief Request from host to IDL device for open sensor 
     */
    public struct IDLPREQ_OPENSENSOR
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte interfaceid; /**< @brief interface id on which sensor is connected */
        /// <summary>
        /// Fields follow the header in declaration order, so interfaceid, intopt and options are at
        /// offsets 3, 4 and 5 and the request is 6 bytes.
        /// </summary>
        public byte intopt;
        public byte options; /**< @brief option to initialize the sensor  */
    }; 
    
    /**
     * @brief describes response for IDL device openo sensor request 
     */
    public struct IDLPRSP_OPENSENSOR
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
    }; 

    /**
     * @brief Request from host to IDL device for open sensor with optional secondary interface
     */
    public struct IDLPREQ_OPENSENSORSEC
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte interfaceid; /**< @brief interface id on which sensor is connected */
        public byte intopt;
        public byte options; /**< @brief option to initialize the sensor  */
        /// <summary>
        /// The one byte beyond IDLPREQ_OPENSENSOR, which makes this request 7 bytes.
        /// </summary>
        public byte options1;
    }; 

    /**
     * @brief describes response for IDL device close sensor request  
     */
    public struct IDLPRSP_CLOSESENSOR
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte result; /**< @brief boolean result for close sensor */
    } ;

    /**
     * @brief Request from host to IDL device for enable data buffer
     */
    public struct IDLPREQ_ENABLEDATABUF
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte intregaddr;  /**< @brief register address of sensor to be polled */
        public byte intregdata;  /**< @brief register data of sensor to be polled (compared with mask) */
        /// <summary>
        /// The buffer size is split across two bytes at offsets 6 and 7, and both must be set.
        /// regscount follows at offset 8.
        /// </summary>
        public byte buffersize0; /**< @brief number of bytes to be queued in sensor report */
        public byte buffersize1;
        public byte regscount;   /**< @brief number of registers to be queued in sensor report */
    };

    /**
     * @brief describes response for IDL device enable data buffer request  
     */    
    public struct IDLPRSP_ENABLEDATABUF
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte result; /**< @brief result of enable data buffer operation*/
    } ;

    /**
     * @brief Request from host to IDL device, to request the sensor report 
     */
    public struct IDLPREQ_GETDATABUF
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
    } ;

    /**
     * @brief describes response for IDL device data buffer request.  
     * @note This packet response expectes to send the data queued in the buffer. receiver of this packet will detect packet type
     * and retirve from data source.
     */
    public struct IDLPRSP_GETDATABUF
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        /// <summary>
        /// The queued report data follows this 5-byte fixed part.
        /// </summary>
        public byte eom;
    };

    /**
     * @brief Request from host to IDL device for close sensor. Described sensor is no longer polled for register values.
    */
    public struct IDLPREQ_DISABLEDATABUF
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
    };

    /**
     * @brief describes response for IDL device disable data buffer request  
     */        
    public struct IDLPRSP_DISABLEDATABUF
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte result; /**< @brief result of enable disable data buffer operation*/
    } ;

    /**
     * @brief Request from host to IDL device for raw read request 
     */
    public struct IDLPREQ_RAWREAD
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address */
        public byte stride;  
        public byte size; /**< @brief number of bytes to read */
    } ;

    /**
     * @brief describes response for IDL device raw read request, sensor raw values will be sent after the packet response.  
     */
    public struct IDLPRSP_RAWREAD
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        public byte addr; /**< @brief register address */
        public byte stride;
        /// <summary>
        /// The raw bytes follow this 7-byte fixed part.
        /// </summary>
        public byte size; /**< @brief number of bytes read */
    } ;

    /**
     * @brief Request from host to IDL device for raw write
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPREQ_RAWWRITE
    {
        /// <summary>
        /// Same fixed layout as IDLPREQ_MULREGWRITE; the data to write follows at offset 7.
        /// </summary>
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address */
		[FieldOffset(5)]
		public byte stride;
		[FieldOffset(6)]
		public byte size; /**< @brief number of bytes to be written */
    };

    /**
     * @brief describes response for IDL device raw write request.  
     */
    [StructLayout(LayoutKind.Explicit)]
    public struct IDLPRSP_RAWWRITE
    {
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
		[FieldOffset(4)]
		public byte addr; /**< @brief register address */
		[FieldOffset(5)]
		public byte stride;
		[FieldOffset(6)]
		public byte size; /**< @brief number of bytes written */
		/// <summary>
		/// Adds one byte beyond the request layout, so the response is 8 bytes.
		/// </summary>
		[FieldOffset(7)]
		public byte result; /**< @brief result of wrtite operation */
    } ;

    /// <summary>
    /// A 4-byte request: the header, then sensorid at offset 3.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
     public struct IDLPREQ_READPOWER
    {
        [FieldOffset(0)]
        public IDLP_HEADER header; /**< @brief packet header */
		[FieldOffset(3)]
		public byte sensorid; /**< @brief sensor id */
    };

    /**
     * @brief response to Power mode request
     */
    public struct IDLPRSP_READPOWER
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
        /// <summary>
        /// With sequential layout and 4-byte alignment for uint, sensorid at offset 3 ends exactly
        /// at 4. The six uints occupy offsets 4-27, for 28 bytes in all with no padding. Changing
        /// the byte fields before them would shift every uint.
        /// </summary>
        public uint dummy;
        public uint iddio;
        public uint pd;
        public uint iddcombo; 		//IDD_COMBO variance in nano Amp
        public uint iddxl;	 		//IDD_XL variance in nano Amp
        public uint iddg; 			//IDD_Gyro variance in nano Amp
    }

       /**
     * @brief Request from host to IDL device to set OTP for a sensor. Desctructive write
     */
    public struct IDLPREQ_SETOTP
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
    };

    /**
     * @brief describes response for IDL device Set OTP request.  
     */
    public struct IDLPRSP_SETOTP
    {
        public IDLP_HEADER header; /**< @brief packet header */
        public byte sensorid; /**< @brief sensor id */
		/// <summary>
		/// ByValArray marshals the array inline as 25 bytes at offset 4, making the packet 29
		/// bytes. When marshalling to unmanaged memory, the array must be allocated with exactly 25
		/// elements.
		/// </summary>
		[MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 25)]
		public byte[] vals;
    };

	/**
	* @brief Request from host to IDL device for set specific mode.
	*/
	public struct IDLPREQ_SETSPMODE
	{
		/// <summary>
		/// Fields are all bytes, laid out sequentially: sensorid at 3, spMode at 4 and option1 to
		/// option5 at 5-9, for 10 bytes in total.
		/// </summary>
		public IDLP_HEADER header; /**< @brief packet header */
		public byte sensorid; /**< @brief sensor id */
		public byte spMode;  /**< @brief specific mode */
		public byte option1; /**< @brief optional option for specific mode */
		public byte option2; /**< @brief optional option for specific mode */
		public byte option3; /**< @brief optional option for specific mode */
		public byte option4; /**< @brief optional option for specific mode */
		public byte option5; /**< @brief optional option for specific mode */
	};

	/**
	* @brief Response from IDL device for set specific mode request.
	*/
	public struct IDLPRSP_SETSPMODE
	{
		public IDLP_HEADER header; /**< @brief packet header */
		public byte sensorid; /**< @brief sensor id */
	};
}
