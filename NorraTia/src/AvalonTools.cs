/*
 * Wraps an AvalonDock DockingManager and one document pane to manage temporary tabs and per-layout
 * save files. AddTempTab builds a fixed, non-closable anchorable, puts it in the pane in place of
 * the start tab, and records its ContentId in the board's TmpTabs. RemoveTempTabs later looks
 * those ids up in the layout tree and closes them. Layouts are saved and loaded under a file name
 * hashed from the sorted ContentIds of every content, so one set of tabs always maps to one file
 * whatever its arrangement.
 */
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using Xceed.Wpf.AvalonDock;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using System;
using System.Linq;
using System.Windows;
using Crc32 = Force.Crc32.Crc32Algorithm;

namespace NorraTia
{
    /// <summary>
    /// AvalonDockを便利に使う
    /// </summary>
    class AvalonTools
    {
        /// <summary>
        /// Docking manager whose Layout tree is searched, hashed and serialized.
        /// </summary>
        DockingManager _dock;

        LayoutDocumentPane documentPane;
        /// <summary>
        /// Placeholder tab taken out of the pane when a temp tab is added; set through SetStartTab.
        /// </summary>
        LayoutAnchorable startTab;

        public AvalonTools(DockingManager dock,LayoutDocumentPane dp)
        {
            _dock = dock;
            documentPane = dp;
        }
        /// <summary>
        /// Walks every descendant of the layout and returns the first content whose ContentId
        /// matches, or null when none does; with duplicate ids the first in traversal order wins.
        /// </summary>
        public LayoutContent FindLayoutContent(string contentid)
        {
            foreach (LayoutContent content in _dock.Layout.Descendents().OfType<LayoutContent>())
            {
                if (content.ContentId == contentid)
                {
                    return content;
                }
            }
            return null;
        }
                                               
        public void SetStartTab(LayoutAnchorable tab)
        {
            startTab = tab;
        }
        public void AddOnTheSameLevel(LayoutAnchorable tab)
        {
            var pane = documentPane;
            pane.Children.Remove(startTab);
            if (pane != null)
            {
                pane.Children.Add(tab);
            }
        }
        /// <summary>
        /// add temp watch
        /// </summary>
        public ISensorDataReciver AddTempTab(BoardCfg b, object content, string id, SensorDataFormat format,ILogger log)
        {
			// The combined title is written back into format.Name, so the receiver sees it too; id
			// "B1" with name "Temp" gives "B1 Temp", and a second call with the same format object
			// would give "B1 B1 Temp".
			var title = id + " " + format.Name;
			format.Name = title;

            // Content that does not implement ISensorDataReciver still gets a tab, but the method
            // then returns null.
            ISensorDataReciver r=content as ISensorDataReciver;
            if (r != null)
            {
                r.SetDataDescription(format,log);
                r.Clear();
            }

            var elm = new LayoutAnchorable();
                    elm.Content = content;                                               
                    elm.CanClose = false;
                    elm.CanHide = false;
                    elm.CanFloat = false;
			elm.Title = title;
			// ContentId is the title, which is what RemoveTempTabs and the layout hash look up
			// later.
			elm.ContentId = title;
            AddOnTheSameLevel(elm);
            b.TmpTabs.Add(elm.ContentId);

            return r;
        }
        public void RemoveTempTabs(BoardCfg b)
        {
            foreach (var id in b.TmpTabs)
            {
                // Ids no longer present in the layout are skipped but still cleared from the list
                // below.
                var r = FindLayoutContent(id as string);
                if (r != null)
                {
                    var table = r.Content as DataControl;
                    if (table != null)
                    {
                        // DataControl content gets its closing hook before the tab itself is
                        // closed.
                        table.OnClosingControl();
                    }
		            r.Close();
                }
            }
            b.TmpTabs.Clear();
        }
        /// <summary>
        /// スクリーン位置類を除いたレイアウトのハッシュをとって名前にする。
        /// ため込み過ぎるとファイル検索で遅くなるかも
        /// </summary>

        private string GetCurrentLayoutId()
        {
            // Ids are sorted before hashing so pane order and position do not change the result,
            // while adding or removing any tab does.
            List<string> idlist = new List<string>();
            foreach (LayoutContent content in _dock.Layout.Descendents().OfType<LayoutContent>())
            {
                idlist.Add(content.ContentId);
            }
            StringBuilder sb = new StringBuilder();
            foreach (var id in idlist.OrderBy(q => { return q; }).ToList())
            {
                sb.Append(id);
            }
			{
				// CRC32 over the UTF-8 bytes yields four bytes, each written as two upper-case hex
				// digits, so the id is "Layout_" plus eight hex characters.
				Crc32 crc32 = new Crc32();
                string ans = LAYOUTFILEPREFIX;
                foreach (byte t in crc32.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))
                {
                    ans += String.Format("{0:X02}", t);
                }
                return ans;
			}
        }
        private void SaveLayout(string layoutid)
        {
            // The name has no directory, so the file sits in the current working directory.
            string fn = layoutid + LAYOUTFILESUFFIX;
            XmlLayoutSerializer ser = new XmlLayoutSerializer(_dock);
            using (StreamWriter sw = new StreamWriter(fn))
            {
                ser.Serialize(sw);
            }
        }

        private void LoadLayout(string layoutid)
        {
            string fn = layoutid + LAYOUTFILESUFFIX;
            // With no saved file for this set of tabs the current layout is left as it is.
            if (!File.Exists(fn))
            {
                return;
            }
            XmlLayoutSerializer layoutSerializer = new XmlLayoutSerializer(_dock);
            using (StreamReader sr = new StreamReader(fn))
            {
                layoutSerializer.Deserialize(sr);
            }
        }
        private const string LAYOUTFILEPREFIX = "Layout_";
        private const string LAYOUTFILESUFFIX = ".xml";
        /// <summary>
        /// The id is computed from the contents present at call time, so a save and a later load
        /// match only when the same set of ContentIds exists.
        /// </summary>
        public void SaveCurrentLayout()
        {
            SaveLayout(GetCurrentLayoutId());
        }
        public void LoadCurrentLayout()
        {
            LoadLayout(GetCurrentLayoutId());
        }
    }

}
