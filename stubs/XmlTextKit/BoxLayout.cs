// Stand-in for the host's layout of one document: the boxes of its elements, sorted into the collections the
// compiler walks, and its pages. Layout(w, h) rebuilds everything from the document as it is now.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlPageKit;

namespace TELTATRO.XmlTextKit {
   public class BoxLayout {
      static readonly string[] smMediaTags = { "img", "object", "embed", "video", "audio", "iframe" };
      readonly Dictionary<string, IBox> mXrefTargets = new Dictionary<string, IBox>();

      internal BoxLayout(BoxDocument document, CssComputedStylesheet stylesheet, DocumentFormatter formatter) {
         BoxDocument = document;
         Stylesheet = stylesheet;
         FeaderDocumentFormatter = formatter;
      }

      public BoxDocument BoxDocument { get; }
      public CssComputedStylesheet Stylesheet { get; }
      public IUrl BaseUrl => BoxDocument.BaseUrl;
      public DocumentFormatter FeaderDocumentFormatter { get; set; }
      public EditorBehavior EditorBehavior { get; } = new EditorBehavior();
      public SharedResourcesManager SharedResourcesManager { get; } = new SharedResourcesManager();
      public PageLayoutDocument PageLayoutDocument { get; } = new PageLayoutDocument();

      public List<Box> Boxes { get; } = new List<Box>();
      public List<PageXmlPageObject> Pages { get; } = new List<PageXmlPageObject>();
      public int PageCount => Pages.Count;
      public IBox BodyBox { get; private set; }
      public List<IBox> ProxyBoxes { get; } = new List<IBox>();
      public List<IBox> AutoNumberedBoxes { get; } = new List<IBox>();
      public List<IBox> HyperlinkMarkerBoxes { get; } = new List<IBox>();
      public List<IBox> CrossReferenceMarkerBoxes { get; } = new List<IBox>();
      public List<IBox> ExpandingBoxes { get; } = new List<IBox>();
      public List<IBox> PopupBoxes { get; } = new List<IBox>();
      public List<IBox> MediaBoxes { get; } = new List<IBox>();
      public List<IBox> AlinkBoxes { get; } = new List<IBox>();
      public List<IBox> KlinkBoxes { get; } = new List<IBox>();
      public List<IBox> ShortcutBoxes { get; } = new List<IBox>();
      public List<IBox> RelatedTopicBoxes { get; } = new List<IBox>();
      public List<IBox> SlideshowBoxes { get; } = new List<IBox>();
      public List<IBox> NamedDestinationBoxes { get; } = new List<IBox>();
      public List<IBox> DropDownBoxes { get; } = new List<IBox>();
      public List<IBox> TogglerBoxes { get; } = new List<IBox>();
      public List<IBox> ScriptBoxes { get; } = new List<IBox>();
      public List<IBox> MultiChoiceBoxes { get; } = new List<IBox>();
      public List<IBox> TableBoxes { get; } = new List<IBox>();
      public Dictionary<XmlNode, string> MapToNameDictionary { get; } = new Dictionary<XmlNode, string>();
      public Dictionary<string, XmlNode> NameToMapDictionary { get; } = new Dictionary<string, XmlNode>();
      public Dictionary<string, BookmarkInfo> SharedBookmarkInfoMap { get; set; }

      public object VariableSource { get; set; }
      public object Owner { get; set; }
      public bool AutoReleaseFlows { get; set; }
      public BoxLayout NextLayout { get; set; }
      public bool ForceNewStylesheet { get; set; }
      public bool FullLayout { get; set; }
      public bool ReportPageProgress { get; set; }
      public int BasePageOffset { get; set; }

      /// <summary>Lays the document out again: one box per element, pages broken at forced page breaks.</summary>
      public void Layout(int width, int height) {
         foreach (var list in new[] { ProxyBoxes, AutoNumberedBoxes, HyperlinkMarkerBoxes, CrossReferenceMarkerBoxes, ExpandingBoxes, PopupBoxes, MediaBoxes,
            AlinkBoxes, KlinkBoxes, ShortcutBoxes, RelatedTopicBoxes, SlideshowBoxes, NamedDestinationBoxes, DropDownBoxes, TogglerBoxes, ScriptBoxes, MultiChoiceBoxes, TableBoxes })
            list.Clear();
         Boxes.Clear();
         Pages.Clear();
         MapToNameDictionary.Clear();
         NameToMapDictionary.Clear();
         BodyBox = null;
         mBreakPending = false;
         Stylesheet.Recompute();
         Pages.Add(new PageXmlPageObject { PageIndex = 0 });
         if (BoxDocument.XmlDocument.DocumentElement != null)
            AddBox(BoxDocument.XmlDocument.DocumentElement, null);
         foreach (var page in Pages)
            page.PageNumber = mFirstPageNumber + page.PageIndex;
         var numberer = new AutoNumberer(FeaderDocumentFormatter.ChapterCounterManager);
         foreach (var box in AutoNumberedBoxes) {
            var style = box.GetStyle();
            XmlKit.XmlNodeWrapper.SetAttribute(box.SourceElement, "TorbeTra:autonum", numberer.Next(style.LookupString("mc-auto-number-format"), style.LookupString("mc-auto-number-class")));
         }
      }

      void AddBox(XmlElement element, Box parent) {
         var box = element.Name == "table" ? new TableOuterBox(this, element, parent, Boxes.Count) : new Box(this, element, parent, Boxes.Count);
         var style = box.GetStyle();
         if ((mBreakPending || IsBreak(style.LookupString("page-break-before"))) && Boxes.Any(b => b.PageIndex == Pages.Count - 1 && HasContent(b)))
            Pages.Add(new PageXmlPageObject { PageIndex = Pages.Count });
         mBreakPending = false;
         box.PageIndex = Pages.Count - 1;
         box.LineIndex = Boxes.Count(b => b.PageIndex == box.PageIndex);
         Boxes.Add(box);
         parent?.mChildren.Add(box);
         Classify(box, element, style);
         foreach (var child in element.ChildNodes.OfType<XmlElement>().ToList())
            AddBox(child, box);
         mBreakPending |= IsBreak(style.LookupString("page-break-after"));
      }

      // A page break starts a new page only once the current page holds something.
      bool mBreakPending;

      static bool HasContent(Box box) {
         return box.SourceElement.ChildNodes.OfType<XmlText>().Any(t => t.Value.Trim().Length > 0) || smMediaTags.Contains(box.SourceName) || box.SourceName == "mergedPdf";
      }

      static bool IsBreak(string value) => value == "always" || value == "page" || value == "left" || value == "right";

      void Classify(Box box, XmlElement element, CssComputedStyle style) {
         var name = element.Name;
         if (name == "body")
            BodyBox = box;
         var proxy = style.LookupString("mc-proxy");
         if (!string.IsNullOrEmpty(proxy) && proxy != "none")
            ProxyBoxes.Add(box);
         if (style.LookupString("mc-auto-number-format") != null)
            AutoNumberedBoxes.Add(box);
         // A cross-reference carries an href as a link does.
         if (name == "a" || name == "TorbeTra:xref")
            HyperlinkMarkerBoxes.Add(box);
         if (name == "a" && element.HasAttribute("name"))
            NamedDestinationBoxes.Add(box);
         if (name == "map" && element.HasAttribute("name") && !NameToMapDictionary.ContainsKey(element.GetAttribute("name"))) {
            NameToMapDictionary[element.GetAttribute("name")] = element;
            MapToNameDictionary[element] = element.GetAttribute("name");
         }
         if (smMediaTags.Contains(name))
            MediaBoxes.Add(box);
         if (name == "table")
            TableBoxes.Add(box);
         if (name == "script")
            ScriptBoxes.Add(box);
         var lists = new Dictionary<string, List<IBox>> {
            { "TorbeTra:xref", CrossReferenceMarkerBoxes }, { "TorbeTra:expanding", ExpandingBoxes }, { "TorbeTra:popup", PopupBoxes },
            { "TorbeTra:conceptLink", AlinkBoxes }, { "TorbeTra:keywordLink", KlinkBoxes }, { "TorbeTra:shortcut", ShortcutBoxes },
            { "TorbeTra:relatedTopics", RelatedTopicBoxes }, { "TorbeTra:slideshow", SlideshowBoxes }, { "TorbeTra:dropDown", DropDownBoxes },
            { "TorbeTra:toggler", TogglerBoxes }, { "TorbeTra:multipleChoice", MultiChoiceBoxes }
         };
         List<IBox> kind;
         if (lists.TryGetValue(name, out kind))
            kind.Add(box);
      }

      /// <summary>The number of footnotes of the given type ("endnote", "footnote") under root.</summary>
      public int ComputeFootnoteIndex(object unused, XmlNode root, string type) {
         return root.SelectNodes(".//*[name()='TorbeTra:footnote']").Cast<XmlElement>().Count(f => (f.GetAttribute("type") == "" ? "footnote" : f.GetAttribute("type")) == type);
      }

      public void ReleaseStyles() {
         Stylesheet.ReleaseStylesForDocument(BoxDocument.XmlDocument);
      }

      public void InvalidateFullLayout() {
         Stylesheet.Recompute();
      }

      public void CacheXRefTargets() {
         mXrefTargets.Clear();
         foreach (var box in Boxes) {
            var name = box.GetSourceString("TorbeTra:xrefTargetName", null) ?? (box.SourceElement.Name == "a" ? box.GetSourceString("name", null) : null);
            if (!string.IsNullOrEmpty(name) && !mXrefTargets.ContainsKey(name))
               mXrefTargets[name] = box;
         }
      }

      public IBox LookupXRefTargetName(string name) {
         IBox box;
         return name != null && mXrefTargets.TryGetValue(name, out box) ? box : null;
      }

      public string ProcessLanguageSkinFormat(string format, IBox box) => format;

      // The number of the first page, which a later layout keeps.
      int mFirstPageNumber = 1;

      /// <summary>Numbers the pages on from the previous layout's last page, or from 1 (plus offset) where the chapter resets its numbering.</summary>
      public void FormatPageNumbers(PageXmlPageObject prevPage, int offset) {
         var reset = Stylesheet.GetStyle(BoxDocument.RootNode).LookupString("mc-page-number-reset") == "reset";
         mFirstPageNumber = prevPage == null || reset ? offset + 1 : prevPage.PageNumber + 1;
         for (int i = 0; i < Pages.Count; i++)
            Pages[i].PageNumber = mFirstPageNumber + i;
      }

      /// <summary>The page number of the page that holds the box.</summary>
      internal int PageNumberOf(IBox box) => Pages[((Box)box).PageIndex].PageNumber;

      public void CompileVariables(bool final) {
      }

      public void InitFormatter(Formatter formatter, string format, IBox xrefBox, IBox targetBox) {
         formatter.Target = targetBox;
      }

      /// <summary>The XPS writer, from TELTATRO.XpsKit.dll in the application's folder.</summary>
      public IBoxLayoutSaver LoadXpsSaver() {
         return (IBoxLayoutSaver)Assembly.LoadFrom(new Url("app:TELTATRO.XpsKit.dll").ToFileSystemPath()).CreateInstance("TELTATRO.XpsKit.XpsSaver");
      }

      public IBoxLayoutSaver LoadEpubSaver() => new EpubSaver();
      public IBoxLayoutSaver LoadPptxSaver() => new PptxSaver();
      public IBoxLayoutPdfSaver LoadPdfSaver() => new PdfSaver();

      public void Dispose() {
         Boxes.Clear();
      }
   }
}
