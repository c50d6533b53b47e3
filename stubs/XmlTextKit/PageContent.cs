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

      // The displays that flow within a line: inline content, and the parts of expanding text, popups and index markers.
      static readonly string[] smInline = { "inline", "mc-expanding-head", "mc-expanding-body", "mc-popup-head", "mc-popup-body", "index", "concept-term" };

      internal static bool IsBlock(Box box) {
         return !IsInline(box.Layout, box.SourceElement) && box.UsedDisplayType != CssDisplayType.None && box.ParentBox?.UsedDisplayType != CssDisplayType.None;
      }

      // A footnote, or the body of a popup that stays one: its place shows its number, and its text goes below the page.
      static bool IsNote(XmlNode node) => node.Name == "TorbeTra:footnote" || node.Name == "TorbeTra:popupBody";

      // The text of the element and its inline descendants, with the numbers of its notes, whose texts are added to notes;
      // nested blocks write their own.
      internal static string OwnText(BoxLayout layout, XmlElement element, List<string> notes) {
         var text = new StringBuilder();
         AppendText(layout, element, notes, text);
         return string.Join(" ", text.ToString().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
      }

      // An element's own text starts with its autonumber, and with a mark when it is the correct answer of a question.
      static string Lead(XmlElement element) => element.GetAttribute("autonum", XmlKit.XmlDocumentWrapper.TorbeTraURI) +
         (element.GetAttribute("correctAnswer", XmlKit.XmlDocumentWrapper.TorbeTraURI) == "true" ? "(correct answer) " : "");

      static void AppendText(BoxLayout layout, XmlElement element, List<string> notes, StringBuilder text) {
         text.Append(Lead(element));
         foreach (XmlNode child in element.ChildNodes) {
            if (child is XmlText || child is XmlWhitespace || child is XmlCDataSection)
               text.Append(child.Value);
            else if (child is XmlElement && IsNote(child)) {
               notes.Add(OwnText(layout, (XmlElement)child, notes));
               text.Append("[" + notes.Count + "]");
            } else if (child is XmlElement && IsInline(layout, child))
               AppendText(layout, (XmlElement)child, notes, text);
         }
      }

      // The links and cross-references of the element and its inline descendants; what a link holds links nowhere else.
      internal static IEnumerable<string> Links(BoxLayout layout, XmlElement element) {
         foreach (var child in element.ChildNodes.OfType<XmlElement>().Where(c => IsInline(layout, c))) {
            if ((child.Name == "a" || child.Name == "TorbeTra:xref") && child.GetAttribute("href").Length > 1)
               yield return child.GetAttribute("href");
            else
               foreach (var link in Links(layout, child))
                  yield return link;
         }
      }

      static bool IsInline(BoxLayout layout, XmlNode node) => smInline.Contains(layout.Stylesheet.GetStyle(node).LookupString("display") ?? "inline");

      /// <summary>The block's text and inline content as XHTML, keeping its links and anchors; notes as in OwnText.</summary>
      internal static void WriteInline(BoxLayout layout, XmlElement element, XmlWriter writer, List<string> notes) {
         writer.WriteString(Lead(element));
         foreach (XmlNode child in element.ChildNodes) {
            if (child is XmlText || child is XmlWhitespace || child is XmlCDataSection)
               writer.WriteString(child.Value);
            else if (child is XmlElement && IsNote(child)) {
               notes.Add(OwnText(layout, (XmlElement)child, notes));
               writer.WriteString("[" + notes.Count + "]");
            } else if (child is XmlElement && IsInline(layout, child)) {
               var e = (XmlElement)child;
               if (e.Name == "a") {
                  writer.WriteStartElement("a");
                  foreach (var name in new[] { "href", "name" })
                     if (e.HasAttribute(name))
                        writer.WriteAttributeString(name, e.GetAttribute(name));
               }
               WriteInline(layout, e, writer, notes);
               if (e.Name == "a")
                  writer.WriteEndElement();
            }
         }
      }
   }
}
