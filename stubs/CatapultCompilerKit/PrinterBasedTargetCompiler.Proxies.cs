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

      protected bool IncludeProxyInOutput(IBox box) => true;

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

      protected int ProcessIndexProxy(IBox box) => throw new NotImplementedException();
      protected int ProcessConceptsProxy(IBox box) => throw new NotImplementedException();
      protected int ProcessListOfProxy(IBox box) => throw new NotImplementedException();
      protected int ProcessEndnotesProxy(IBox box) => throw new NotImplementedException();
      protected int ProcessGlossaryProxy(IBox box) => throw new NotImplementedException();
      protected int ProcessFaqProxy(IBox box) => throw new NotImplementedException();
      protected XmlNode GenerateGlossaryProxy(CatapultTocFile toc) => throw new NotImplementedException();
      protected XmlNode GenerateIndexProxy(CatapultTocFile toc) => throw new NotImplementedException();
      protected string GetIndexHeading(char c) => throw new NotImplementedException();
      protected void GenerateGlossaryHeaderHtml(IBox proxy, string group, XmlNode div) => throw new NotImplementedException();
      protected void CollectRelationships(IUrl topic, Dictionary<string, UrlList> rellinks) => throw new NotImplementedException();
      protected void GenerateOutputTableStyles(IBox proxy, CssInheritedStyle style, string tableClass, string mainTextClass, string autoTextClass, string pageTextClass, string xrefTag) => throw new NotImplementedException();
      protected void AssureResetStyle(string tag, string className) => throw new NotImplementedException();
      protected string GetLanguageSkinStyleProperty(CssInheritedStyle style, string property) => throw new NotImplementedException();
      protected void CopySourceCssRuleToOutput(BoxLayout layout, string tag, string className) => throw new NotImplementedException();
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
      protected string AddOutputCssRule(BoxLayout layout, string srcTag, string srcClass, string destTag, string destClass) => throw new NotImplementedException();
      protected void AddOutputCssRule(CssInheritedStyle style, XmlNode node) => throw new NotImplementedException();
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
