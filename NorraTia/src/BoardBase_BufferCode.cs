/*
 * Wraps the DLL's data-buffer calls for one sensor. Enable must run before Get returns data. Get
 * hands back a fresh copy of each read, counts consecutive read failures, shows a modal WPF
 * message box after each run of eleven, and throws once four such runs have built up.
 */
using System;
using System.Windows;

namespace NorraTia
{
    public abstract partial class BoardBase
    {

        protected class BufferingFeature
        {
            public BufferingFeature(ToolsDLL dllI, ILogger log, int sensorid, int intregaddr, int intregdata, int buffersize)
            {
                this._sensorid = sensorid;
                this._intregaddr = intregaddr;
                this._intregdata = intregdata;
                this._buffersize = buffersize;
                this._dll = dllI;
                this._log = log;
                this._input = null;
                finalfailCount = 0;
            }

            /// <summary>
            /// An EnableDataBuf result of 0 is treated as failure and thrown. On success, a receive
            /// buffer of the configured size is allocated.
            /// </summary>
            public bool Enable(byte[] regs)
            {
                if (_dll.EnableDataBuf(_sensorid, _intregaddr, _intregdata, _buffersize, regs.Length, regs) == 0)
                {

                    throw new Exception("EnableDataBuf '" + _sensorid.ToString() + "' sensor error");
                }

                _input = new byte[_buffersize];
                return true;
            }

            /// <summary>
            /// The receive buffer is cleared before the DLL call, so Get returns null afterwards
            /// even if disabling throws.
            /// </summary>
            public bool Disable()
            {
                this._input = null;
                if (!_dll.DisableDataBuf(_sensorid))
                {
                    throw new Exception("DisableDataBuf '" + _sensorid.ToString() + "' sensor error");
                }
                return true;
            }

            /// <summary>
            /// Returns null while disabled. A failed read yields an empty array rather than null.
            /// </summary>
            public byte[] Get()
            {
                if (_input == null)
                {
                    return null;
                }
                int readsize;
                if (!_dll.GetDataBuf(_sensorid, _input.Length, _input, out readsize))
                {
                    failCount++;
                    readsize = 0;
                    // The 11th failure in a row shows the message and restarts the count.
                    // finalfailCount is never reset by a success, so the 4th message over the
                    // helper's lifetime is followed by the exception.
                    if (failCount > 10)
                    {
                        MessageBox.Show("Sensor Stopped responding");
                        failCount = 0;
                        finalfailCount++;
                        if (finalfailCount > 3)
                        {
                            throw new Exception("GetDataBuf '" + _sensorid.ToString() + "' sensor error");
                        }
                    }
                }
                else
                    failCount = 0;

                // The copy keeps returned data safe from the next Get, which reuses _input.
                byte[] readdata = new byte[readsize];
                // create copy:
                Array.Copy(_input, readdata, readsize);

                return readdata;
            }

            private int _sensorid;
            private int _intregaddr;
            private int _intregdata;
            private int _buffersize;
            private ToolsDLL _dll;
            private ILogger _log;
            private byte[] _input;
            int failCount;
            int finalfailCount;
        }
    }
}
