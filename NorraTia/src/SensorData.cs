/*
 * Holds one timestamped sample of float readings. The values can be read through fixed-index
 * properties, by position, or as a single comma-separated line.
 */
using System.Linq;
using System.Text;

namespace NorraTia
{
    public class SensorData
    {
        /// <summary>
        /// Used as the index read by F15, so F15 reads the sixteenth element.
        /// </summary>
        public const int FMAX = 15;
        private long _timestamp;
        private float[] _data;

        /// <summary>
        /// Stores the params array itself; if the caller passes an existing array, later changes to
        /// it show through this object.
        /// </summary>
        public SensorData(long timestamp, params float[] data)
        {
            _timestamp = timestamp;
            _data = data;
        }

        public int Count
        {
            get
            {
                return _data.Length;
            }
        }
        /// <summary>
        /// Each Fn reads element n directly, so a sample with fewer elements throws
        /// IndexOutOfRangeException for the missing ones.
        /// </summary>
        public float F0 { get { return _data[0]; } }
        public float F1 { get { return _data[1]; } }
        public float F2 { get { return _data[2]; } }
        public float F3 { get { return _data[3]; } }
        public float F4 { get { return _data[4]; } }
        public float F5 { get { return _data[5]; } }
        public float F6 { get { return _data[6]; } }
        public float F7 { get { return _data[7]; } }
        public float F8 { get { return _data[8]; } }
        public float F9 { get { return _data[9]; } }
        public float F10 { get { return _data[10]; } }
        public float F11 { get { return _data[11]; } }
        public float F12 { get { return _data[12]; } }
        public float F13 { get { return _data[13]; } }
        public float F14 { get { return _data[14]; } }
        public float F15 { get { return _data[FMAX]; } }

        public long Timestamp
        {
            get
            {
                return _timestamp;
            }
        }

        /// <summary>
        /// No range check is made here, so index must lie between 0 and Count - 1.
        /// </summary>
        public float GetAt(int index)
        {
            return _data[index];
        }

        /// <summary>
        /// Every value is followed by a comma, including the last: timestamp 5 with data {1, 2}
        /// gives "5,1,2,". Floats are formatted with the current culture.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Timestamp.ToString());
            sb.Append(",");
            foreach (float f in _data)
            {
                sb.Append(f.ToString());
                sb.Append(",");
            }
            return sb.ToString();
        }
    }
}
