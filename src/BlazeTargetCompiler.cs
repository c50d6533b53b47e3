/*
 * Drives a printed-style compile (PDF, XPS, PowerPoint, EPUB or HTML book) by overriding hooks of
 * a printer-based base compiler. Init reads the PrintedOutput settings, picks the working folders
 * and fixes the final book URL and its extension. StartupChecks then loads the XPS assembly and
 * flags older PDF password formats. During layout, proxy elements are replaced with generated
 * HTML, removed, or only warned about. At the end GenerateFinalTarget1 may write a chapter-list
 * book file, AfterOutputSaved validates EPUB and can produce MOBI, and Cleanup disposes chapter
 * layouts and prunes the EPUB output folder; the many collections below carry state between these
 * steps within one compile.
 */
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlTextKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace TELTATRO.CatapultCompilerBlazeKit {
   public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler {
      /// <summary>
      /// Set in Init from the PrintedOutput MultiDocOutput attribute, default false; when true, PDF
      /// and PowerPoint targets also get a .mcbook output file and a chapter-list book.
      /// </summary>
      bool mMultiDocument;
      /// <summary>
      /// Set in Init from the PrintedOutput CollapseMargins attribute, default false.
      /// </summary>
      bool mCollapseMargins;

      /// <summary>
      /// Same URL that Init assigns to OutputFile; GenerateFinalTarget1 saves the chapter-list book
      /// here and makes each chapter link relative to its folder.
      /// </summary>
      IUrl mBookUrl;
      CatapultTopicFile mCurrentChapter;
      XmlNode mCurrentChapterBody;
      XmlNode mCurrentChapterSection;
      /// <summary>
      /// When non-null, ProcessProxies looks it up in mTempTopicToSourceUrlMap to name the source
      /// file in the topic-toolbar warning.
      /// </summary>
      IUrl mCurrentTempTopic;
      XmlNode mCurrentTocNode;
      int _autoGenTocNumber;
      XmlNode mCurrentTocEntry;
      /// <summary>
      /// Created in Init with its SourceUrl set to Toc.fltoc in the content folder; ProcessTocProxy
      /// builds TOC HTML from it outside preview mode.
      /// </summary>
      CatapultTocFile mGeneratedTocDocument;
      bool mHasFoundTocProxy;
      Url mCurrentDynamicTopic;
      int mFootNoteCount;

      /// <summary>
      /// Returns the base count plus one, while ReplaceCodeSnippetBody returns the base count
      /// unchanged; both also apply the EPUB rename to the same box.
      /// </summary>
      protected override int ReplaceCodeSnippet(IBox box) {
         var retVal = base.ReplaceCodeSnippet(box);
         RenameAndExportEpubNode(box);
         return retVal + 1;
      }

      protected override int ReplaceCodeSnippetBody(IBox box) {
         var retVal = base.ReplaceCodeSnippetBody(box);
         RenameAndExportEpubNode(box);
         return retVal;
      }

      /// <summary>
      /// A null box returns 0 without touching the DOM; any other box is renamed for EPUB and
      /// counted as one replacement.
      /// </summary>
      protected override int ReplaceCodeSnippetCaption(IBox box) {
         if (box == null)
            return 0;

         RenameAndExportEpubNode(box);
         return 1;
      }

      /// <summary>
      /// Renames the box's source element in the dom to "div" and prefixes its autonumber, for EPUB output only.
      /// </summary>
      void RenameAndExportEpubNode(IBox box) {
         // Non-EPUB targets keep the element unchanged and get no CSS rule or autonumber prefix.
         if (Target.IsEpub == false)
            return;
         // Later steps work on the node returned by ReplaceName, not on box.SourceNode, because
         // the renamed element is the one left in the DOM.
         var node = XmlNodeWrapper.ReplaceName(box.SourceNode, "div");
         AddOutputCssRule(box, node);
         var autoNum = XmlNodeWrapper.GetTorbeTraAttributeString(node, "autonum");
         // Setting InnerXml reparses the joined string, so the autonumber text is read as markup
         // placed before the existing content rather than inserted as escaped text.
         if (autoNum != null)
            node.InnerXml = autoNum + node.InnerXml;
      }

      /// <summary>
      /// A false result from the base stops here; only PDF targets then run one more
      /// CompileCoreAsync pass after the multilingual step succeeds.
      /// </summary>
      protected override async Task<bool> CompileMultilingualAsync() {
         if ((await base.CompileMultilingualAsync()) == false)
            return false;
         if (Target.IsPdf)
            await CompileCoreAsync();
         return true;
      }

      /// <summary>
      /// With multilingual output, returns a new TOC that keeps the master's SourceUrl but holds
      /// only one TocEntry per generated language, titled with the language's full native name and
      /// linking to that language's output URL.
      /// </summary>
      protected override CatapultTocFile LoadMasterToc() {
         var retVal = base.LoadMasterToc();
         // A null map means no multilingual build, so the base master TOC is used as is.
         if (GeneratedMultilingualTargets == null)
            return retVal;
         var result = new CatapultTocFile(Project);
         result.SourceUrl = retVal.SourceUrl;
         foreach (var entry in GeneratedMultilingualTargets) {
            var language = entry.Key;
            var nativeName = XmlLanguageManager.Shared.GetFullNativeName(language);
            var url = entry.Value;
            var elem = result.Document.CreateElement("TocEntry");
            XmlNodeWrapper.SetAttribute(elem, "Title", nativeName);
            XmlNodeWrapper.SetAttribute(elem, "Link", url);
            result.Document.DocumentElement.AppendChild(elem);
         }
         return result;
      }

      public override string DefaultOutputExtension {
         get {
            string defaultExtension;
            // A non-empty FileExtension attribute on the target overrides every type-based
            // default.
            var val = Target.LookupAttribute("FileExtension");
            if (string.IsNullOrEmpty(val) == false)
               defaultExtension = val;
            else {
               // Checks run in this order, so a PDF target gets "xps" here, the same as an XPS
               // target; anything not matched falls back to "htm".
               if (Target.IsPdf)
                  defaultExtension = "xps";
               else if (Target.IsMsPowerPoint)
                  defaultExtension = FileExtensions.MsPowerPoint;
               else if (Target.IsXps)
                  defaultExtension = "xps";
               else if (Target.IsEpub)
                  defaultExtension = "epub";
               else
                  defaultExtension = "htm";
            }
            return defaultExtension;
         }
      }

      protected override void Cleanup() {
         // Chapter layouts are disposed before base cleanup runs.
         foreach (var layout in mChapterLayouts) {
            layout.Dispose();
         }
         base.Cleanup();

         // remove leftover files and folders from the final output folder
         if (Target.IsEpub && !InPreviewMode && !Url.IsNullOrEmpty(OutputFinalFolder)) {
            foreach (var f in FileSystem.Shared.CollectFiles(OutputFinalFolder)) {
               if (!f.Equals(OutputFile) && !f.Name.ContainsIgnoreCase(".mobi"))
                  FileSystem.Shared.TryDeleteFile(f);
            }
            foreach (var d in FileSystem.Shared.CollectFolders(OutputFinalFolder)) {
               if (GeneratedMultilingualTargets == null || GeneratedMultilingualTargets.ContainsKey(d.Name) == false)
                  FileSystem.Shared.TryDeleteFolder(d);
            }
         }
      }

      /// <summary>
      /// Subsystem label put on the log entries raised in this file.
      /// </summary>
      string mSubsystemUIString = SharedStrings.Compiler;

      /// <summary>
      /// Topics collected as chapters; if it is empty, GenerateFinalTarget1 throws error 40034
      /// instead of writing output.
      /// </summary>
      List<CatapultTopicFile> mChapters = new List<CatapultTopicFile>();
      List<CatapultTopicFile> mChaptersWithCrossReferences = new List<CatapultTopicFile>();
      /// <summary>
      /// GenerateFinalTarget1 writes one Chapter element per URL here, in list order.
      /// </summary>
      UrlList mFinalChapterFiles = new UrlList();
      Dictionary<IUrl, IUrl> mProcessedTopics = new Dictionary<IUrl, IUrl>();
      Dictionary<IUrl, CatapultTocFile> mTopic2TocMap = new Dictionary<IUrl, CatapultTocFile>();
      /// <summary>
      /// Every layout added here is disposed in Cleanup.
      /// </summary>
      List<BoxLayout> mChapterLayouts = new List<BoxLayout>();
      /// <summary>
      /// Maps a temporary topic URL back to its project source URL so messages can name the real
      /// file.
      /// </summary>
      Dictionary<IUrl, IUrl> mTempTopicToSourceUrlMap = new Dictionary<IUrl, IUrl>();
      Dictionary<IUrl, IUrl> mChapterUrlToFirstSourceUrlMap = new Dictionary<IUrl, IUrl>();
      UrlList mTempTopics = new UrlList();
      UrlList mTempTopicsWithXRefs = new UrlList();
      Dictionary<IUrl, string> mTempTopicToFirstBookmark = new Dictionary<IUrl, string>();
      Dictionary<string, string> mRenamedBookmarks = new Dictionary<string, string>();
      int mNextXRefId = 1;
      Dictionary<IUrl, IUrl> mCopiedPDFResources = new Dictionary<IUrl, IUrl>();
      StringList mNamedDestinations = new StringList();
      UrlList mWarnedUrls = new UrlList();
      Dictionary<string, XmlDocument> mXrefTargetMap = new Dictionary<string, XmlDocument>();
      Dictionary<IUrl, XmlNode> mSectionMap = new Dictionary<IUrl, XmlNode>();
      Dictionary<string, IUrl> mChapterNames = new Dictionary<string, IUrl>();
      List<string> mBookmarkNames = new List<string>();
      Dictionary<IUrl, IUrl> mRenamedHrefs = new Dictionary<IUrl, IUrl>();
      Dictionary<IUrl, CatapultTopicFile> mSourceUrlToChapterMap = new Dictionary<IUrl, CatapultTopicFile>();
      List<string> mImageMapNames = new List<string>();
      Dictionary<string, string> mGeneratedGlossaryHeaders = new Dictionary<string, string>();
      string mLastThumbnailType = string.Empty;

      public BlazeTargetCompiler(CatapultTargetFile file)
         : base(file) {

      }

      protected override void Init() {
         base.Init();

         var printedOutput = XmlNodeWrapper.LookupChild(Target.XmlRoot, "PrintedOutput");
         mMultiDocument = XmlNodeWrapper.GetAttributeBool(printedOutput, "MultiDocOutput", false);
         mCollapseMargins = XmlNodeWrapper.GetAttributeBool(printedOutput, "CollapseMargins", false);
         // PDF and PowerPoint write intermediate output to a fresh temporary directory under
         // TempFolder named after the target, instead of the configured output folder.
         if (Target.IsPdf || Target.IsMsPowerPoint) {
            var tempDir = Url.GenerateTemporaryDirectory(TempFolder, Target.Name);
            this.OutputFolder = tempDir;
         }
         var baseUrl = OutputFolder.ToUrl();
         // The content folder is a copy of the output folder URL, so SkinSupport and Toc.fltoc end
         // up directly inside the output folder.
         var outputContent = baseUrl.Duplicate();
         this.OutputContentFolder = outputContent;
         OutputSkinSupportFolder = OutputContentFolder.AddFolder("SkinSupport");
         FileSystem.Shared.CreateDirectory(OutputContentFolder);
         var fname = Target.OutputFile;
         // File name falls back from Target.OutputFile to the target name to "Book"; only an
         // explicit OutputFile value goes through ProcessVariableText.
         if (string.IsNullOrEmpty(fname)) {
            if (string.IsNullOrEmpty(Target.Name) == false)
               fname = Target.Name;
            else
               fname = "Book";
         } else {
            fname = ProcessVariableText(fname, Target, null, null);
         }
         var url = new Url(this.OutputFinalFolder, fname);
         // Adds the type's extension when it is missing; for example, "Manual" on a PDF target
         // becomes "Manual.pdf", while "Manual.PDF" stays as is because the comparison ignores
         // case.
         if (Target.IsPdf && string.Compare(url.Extension, "pdf", true) != 0)
            url = url.AddExtension("pdf").ToUrl();
         else if (Target.IsMsPowerPoint && string.Compare(url.Extension, "pptx", true) != 0)
            url = url.AddExtension("pptx").ToUrl();
         else if (Target.IsXps && string.Compare(url.Extension, "xps", true) != 0)
            url = url.AddExtension("xps").ToUrl();
         else if (Target.IsEpub && string.Compare(url.Extension, "epub", true) != 0)
            url = url.AddExtension("epub").ToUrl();
         else if (Target.IsHtml && string.Compare(url.Extension, "mcbook", true) != 0)
            url = url.AddExtension("mcbook").ToUrl();
         var outputFile = new Url((IUrl)url);
         // && binds tighter than ||, so this reads (not PDF and not PowerPoint) or multi-document;
         // e.g. a single-document PDF keeps "Manual.pdf", a multi-document PDF becomes
         // "Manual.mcbook", XPS and HTML become .mcbook, and EPUB always stays .epub.
         if (Target.IsPdf == false && Target.IsMsPowerPoint == false || mMultiDocument) {
            if (Target.IsEpub == false) {
               outputFile.Extension = "mcbook";
            }
         }
         mBookUrl = outputFile;
         this.OutputFile = outputFile;
         mGeneratedTocDocument = new CatapultTocFile(Project);
         mGeneratedTocDocument.SourceUrl = OutputContentFolder.AddFile("Toc.fltoc");
      }

      protected override void SaveOutputFiles(CatapultTargetOutputFile output) {
         // The output record gets a new list built from OutputUrls.
         output.Files = new UrlList(OutputUrls);
      }

      protected override void StartupChecks() {
         // The XPS assembly must exist beside the application and load; a missing file throws
         // ArgumentException, and any load failure is rethrown with a localized message.
         var Xpsurl = new Url("app:TELTATRO.XpsKit.dll");
         if (Xpsurl.DoesFileExist() == false)
            throw new ArgumentException($"Compiler: assembly {Xpsurl.Name} does not exist", Xpsurl.ToString());
         try {
            System.Reflection.Assembly.LoadFrom(Xpsurl.ToFileSystemPath());
         } catch (Exception) {
            throw new Exception(LocalizedStrings.Get(2, "To generate XPS files, Microsoft DotNet3 Framework is required."));
         }

         // Log warning if trying to compile for PDF using very old PDF encryption algorithms.
         if (Target.IsPdf) {
            var deprecatedPdfPasswordAlgorithm = false;
            // For targets older than the current format, a warning is due whenever an enabled
            // password option has a non-empty password; for current-format targets, each enabled
            // password is test-decrypted with the target version and any exception marks it
            // deprecated.
            if (Target.Version < Target.CurrentFormatVersion) {
               deprecatedPdfPasswordAlgorithm = (Target.RequireOpenPasswordPdf && !String.IsNullOrEmpty(Target.OpenPasswordPdf)) || (Target.RestrictPermissionsPdf && !String.IsNullOrEmpty(Target.ModifyPasswordPdf));
            } else {
               if (Target.RequireOpenPasswordPdf) {
                  try {
                     PdfPasswordEncryptionWrapper.Decrypt(Target.OpenPasswordPdf, Target.Version);
                  } catch {
                     deprecatedPdfPasswordAlgorithm = true;
                  }
               }
               if (Target.RestrictPermissionsPdf) {
                  try {
                     PdfPasswordEncryptionWrapper.Decrypt(Target.ModifyPasswordPdf, Target.Version);
                  } catch {
                     deprecatedPdfPasswordAlgorithm = true;
                  }
               }
            }

            // The old format only produces warning 80001; the compile goes on.
            if (deprecatedPdfPasswordAlgorithm) {
               var logEntry = new LogEntry();
               logEntry.Message = LocalizedStrings.Get(58, "The target is using an older version of the PDF password encryption format. To update to the latest version open the file in the target editor. Flare will then attempt to update the file.");
               logEntry.ErrorID = 80001;
               logEntry.Target = Target.Name;
               logEntry.Subsystem = SharedStrings.Compiler;
               logEntry.File = Target.SourceUrl.ToFileSystemPath();
               LogWarning(logEntry);
            }
         }

         // Base checks run only after these, so a missing XPS assembly stops the compile before
         // them.
         base.StartupChecks();
      }

      protected override void AfterOutputSaved() {
         base.AfterOutputSaved();

         if (Target.IsEpub) {
            // Uses OutputFile's local path when set; otherwise the path is built from the target
            // output folder, target name and the lowercased output type name.
            string epubPath = OutputFile == null ? Target.OutputFolder.NormalizedFileSystemFolderPath + Target.Name + "." + Target.OutputTypeName.ToLower() : new Uri(OutputFile.NormalizedPlainPath).LocalPath;
            if (Target.EnableEpubCheck) {
               LogLine(LocalizedStrings.Get(59, "Validating epub file..."));
               var errorsAndWarnings = Target.ValidateEpubFile(epubPath);
               // One LogEntry is reused; each result line that starts with "Error:" (any case)
               // overwrites its Message and is logged as an error, and any other line is logged as
               // plain text.
               var errorEntry = new LogEntry();
               errorEntry.ErrorID = 130001;
               errorEntry.File = epubPath;
               errorEntry.Target = Target.Name;
               foreach (string errorOrWarning in errorsAndWarnings) {
                  if (errorOrWarning.StartsWithIgnoreCase("Error:")) {
                     errorEntry.Message = errorOrWarning;
                     LogError(errorEntry);
                  } else {
                     LogLine(errorOrWarning);
                  }
               }
               // Progress advances once for validation and once for MOBI generation, only when
               // each step runs.
               IncProgress(1);
            }
            if (Target.EnableGenerateMobi == true) {
               LogLine(LocalizedStrings.Get(60, "Generating MOBI output..."));
               GenerateMobiFile(Target.MobiPath, epubPath);
               IncProgress(1);                
            }
         }
      }

      /// <summary>
      /// Empty on purpose in effect: this target writes no concepts output.
      /// </summary>
      protected override void GenerateFinalOutputConcepts() {
      }

      protected override void GenerateFinalOutputIndex() {
         // Only EPUB gets an index; Index.xml is saved in the output folder.
         if (Target.IsEpub) {
            // index
            var indexFile = OutputFolder.AddFile("Index.xml");
            // The x folder is reached from OutputFolder by three ToBaseUrl steps, and GenerateXml
            // receives that location relative to OutputFolder.
            var relToXUrl = OutputFolder.ToBaseUrl().ToBaseUrl().ToBaseUrl().AddFolder("x");
            var xfolder = OutputFolder.ToRelative(relToXUrl);
            KeywordsFile.GenerateXml(xfolder);
            KeywordsFile.Document.Save(indexFile.ToFileSystemPath());
         }
      }

      protected override IUrl GenerateFinalTarget1() {
         if (mChapters.Count == 0) {
            throw new BlazeCompilerException(new LogEntry {
               ErrorID = 40034,
               Subsystem = mSubsystemUIString,
               LongMessage = Branding.GetProjectBrandedString(LocalizedStrings.Get(101, "No content was generated. The Primary TOC is either empty, does not contain links to valid topics, or all content has been conditionalized out."))
            });
         }

         LogLine(LocalizedStrings.Get(4, "Patching links and page references..."));
         // Same condition as in Init: a book file is written only where Init gave OutputFile the
         // .mcbook extension, and never for EPUB.
         if (Target.IsPdf == false && Target.IsMsPowerPoint == false || mMultiDocument) {
            if (Target.IsEpub == false) {
               var book = new XmlDocument();
               book.InnerXml = "<TorbeTraBook/>";
               foreach (Url curUrl in mFinalChapterFiles) {
                  var chapterNode = XmlNodeWrapper.AddChild(book.DocumentElement, "Chapter", false);
                  var chapUrl = curUrl.ToUrl();  // copy it before changing extension
                  // Each chapter link takes the target's extension; for example, a chapter
                  // "Ch1.xyz" on an XPS target is linked as "Ch1.xps" relative to the book folder.
                  if (Target.IsXps)
                     chapUrl.Extension = "xps";
                  else if (Target.IsPdf)
                     chapUrl.Extension = "pdf";
                  else if (Target.IsMsPowerPoint)
                     chapUrl.Extension = FileExtensions.MsPowerPoint;
                  else if (Target.IsEpub)
                     chapUrl.Extension = "epub";
                  XmlNodeWrapper.SetAttribute(chapterNode, "Link", chapUrl.ToRelative(mBookUrl.ToFolder()).ToString());
               }
               XmlDocumentWrapper.Save(book, mBookUrl);
            }
         }

         // The returned URL is OutputFile as set in Init, whether or not a book file was written.
         return OutputFile;
      }

      protected override async Task<bool> ViewFinalTargetCoreAsync(IUrl url, string openWithCommand) {
         // Without an open-with command, PDF, PowerPoint and EPUB files open directly; any other
         // URL is read as a book file, and its first Chapter link, resolved against the book
         // folder, opens only if it has a PDF, XPS, PowerPoint or EPUB extension.
         if (openWithCommand == null) {
            if (url.HasExtensionIn("pdf") || url.HasExtensionIn(FileExtensions.MsPowerPoint) || url.HasExtensionIn("epub")) {
               return FileSystem.Shared.TrySendFile("default", url);
            } else {
               var book = new XmlDocument();
               XmlDocumentWrapper.Load(book, url);
               var chapterNodes = XmlNodeWrapper.LookupChildren(book.DocumentElement, "Chapter");
               if (chapterNodes.Count > 0) {
                  var relativeUrl = XmlNodeWrapper.GetAttributeString(chapterNodes[0], "Link", null, true, null, true);
                  IUrl chapUrl = new Url(url.ToFolder(), relativeUrl);
                  if (chapUrl.HasExtensionIn("pdf;xps") || chapUrl.HasExtensionIn(FileExtensions.MsPowerPoint) || chapUrl.HasExtensionIn("epub"))
                     return FileSystem.Shared.TrySendFile("default", chapUrl);
               }
            }
            // Returns true even when the book has no chapters or the first chapter's extension
            // matches none of those types.
            return true;
         } else {
            return await base.ViewFinalTargetCoreAsync(url, openWithCommand);
         }
      }

      protected override int ProcessProxies(BoxLayout layout) {
         int numProcessed = 0;
         // Iterates a snapshot, so proxy elements removed from the DOM during the loop don't
         // disturb the enumeration.
         var proxiesCopy = layout.ProxyBoxes.ToArray();
         foreach (var proxy in proxiesCopy) {
            // Proxies with no parent box are skipped and not counted.
            if (proxy.ParentBox == null) {
               continue;
            }
            // Proxies excluded from output are removed from the source DOM and add nothing to the
            // count.
            if (!IncludeProxyInOutput(proxy)) {
               proxy.SourceElement.ParentNode.RemoveChild(proxy.SourceElement);
            } else {
               // Dispatches on the mc-proxy style value and sums the handlers' return values;
               // header and footer are left alone, the web-only kinds below only log a warning,
               // and unknown values are ignored.
               var type = proxy.GetStyle().LookupString("mc-proxy");
               if (type == "toc") {
                  numProcessed += ProcessTocProxy(proxy);
               } else if (type == "mini-toc") {
                  numProcessed += ProcessMiniTocProxy(proxy);
               } else if (type == "index") {
                  numProcessed += ProcessIndexProxy(proxy);
               } else if (type == "concepts") {
                  numProcessed += ProcessConceptsProxy(proxy);
               } else if (type == "list-of") {
                  numProcessed += ProcessListOfProxy(proxy);
               } else if (type == "endnotes") {
                  numProcessed += ProcessEndnotesProxy(proxy);
               } else if (type == "glossary") {
                  numProcessed += ProcessGlossaryProxy(proxy);
               } else if (type == "header" || type == "footer") {
                  continue;
               } else if (type == "relationships") {
                  numProcessed += ProcessRelationshipsProxy(proxy);
               } else if (type == "faq") {
                  numProcessed += ProcessFaqProxy(proxy);
               } else if (type == "topic-toolbar") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  // When a temp topic is current, the warning uses the URL that
                  // mTempTopicToSourceUrlMap holds for it in place of the layout document's URL.
                  if (mCurrentTempTopic != null)
                     mTempTopicToSourceUrlMap.TryGetValue(mCurrentTempTopic, out url);
                  var logEntry = new LogEntry {
                     ErrorID = 40003,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(41, "Topic Toolbar proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               } else if (type == "searchbar") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  var logEntry = new LogEntry {
                     ErrorID = 40043,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(92, "Search bar proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               } else if (type == "menu") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  var logEntry = new LogEntry {
                     ErrorID = 40045,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(93, "Menu proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               } else if (type == "searchresults") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  var logEntry = new LogEntry {
                     ErrorID = 40044,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(94, "Search results proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               } else if (type == "centralaccount") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  var logEntry = new LogEntry {
                     ErrorID = 40046,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(99, "Flare Online account proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               } else if (type == "knowledge") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  var logEntry = new LogEntry {
                     ErrorID = 10186,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(102, "Knowledge proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               } else if (type == "promotion") {
                  IUrl url = proxy.Layout.BoxDocument.SourceUrl;
                  var logEntry = new LogEntry {
                     ErrorID = 10189,
                     Subsystem = mSubsystemUIString,
                     File = url.ToFileSystemPath(),
                     Message = string.Format(LocalizedStrings.Get(103, "Promotion proxy found in file: \"{0}\". It will be removed from the output."), url.ToRelative(Project.BaseUrl).PlainPath)
                  };
                  LogWarning(logEntry);
               }
            }
         }
         return numProcessed;
      }

      protected override int ProcessTocProxy(IBox box) {
         CatapultTocFile toc = null;

         // Preview builds a sample TOC of nine h1 headings; e.g. i = 3 gives an anchor named
         // "p.TOC3 (Sample)3" with text "p.TOC3 (Sample)", added with 3 passed for both numeric
         // arguments of AddTocEntry.
         if (InPreviewMode) {
            // create temp toc to show in preview mode
            toc = new CatapultTocFile(Project);
            var doc = new XmlDocument();
            for (int i=1;i<=9;i++) {
               XmlNode heading = XmlDocumentWrapper.CreateElement(doc, "h1");
               XmlNodeWrapper.SetTorbeTraAttributeString(heading, "xrefTargetName", $"p.TOC{i} (Sample){i}");
               var node = XmlNodeWrapper.AddChild(heading, "a", false);
               XmlNodeWrapper.SetAttributeString(node, "name", $"p.TOC{i} (Sample){i}");
               XmlNodeWrapper.SetTorbeTraAttributeString(node, "parentName", $"p.TOC{i} (Sample)");
               node.InnerText = $"p.TOC{i} (Sample)";
               AddTocEntry(heading, box.Layout, toc, i, i);
            }
         } else {
            // get the original toc in real compiler mode
            toc = mGeneratedTocDocument;
         }

         // The generated HTML is tracked and the layout invalidated before the box's children are
         // replaced with a clone of it; the proxy always counts as one.
         var tocHtml = GenerateTocHtml(box, toc);
         box.InvalidateLayout();
         TrackProxyInsert(box, tocHtml);
         XmlNodeWrapper.ReplaceChildWithClone(box.SourceElement, tocHtml.OuterXml);
         return 1;
      }

      protected int ProcessMiniTocProxy(IBox box) {
         // The mini-TOC HTML gets the MCMiniTocBox class and its own CSS rule, and ReplaceWith
         // puts it in place of the proxy element, whereas the TOC proxy uses
         // ReplaceChildWithClone.
         var toc = GenerateMiniToc(box);
         var node = GenerateTocHtml(box, toc);
         XmlNodeWrapper.SetAttribute(node, "class", "MCMiniTocBox");
         AddOutputCssRule(box, node);
         box.InvalidateLayout();
         TrackProxyInsert(box, node);
         XmlNodeWrapper.ReplaceWith(box.SourceElement, node.OuterXml);
         return 1;
      }
   }
}
