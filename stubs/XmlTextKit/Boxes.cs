// Stand-in for the host's layout engine boxes: one box per element of the laid-out document, in document order.
// A box's kind comes from its element's name and its computed style (display, mc-proxy, mc-heading-level).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlPageKit;
using TELTATRO.XmlTextApi;

namespace TELTATRO.XmlTextApi {
   public interface ITextApiBox {
      XmlNode SourceElement { get; }
   }
}

namespace TELTATRO.XmlPageKit {
   /// <summary>A page of a layout: the boxes laid on it and its page number.</summary>
   public class PageXmlPageObject {
      public int PageIndex { get; internal set; }
      public int PageNumber { get; set; }
   }
}

namespace TELTATRO.XmlTextKit {
   public interface IBox : ITextApiBox {
      XmlNode SourceNode { get; }
      XmlNode RealSourceNode { get; }
      string SourceName { get; }
      BoxLayout Layout { get; }
      IBox ParentBox { get; }
      IEnumerable<IBox> ChildBoxes { get; }
      int HeadingLevel { get; }
      CssDisplayType UsedDisplayType { get; }
      CssComputedStyle GetStyle();
      CssInheritedStyle CachedStyle { get; }
      void InvalidateLayout();
      RootBox RootBox { get; }
      RectangleF ComputeViewRectangle();
      BlockBox NearestBlockBox { get; }
      IBox NextVisibleSameColumnBox { get; }
   }

   public class BaseBox {
      /// <summary>Orders boxes by their position in the document.</summary>
      public static int CompareBoxPaths(IBox a, IBox b) {
         return ((Box)a).Order.CompareTo(((Box)b).Order);
      }
   }

   public class Box : BaseBox, IBox {
      internal readonly List<IBox> mChildren = new List<IBox>();

      internal Box(BoxLayout layout, XmlElement element, Box parent, int order) {
         Layout = layout;
         SourceElement = element;
         ParentBox = parent;
         Order = order;
      }

      internal int Order { get; }
      internal int PageIndex { get; set; }
      internal int LineIndex { get; set; }

      public XmlNode SourceElement { get; }
      public XmlNode SourceNode => SourceElement;
      public XmlNode RealSourceNode => SourceElement;
      public string SourceName => SourceElement.Name;
      public BoxLayout Layout { get; }
      public IBox ParentBox { get; }
      public IEnumerable<IBox> ChildBoxes => mChildren;

      public int HeadingLevel {
         get {
            var level = GetStyle().LookupString("mc-heading-level");
            if (level != null)
               return Value.GetIntValue(level, 0);
            var name = SourceElement.Name;
            return name.Length == 2 && name[0] == 'h' && name[1] >= '1' && name[1] <= '6' ? name[1] - '0' : 0;
         }
      }

      public CssDisplayType UsedDisplayType {
         get {
            var display = (GetStyle().LookupString("display") ?? "inline").Replace("-", "");
            CssDisplayType type;
            return Enum.TryParse(display, true, out type) ? type : CssDisplayType.Block;
         }
      }

      public CssComputedStyle GetStyle() => Layout.Stylesheet.GetStyle(SourceElement);
      public CssInheritedStyle CachedStyle => new CssInheritedStyle(GetStyle());

      public void InvalidateLayout() {
         Layout.InvalidateFullLayout();
      }

      public RootBox RootBox => new RootBox(Layout.Pages[Math.Min(PageIndex, Layout.Pages.Count - 1)]);

      /// <summary>Each box stands one line high below the boxes before it on its page.</summary>
      public RectangleF ComputeViewRectangle() => new RectangleF(0, LineIndex * Line.DefaultHeight, 1000, Line.DefaultHeight);

      public BlockBox NearestBlockBox => new BlockBox(Block.SourceElement);

      // The nearest ancestor (or self) that is not inline.
      IBox Block {
         get {
            IBox b = this;
            while (b.ParentBox != null && b.UsedDisplayType == CssDisplayType.Inline)
               b = b.ParentBox;
            return b;
         }
      }

      /// <summary>The next visible box in the same block, which is the same line of a generated list; null past the block's end.</summary>
      public IBox NextVisibleSameColumnBox {
         get {
            var block = Block.SourceElement;
            return Layout.Boxes.Skip(Layout.Boxes.IndexOf(this) + 1).TakeWhile(b => b.SourceElement != block && IsWithin(b.SourceElement, block))
               .FirstOrDefault(b => b.UsedDisplayType != CssDisplayType.None);
         }
      }

      static bool IsWithin(XmlNode node, XmlNode ancestor) {
         for (var n = node; n != null; n = n.ParentNode)
            if (n == ancestor)
               return true;
         return false;
      }

      public string GetSourceString(string name, string defaultValue) => SourceElement.Attributes?[name]?.Value ?? defaultValue;

      public float GetVLength(Value value, bool vertical) => (float)value.GetPixelValue();
   }

   public class RootBox {
      internal RootBox(PageXmlPageObject page) {
         Column = new ColumnBox(page);
      }

      public ColumnBox Column { get; }
   }

   public class ColumnBox {
      internal ColumnBox(PageXmlPageObject page) {
         Page = new PageBox(page.PageIndex);
      }

      public PageBox Page { get; }
   }

   public class PageBox {
      internal PageBox(int index) {
         PageIndex = index;
      }

      public int PageIndex { get; }
   }

   /// <summary>A block with one line per line of its text.</summary>
   public class BlockBox {
      internal BlockBox(XmlNode element) {
         var text = element.InnerText.Trim();
         Lines = text.Length == 0 ? new List<Line>() : text.Split('\n').Select(l => new Line()).ToList();
      }

      public List<Line> Lines { get; }
   }

   public class Line {
      internal const float DefaultHeight = 16;

      public float Height => DefaultHeight;
   }

   public class TableColumn {
      internal TableColumn(XmlNode col) {
         SourceNode = col;
      }

      public XmlNode SourceNode { get; }
   }

   public class TableBox {
      internal TableBox(XmlNode table) {
         Columns = table.SelectNodes("col | colgroup/col").Cast<XmlNode>().Select(c => new TableColumn(c)).ToList();
      }

      public List<TableColumn> Columns { get; }
   }

   public class TableOuterBox : Box {
      internal TableOuterBox(BoxLayout layout, XmlElement element, Box parent, int order) : base(layout, element, parent, order) {
      }

      public TableBox InnerTable => new TableBox(SourceElement);
   }

   public class BookmarkInfo {
      public int PageIndex;
      public PointF PagePosition;
      public SizeF Size;
      public string Generated;
   }
}
