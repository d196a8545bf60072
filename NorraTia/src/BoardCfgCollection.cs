using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace NorraTia
{
    /// <summary>
    /// The saved board configurations, kept in CFGFILE in the working folder.
    /// </summary>
    public class BoardCfgCollection : IEnumerable<BoardCfg>
    {
        public const string CFGFILE = "boards.cfg.xml";

        private List<BoardCfg> _cfgs = new List<BoardCfg>();

        public void Add(BoardCfg cfg)
        {
            _cfgs.Add(cfg);
        }

        public void Remove(BoardCfg cfg)
        {
            _cfgs.Remove(cfg);
        }

        /// <summary>
        /// The configuration whose connected driver is drv, or null.
        /// </summary>
        public BoardCfg Find(BoardBase drv)
        {
            return _cfgs.FirstOrDefault(c => c.Drv == drv);
        }

        /// <summary>
        /// Returns id when no configuration uses it, otherwise id with the first free "_N" suffix,
        /// e.g. "IMU" then "IMU_1".
        /// </summary>
        public string CreateUniqueId(string id)
        {
            string r = id;
            for (int n = 1; _cfgs.Any(c => c.Id == r); n++)
            {
                r = id + "_" + n.ToString();
            }
            return r;
        }

        public void Save()
        {
            XmlSerializer ser = new XmlSerializer(typeof(BoardCfg[]));
            using (StreamWriter sw = new StreamWriter(CFGFILE))
            {
                ser.Serialize(sw, _cfgs.ToArray());
            }
        }

        /// <summary>
        /// Replaces the list with the saved configurations. Each one gets its BoardInfo by name and
        /// its settings as the driver's own settings object filled from the saved text, so the
        /// driver's fixed options come with it. A configuration whose board or driver cannot be
        /// had is logged and left out.
        /// </summary>
        public void Load(BoardInfoCollection boards, ILogger log)
        {
            _cfgs.Clear();
            if (!File.Exists(CFGFILE))
            {
                return;
            }

            BoardCfg[] saved;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(BoardCfg[]));
                using (StreamReader sr = new StreamReader(CFGFILE))
                {
                    saved = (BoardCfg[])ser.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                log.WriteLine("Configurations file '" + CFGFILE + "' load error: " + (ex.InnerException ?? ex).Message);
                return;
            }

            foreach (BoardCfg cfg in saved)
            {
                try
                {
                    cfg.UpdateBoardInfoName(boards);
                    if (cfg.Info == null)
                    {
                        throw new Exception("board not found");
                    }
                    BoardBase drv = BoardPlugin.Create(cfg.Info.FullClassFiles, cfg.Info.ClassName, log);
                    cfg.Settings = drv.GetSettings();
                    cfg.Settings.FromString(cfg.GetSettingsText());
                    cfg.ScriptVersion = drv.Version;
                    _cfgs.Add(cfg);
                }
                catch (Exception ex)
                {
                    log.WriteLine("Configuration '" + cfg.Id + "' skipped: " + ex.Message);
                }
            }
        }

        public IEnumerator<BoardCfg> GetEnumerator()
        {
            return _cfgs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
