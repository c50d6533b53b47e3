// Stand-in for the host's printed-output compiler framework: proxies, index, glossary and output styles.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit {
   public abstract partial class PrinterBasedTargetCompiler {
      /// <summary>The TOC as nested paragraphs, one "TOCn" paragraph per entry of level n, each linking its entry.</summary>
      protected XmlNode GenerateTocHtml(IBox box, CatapultTocFile toc) {
         var div = new XmlNodeCreator("div");
         div.SetAttribute("class", "TOC");
         foreach (XmlElement entry in toc.Document.SelectNodes("//TocEntry")) {
            var p = XmlNodeWrapper.AddChild(div.Node, "p");
            XmlNodeWrapper.SetAttribute(p, "class", "TOC" + XmlNodeWrapper.GetAttributeInt(entry, "Level", 1));
            var a = XmlNodeWrapper.AddChild(p, "a");
            XmlNodeWrapper.SetAttribute(a, "href", entry.GetAttribute("Link"));
            var autoNumber = entry.GetAttribute("AutoNumber");
            a.InnerText = (autoNumber.Length > 0 ? autoNumber + " " : "") + entry.GetAttribute("Title");
         }
         return div.Node;
      }

      /// <summary>A proxy stays unless its TorbeTra:conditions name one of the target's ExcludeConditions.</summary>
      protected bool IncludeProxyInOutput(IBox box) {
         var excluded = (Target.LookupAttribute("ExcludeConditions") ?? "").Split(';').Select(c => c.Trim()).Where(c => c.Length > 0);
         var conditions = (XmlNodeWrapper.GetAttributeString(box.SourceElement, "TorbeTra:conditions") ?? "").Split(';').Select(c => c.Trim());
         return !conditions.Intersect(excluded).Any();
      }

      /// <summary>Keeps the endnotes of the layout, in order.</summary>
      protected void CollectEndnotes(BoxLayout layout, bool all) {
         foreach (XmlElement note in layout.BoxDocument.XmlDocument.SelectNodes("//*[name()='TorbeTra:footnote']"))
            if (all || note.GetAttribute("type") == "endnote")
               Endnotes.Add(note);
      }

      readonly Dictionary<IUrl, XmlNode> mListOfData = new Dictionary<IUrl, XmlNode>();

      /// <summary>Keeps the chapter's content for the list-of proxies.</summary>
      protected void CacheListOfData(XmlNode root, IUrl url) {
         mListOfData[url] = root;
      }

      /// <summary>The index is collected by AddIndexEntry as it goes, so nothing is left to gather here.</summary>
      protected void GenerateOutputIndex() {
      }

      // The link to a box: its chapter and the bookmark at the box.
      Url LinkTo(IBox box) {
         int counter = 0;
         var url = box.Layout.BoxDocument.SourceUrl.ToUrl();
         url.PlainFragment = AquireBookmarkName(box.SourceElement, "Index", ref counter);
         return url;
      }

      /// <summary>An index entry: the box's "term" attribute, else its text, linked to the box.</summary>
      protected void AddIndexEntry(IBox box) {
         var term = XmlNodeWrapper.GetAttributeString(box.SourceElement, "term") ?? XmlNodeWrapper.GetAttributeString(box.SourceElement, "data-kterm") ?? box.SourceElement.InnerText.Trim();
         foreach (var t in term.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            KeywordsFile.AddEntry(t, LinkTo(box));
      }

      protected void AddConceptEntry(IBox box) {
         var term = XmlNodeWrapper.GetAttributeString(box.SourceElement, "term") ?? XmlNodeWrapper.GetAttributeString(box.SourceElement, "data-aterm") ?? box.SourceElement.InnerText.Trim();
         foreach (var t in term.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            ConceptsFile.AquireEntry(t).AddLink(GetTopicTitle(CurrentSourceFile), LinkTo(box), null, null);
      }

      /// <summary>Puts the generated node in the proxy's place.</summary>
      int ReplaceProxy(IBox box, XmlNode node) {
         box.InvalidateLayout();
         TrackProxyInsert(box, node);
         XmlNodeWrapper.ReplaceWith(box.SourceElement, node.OuterXml);
         return 1;
      }

      // A paragraph of the given class in a generated div.
      static XmlNode Paragraph(XmlNode div, string className, string text = null) {
         var p = XmlNodeWrapper.AddChild(div, "p");
         XmlNodeWrapper.SetAttribute(p, "class", className);
         if (text != null)
            p.InnerText = text;
         return p;
      }

      // A link to url whose text is the page number of its target, which the cross-reference pass fills in, after a separator
      // that goes with the link when a page range takes its place.
      static void PageLink(XmlNode parent, IUrl url, string className, string separator = "") {
         var a = XmlNodeWrapper.AddChild(parent, "a", false, separator);
         XmlNodeWrapper.SetAttribute(a, "href", url);
         var xref = XmlNodeWrapper.AddChild(a, "TorbeTra:xref");
         XmlNodeWrapper.SetAttribute(xref, "class", className);
         XmlNodeWrapper.SetAttribute(xref, "style", "mc-format: {page}");
         XmlNodeWrapper.SetAttribute(xref, "TorbeTra:xrefTarget", url.ToUrl().PlainFragment);
      }

      /// <summary>The index: a heading per first letter, then each term with the page numbers of its places.</summary>
      protected int ProcessIndexProxy(IBox box) {
         var div = new XmlNodeCreator("div");
         div.SetAttribute("class", "Index");
         string heading = null;
         foreach (var entry in KeywordsFile.Entries) {
            var letter = GetIndexHeading(entry.Key[0]).ToUpperInvariant();
            if (letter != heading)
               Paragraph(div.Node, "IndexHeading", heading = letter);
            var p = Paragraph(div.Node, "IndexEntry", entry.Key + " ");
            for (int i = 0; i < entry.Value.Count; i++)
               PageLink(p, entry.Value[i], "IndexPageNumber", i > 0 ? ", " : "");
         }
         return ReplaceProxy(box, div.Node);
      }

      /// <summary>The concepts: each concept term with links to the topics that hold it.</summary>
      protected int ProcessConceptsProxy(IBox box) {
         var div = new XmlNodeCreator("div");
         div.SetAttribute("class", "Concepts");
         foreach (var entry in ConceptsFile.Entries) {
            Paragraph(div.Node, "ConceptHeading", entry.Key);
            foreach (var link in entry.Value.Links) {
               var a = XmlNodeWrapper.AddChild(Paragraph(div.Node, "ConceptEntry"), "a", false, link.Key);
               XmlNodeWrapper.SetAttribute(a, "href", link.Value);
            }
         }
         return ReplaceProxy(box, div.Node);
      }

      /// <summary>A list of the book's elements that the proxy's "tag" attribute names ("img", "p.Figure", ".Question"), each
      /// with its text (an image's alt text) and the page it is on.</summary>
      protected int ProcessListOfProxy(IBox box) => ListOf(box, XmlNodeWrapper.GetAttributeString(box.SourceElement, "tag") ?? "img", "ListOf");

      /// <summary>The FAQ: the book's questions, the elements of class "Question", each with the page it is on.</summary>
      protected int ProcessFaqProxy(IBox box) => ListOf(box, ".Question", "Faq");

      int ListOf(IBox box, string tag, string className) {
         var parts = tag.Split('.');
         var div = new XmlNodeCreator("div");
         div.SetAttribute("class", className);
         foreach (var chapter in mListOfData) {
            foreach (XmlElement e in chapter.Value.SelectNodes("//*").Cast<XmlElement>().ToList()) {
               if ((parts[0].Length > 0 && e.Name != parts[0]) || (parts.Length > 1 && !e.GetAttribute("class").Split(' ').Contains(parts[1])))
                  continue;
               int counter = 0;
               var url = chapter.Key.ToUrl();
               url.PlainFragment = AquireBookmarkName(e, "ListOf", ref counter);
               var p = Paragraph(div.Node, className + "Entry", (e.Name == "img" ? e.GetAttribute("alt") : e.InnerText.Trim()) + " ");
               PageLink(p, url, className + "PageNumber");
            }
         }
         return ReplaceProxy(box, div.Node);
      }

      /// <summary>The endnotes of the book, numbered in order.</summary>
      protected int ProcessEndnotesProxy(IBox box) {
         var div = new XmlNodeCreator("div");
         div.SetAttribute("class", "Endnotes");
         var notes = Endnotes.OfType<XmlElement>().Where(n => n.GetAttribute("type") == "endnote").ToList();
         for (int i = 0; i < notes.Count; i++)
            Paragraph(div.Node, "Endnote", (i + 1) + ". " + notes[i].InnerText.Trim());
         return ReplaceProxy(box, div.Node);
      }

      protected int ProcessGlossaryProxy(IBox box) => ReplaceProxy(box, GenerateGlossary(box));

      // A TOC entry, at the end of the TOC, for a generated topic of the host's resources.
      XmlNode GeneratedTopicEntry(CatapultTocFile toc, string topic, string flag) {
         var link = new Url("resources:PrinterBasedTargetCompiler/" + topic);
         var entry = toc.Document.CreateElement("TocEntry");
         XmlNodeWrapper.SetAttribute(entry, "Link", link);
         XmlNodeWrapper.SetAttribute(entry, "BreakType", "chapter");
         XmlNodeWrapper.SetAttribute(entry, flag, true);
         toc.XmlRoot.AppendChild(entry);
         AddNodeToFilePathMap(UrlToTocNodeMap, mFiles[link], entry);
         return entry;
      }

      protected XmlNode GenerateGlossaryProxy(CatapultTocFile toc) => GeneratedTopicEntry(toc, "GeneratedGlossary.htm", "TorbeTra:generatedGlossary");
      protected XmlNode GenerateIndexProxy(CatapultTocFile toc) => GeneratedTopicEntry(toc, "GeneratedIndex.htm", "TorbeTra:generatedIndex");

      /// <summary>The heading a term files under: its first letter, or "#" for a digit or sign.</summary>
      protected string GetIndexHeading(char c) => char.IsLetter(c) ? c.ToString() : "#";

      protected void GenerateGlossaryHeaderHtml(IBox proxy, string group, XmlNode div) {
         var heading = XmlNodeWrapper.AddChild(div, proxy.Layout.EditorBehavior.divTag, false, group);
         XmlNodeWrapper.SetAttribute(heading, "class", "GlossaryPageHeading");
      }

      /// <summary>The topic's related topics, by relationship class, from the project's relationship tables: the other links
      /// of each row that links the topic.</summary>
      protected void CollectRelationships(IUrl topic, Dictionary<string, UrlList> rellinks) {
         foreach (var table in Project.RelationshipTableUrls) {
            var doc = new XmlDocument();
            XmlDocumentWrapper.Load(doc, table);
            foreach (XmlNode row in doc.SelectNodes("//Row")) {
               var links = row.SelectNodes("Link").Cast<XmlElement>().Select(l => new { cls = l.GetAttribute("Class"), url = Project.ResolveLocalLink(l.GetAttribute("Href")) }).ToList();
               if (!links.Any(l => l.url.Equals(topic.ToNoBookmark())))
                  continue;
               foreach (var link in links.Where(l => !l.url.Equals(topic.ToNoBookmark()))) {
                  UrlList list;
                  if (!rellinks.TryGetValue(link.cls, out list))
                     rellinks[link.cls] = list = new UrlList();
                  list.AddUnique(link.url);
               }
            }
         }
      }

      // The runtime stylesheet's rule for the selector, made when missing.
      CssRulesetItem OutputRule(string selector) {
         if (TorbeTraStylesheet == null)
            AddTorbeTraCssRuntimeToSourceFile(CurrentSourceFile as CatapultTopicFile);
         var item = new CssSelectorItem(selector);
         return TorbeTraStylesheet.FindRule(item, false) ?? TorbeTraStylesheet.AddRule(item);
      }

      /// <summary>Table styles for generated lists: the table fills the width, the text cell carries the item's styles, the page
      /// number sits to the right.</summary>
      protected void GenerateOutputTableStyles(IBox proxy, CssInheritedStyle style, string tableClass, string mainTextClass, string autoTextClass, string pageTextClass, string xrefTag) {
         OutputRule("table." + tableClass).Set("width", "100%");
         var main = OutputRule("." + mainTextClass);
         foreach (var declaration in style.Style.Declared.Where(d => !d.Key.StartsWith("mc-") && !d.Key.StartsWith("margin") && d.Key != "display"))
            main.Set(declaration.Key, declaration.Value);
         OutputRule("." + pageTextClass).Set("text-align", "right");
         OutputRule("." + autoTextClass).Set("padding-right", "0.5em");
      }

      /// <summary>A class that clears margins, padding and borders, so generated cells do not inherit the body's.</summary>
      protected void AssureResetStyle(string tag, string className) {
         var rule = OutputRule(tag + "." + className);
         rule.Set("margin", "0");
         rule.Set("padding", "0");
         rule.Set("border", "none");
      }

      /// <summary>A property of the style, without the quotes of a CSS string; for mc-label, the style's element class when unset.</summary>
      protected string GetLanguageSkinStyleProperty(CssInheritedStyle style, string property) {
         var value = style.Style.LookupString(property)?.Trim().Trim('"', '\'');
         return value ?? (property == "mc-label" ? XmlNodeWrapper.GetAttributeString(style.Style.Element, "class") : null);
      }

      /// <summary>Copies the user rule for the tag and class into the runtime stylesheet's rule for the class.</summary>
      protected void CopySourceCssRuleToOutput(BoxLayout layout, string tag, string className) {
         var source = layout.Stylesheet.FindUserRule(layout.Stylesheet.Medium, new CssSelectorItem(CssSimpleSelectorItem.ToXmlToCssLongName(tag) + "." + className));
         var rule = OutputRule("." + className);
         foreach (var declaration in source?.Declarations ?? Enumerable.Empty<CssGenericDeclarationItem>())
            rule.Set(declaration.Name, declaration.Value);
      }
      /// <summary>The glossary entry for the term, from the project's glossaries merged, or null.</summary>
      protected XmlNode LookupGlossaryEntry(string term, string glossDatabase) {
         XmlNode entry;
         return term != null && MergedGlossaryFile.Term2EntryMap.TryGetValue(term.Trim(), out entry) ? entry : null;
      }

      /// <summary>Gives the output element a class (its own, else the box's, else the box's element name) and a runtime
      /// stylesheet rule for it that carries the box's styles.</summary>
      protected void AddOutputCssRule(IBox box, XmlNode node) {
         if (TorbeTraStylesheet == null)
            AddTorbeTraCssRuntimeToSourceFile(CurrentSourceFile as CatapultTopicFile);
         var classes = XmlNodeWrapper.GetAttributeString(node, "class") ?? XmlNodeWrapper.GetAttributeString(box.SourceElement, "class") ?? box.SourceElement.LocalName;
         XmlNodeWrapper.SetAttribute(node, "class", classes);
         var selector = new CssSelectorItem(node.Name, classes.Split(' ')[0]);
         var rule = TorbeTraStylesheet.FindRule(selector, false) ?? TorbeTraStylesheet.AddRule(selector);
         foreach (var declaration in box.GetStyle().Declared.Where(d => d.Key != "display" && !d.Key.StartsWith("mc-")))
            rule.Set(declaration.Key, declaration.Value);
      }
      /// <summary>Copies the user rule for srcTag.srcClass into the runtime stylesheet's rule for destTag.destClass; returns destClass.</summary>
      protected string AddOutputCssRule(BoxLayout layout, string srcTag, string srcClass, string destTag, string destClass) {
         var source = layout.Stylesheet.FindUserRule(layout.Stylesheet.Medium, new CssSelectorItem(CssSimpleSelectorItem.ToXmlToCssLongName(srcTag) + "." + srcClass));
         var rule = OutputRule(destTag + "." + destClass);
         foreach (var declaration in source?.Declarations ?? Enumerable.Empty<CssGenericDeclarationItem>())
            rule.Set(declaration.Name, declaration.Value);
         return destClass;
      }

      /// <summary>Gives the node a class (its own, else the style's element's) and a runtime rule with the style's properties.</summary>
      protected void AddOutputCssRule(CssInheritedStyle style, XmlNode node) {
         var classes = XmlNodeWrapper.GetAttributeString(node, "class") ?? XmlNodeWrapper.GetAttributeString(style.Style.Element, "class") ?? style.Style.Element.LocalName;
         XmlNodeWrapper.SetAttribute(node, "class", classes);
         var rule = OutputRule(node.Name + "." + classes.Split(' ')[0]);
         foreach (var declaration in style.Style.Declared.Where(d => d.Key != "display" && !d.Key.StartsWith("mc-")))
            rule.Set(declaration.Key, declaration.Value);
      }
      /// <summary>Copies the declarations of the user rule for sourceSelector into the runtime stylesheet's rule for destSelector,
      /// marked !important when asked. Nothing is written when the user styles have no such rule.</summary>
      protected void ExportUserStyle(CssComputedStylesheet stylesheet, string sourceSelector, string destSelector, bool important) {
         var source = stylesheet.FindUserRule(stylesheet.Medium, new CssSelectorItem(sourceSelector));
         if (source == null || !source.Declarations.Any())
            return;
         var selector = new CssSelectorItem(destSelector);
         var rule = TorbeTraStylesheet.FindRule(selector, false) ?? TorbeTraStylesheet.AddRule(selector);
         foreach (var declaration in source.Declarations)
            rule.Set(declaration.Name, important && !declaration.Value.Contains("!important") ? declaration.Value + " !important" : declaration.Value);
      }

      /// <summary>Copies the styles the box's rules and style attribute set into the runtime stylesheet's rule for the element's tag
      /// and the box's class (else the box's element name).</summary>
      protected void ExportUserStyle(IBox box, XmlNode element) {
         var declared = box.GetStyle().Declared.Where(d => d.Key != "display" && !d.Key.StartsWith("mc-")).ToList();
         if (declared.Count == 0)
            return;
         var className = (XmlNodeWrapper.GetAttributeString(box.SourceElement, "class") ?? box.SourceElement.LocalName).Split(' ')[0];
         var selector = new CssSelectorItem(element.Name, className);
         var rule = TorbeTraStylesheet.FindRule(selector, false) ?? TorbeTraStylesheet.AddRule(selector);
         foreach (var declaration in declared)
            rule.Set(declaration.Key, declaration.Value);
      }

      /// <summary>Warns that a help control has no printed form.</summary>
      protected void LogHelpControlWarning(IBox box, string controlName) {
         LogWarning(new LogEntry {
            ErrorID = 40040, Subsystem = SharedStrings.Compiler, Target = Target.Name, File = CurrentSourceFile?.SourceUrl?.ToFileSystemPath(),
            Message = string.Format("The {0} help control is not supported in this output.", controlName)
         });
      }
      /// <summary>Replaces a concept marker by an anchor per term ("aanchorN", with data-aterm), which concept links and the
      /// concept index find.</summary>
      protected void ProcessConcept(CatapultTopicFile file, XmlNode conceptNode) {
         var terms = (XmlNodeWrapper.GetAttributeString(conceptNode, "term") ?? conceptNode.InnerText).Split(';').Select(t => t.Trim()).Where(t => t.Length > 0);
         foreach (var term in terms) {
            var anchor = XmlDocumentWrapper.CreateElement(file.Document, "a");
            XmlNodeWrapper.SetAttribute(anchor, "data-aterm", term);
            XmlNodeWrapper.SetAttribute(anchor, "name", "aanchor" + NextAnchor++);
            conceptNode.ParentNode.InsertBefore(anchor, conceptNode);
         }
         XmlNodeWrapper.RemoveNode(conceptNode);
      }
      /// <summary>Replaces a text popup by its head followed by its body in parentheses.</summary>
      protected void ExpandTextPopupInline(IBox box) {
         var head = FindChildBox(box, CssDisplayType.MCPopupHead)?.SourceElement.InnerXml ?? "";
         var body = FindChildBox(box, CssDisplayType.MCPopupBody)?.SourceElement.InnerXml;
         XmlNodeWrapper.ReplaceWith(box.SourceElement, body == null ? head : head + " (" + body + ")");
      }
      /// <summary>The document properties of the output: the target's Title (else its name), Author, Subject and the language.</summary>
      protected object CompileTargetMeta(bool all) {
         return new Dictionary<string, string> {
            { "Title", Target.LookupAttribute("Title") ?? Target.Name }, { "Author", Target.LookupAttribute("Author") ?? "" },
            { "Subject", Target.LookupAttribute("Subject") ?? "" }, { "Language", GetComputedLanguage() }
         };
      }
      /// <summary>Runs the converter program that mobiPath names ("app:NAME" for one in the application's folder) on the EPUB;
      /// the converter writes the .mobi beside it. A converter that fails is logged as an error.</summary>
      protected void GenerateMobiFile(string mobiPath, string epubPath) {
         var program = Url.HasAppReferenceScheme(mobiPath) ? new Url(mobiPath).ToFileSystemPath() : mobiPath;
         var run = new ProcessStartInfo("/bin/sh", string.Format("\"{0}\" \"{1}\"", program, epubPath)) { UseShellExecute = false, RedirectStandardError = true };
         using (var process = Process.Start(run)) {
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
               LogError(new LogEntry { ErrorID = 130012, Message = "MOBI generation failed: " + errors.Trim(), File = epubPath, Target = Target.Name });
         }
      }
   }
}
