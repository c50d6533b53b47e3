// Part of the layout stand-in: what a writer puts on a page, the text of the blocks laid on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit {
   static class PageContent {
      /// <summary>The blocks laid on the page, in document order.</summary>
      internal static IEnumerable<Box> Blocks(BoxLayout layout, int page) => layout.Boxes.Where(b => b.PageIndex == page && IsBlock(b));

      internal static bool IsBlock(Box box) {
         var display = box.UsedDisplayType;
         return display != CssDisplayType.Inline && display != CssDisplayType.None && box.ParentBox?.UsedDisplayType != CssDisplayType.None;
      }

      // The text of the element and its inline descendants; nested blocks write their own.
      internal static string OwnText(BoxLayout layout, XmlElement element) {
         var text = new StringBuilder();
         foreach (XmlNode child in element.ChildNodes) {
            if (child is XmlText || child is XmlWhitespace || child is XmlCDataSection)
               text.Append(child.Value);
            else if (child is XmlElement && IsInline(layout, child))
               text.Append(OwnText(layout, (XmlElement)child));
         }
         return string.Join(" ", text.ToString().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
      }

      // The links of the element and its inline descendants.
      internal static IEnumerable<string> Links(BoxLayout layout, XmlElement element) {
         foreach (var child in element.ChildNodes.OfType<XmlElement>().Where(c => IsInline(layout, c))) {
            if (child.Name == "a" && child.GetAttribute("href").Length > 1)
               yield return child.GetAttribute("href");
            foreach (var link in Links(layout, child))
               yield return link;
         }
      }

      static bool IsInline(BoxLayout layout, XmlNode node) => (layout.Stylesheet.GetStyle(node).LookupString("display") ?? "inline") == "inline";

      /// <summary>The block's text and inline content as XHTML, keeping its links and anchors.</summary>
      internal static void WriteInline(BoxLayout layout, XmlElement element, XmlWriter writer) {
         foreach (XmlNode child in element.ChildNodes) {
            if (child is XmlText || child is XmlWhitespace || child is XmlCDataSection)
               writer.WriteString(child.Value);
            else if (child is XmlElement && IsInline(layout, child)) {
               var e = (XmlElement)child;
               if (e.Name == "a") {
                  writer.WriteStartElement("a");
                  foreach (var name in new[] { "href", "name" })
                     if (e.HasAttribute(name))
                        writer.WriteAttributeString(name, e.GetAttribute(name));
               }
               WriteInline(layout, e, writer);
               if (e.Name == "a")
                  writer.WriteEndElement();
            }
         }
      }
   }
}
