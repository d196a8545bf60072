// Stand-in for the Xceed AvalonDock docking library, which no package registry here serves.
// It holds only the members the program calls: a DockingManager that shows the contents of its
// document panes as tabs, the layout element tree it is filled with in XAML, and a serializer
// that saves and restores the order, visibility and selection of those tabs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Linq;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]

namespace Xceed.Wpf.AvalonDock
{
    [ContentProperty("Layout")]
    public class DockingManager : ContentControl
    {
        private LayoutRoot _layout;

        public LayoutRoot Layout
        {
            get { return _layout; }
            set
            {
                _layout = value;
                _layout.Manager = this;
                Refresh();
            }
        }

        /// <summary>
        /// Rebuilds the view: each document pane becomes a tab control with one tab per visible
        /// content, and the panes of a panel are stacked along the panel's orientation.
        /// </summary>
        internal void Refresh()
        {
            Content = _layout == null ? null : Build(_layout.RootPanel);
        }

        private UIElement Build(LayoutElement element)
        {
            var pane = element as LayoutDocumentPane;
            if (pane != null)
            {
                var tabs = new TabControl();
                foreach (var c in pane.Children.Where(q => q.IsVisible))
                {
                    var old = c.Content as FrameworkElement;
                    if (old != null && old.Parent is TabItem)
                        ((TabItem)old.Parent).Content = null;
                    tabs.Items.Add(new TabItem { Header = c.Title, Content = c.Content, Tag = c });
                }
                tabs.SelectedIndex = pane.SelectedContentIndex < tabs.Items.Count ? pane.SelectedContentIndex : tabs.Items.Count - 1;
                tabs.SelectionChanged += (s, e) =>
                {
                    if (e.OriginalSource == tabs && tabs.SelectedItem != null)
                        pane.SelectedContentIndex = tabs.SelectedIndex;
                };
                return tabs;
            }
            var panel = element as LayoutPanel;
            // In this stub the panes of a panel get equal cells of a UniformGrid with no splitters
            // between them, unlike AvalonDock, where the parts of a panel can be resized by
            // dragging; the stub also has no floating or auto-hide windows.
            var grid = new UniformGrid();
            if (panel != null)
            {
                if (panel.Orientation == Orientation.Horizontal)
                    grid.Rows = 1;
                else
                    grid.Columns = 1;
                foreach (var child in panel.Children)
                    grid.Children.Add(Build(child));
            }
            return grid;
        }
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    public abstract class LayoutElement
    {
        internal LayoutRoot Root;

        internal virtual IEnumerable<LayoutElement> ChildElements
        {
            get { return Enumerable.Empty<LayoutElement>(); }
        }

        /// <summary>
        /// Puts this element and everything below it under root.
        /// </summary>
        internal void Adopt(LayoutRoot root)
        {
            Root = root;
            foreach (var c in ChildElements)
                c.Adopt(root);
        }

        internal void Changed()
        {
            if (Root != null && Root.Manager != null)
                Root.Manager.Refresh();
        }
    }

    public abstract class LayoutGroup<T> : LayoutElement where T : LayoutElement
    {
        private readonly ObservableCollection<T> _children = new ObservableCollection<T>();

        protected LayoutGroup()
        {
            _children.CollectionChanged += (s, e) =>
            {
                Adopt(Root);
                Changed();
            };
        }

        public ObservableCollection<T> Children
        {
            get { return _children; }
        }

        internal override IEnumerable<LayoutElement> ChildElements
        {
            get { return _children; }
        }
    }

    [ContentProperty("RootPanel")]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _rootpanel;

        internal DockingManager Manager;

        public LayoutPanel RootPanel
        {
            get { return _rootpanel; }
            set
            {
                _rootpanel = value;
                _rootpanel.Adopt(this);
                Changed();
            }
        }

        public LayoutRoot()
        {
            Root = this;
        }

        internal override IEnumerable<LayoutElement> ChildElements
        {
            get { return _rootpanel == null ? Enumerable.Empty<LayoutElement>() : new LayoutElement[] { _rootpanel }; }
        }

        /// <summary>
        /// Every element below the root, depth first.
        /// </summary>
        public IEnumerable<LayoutElement> Descendents()
        {
            var stack = new Stack<LayoutElement>(ChildElements.Reverse());
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                yield return e;
                foreach (var c in e.ChildElements.Reverse())
                    stack.Push(c);
            }
        }
    }

    [ContentProperty("Children")]
    public class LayoutPanel : LayoutGroup<LayoutElement>
    {
        public Orientation Orientation { get; set; }
    }

    [ContentProperty("Children")]
    public class LayoutDocumentPane : LayoutGroup<LayoutContent>
    {
        public int SelectedContentIndex { get; set; }
    }

    public abstract class LayoutContent : LayoutElement
    {
        private bool _isvisible = true;

        public object Content { get; set; }
        public string Title { get; set; }
        public string ContentId { get; set; }
        public bool CanClose { get; set; }
        public bool CanFloat { get; set; }

        public bool IsVisible
        {
            get { return _isvisible; }
            set
            {
                _isvisible = value;
                Changed();
            }
        }

        /// <summary>
        /// Takes the content out of whatever pane holds it.
        /// </summary>
        public void Close()
        {
            if (Root == null)
                return;
            foreach (var pane in Root.Descendents().OfType<LayoutDocumentPane>().ToList())
                pane.Children.Remove(this);
        }
    }

    public class LayoutAnchorable : LayoutContent
    {
        public bool CanHide { get; set; }
    }
}

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    /// <summary>
    /// Writes each document pane with the ids of its contents in order; reading puts the contents
    /// that are still there back in that order, with their visibility and the selected tab.
    /// </summary>
    public class XmlLayoutSerializer
    {
        private readonly DockingManager _manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// This stub writes only each document pane's selected index and its contents' ids and
        /// visibility, unlike AvalonDock, which writes the whole layout tree with panel orientation
        /// and sizes.
        /// </summary>
        public void Serialize(TextWriter writer)
        {
            var doc = new XElement("LayoutRoot",
                _manager.Layout.Descendents().OfType<LayoutDocumentPane>().Select(p =>
                    new XElement("LayoutDocumentPane",
                        new XAttribute("SelectedContentIndex", p.SelectedContentIndex),
                        p.Children.Select(c => new XElement("LayoutContent",
                            new XAttribute("ContentId", c.ContentId ?? string.Empty),
                            new XAttribute("IsVisible", c.IsVisible))))));
            doc.Save(writer);
        }

        /// <summary>
        /// This stub keeps the pane tree it already has and only reorders, shows or hides and
        /// selects the contents whose ContentId it finds, skipping unknown ids; AvalonDock instead
        /// builds a new layout from the XML and matches contents through its
        /// LayoutSerializationCallback.
        /// </summary>
        public void Deserialize(TextReader reader)
        {
            var doc = XElement.Load(reader);
            var panes = _manager.Layout.Descendents().OfType<LayoutDocumentPane>().ToList();
            var saved = doc.Elements("LayoutDocumentPane").ToList();
            for (int i = 0; i < panes.Count && i < saved.Count; i++)
            {
                var pane = panes[i];
                int position = 0;
                foreach (var item in saved[i].Elements("LayoutContent"))
                {
                    var c = pane.Children.FirstOrDefault(q => q.ContentId == (string)item.Attribute("ContentId"));
                    if (c == null)
                        continue;
                    pane.Children.Move(pane.Children.IndexOf(c), position++);
                    c.IsVisible = (bool)item.Attribute("IsVisible");
                }
                pane.SelectedContentIndex = (int)saved[i].Attribute("SelectedContentIndex");
            }
            _manager.Refresh();
        }
    }
}
