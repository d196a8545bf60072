using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace NorraTia
{
    /// <summary>
    /// The board types found on disk. A board is a folder holding BoardInfo.BOARDINFOFILE.
    /// </summary>
    public class BoardInfoCollection : IEnumerable<BoardInfo>
    {
        private List<BoardInfo> _boards = new List<BoardInfo>();

        public bool IsEmpty { get { return _boards.Count == 0; } }
        public int Length { get { return _boards.Count; } }

        public void Clear()
        {
            _boards.Clear();
        }

        /// <summary>
        /// Adds every board folder directly under dir ("" is the working folder). A missing dir
        /// adds nothing; a board whose info file does not load is logged and skipped, and a name
        /// already known keeps the board found first.
        /// </summary>
        public void LoadDir(string dir, ILogger log)
        {
            string root = string.IsNullOrEmpty(dir) ? "." : dir;
            if (!Directory.Exists(root))
            {
                return;
            }

            XmlSerializer ser = new XmlSerializer(typeof(BoardInfo));
            foreach (string boarddir in Directory.GetDirectories(root).OrderBy(d => d))
            {
                string fn = Path.Combine(boarddir, BoardInfo.BOARDINFOFILE);
                if (!File.Exists(fn))
                {
                    continue;
                }
                try
                {
                    BoardInfo info;
                    using (StreamReader sr = new StreamReader(fn))
                    {
                        info = (BoardInfo)ser.Deserialize(sr);
                    }
                    info.BaseDir = boarddir;
                    if (Find(info.Name) != null)
                    {
                        continue;
                    }
                    _boards.Add(info);
                    log.WriteLine("Board '" + info.Name + "' loaded from '" + boarddir + "'");
                }
                catch (Exception ex)
                {
                    log.WriteLine("Board file '" + fn + "' load error: " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        public BoardInfo Find(string name)
        {
            return _boards.FirstOrDefault(b => b.Name == name);
        }

        public IEnumerator<BoardInfo> GetEnumerator()
        {
            return _boards.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
