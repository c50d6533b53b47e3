// Replacement for the host's cross-reference formatter: fills a format such as "See {paratext} on page {page}"
// from the element that a bookmark names in a document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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

      public Formatter(XmlDocument doc, CssComputedStylesheet stylesheet) {
         mDocument = doc;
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

      /// <summary>Writes each autonumber into the document as the first content of its element (a span of class "autonumber").</summary>
      public void FormatAutoNumbers(XmlDocument doc, CssStylesheet runtimeStylesheet, CssComputedStylesheet layoutStylesheet) {
         var numberer = new AutoNumberer(ChapterCounterManager);
         foreach (XmlElement e in doc.SelectNodes("//*").Cast<XmlElement>().ToList()) {
            var style = layoutStylesheet.GetStyle(e);
            var format = style.LookupString("mc-auto-number-format");
            if (format == null)
               continue;
            var preset = UsePresets ? XmlKit.XmlNodeWrapper.GetAttributeString(e, "TorbeTra:presetAutonum") : null;
            var text = preset ?? numberer.Next(format, style.LookupString("mc-auto-number-class"));
            var span = XmlKit.XmlNodeWrapper.AddChild(e, "span", true);
            XmlKit.XmlNodeWrapper.SetAttribute(span, "class", "autonumber");
            span.InnerXml = text;
         }
      }
   }

   /// <summary>Autonumber formats: "{n+}" counts on, "{n}" repeats, "{n=5}" restarts, "{chapnum}" and "{volnum}" give the chapter
   /// and volume; other text stays. Each mc-auto-number-class has a counter of its own.</summary>
   class AutoNumberer {
      readonly Dictionary<string, int> mCounters = new Dictionary<string, int>();
      readonly ChapterCounterManager mChapters;

      internal AutoNumberer(ChapterCounterManager chapters) {
         mChapters = chapters;
      }

      internal string Next(string format, string counterClass) {
         var key = counterClass ?? "";
         int n;
         mCounters.TryGetValue(key, out n);
         var text = Regex.Replace(format.Trim('"', '\''), @"\{(n\+|n|n=\d+|chapnum|volnum)\}", m => {
            var token = m.Groups[1].Value;
            if (token == "chapnum")
               return mChapters.Chapter.ToString();
            if (token == "volnum")
               return mChapters.Volume.ToString();
            n = token == "n+" ? n + 1 : token == "n" ? n : int.Parse(token.Substring(2));
            return n.ToString();
         });
         mCounters[key] = n;
         return SecurityElement.Escape(text);
      }
   }
}
