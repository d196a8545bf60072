/*
 * Runs request-and-reply exchanges over one serial port, where each reply begins with a two-byte
 * little-endian length that counts the header itself. Init opens the port and sets up a one-shot
 * timer, Write sends a request and waits for the reply, and Finit closes the port. The port, timer
 * and read sizes are static, so all instances share them and Init must run before Write.
 */
using System;
using System.IO.Ports;
using System.Timers;


namespace IDLToolsDLL

{
    public class PortComm
    {
        static SerialPort COMPort;
        static System.Timers.Timer _timer;
        /// <summary>
        /// Shared by the reading loop and the timer handler; available holds the last buffered-byte
        /// count the loop saw.
        /// </summary>
        static int remainder, sz, available;
        /// <summary>
        /// Volatile so the spinning loop sees the partial packet the handler stores from the timer
        /// thread.
        /// </summary>
        static volatile byte[] timerdata;

        public Boolean Finit()
        {
            try
            {
                COMPort.Close();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public Boolean Init(string comport, int baudrate, int stdoutmode, string pipename)
        {

            COMPort = new SerialPort(comport, baudrate);
            // 110592 bytes, so a large reply can wait in the driver buffer while the loop polls.
            COMPort.ReadBufferSize = 9216 * 12;

            _timer = new System.Timers.Timer();
            _timer.Elapsed += new ElapsedEventHandler(Timer_Tick);
            // One-shot, so the handler runs once, 7.5 seconds after Start, if the loop has not
            // stopped it.
            _timer.AutoReset = false;
            _timer.Interval = 7500;
            try
            {

                 COMPort.Open();


                COMPort.ReadTimeout = 5000;
                COMPort.WriteTimeout = 5000;

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
}
       public static byte[] SerialPortDataReceived(int expectlen)
        {
            SerialPort p = COMPort;
            try
            {
                var c = 0;
                // Exits once at least three bytes are buffered; after 100000 polls, each followed
                // by an empty 1000-step loop, it returns null.
                while ((available = p.BytesToRead) < 3)
                {
                    c++;

                    for (int p1 = 0; p1 < 1000; p1++)
                    {
                        //do nothing, just wait
                    }
                    if (c > 100000)
                    {
                        return null;
                    }
              

                }
                var hdr = new byte[2];
                int i = p.Read(hdr, 0, 2);
                // Example: header bytes 0x0A, 0x01 give sz = 10 + 256 = 266, leaving 264 bytes to
                // read.
                sz = hdr[0] | (hdr[1] << 8);
                remainder = sz - 2;
                // Cleared before the timer starts so a partial packet from an earlier call is not
                // returned.
                timerdata = null;
                _timer.Start();
               // Spins until the full remainder is buffered, or until the timer has fired and read
               // what had arrived, which is then returned as the packet.
               while ((available = p.BytesToRead) < remainder)
                {                  
                    if (timerdata != null) return timerdata;
                }
                _timer.Stop();
                var data = new byte[sz];
                // The body goes after the header slot and the header is copied back, so the whole
                // packet is returned.
                int ii = p.Read(data, 2, remainder);
                data[0] = hdr[0];
                data[1] = hdr[1];

                return data;



            }
            catch (System.IO.IOException)
            {
                return null;
            }
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            // The remainder is shortened to whatever had arrived, and the length is rebuilt from
            // that count; both are kept in locals so the waiting loop's sizes stay as they are.
            int remainder = available;
            int sz = remainder+2;
            byte[] data = new byte[sz];
            int ii = COMPort.Read(data, 2, remainder);
            // Example: 100 bytes arrived gives sz 102 and header bytes 0x66, 0x00.
            data[0] = (byte)(sz & 0xFF);          
            data[1] = (byte)((sz & 0xFF00) >>8);
            timerdata = data;
        }
     
        public byte[] Write(byte[] data, int val, int len, int expectlen)
        {
          
            byte[] emptyReply = new byte[3];
            try
            {
                // Emptying both buffers keeps leftover bytes from an earlier exchange from being
                // read as this reply's header.
                COMPort.DiscardOutBuffer();
                COMPort.DiscardInBuffer();
                COMPort.Write(data, val, len);
              
                return SerialPortDataReceived(expectlen);
            }
            catch
            {
                // Any exception ends here as a three-byte zero array, while a wait that gives up
                // returns null.
                emptyReply[0] = 0x00;
                emptyReply[1] = 0x00;
                return emptyReply;
            }
        }




        public byte[] getBytes(byte packetid, IDLPacket pkt)
        {
            return pkt.ObjToBytes(packetid);
        }
        public static IDLPacket fromBytes(byte[] arr)
        {
            return new IDLPacket().ArrToObj(arr);
        }
    }


}
