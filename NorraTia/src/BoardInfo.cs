/*
 * Describes a board type read from XML: its name, files and driver class. Relative file names are
 * resolved against BaseDir, which is not serialized and has to be set after loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace NorraTia
{
 public class BoardInfo
    {
        public const string BOARDINFOFILE = "info.idl.xml";
        public const string BOARDSDIR = "data";

        [XmlIgnore]
        public string BaseDir = string.Empty;
        public string Name { get; set; }
        public string ImageFile { get; set; }
        public string Link { get; set; }
        public string Description { get; set; }
        public string RegsFile { get; set; }
        public string ClassName { get; set; }
 
        [XmlArray(ElementName = "SourceFiles")]
        [XmlArrayItem("File")]
        public string[] ClassFiles { get; set; }

        [XmlIgnore]
        public BoardBase Drv = null;

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Name))
            {
                return Name;
            }
            return "Empty BoardInfo";
        }

        /// <summary>
        /// Any name containing the volume separator (':' on Windows) is treated as absolute.
        /// Anything else is joined to BaseDir, so "regs.xml" becomes BaseDir\regs.xml.
        /// </summary>
        public string GetFullFileName(string fn)
        {
            if (fn.Contains(Path.VolumeSeparatorChar))
            {
                // already full path name:
                return fn;
            }
            else
            {
                return Path.Combine(BaseDir, fn);
            }
        }

        [XmlIgnore]
        public string[] FullClassFiles
        {
            get
            {
                // Returns an empty array rather than null when no source files are listed.
                if(ClassFiles==null || ClassFiles.Length==0)
                {
                    return new string[0];
                }
                string[] r = new string[ClassFiles.Length];
                for (int i = 0; i < ClassFiles.Length; i++)
                {
                    r[i] = GetFullFileName(ClassFiles[i]);
                }
                return r;
            }
        }
    }
}
