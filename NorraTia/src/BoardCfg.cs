/*
 * Describes one configured board for XML persistence. Only Id, Description, IsAutoRun,
 * BoardInfoName and SettingsText are written, while the live board, driver and settings are
 * ignored. After loading, the saved names are kept aside until UpdateBoardInfoName and
 * GetSettingsText are used to rebuild the live objects.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorraTia
{
    public class BoardCfg
    {
        [NonSerialized]
        [XmlIgnore]
        public BoardInfo Info = null;

        [NonSerialized]
        [XmlIgnore]
        public BoardBase Drv = null;

        [NonSerialized]
        [XmlIgnore]
        public BoardBase.SettingsBase Settings = null;

        public string Id { get; set; }

        public string Description { get; set; }

        [NonSerialized]
        [XmlIgnore]
        public bool IsRunning = false;
        public bool IsAutoRun { get; set; }


        [XmlIgnore]
        public RegsPool Regs = null;

        [XmlIgnore]
        public string ScriptVersion { get; set; }

        private string _boardinfoname;
        /// <summary>
        /// Saving writes the resolved Info's name. Loading only stores the text, and Info stays
        /// unset until UpdateBoardInfoName is called.
        /// </summary>
        public string BoardInfoName 
        {
            get { return (Info != null ? Info.Name: string.Empty); }
            set { _boardinfoname = value; }
        }

        public void UpdateBoardInfoName(BoardInfoCollection boards)
        {
            Info = boards.Find(_boardinfoname);
        }

        private string _settingstext;
        /// <summary>
        /// Saving writes the live Settings in name=value; form. Loading stores the text, which is
        /// read back through GetSettingsText.
        /// </summary>
        public string SettingsText 
        {
            get { return (Settings != null? Settings.ToString() : string.Empty); }
            set { _settingstext = value; }
        }

        public string GetSettingsText()
        {
            return _settingstext;
        }

        /// <summary>
        /// Copies each tagged property that Settings can supply into the driver's own settings, and
        /// ignores values the target rejects. Drv must be set whenever Settings is.
        /// </summary>
        public void CloneProperties()
        {
            if (Settings == null)
            {
                return;
            }

            BoardBase.SettingsBase dst = this.Drv.GetSettings();
            BoardBase.SettingsBase src = this.Settings;
            foreach (var p in dst.GetProperties())
            {
                object val;
                if (src.Get(p, out val))
                {
                    dst.Set(p, val);
                }
            }
        }

        [NonSerialized]
        [XmlIgnore]
        public List<object> TmpTabs = new List<object>();
    }
}
