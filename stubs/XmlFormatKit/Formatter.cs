// Replacement for the host's cross-reference formatter: fills a format such as "See {paratext} on page {page}"
// from the element that a bookmark names in a document.
using System;
using System.Linq;
using System.Security;
using System.Xml;
using TELTATRO.CssKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.XmlFormatKit {
   public class ChapterCounterManager {
      public int Chapter { get; set; } = 1;
      public int Volume { get; set; } = 1;

      public void Clear() {
         Chapter = 1;
         Volume = 1;
      }
   }

   public class Formatter {
      readonly XmlDocument mDocument;
      readonly CssComputedStylesheet mStylesheet;

      public Formatter(XmlDocument doc, CssComputedStylesheet stylesheet) {
         mDocument = doc;
         mStylesheet = stylesheet;
      }

      internal ChapterCounterManager Counters { get; set; } = new ChapterCounterManager();
      internal IBox Target { get; set; }

      public void InitFrom(Formatter other) {
         Counters = other.Counters;
      }

      public string Bookmark { get; set; }

      /// <summary>The element the bookmark names (by xref target name, anchor name or id), or the document's first heading when there is no bookmark.</summary>
      public XmlNode ComputedTarget {
         get {
            if (Target != null)
               return Target.SourceElement;
            if (mDocument?.DocumentElement == null)
               return null;
            if (string.IsNullOrEmpty(Bookmark))
               return mDocument.SelectSingleNode("//h1|//h2|//h3|//h4|//h5|//h6");
            foreach (XmlElement e in mDocument.SelectNodes("//*")) {
               if (e.GetAttribute("xrefTargetName", TELTATRO.XmlKit.XmlDocumentWrapper.TorbeTraURI) == Bookmark || e.GetAttribute("id") == Bookmark)
                  return e;
               if (e.Name == "a" && e.GetAttribute("name") == Bookmark)
                  return e.ParentNode is XmlElement && e.ParentNode.Name != "body" ? e.ParentNode : e;
            }
            return null;
         }
      }

      public string FindTitle() {
         var title = mDocument?.SelectSingleNode("//title") ?? mDocument?.SelectSingleNode("//h1");
         return title?.InnerText.Trim() ?? "";
      }

      /// <summary>Replaces {paratext}, {page}, {title}, {chapnum} and {volnum}; other text is kept.</summary>
      public string Format(string format) {
         var target = ComputedTarget;
         var page = Target != null ? Target.Layout.PageNumberOf(Target).ToString() : "";
         var text = (format ?? "{paratext}")
            .Replace("{paratext}", target?.InnerText.Trim() ?? "")
            .Replace("{page}", page)
            .Replace("{title}", FindTitle())
            .Replace("{chapnum}", ChapNum)
            .Replace("{volnum}", VolNum);
         return SecurityElement.Escape(text);
      }

      public string ChapNum => Counters.Chapter.ToString();
      public string ChapNumText => ChapNum;
      public string ChapNumFormat => "{n}";
      public string VolNum => Counters.Volume.ToString();
      public string VolNumText => VolNum;
      public string VolNumFormat => "{n}";
   }

   public class DocumentFormatter {
      public DocumentFormatter(CssStylesheetsCache cache) {
         Formatter = new Formatter(null, null);
      }

      public bool UsePresets { get; set; }
      public Formatter Formatter { get; }
      public ChapterCounterManager ChapterCounterManager => Formatter.Counters;

      public void FormatAutoNumbers(XmlDocument doc, CssStylesheet runtimeStylesheet, CssComputedStylesheet layoutStylesheet) {
         throw new NotImplementedException();
      }
   }
}
