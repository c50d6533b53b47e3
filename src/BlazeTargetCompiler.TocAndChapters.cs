using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;
using System.Collections.Generic;
using TELTATRO.XmlPageKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.AppKit;

namespace TELTATRO.CatapultCompilerBlazeKit
{
    /// <summary>
	/// A target compiler for paginated (printed) output.
	/// </summary>
	public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
    {
        #region Methods

        #region Mini TOC
        /// <summary>
        /// Generates a mini-TOC from a given box.
        /// </summary>
        /// <param name="box">Box to use for generating the table of contents. This box will be used
        /// as the starting point for the TOC.</param>
        /// <returns>Returns the generated TOC file.</returns>
        protected CatapultTocFile GenerateMiniToc(IBox box)
        {
            // A missing or non-numeric mc-toc-depth yields 0, which later means "include every
            // heading level".
            int tocDepth = Value.GetIntValue(box.GetStyle().LookupFullyInheritedString("mc-toc-depth"), 0);
            var file = new CatapultTocFile(Project);
            // Reset so entries from a previous mini-TOC or the main TOC are not nested under this
            // one.
            mCurrentTocEntry = null;

            BoxLayout layout = box.Layout;

            // Preview has no real layout to scan, so it emits one sample heading per requested
            // level. For example, a depth of 3 gives the sample levels 1, 2 and 3.
            if (InPreviewMode)
            {
                XmlDocument doc = new XmlDocument();
                for (int i = 1; i <= tocDepth; i++)
                {
                    XmlNode h1 = doc.CreateElement("h1");
                    XmlNodeWrapper.SetTorbeTraAttributeString(h1, "xrefTargetName", string.Format("p.MiniTOC{0} (Sample){0}", i));
                    XmlNode a = XmlNodeWrapper.AddChild(h1, "a");
                    XmlNodeWrapper.SetAttributeString(a, "name", string.Format("p.MiniTOC{0} (Sample){0}", i));
                    XmlNodeWrapper.SetTorbeTraAttributeString(a, "parentName", string.Format("p.MiniTOC{0} (Sample)", i));
                    a.InnerText = string.Format("p.MiniTOC{0} (Sample)", i);
                    AddTocEntry(h1, layout, file, i, i);
                }
                return file;
            }
            // The copy lets IndexOf find the box's position. The cast assumes the box is a
            // concrete Box and that it sits in this layout; otherwise IndexOf returns -1 and the
            // backward scan does not run.
            List<Box> boxes = new List<Box>(layout.Boxes);
            int miniTocBoxIndex = boxes.IndexOf((Box)box);
            int fromIndex = miniTocBoxIndex + 1;
            //Make sure to only generate mini toc entries for H or TOCEntry boxes
            int miniTocHeadingLevel = 0;
            // Walk backwards from the mini-TOC box to the nearest preceding heading. Its level
            // becomes the floor for the entries that follow, and the scan starts right after it.
            // If no heading precedes the box, the level stays 0, the scan starts right after the
            // box, and only tocDepth limits the levels.
            for (int i = miniTocBoxIndex - 1; i >= 0; i--)
            {
                int pHeadingLevel = boxes[i].HeadingLevel;
                if (pHeadingLevel > 0)
                {
                    miniTocHeadingLevel = pHeadingLevel;
                    fromIndex = i + 1;
                    break;
                }
            }
            int count = boxes.Count;
            for (int i = fromIndex; i < count; i++)
            {
                IBox b = boxes[i];
                int headingLevel = b.HeadingLevel;
                if (headingLevel == 0)
                    continue;
                string proxy = b.GetStyle().LookupString("mc-proxy");
                // The mini-TOC box itself is skipped even if it carries a heading level.
                if (b != box)
                {
                    // any thing that is greater than or equal to the starting point, stop
                    if (((headingLevel <= miniTocHeadingLevel) && (miniTocHeadingLevel != 0)) || (proxy == "mini-toc"))
                        break;
                    // only process the levels we asked for, counted below the starting point, if not zero.
                    if ((tocDepth <= 0) || (headingLevel - miniTocHeadingLevel <= tocDepth))
                        AddTocEntry(b, file, headingLevel - miniTocHeadingLevel, box.HeadingLevel);
                }
            }

            return file;
        }
        #endregion

        #region TOC
        protected override XmlNode GenerateTOCProxy(CatapultTocFile toc)
        {
            // Create a TocEntry element and link it to GeneratedTOC.htm
            const string TocProxy = "resources:PrinterBasedTargetCompiler/GeneratedTOC.htm";
            Url link = new Url(TocProxy, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
            XmlNode entry = toc.Document.CreateElement("TocEntry");
            XmlNodeWrapper.SetAttribute(entry, "Link", link);
            XmlNodeWrapper.SetAttribute(entry, "TorbeTra:generatedTOC", true);
            XmlNode proxyTopicHeader = null;
            int topicIndex;
            // Leading temp topics that are title pages are skipped, so the generated TOC goes
            // after the last of them. The loop stops at the first topic whose Tag is not an
            // XmlNode or whose PageType is not "title".
            for (topicIndex = 0; topicIndex < mTempTopics.Count; topicIndex++)
            {
                XmlNode tempTopicNode = mTempTopics[topicIndex].Tag as XmlNode;
                if (tempTopicNode == null)
                    break;
                if (XmlNodeWrapper.GetAttributeString(tempTopicNode, "PageType", null) != "title")
                    break;
                proxyTopicHeader = tempTopicNode;
            }
            // If there are no title pages, the TOC starts the book. It becomes the first root
            // entry and opens a new chapter.
            if (proxyTopicHeader == null)
            {
                XmlNodeWrapper.SetAttribute(entry, "BreakType", "chapter");
                XmlNodeWrapper.InsertChildAt(toc.XmlRoot, 0, entry);
            }
            else
            {
                proxyTopicHeader.ParentNode.InsertAfter(entry, proxyTopicHeader);
            }
            
            // ScanTocEntry reads this index back to insert the generated TOC's temp topic at the
            // same position in mTempTopics.
            XmlNodeWrapper.SetAttribute(entry, "TorbeTra:topicIndex", topicIndex);
            AddNodeToFilePathMap(UrlToTocNodeMap, mFiles[link], entry);
            return entry;
        }

        /// <summary>
        /// Computed TOCs are not generated at this point.
        /// </summary>
        /// <param name="outputFile">Topic path to the output path.</param>
        /// <param name="depth">TOC depth.</param>
        /// <returns>Always returns null.</returns>
        protected override CatapultTocFile GenerateComputedToc1(IUrl outputFile, int depth)
        {
            // do nothing - these are generated later
            return null;
        }

        /// <summary>
        /// The final output TOC is not modified for this target.
        /// </summary>
        /// <param name="file">Toc file.</param>
        protected override void GenerateFinalOutputToc(CatapultTocFile file)
        {
        }

        /// <summary>
        /// Recursive method for generating the output toc.
        /// </summary>
        protected void GenerateFullToc(XmlNode entry)
        {
            // Children are visited from last to first because the recursion may remove a child.
            // Going backwards keeps the remaining indexes valid.
            int i = entry.ChildNodes.Count - 1;
            while (i >= 0)
            {
                var c = entry.ChildNodes[i];
                if ((c.NodeType == XmlNodeType.Element) && (c.Name == "TocEntry"))
                    GenerateFullToc(c);
                i--;
            }

            string dest = XmlNodeWrapper.GetAttributeString(entry, "Link");
            string action = XmlNodeWrapper.GetAttributeString(entry, "ComputedTocAction", "Insert");
            int depth = XmlNodeWrapper.GetAttributeInt(entry, "ComputedTocDepth", 1);
            bool compute = XmlNodeWrapper.GetAttributeBool(entry, "ComputeToc");
            if (!string.IsNullOrEmpty(dest))
            {
                IUrl destPath = Project.ResolveUrl(dest);
                // An excluded topic is dropped only when it has no children. Removing it with
                // children would lose the nested entries.
                if (mFiles[destPath].IsExcluded && entry.ChildNodes.Count == 0)
                {
                    entry.ParentNode.RemoveChild(entry);
                    return;
                }
                CatapultFile af = null;
                if (compute && mTopic2TocMap.ContainsKey(destPath))
                    af = mTopic2TocMap[destPath];

                if (af != null)
                {
                    // The computed TOC's entries are appended under this entry and then expanded
                    // in turn, so a computed TOC can bring in further computed TOCs.
                    foreach (XmlNode e in XmlNodeWrapper.AppendChildren(entry, af.Document.DocumentElement.InnerXml))
                    {
                        if ((e.NodeType == XmlNodeType.Element) && (e.Name == "TocEntry"))
                            GenerateFullToc(e);
                    }
                }
            }
        }
        #endregion

        #region Scan TOC
        /// <summary>
        /// Main loop for processing TOC file.  Code is structured such that many things call back into
        /// this method for further processing.  
        /// </summary>
        protected void ScanTocEntry(XmlNode node, int depth)
        {
            mCurrentTocNode = node;
            // The first child of a book with no link inherits the book's TOC attributes. This lets
            // settings such as break types placed on a linkless book reach the first real topic.
            if ((node.ParentNode != null) && (node == node.ParentNode.FirstChild) &&
                string.IsNullOrEmpty(XmlNodeWrapper.GetAttributeString(node.ParentNode, "Link")))
            {
                string[] toc_attributes = smTocAttributes;
                for (int i = 0; i < toc_attributes.Length; i++)
                {
                    string attr = toc_attributes[i];
                    string value = XmlNodeWrapper.GetAttributeString(node.ParentNode, attr);
                    if (value != null)
                        XmlNodeWrapper.SetAttribute(node, attr, value);
                }
            }

            #region TOC Entry
            string title = XmlNodeWrapper.GetAttributeString(node, "Title");
            string link = XmlNodeWrapper.GetAttributeString(node, "Link");
            if (!string.IsNullOrEmpty(link))
            {
                IUrl srcPath = Project.ResolveLocalLink(link);
                bool isPdf = false;
                // A PDF is merged page by page only for PDF targets. For any other target it is
                // treated as an unsupported file.
                if (srcPath.HasExtensionIn("pdf") && Target.IsPdf)
                    isPdf = true;
                //If the links file is not a valid topic, skip it.  Topics in a toc must be a valid XML
                // document.
                if (Branding.Name != Brand.ComposerServer && !srcPath.HasExtensionIn(CatapultTopicFile.ExtensionList) && !isPdf)
                {
                    LogEntry log = new LogEntry();
                    log.ErrorID = 40038;
                    log.Subsystem = mSubsystemUIString;
                    log.Message = LocalizedStrings.Get(5, "File can not be generated to 'Printed' output");
                    log.File = srcPath.ToFileSystemPath();
                    LogWarning(log);
                    return;
                }
                
                if (IncludeInBuild(srcPath))
                {
                    if (!srcPath.DoesFileExist())
                    {
                        LogEntry log = new LogEntry();
                        log.ErrorID = 10001;
                        log.Subsystem = mSubsystemUIString;
                        log.Message = string.Format(LocalizedStrings.Get(1, "Missing linked source file {0}"), IsCloudBuild && Project.BaseUrl.IsPrefixOf(srcPath) ? srcPath.ToRelative(Project.BaseUrl).ToFileSystemPath() : srcPath.ToFileSystemPath());
                        log.File = FullTocFile.SourceUrl.ToFileSystemPath();
                        LogWarning(log);
                        return;
                    }

                    CatapultTopicFile topic = null;
                    if (isPdf)
                    {
                        // Create a topic that looks like a an HTML file
                        XmlDocument topicDoc = new XmlDocument();
                        topicDoc.AppendChild(topicDoc.CreateNode(XmlNodeType.Element, "html", topicDoc.NamespaceURI));
                        XmlNode bodyNode = topicDoc.CreateNode(XmlNodeType.Element, "body", topicDoc.NamespaceURI);
                        XmlNodeWrapper.AppendChild(topicDoc.DocumentElement, bodyNode);
                        IPdfReader r = ComponentLoader.TryLoadPdfReader();
                        r.LoadPdfReader(srcPath);
                        // PDF pages are numbered from 1. Each page becomes its own block with page
                        // breaks on both sides.
                        for (int i = 1; i <= r.NumberOfPages; i++)
                        {
                            XmlNode pageNode = topicDoc.CreateNode(XmlNodeType.Element, "mergedPdf", topicDoc.NamespaceURI);
                            string style = null;
                            // Only the first page carries the heading level and the title text, so
                            // the merged PDF makes a single TOC entry. When heading levels are not
                            // patched, it is forced to level 1.
                            if (i == 1)
                            {
                                if (Target.PatchHeadingLevels == false)
                                {
                                    depth = 1;
                                }
                                style = string.Format("mc-heading-level:{0};", depth);
                                pageNode.InnerText = title;
                            }
                            XmlNodeWrapper.SetAttribute(pageNode, "href", srcPath.ToString());
                            XmlNodeWrapper.SetAttribute(pageNode, "style", string.Format("{0}display:block;page-break-before:always;page-break-after:always", style));
                            XmlNodeWrapper.SetAttribute(pageNode, "Title", title);
                            XmlNodeWrapper.SetTorbeTraAttribute(pageNode, "page", i);
                            XmlNodeWrapper.AppendChild(bodyNode, pageNode);
                        }
                        ((IDisposable)r).Dispose();
                        topic = new CatapultTopicFile(Project);
                        topic.Document = topicDoc;
                        // The synthetic topic has no real source file, so it gets a placeholder
                        // relative URL.
                        topic.ResolveUrl = new Url("temp.htm", UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
                    }
                    else
                    {
                        topic = (CatapultTopicFile)Project.TryLoadFile(srcPath, false);
                    }
                    if (topic.IsNonXml)
                    {
                        LogEntry log = new LogEntry();
                        log.ErrorID = 10000;
                        log.Subsystem = mSubsystemUIString;
                        log.Message = LocalizedStrings.Get(6, "File could not be loaded. ") + (topic.XmlLoadException != null ? topic.XmlLoadException.Message : string.Empty);
                        log.File = srcPath.ToFileSystemPath();
                        LogWarning(log);
                        return;
                    }
                    
                    // The size check does not apply to PDFs, because their content is merged by
                    // page rather than parsed as XML.
                    if ((srcPath.GetByteSize() > BigFileThreshold) && (isPdf == false))
                    {
                        LogEntry log = new LogEntry();
                        log.ErrorID = 40032;
                        log.Subsystem = mSubsystemUIString;
                        log.Message = LocalizedStrings.Get(7, "Topic is too large and will be skipped.");
                        log.File = srcPath.ToFileSystemPath();
                        LogWarning(log);
                        return;
                    }
                    
                    bool copyTopic = true;
                    bool isDuplicate = false;
                    // Duplicates are detected by path without the fragment. A repeat with no
                    // fragment is still exported again with a warning. A repeat with a fragment
                    // only marks the node as excluded and copies nothing.
                    if (mProcessedTopics.ContainsKey(srcPath.ToPathOnly()))
                    {
                        if (string.IsNullOrEmpty(srcPath.Fragment))
                        {
                            // ignore the dupe and continue processing.
                            string messageDetail = LocalizedStrings.Get(14, "Topic was included in the Flare TOC more than once. The content will still be exported to the output more than once.");
                            LogLine(Branding.GetBrandedString(messageDetail));
                        }
                        else
                            copyTopic = false;
                        XmlNodeWrapper.SetAttribute(node, "Excluded", true);
                        isDuplicate = true;
                    }
                    
                    if (copyTopic)
                    {
                        bool isGeneratedToc = XmlNodeWrapper.GetAttributeBool(node, "TorbeTra:generatedTOC");
                        bool isGeneratedIndex = XmlNodeWrapper.GetAttributeBool(node, "TorbeTra:generatedIndex");
                        bool isGeneratedGlossary = XmlNodeWrapper.GetAttributeBool(node, "TorbeTra:generatedGlossary");
                        if (!isGeneratedToc && !isGeneratedIndex && !isGeneratedGlossary)
                        {
                            LogLine(string.Format(LocalizedStrings.Get(8, "Processing topic: {0}"), srcPath.Name));
                        }
                        else
                        {
                            // these are actually the original document node
                            XmlNode titleNode = topic.XmlRoot.FirstChild.FirstChild;
                            string label = GetLanguageSkinProperty(GetComputedLanguage(), string.Format("AccordionItem/{0}/Label", isGeneratedToc ? "TOC" :
                                isGeneratedIndex ? "Index" : "Glossary"), null);
                            if (!string.IsNullOrEmpty(label))
                                titleNode.InnerText = label;
                        }

                        // The temp file name combines the source name with its hash as unsigned,
                        // so negative hashes give no minus sign. A duplicate also gets a running
                        // anchor number so that it does not overwrite the first copy.
                        string destFile = srcPath.GetFileName() + ((uint)srcPath.GetHashCode()).ToString();
                        if (isDuplicate)
                            destFile += NextAnchor++.ToString();
                        string destExt = srcPath.Extension;
                        if (isPdf)
                            destExt = "html";

                        mCurrentTempTopic = TempFolder.AddFile(destFile, destExt);
                        Url tempTopic = mCurrentTempTopic.ToUrl();
                        tempTopic.Tag = node;
                        // Generated TOC topics go back to the slot chosen in GenerateTOCProxy. All
                        // other topics are appended in TOC order.
                        if (isGeneratedToc)
                            mTempTopics.Insert(XmlNodeWrapper.GetAttributeInt(node, "TorbeTra:topicIndex", 0), tempTopic);
                        else
                            mTempTopics.Add(tempTopic);
                        // The TOC depth is visible to ProcessTopic only while it runs, and is
                        // reset to -1 afterwards.
                        mCurrentTocDepth = depth;
                        ProcessTopic(topic);
                        mCurrentTocDepth = -1;
                        // While in the compiler we cache computed link sets per topic. We need
                        // this in order to avoid running multiple computation step in multiple
                        // places where links need to be computed

                        // Build a cache of our link sets. We do this ourselves in the compiler
                        // because we know that the links won't change between here and saving
                        // the XML. This list is a snapshot of what the links look like
                        // right now. This list will be cleared after we have saved these before
                        // going to the next source topic.
                        topic.CacheLinkSet();

                        // Make sure the links point to the correct places for the temp topics
                        topic.MakeAbsoluteLinks();
                        int x = 0;
                        XmlNode bookmark;
                        if (Target.IsEpub)
                        {
                            // auto-generate a bookmark for the start of this TOC section/chapter.
                            bookmark = AquireBookmark(topic.XmlRoot, "TOC", ref x, _autoGenTocNumber, depth);
                        }
                        else
                        {
                            bookmark = AquireBookmark(topic.XmlRoot, null, "TOC", ref x, null);
                        }
                        // The first bookmark's name is recorded per temp topic, and the bookmark's
                        // parent becomes the cross-reference target for the chapter start.
                        string anchorName = XmlNodeWrapper.GetAttributeString(bookmark, "name");
                        XmlNodeWrapper.SetAttributeString(bookmark.ParentNode, "TorbeTra:xrefTargetName", anchorName);
                        mTempTopicToFirstBookmark[mCurrentTempTopic] = anchorName;

                        _autoGenTocNumber++;
                        PatchResourceLinks(topic, mCurrentTempTopic);
                        topic.SourceUrl = mCurrentTempTopic;
                        topic.Save();
                        // This is recorded only after the save, so the duplicate check above sees
                        // only topics that were fully written.
                        mProcessedTopics[srcPath.ToPathOnly()] = mCurrentTempTopic;
                        mTempTopicToSourceUrlMap[mCurrentTempTopic] = srcPath;

                        ExecContext.ThrowOnAborted();
                        IncProgress2(1);
                    }
                }
            }
            #endregion

            #region TOC InjectBookHeadings
            // If we do *not* have a link, then we need to generate an "h*" tag to
            // carry the given depth and inject it into the next generated topic
            if (Target.InjectBookHeadings && string.IsNullOrEmpty(link))
            {
                var tag = new XmlNodeCreator(string.Format("h{0}", depth.ToString()));
                tag.Node.InnerText = title;
                tag.SetAttribute("InjectedHeading", true);
                mHeadingsToInject.Push(tag.Node);
            }
            #endregion

            ScanTocEntryChildNodes(node, depth);
        }

        /// <summary>
        /// Recursively calls Scan on child nodes of the current node
        /// </summary>
        protected void ScanTocEntryChildNodes(XmlNode book, int depth)
        {
            // Children are one level deeper than their parent. Only elements are scanned, so text
            // and comments are ignored.
            depth++;

            foreach (XmlNode c in book.ChildNodes)
            {
                if (c is XmlElement)
                {
                    ScanTocEntry(c, depth);
                    ThrowOnAborted();
                }
            }
        }
        #endregion

        #region Chapters
        protected void ProcessMasterPage(IUrl masterPage)
        {
        }

        protected void CloseChapter()
        {
            if (mCurrentChapter != null)
            {
                // Make sure the links are made relative to the current chapter file
                mCurrentChapter.MakeRelativeLinks(mCurrentChapter.SourceUrl);
                mCurrentChapter.Save();
                mChapters.Add(mCurrentChapter);
                mCurrentChapter = null;
            }
        }

        /// <summary>
        /// This virtual method is called for targets that use chapters, and is called before any
        /// resources are copied to the output. This is so page-break processing can occur.
        /// </summary>
        protected void ProcessChapters()
        {
            // need to clear any computed cache while processing. This is because any computed stylesheet only 
            // holds the rules for the final topic. Any previous topics will be incorrectly using the
            // final topics computed.
            StylesheetsCache.ClearComputed();
            // With the computed cache off, each chapter computes its own styles instead of reusing
            // those of the last topic.
            StylesheetsCache.AllowComputedCache = false;
            ProcessedTocNodes.Clear();
            ProcessChapterProxies();
            UpdateCrossReferences();

            // pre-process each chapters links before doing the expensive options.
            LogLine(LocalizedStrings.Get(15, "Updating links") + "...");
            SetProgress2(0, mChapters.Count);
            foreach (CatapultTopicFile f in mChapters)
            {
                CatapultFile cf = f;
                cf.CacheLinkSet();
                cf.MakeRelativeLinks(cf.SourceUrl);          // assume the output doc is in same folder as the input topic
                IncProgress2(1);
                ThrowOnAborted();
            }
            // A single non-EPUB chapter is renamed to the book's file name. Its layout's source
            // URL must follow, or later steps would point at the old file.
            if ((mChapters.Count == 1) && (!Target.IsEpub))
            {
                CatapultTopicFile chapter = mChapters[0];
                Url nuDest = chapter.SourceUrl.ToUrl();
                nuDest.SetFileName(mBookUrl.GetFileName());
                FileSystem.Shared.MoveFile(chapter.SourceUrl, nuDest);
                chapter.SourceUrl = nuDest;
                mChapterLayouts[0].BoxDocument.SourceUrl = nuDest;
            }

            // If we need to generate Xps output from within the chapters, this is the time
            if (GenerateXps)
            {
                // XPS generation runs on an STA thread.
                ThreadUtilities.ExecuteActionOnSTAThread(() => { GenerateChapterXps(); });
            }

            // If we need to merge pdf output from within the chapters, this is the time
            if (GeneratePdf)
            {
                GenerateChapterPdf();
            }

            if (GeneratePptx)
            {
                GenerateChapterPptx();
            }

            if (GenerateEpub)
            {
                GenerateChapterEpub();
            }
            // Only targets that are not XPS, PDF, PowerPoint or EPUB keep the chapter files. Those
            // targets have already written their output, so their temporary chapters are deleted.
            if (!Target.IsXps && !Target.IsPdf && !Target.IsMsPowerPoint && !Target.IsEpub)
            {
                LogLine(LocalizedStrings.Get(16, "Saving chapters..."));
                SetProgress2(0, mChapters.Count);
                foreach (CatapultTopicFile chapter in mChapters)
                {
                    chapter.Save();
                    IncProgress2(1);
                    ThrowOnAborted();

                    if (Target.IsHtml)
                    {
                        mFinalChapterFiles.Add(chapter.SourceUrl.ToUrl());
                    }
                }
            }
            else
            {
                LogLine(LocalizedStrings.Get(17, "Removing temporary chapter files..."));
                // The progress total is the layout count while the loop walks chapters. The two
                // counts match because one layout is added per chapter.
                SetProgress2(0, mChapterLayouts.Count);
                foreach (CatapultTopicFile chapter in mChapters)
                {
                    if (chapter.SourceUrl.DoesFileExist())
                    {
                        FileSystem.Shared.TryDeleteFile(chapter.SourceUrl);
                    }
                    IncProgress2(1);
                    ThrowOnAborted();
                }
            }
            // The layouts are disposed only after every generator has finished using them.
            foreach (BoxLayout layout in mChapterLayouts)
            {
                layout.Dispose();
            }
            mChapterLayouts.Clear();
        }

        /// <summary>
        /// First process each chapter individually to improve layout performance.  Then load each layout and search
        /// all pages for TOC boxes and Index Entities.
        /// </summary>
        protected void ProcessChapterProxies()
        {
            LogLine(LocalizedStrings.Get(18, "Paginating..."));
            SetProgress2(0, mChapters.Count);

            if (Target.InvertPageLayouts && IsRTL && !Target.IsEpub)
            {
                LogWarning(LocalizedStrings.Get(52, "Page layout(s) inverted for right-to-left output."), 40033);
            }

            // Process each chapter and catch any footnotes.
            Endnotes.Clear();
            // we use this to keep track of how many endnotes have preceded the current
            // chapter, so we can keep the endnotes in order.
            int endnoteStartIndex = 0;
            foreach (CatapultTopicFile chapter in mChapters)
            {
                CurrentSourceFileStack.Push(chapter);
                // Each chapter receives the count of endnotes in all earlier chapters, so
                // numbering continues across chapters. For example, 3 and 5 endnotes give the
                // third chapter a start index of 8.
                XmlNodeWrapper.SetAttribute(chapter.XmlRoot, "TorbeTra:endnoteStartIndex", endnoteStartIndex);

                using (BoxDocumentCompiler ltpBdc = new BoxDocumentCompiler(Project))
                {
                    // initialize
                    ltpBdc.TableStylesToRTL = mTableStylesToRTL;
                    ltpBdc.ExecContext = ExecContext;
                    ltpBdc.ResourcesManager = ResourcesManager;
                    ltpBdc.LayoutSettings.InitForPrint();
                    ltpBdc.LayoutSettings.Medium = Medium;
                    ltpBdc.LayoutSettings.ShowMarkers = false;
                    ltpBdc.StylesheetOverride = null;
                    ltpBdc.HyphenationRuleDocumentManager = Project.HyphenationRuleDocumentManager;
                    ltpBdc.DefaultLanguage = GetComputedLanguage();
                    ltpBdc.LanguageSkinProvider = Project;
                    ltpBdc.ConditionTagProvider = Project;

                    if (mChapterLayouts.Count > 0)
                    {
                        // Layout continues from the previous chapter's layout, so pages follow on
                        // from the last chapter.
                        ltpBdc.PreviousLayout = mChapterLayouts[mChapterLayouts.Count - 1];
                    }
                    ltpBdc.LayoutSettings.RedactedTextConversion = Target.IsMsPowerPoint ? CssRedactedTextConversion.None :
                        new CssToken(Target.RedactedTextConversion).ToRedactedTextConversion();
                    ltpBdc.LayoutSettings.SupportsVector = Target.IsPdf;
                    ltpBdc.LayoutSettings.InjectEmptyPages = Target.InjectEmptyPages;
                    ltpBdc.LayoutSettings.InvertPageLayouts = Target.InvertPageLayouts;
                    ltpBdc.LayoutSettings.CollapseMargins = mCollapseMargins;
                    ltpBdc.LayoutSettings.ShowChanges = Target.PreserveTrackedChanges == PreserveTrackedChangesType.PreservePrintedOnly;
                    StylesheetsCache.ExecContext = ExecContext;
                    ltpBdc.StylesheetsCache = StylesheetsCache;
                    ltpBdc.SnippetCache = SnippetCache;

                    // Cache the list data of the chapter before layout
                    CacheListOfData(chapter.XmlRoot, chapter.SourceUrl);

                    // Layout and page break the current chapter file
                    ltpBdc.Layout(chapter.Document, chapter.SourceUrl);

                    // Save the layout result for use in the 2nd pass
                    BoxLayout prevLayout = ltpBdc.BoxLayout;
                    prevLayout.VariableSource = this;
                    int numFootNotesEndNotes = prevLayout.ComputeFootnoteIndex(null, prevLayout.BoxDocument.RootNode, "endnote");
                    endnoteStartIndex += numFootNotesEndNotes;

                    // we want to collect endnotes always.  We need them to assist in building the secondary TocProxies indexes for epubs.
                    CollectEndnotes(prevLayout, true);

                    // Make sure the previous layout releases its reference to us
                    prevLayout.Owner = this;
                    prevLayout.AutoReleaseFlows = true;
                    mChapterLayouts.Add(prevLayout);

                    CurrentSourceFileStack.Pop();
                    IncProgress2(1);
                    ThrowOnAborted();
                    // We need to release resources so flags don't accidentally leak through
                    prevLayout.ReleaseStyles();
                }
            }

            // Link the layouts together so any boxes that paginate and require re-layout result in the
            // later layouts to be updated
            for (int i = 0; i < mChapterLayouts.Count - 1; i++)
            {
                mChapterLayouts[i].NextLayout = mChapterLayouts[i + 1];
            }

            // For generating TOCs and Indexes, we need all the boxes up and running; so layout all of the files
            // and store the layout object. Why do we need to layout the files twice? Because we output 
            // chapters one at a time for performance reasons; once layout occurs, the boxes are gone. In case
            // we want to generate a TOC that is over the length of a single chapter, we need to hold onto the
            // boxes for the entire book.
            LogLine(LocalizedStrings.Get(19, "Collecting TOC and Index data.."));
            // Both the heading pass and the index pass tick progress once per chapter, which is
            // why the total is doubled.
            SetProgress2(0, mChapters.Count * 2);
            // For Heading levels, iterate first...
            foreach (BoxLayout x in mChapterLayouts)
            {
                // IndexOf maps each layout to its chapter. This relies on mChapterLayouts and
                // mChapters being added in the same order, one for one.
                CurrentSourceFileStack.Push(mChapters[mChapterLayouts.IndexOf(x)]);
                foreach(IBox box in x.Boxes)
                {
                    if (box.HeadingLevel > 0)
                    {
                        AddTocEntry(box, mGeneratedTocDocument, box.HeadingLevel, box.HeadingLevel);
                    }
                }
                CurrentSourceFileStack.Pop();
                IncProgress2(1);
                ThrowOnAborted();
            }

            // For DisplayType index/kwicindex and DisplayType conceptterm, iterate second...
            foreach (BoxLayout x in mChapterLayouts)
            {
                CurrentSourceFileStack.Push(mChapters[mChapterLayouts.IndexOf(x)]);
                foreach(IBox box in x.Boxes)
                {
                    // Dynamic EPUB marks index and concept terms only through data attributes on
                    // anchors, not through their display type.
                    if (Target.IsDynamicEpub)
                    {
                        // figure out if this box is an index or a conceptterm
                        // we'll use some javascript attributes in a non-first-class way for this
                        // this is sub-optimal but the guts here don't support the class/display style of what's going on...
                        if ((box.SourceElement.Name == "a") && (box.SourceElement.Attributes["data-kterm"] != null))
                        {
                            AddIndexEntry(box);
                        }
                        if ((box.SourceElement.Name == "a") && (box.SourceElement.Attributes["data-aterm"] != null))
                        {
                            AddConceptEntry(box);
                        }
                    }
                    else
                    {
                        if (box.UsedDisplayType == CssDisplayType.Index)
                        {
                            AddIndexEntry(box);
                        }
                        if (box.UsedDisplayType == CssDisplayType.ConceptTerm)
                        {
                            AddConceptEntry(box);
                        }
                    }
                }
                CurrentSourceFileStack.Pop();
                IncProgress2(1);
                ThrowOnAborted();
            }

            LogLine(LocalizedStrings.Get(20, "Generating TOC and Index..."));
            SetProgress2(0, mChapters.Count);
            // generate the full index first, then any generated TOCs
            GenerateOutputIndex();
            foreach (BoxLayout x in mChapterLayouts)
            {
                CurrentOutputTopicBeingResolved = mChapters[mChapterLayouts.IndexOf(x)];
                CurrentSourceFileStack.Push(CurrentOutputTopicBeingResolved);
                if (x.ProxyBoxes.Count > 0)
                {
                    bool forceNewStylesheet = false;
                    // An FAQ proxy that is shown forces a new stylesheet when its chapter is
                    // relaid out.
                    foreach (IBox box in x.ProxyBoxes)
                    {
                        if ((box.ParentBox != null) && IncludeProxyInOutput(box))
                        {
                            string proxyType = box.GetStyle().LookupString("mc-proxy");
                            if (proxyType == "faq")
                            {
                                forceNewStylesheet = true;
                                break;
                            }
                        }
                    }
                    // Relayout happens only when at least one proxy changed content. The
                    // stylesheet is saved and every layout's stylesheet is recomputed, because
                    // scripts may have added inline styles.
                    if (ProcessProxies(x) > 0)
                    // Process all the proxies so any changed text is updated.
                    {
                        // One or more proxies actually affected layout, so we need to recompute..
                        if (TorbeTraStylesheet != null)
                        {
                            TorbeTraStylesheet.Save(SaveXmlWithBom);
                        }
                        foreach (BoxLayout y in mChapterLayouts)
                        {
                            // recompute the stylesheet since scripts could have added new inline styles
                            y.Stylesheet.Recompute();
                        }

                        x.InvalidateFullLayout();
                        x.ForceNewStylesheet = forceNewStylesheet;
                        // This can be completely layed out because we only support flows for the printed
                        // output, and not pages.
                        x.Layout(1000, 1000);
                    }
                }
                CurrentOutputTopicBeingResolved = null;
                CurrentSourceFileStack.Pop();
                IncProgress2(1);
                ThrowOnAborted();
            }
        }
        #endregion
        #endregion
    }
}
