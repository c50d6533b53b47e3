// Stand-in for the host's printed-output compiler framework: the compile sequence that calls the members
// BlazeTargetCompiler overrides, the folders and state it keeps, and the helpers BlazeTargetCompiler calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Xsl;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit {
   public abstract partial class PrinterBasedTargetCompiler : TargetCompiler {
      /// <summary>The XSLT namespace under which transforms reach the compiler's public methods.</summary>
      public const string ExtensionNamespace = "urn:teltatro:compiler";

      readonly UrlList mOutputUrls = new UrlList();
      int mBookmarkCounter;

      protected PrinterBasedTargetCompiler(CatapultTargetFile file) {
         Target = file;
         Project = file.Project;
      }

      protected CatapultTargetFile Target { get; }
      protected CatapultProject Project { get; }
      protected bool InPreviewMode { get; set; }
      protected IUrl OutputFinalFolder { get; private set; }
      protected IUrl OutputFile { get; set; }
      protected IUrl OutputFolder { get; set; }
      protected IUrl OutputContentFolder { get; set; }
      protected IUrl OutputSkinSupportFolder { get; set; }
      protected IUrl TempFolder { get; private set; }
      protected Dictionary<string, IUrl> GeneratedMultilingualTargets { get; set; }
      protected CatapultKeywordsFile KeywordsFile { get; } = new CatapultKeywordsFile();
      protected CatapultConceptsFile ConceptsFile { get; } = new CatapultConceptsFile();
      protected IEnumerable<IUrl> OutputUrls => OutputFile == null ? mOutputUrls : mOutputUrls.Concat(new[] { OutputFile });
      protected FileMap mFiles = new FileMap();
      protected Dictionary<FilePath, List<XmlNode>> UrlToTocNodeMap { get; } = new Dictionary<FilePath, List<XmlNode>>();
      protected bool mTableStylesToRTL;
      protected object ResourcesManager => null;
      protected string Medium => "print";
      protected CssStylesheetsCache StylesheetsCache { get; } = new CssStylesheetsCache();
      protected DocumentFormatter DocumentFormatter { get; private set; }
      protected object SnippetCache => null;
      protected bool IsRTL => string.Equals(Target.LookupAttribute("Direction"), "rtl", StringComparison.OrdinalIgnoreCase);
      protected List<object> Endnotes { get; } = new List<object>();
      protected Stack<CatapultFile> CurrentSourceFileStack { get; } = new Stack<CatapultFile>();
      protected CatapultTopicFile CurrentOutputTopicBeingResolved { get; set; }
      protected CssStylesheet TorbeTraStylesheet { get; set; }
      protected bool SaveXmlWithBom => false;
      protected List<XmlNode> ProcessedTocNodes { get; } = new List<XmlNode>();
      protected bool GenerateXps => Target.IsXps;
      protected bool GeneratePdf => Target.IsPdf;
      protected bool GeneratePptx => Target.IsMsPowerPoint;
      protected bool GenerateEpub => Target.IsEpub;
      protected int mCurrentTocDepth = -1;
      protected Stack<XmlNode> mHeadingsToInject = new Stack<XmlNode>();
      protected int NextAnchor { get; set; }
      /// <summary>Topics larger than this many bytes are skipped (the "BigFileThreshold" target setting, 50 MB by default).</summary>
      protected long BigFileThreshold => Value.GetIntValue(Target.LookupAttribute("BigFileThreshold"), 50 * 1024 * 1024);
      protected bool IsCloudBuild => false;
      protected CatapultTocFile FullTocFile { get; private set; }
      protected CatapultFile CurrentSourceFile => CurrentSourceFileStack.Count > 0 ? CurrentSourceFileStack.Peek() : null;
      protected CatapultFile CurrentTopicSourceFile => CurrentSourceFile;
      protected TargetCompiler MultilingualParentCompiler { get; set; }
      protected int GlobalPageCount { get; set; }
      protected int MultilingualPageOffset { get; set; }
      protected string ExpandingTextConversion => Target.ExpandingTextConversion;
      protected string PopupConversion => Target.PopupConversion;
      protected IUrl OriginalTopicUrl { get; set; }
      protected UrlList TocLinks { get; } = new UrlList();
      protected UrlList TopicsWithTocProxies { get; } = new UrlList();
      protected UrlList TopicsWithGlossaryProxies { get; } = new UrlList();
      protected UrlList TopicsWithIndexProxies { get; } = new UrlList();
      protected CatapultGlossaryFile MergedGlossaryFile { get; private set; }
      protected bool HasIndexEntries { get; private set; }
      protected Collator _collator;

      /// <summary>The finished output, after a successful compile (the folder of the language outputs, for a multilingual build
      /// that writes no combined output).</summary>
      public IUrl Output { get; private set; }

      public abstract string DefaultOutputExtension { get; }

      /// <summary>Builds the target, once per language when it names several (its Languages setting).</summary>
      public override async Task<bool> CompileAsync() {
         try {
            if (Target.Languages.Count > 1)
               return await CompileMultilingualAsync();
            await CompileCoreAsync();
            return true;
         } catch (TargetCompilerException e) {
            LogError(e.Entry);
            return false;
         } catch (Exception e) when (!(e is OperationCanceledException)) {
            LogError(new LogEntry { Message = e.Message, Target = Target.Name });
            return false;
         }
      }

      /// <summary>One build of the target, each step once, in order.</summary>
      protected Task CompileCoreAsync() {
         try {
            Init();
            StartupChecks();
            ProcessAllContent();
            GenerateFinalOutputToc(FullTocFile);
            GenerateFinalOutputIndex();
            GenerateFinalOutputConcepts();
            Output = GenerateFinalTarget1();
            SaveOutputFiles(new CatapultTargetOutputFile());
            AfterOutputSaved();
         } finally {
            Cleanup();
         }
         return Task.FromResult(0);
      }

      // In a language build of a multilingual build: its language, and its output folder, named after the language.
      string mLanguage;
      IUrl mLanguageFolder;

      /// <summary>Builds the target once per language, each by a compiler of this type with its output in a folder named after the
      /// language and its page numbers going on from the language before; then cleans the target's output folder.</summary>
      protected virtual async Task<bool> CompileMultilingualAsync() {
         GeneratedMultilingualTargets = new Dictionary<string, IUrl>();
         int pageOffset = 0;
         foreach (var language in Target.Languages) {
            var child = (PrinterBasedTargetCompiler)Activator.CreateInstance(GetType(), Target);
            child.MultilingualParentCompiler = this;
            child.mLanguage = language;
            child.mLanguageFolder = Target.OutputFolder.AddFolder(language);
            child.MultilingualPageOffset = pageOffset;
            child.Logged += Write;
            LogLine("Building language {0}...", language);
            await child.CompileCoreAsync();
            GeneratedMultilingualTargets[language] = child.Output;
            pageOffset += child.GlobalPageCount;
         }
         Output = OutputFinalFolder = Target.OutputFolder;
         Cleanup();
         return true;
      }

      protected virtual void Init() {
         OutputFinalFolder = mLanguageFolder ?? Target.OutputFolder;
         OutputFolder = OutputFinalFolder;
         OutputContentFolder = OutputFolder;
         FileSystem.Shared.CreateDirectory(OutputFinalFolder);
         TempFolder = Url.GenerateTemporaryDirectory(new Url(Path.GetTempPath()), "TorbeTraBuild");
         DocumentFormatter = new DocumentFormatter(StylesheetsCache);
         _collator = new Collator(GetComputedLanguage());
         MergedGlossaryFile = new CatapultGlossaryFile(Project);
         foreach (var url in Project.GlossaryUrls) {
            var glossary = new CatapultGlossaryFile(Project);
            glossary.Load(url);
            MergedGlossaryFile.Merge(glossary);
         }
         FullTocFile = LoadMasterToc();
      }

      protected virtual CatapultTocFile LoadMasterToc() {
         var toc = new CatapultTocFile(Project);
         var url = Target.LookupAttribute("PrimaryToc") != null ? Project.ResolveLocalLink(Target.LookupAttribute("PrimaryToc")) : Project.PrimaryTocUrl;
         if (url != null && url.DoesFileExist())
            toc.Load(url);
         else
            toc.SourceUrl = url ?? Project.BaseUrl.AddFile("Project/TOCs/Main.fltoc");
         return toc;
      }

      protected virtual void StartupChecks() {
      }

      protected abstract void ProcessAllContent();
      protected abstract void GenerateFinalOutputToc(CatapultTocFile file);
      protected abstract void GenerateFinalOutputIndex();
      protected abstract void GenerateFinalOutputConcepts();
      protected abstract IUrl GenerateFinalTarget1();
      protected abstract void SaveOutputFiles(CatapultTargetOutputFile output);

      protected virtual void AfterOutputSaved() {
      }

      protected virtual void Cleanup() {
         FileSystem.Shared.TryDeleteFolder(TempFolder);
      }

      protected string GetComputedLanguage() => mLanguage ?? Target.LookupAttribute("Language") ?? Project.Language;

      /// <summary>No language skins ship, so every property takes its default.</summary>
      protected string GetLanguageSkinProperty(string language, string path, string defaultValue) => defaultValue;

      /// <summary>No variable sets ship, so text is returned as it is.</summary>
      protected string ProcessVariableText(string text, CatapultTargetFile target, object unused3, object unused4) => text;

      protected bool IncludeInBuild(IUrl url) => !mFiles[url].IsExcluded;

      /// <summary>Records the TOC's links: each resolved link, and the TOC entries that name it.</summary>
      protected void FillTocLinkMap() {
         foreach (XmlNode entry in FullTocFile.Document.SelectNodes("//TocEntry[@Link]")) {
            var url = Project.ResolveLocalLink(XmlNodeWrapper.GetAttributeString(entry, "Link"));
            TocLinks.AddUnique(url);
            AddNodeToFilePathMap(UrlToTocNodeMap, mFiles[url], entry);
         }
      }

      protected void AddNodeToFilePathMap(Dictionary<FilePath, List<XmlNode>> map, FilePath key, XmlNode node) {
         List<XmlNode> nodes;
         if (!map.TryGetValue(key, out nodes))
            map[key] = nodes = new List<XmlNode>();
         nodes.Add(node);
      }

      /// <summary>A copy of the TOC to build from; no conditions are defined, so every entry stays.</summary>
      protected CatapultTocFile ApplyConditions(CatapultTocFile toc) {
         var copy = new CatapultTocFile(Project) { SourceUrl = toc.SourceUrl };
         copy.Document.LoadXml(toc.Document.OuterXml);
         return copy;
      }

      /// <summary>Puts the headings of the books before it at the top of the topic, lays it out, then lets the compiler update it from its boxes.</summary>
      protected void ProcessTopic(CatapultTopicFile topic) {
         var body = topic.XmlRoot?.LookupDecendant("body");
         while (body != null && mHeadingsToInject.Count > 0)
            XmlNodeWrapper.InsertChildAt(body, 0, mHeadingsToInject.Pop());
         CurrentSourceFileStack.Push(topic);
         try {
            using (var comp = NewDocumentCompiler()) {
               comp.Layout(topic.Document, topic.SourceUrl);
               UpdateSourceFile1(comp);
            }
         } finally {
            CurrentSourceFileStack.Pop();
         }
      }

      BoxDocumentCompiler NewDocumentCompiler() {
         var comp = new BoxDocumentCompiler(Project) { ExecContext = ExecContext, StylesheetsCache = StylesheetsCache, DocumentFormatter = DocumentFormatter };
         comp.LayoutSettings.InitForPrint();
         comp.DefaultLanguage = GetComputedLanguage();
         return comp;
      }

      /// <summary>Hands each code snippet's parts to the compiler, and notes which proxies and index entries the topic holds.</summary>
      protected virtual int UpdateSourceFile1(BoxDocumentCompiler comp) {
         var url = CurrentSourceFile.SourceUrl;
         int count = 0;
         foreach (var box in comp.BoxLayout.Boxes.ToList()) {
            if (box.SourceName == "TorbeTra:codeSnippet")
               count += ReplaceCodeSnippet(box);
            else if (box.SourceName == "TorbeTra:codeSnippetBody")
               count += ReplaceCodeSnippetBody(box);
            else if (box.SourceName == "TorbeTra:codeSnippetCaption")
               count += ReplaceCodeSnippetCaption(box);
         }
         foreach (var proxy in comp.BoxLayout.ProxyBoxes) {
            var type = proxy.GetStyle().LookupString("mc-proxy");
            if (type == "toc")
               TopicsWithTocProxies.AddUnique(url);
            else if (type == "glossary")
               TopicsWithGlossaryProxies.AddUnique(url);
            else if (type == "index")
               TopicsWithIndexProxies.AddUnique(url);
         }
         if (comp.BoxLayout.Boxes.Any(b => b.UsedDisplayType == CssDisplayType.Index))
            HasIndexEntries = true;
         return count;
      }

      // The element a bookmark goes into: the node itself, or for a whole topic the first element of its body.
      static XmlNode BookmarkHolder(XmlNode node) {
         if (node.Name != "html" && node.Name != "body")
            return node;
         var body = node.Name == "body" ? node : node.LookupDecendant("body");
         return body?.ChildNodes.OfType<XmlElement>().FirstOrDefault() ?? body ?? node;
      }

      /// <summary>The named anchor that the node is or starts with (for an element that holds no content, the one just before it),
      /// made ("TorbeTra_PREFIX_N", unique in the build) when there is none.</summary>
      protected XmlNode AquireBookmark(XmlNode node, string unused2, string prefix, ref int counter, string unused5) {
         var holder = BookmarkHolder(node);
         bool empty = "img br hr col input area".Split(' ').Contains(holder.Name);
         var anchor = holder.Name == "a" && ((XmlElement)holder).HasAttribute("name") ? (XmlElement)holder : empty ? holder.PreviousSibling as XmlElement :
            holder.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "a" && e.HasAttribute("name"));
         if (anchor == null || anchor.Name != "a" || !anchor.HasAttribute("name")) {
            counter = ++mBookmarkCounter;
            anchor = empty ? (XmlElement)holder.ParentNode.InsertBefore(XmlDocumentWrapper.CreateElement(holder.OwnerDocument, "a"), holder) : (XmlElement)XmlNodeWrapper.AddChild(holder, "a", true);
            anchor.SetAttribute("name", string.Format("TorbeTra_{0}_{1}", prefix, counter));
         }
         return anchor;
      }

      /// <summary>The EPUB form: a bookmark made here carries the TOC level in its name ("TorbeTra_TOC2_N").</summary>
      protected XmlNode AquireBookmark(XmlNode node, string prefix, ref int counter, int level, int altLevel) => AquireBookmark(node, null, prefix + altLevel, ref counter, null);

      protected string AquireBookmarkName(XmlNode node, string prefix, ref int counter) => XmlNodeWrapper.GetAttributeString(AquireBookmark(node, null, prefix, ref counter, null), "name");

      /// <summary>The node's cross-reference target name, which is its bookmark's name unless it has one already.</summary>
      protected string AquireXRefTargetName(XmlNode node, string prefix, ref int counter) {
         var holder = BookmarkHolder(node);
         var name = XmlNodeWrapper.GetAttributeString(holder, "TorbeTra:xrefTargetName");
         if (name == null) {
            name = AquireBookmarkName(holder, prefix, ref counter);
            XmlNodeWrapper.SetAttribute(holder, "TorbeTra:xrefTargetName", name);
         }
         return name;
      }

      protected string AquireXrefTargetName(XmlNode node, string prefix, ref int counter, int level, int altLevel) => AquireXRefTargetName(node, prefix + altLevel, ref counter);

      protected string GenerateSafeBookmarkName(string text, object unused) {
         var safe = new string((text ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray());
         return safe.Length == 0 || char.IsDigit(safe[0]) ? "_" + safe : safe;
      }

      /// <summary>Records a chapter as a file of the output.</summary>
      protected void CacheOutputFile(CatapultTopicFile file) {
         mOutputUrls.AddUnique(file.SourceUrl);
      }

      /// <summary>Moves the children of a topic's body into a new section (a div) after the previous section of the chapter.</summary>
      protected XmlNode CreateSection(XmlNode body, XmlNode previousSection, XmlNode newBody, IUrl url) {
         var section = XmlDocumentWrapper.CreateElement(body.OwnerDocument, "div");
         foreach (XmlNode child in newBody.ChildNodes)
            section.AppendChild(body.OwnerDocument.ImportNode(child, true));
         if (previousSection == body || previousSection.ParentNode != body)
            body.AppendChild(section);
         else
            body.InsertAfter(section, previousSection);
         return section;
      }

      protected string GetUnprocessedTocNodeAttribute(XmlNode tocNode, string name) => XmlNodeWrapper.GetAttributeString(tocNode, name);

      /// <summary>Carries the TOC entry's page numbering (PageNumberReset, PageNumber, PageNumberFormat) into the node's style.</summary>
      protected void SetupPageNumberStyles(XmlNode node, IUrl url, XmlNode tocNode) {
         var reset = XmlNodeWrapper.GetAttributeString(tocNode, "PageNumberReset");
         if (reset != null)
            CssRulesetItem.SetStyleProperty(node, "mc-page-number-reset", reset.ToLowerInvariant());
         var number = XmlNodeWrapper.GetAttributeString(tocNode, "PageNumber");
         if (number != null)
            CssRulesetItem.SetStyleProperty(node, "mc-page-number", number);
         var format = XmlNodeWrapper.GetAttributeString(tocNode, "PageNumberFormat");
         if (format != null)
            CssRulesetItem.SetStyleProperty(node, "mc-page-number-format", format);
      }

      /// <summary>Counts chapters: a chapter break moves the chapter number on, unless the entry sets ChapterNumber or VolumeNumber.</summary>
      protected void SetupAutoNumProperties(XmlNode tocNode) {
         var counters = DocumentFormatter.ChapterCounterManager;
         var chapter = XmlNodeWrapper.GetAttributeString(tocNode, "ChapterNumber");
         if (chapter != null)
            counters.Chapter = Value.GetIntValue(chapter, counters.Chapter);
         else if (CatapultTocFile.GetBreakType(tocNode) == "chapter" && mChapterBreaks++ > 0)
            counters.Chapter++;
         var volume = XmlNodeWrapper.GetAttributeString(tocNode, "VolumeNumber");
         if (volume != null)
            counters.Volume = Value.GetIntValue(volume, counters.Volume);
      }

      int mChapterBreaks;

      /// <summary>Maps a file of the project's Content folder to its place in the output content folder, where it is copied
      /// when it exists and has no copy there yet.</summary>
      protected IUrl GetOutputUrl(IUrl url) {
         var content = Project.ContentFolder;
         var relative = content.IsPrefixOf(url) ? url.ToRelative(content).PlainPath : "Resources/" + url.Name;
         var output = new Url(OutputContentFolder, relative);
         if (url.DoesFileExist() && !output.DoesFileExist())
            FileSystem.Shared.CopyFile(url, output);
         return output;
      }

      /// <summary>Copies the resource to dest's place in the output, once, and returns the copy.</summary>
      protected IUrl AssureSystemOutputResource(IUrl resource, IUrl dest) {
         var output = GetOutputUrl(dest);
         if (!output.DoesFileExist())
            FileSystem.Shared.CopyFile(resource, output);
         return output;
      }

      protected IUrl ResolveLink(string link) => CurrentSourceFile?.SourceUrl != null ? new Url(CurrentSourceFile.SourceUrl, link) : Project.ResolveLocalLink(link);

      /// <summary>Rewrites a topic's link for the temp topic at destUrl: a file of the project that is not a topic, nor already in the
      /// output, is copied into the output, and the link points at the copy. Returns null when the link stays as it is.</summary>
      protected string ResolveTopicLink(string link, IUrl linkUrl, IUrl sourceUrl, IUrl sourceFolder, IUrl destUrl, IUrl destFolder, object unused) {
         if (string.IsNullOrEmpty(link) || link.StartsWith("#") || Url.HasAppReferenceScheme(link) || !linkUrl.IsLocalFile)
            return null;
         var target = linkUrl.IsRelative ? new Url(sourceFolder, link) : linkUrl.ToUrl();
         if (target.HasExtensionIn(CatapultTopicFile.ExtensionList) || !target.DoesFileExist() || !Project.BaseUrl.IsPrefixOf(target) || OutputFinalFolder.IsPrefixOf(target))
            return null;
         var output = GetOutputUrl(target.ToNoBookmark());
         var result = output.ToRelative(destFolder).ToUrl();
         result.Fragment = target.Fragment;
         return result.ToString();
      }

      /// <summary>Runs an XSLT over the document in place; the compiler is its extension object under ExtensionNamespace.</summary>
      protected void Transform(XmlDocument doc, IUrl xslt, string[][] parameters) {
         var transform = new XslCompiledTransform();
         transform.Load(xslt.ToFileSystemPath(), new XsltSettings(true, false), new XmlUrlResolver());
         var args = new XsltArgumentList();
         args.AddExtensionObject(ExtensionNamespace, this);
         foreach (var p in parameters ?? new string[0][])
            args.AddParam(p[0], "", p[1]);
         var result = new XmlDocument();
         using (var writer = result.CreateNavigator().AppendChild())
            transform.Transform(doc, args, writer);
         doc.RemoveAll();
         foreach (XmlNode n in result.ChildNodes)
            doc.AppendChild(doc.ImportNode(n, true));
      }

      protected IBox FindChildBox(IBox box, CssDisplayType type) {
         foreach (var child in box.ChildBoxes) {
            if (child.UsedDisplayType == type)
               return child;
            var found = FindChildBox(child, type);
            if (found != null)
               return found;
         }
         return null;
      }

      protected string GetTopicTitle(IUrl url) {
         var topic = Project.TryLoadTopic(url.ToNoBookmark(), false);
         return topic == null ? url.Name : GetTopicTitle(topic);
      }

      /// <summary>The title element's text, else the first heading's, else the file name.</summary>
      protected string GetTopicTitle(CatapultFile file) {
         var title = file.Document.SelectSingleNode("//title") ?? file.Document.SelectSingleNode("//h1|//h2|//h3|//h4|//h5|//h6");
         var text = title?.InnerText.Trim();
         return string.IsNullOrEmpty(text) ? file.SourceUrl?.NameWithoutExtension : text;
      }

      /// <summary>A code snippet is laid out as it is written, so the framework replaces nothing in it.</summary>
      protected virtual int ReplaceCodeSnippet(IBox box) => 0;
      protected virtual int ReplaceCodeSnippetBody(IBox box) => 0;
      protected abstract int ReplaceCodeSnippetCaption(IBox box);
      protected abstract int ProcessProxies(BoxLayout layout);
      protected abstract int ProcessTocProxy(IBox box);
      protected abstract XmlNode GenerateTOCProxy(CatapultTocFile toc);
      protected abstract CatapultTocFile GenerateComputedToc1(IUrl outputFile, int depth);
      protected abstract void ReplaceAndProcessMultipleChoiceControls(BoxDocumentCompiler comp);
      protected abstract IUrl GenerateFinalPreviewFile(CatapultTopicFile topic);
      protected abstract void AddTorbeTraCssRuntimeToSourceFile(CatapultTopicFile file);
      protected abstract XmlNode GenerateGlossary(IBox proxy);
      protected abstract int ProcessRelationshipsProxy(IBox proxy);

      /// <summary>Runs the command on the file (the command line gets the file's path quoted after it); true when it succeeds.</summary>
      protected virtual Task<bool> ViewFinalTargetCoreAsync(IUrl url, string openWithCommand) {
         using (var process = Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + (openWithCommand + " \"" + url.ToFileSystemPath() + "\"").Replace("'", "'\\''") + "'") { UseShellExecute = false })) {
            process.WaitForExit();
            return Task.FromResult(process.ExitCode == 0);
         }
      }

      /// <summary>Previews one topic in the target's output type: writes a temporary file of it, which the result names (null when
      /// the preview failed; its error is in the log).</summary>
      public IUrl Preview(string topicPath) {
         InPreviewMode = true;
         try {
            Init();
            StartupChecks();
            OriginalTopicUrl = new Url(System.IO.Path.GetFullPath(topicPath));
            var topic = Project.TryLoadTopic(OriginalTopicUrl, false);
            if (topic == null)
               throw new TargetCompilerException(new LogEntry { ErrorID = 10001, Message = "Missing linked source file " + OriginalTopicUrl, File = OriginalTopicUrl.ToFileSystemPath() });
            ProcessTopic(topic);
            topic.MakeAbsoluteLinks();
            return Output = GenerateFinalPreviewFile(topic);
         } catch (TargetCompilerException e) {
            LogError(e.Entry);
            return null;
         } finally {
            Cleanup();
         }
      }

      /// <summary>Opens the target's finished output, with the command given, else as the compiler opens it.</summary>
      public Task<bool> ViewAsync(string openWithCommand = null) {
         try {
            Init();
            return ViewFinalTargetCoreAsync(OutputFile, openWithCommand);
         } finally {
            FileSystem.Shared.TryDeleteFolder(TempFolder);
         }
      }
   }
}
