/*
 * Combines laid-out topics into chapter documents for a printer-based target, fills glossary and
 * relationships proxies with generated markup, and writes single-topic final previews. MergeTopics
 * runs MergeSourceFile on each temporary topic in order. Each topic is laid out by its own
 * BoxDocumentCompiler. The first topic of a chapter supplies the chapter document, and later
 * topics are added to that chapter's body as sections. The merge state is kept in fields shared
 * between calls: the current chapter, its body and section, the used chapter names, and the maps
 * from source or temporary URLs to chapters and sections. Proxy generators build new elements and
 * either return them or swap them in for the proxy's source element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerBlazeKit
{
    public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
    {
        #region TargetCompiler functions - Blaze variant

        /// <summary>
        /// Lays out one topic and merges it into the open chapter, or opens a new chapter when none
        /// is open. The incoming url is passed through mTempTopicToSourceUrlMap to get tempUrl. The
        /// loaded document and mSectionMap use url, while mFiles, chapter naming, image map IDs and
        /// mSourceUrlToChapterMap use tempUrl.
        /// </summary>
        protected void MergeSourceFile(IUrl url)
        {
            IUrl		tempUrl	= mTempTopicToSourceUrlMap[url];
            FilePath	filePath	= mFiles[tempUrl];
            // The TOC node comes from the first entry listed for the file's path. A null entry
            // leaves it null, and a url whose Tag is an XmlNode overrides it.
            XmlNode		tocNode = UrlToTocNodeMap[filePath]?.FirstOrDefault();
            if (url.Tag is XmlNode)
                tocNode = url.Tag as XmlNode;
            string		chapterName = XmlNodeWrapper.GetAttributeString(tocNode, "ChapterName");
            // A TOC break type of exactly "chapter" closes the open chapter before layout, so this
            // topic's merge starts from the state CloseChapter leaves.
            bool		chapter = CatapultTocFile.GetBreakType(tocNode) == "chapter";
            GetUnprocessedTocNodeAttribute(tocNode, "PageNumberReset");
            SetupAutoNumProperties(tocNode);
            
            if (chapter)
                CloseChapter();
            XmlDocument inputDocument = new XmlDocument();
            XmlDocumentWrapper.Load(inputDocument, url);
            using (BoxDocumentCompiler comp = new BoxDocumentCompiler(Project))
            {
                comp.TableStylesToRTL	= mTableStylesToRTL;
                comp.ResourcesManager	= ResourcesManager;
                // The layout asks for quick layout with no markers and no image layout. It is used
                // here for autonumbers, bookmarks, the body element and cross-reference markers,
                // which feed the merge below.
                comp.LayoutSettings.DoQuickCompilerLayout = true;
                comp.LayoutSettings.Medium			= Medium;
                comp.LayoutSettings.ShowMarkers		= false;
                comp.LayoutSettings.SkipImageLayout	= true;
                comp.DocumentFormatter				= DocumentFormatter;

                comp.StylesheetOverride  = Project.GetMasterStylesheetUrl(Target);
                comp.DefaultLanguage	    = GetComputedLanguage();
                comp.LanguageSkinProvider = Project;
                comp.ConditionTagProvider = Project;
                // The shared stylesheets cache receives the current execution context before it is
                // handed to the compiler.
                StylesheetsCache.ExecContext = ExecContext;
                comp.StylesheetsCache	= StylesheetsCache;
                comp.SnippetCache		= SnippetCache;
                // Tracked changes are shown only when the target's PreserveTrackedChanges setting
                // is exactly If.
                comp.LayoutSettings.ShowChanges = (Target.PreserveTrackedChanges == PreserveTrackedChangesType.If);
                comp.Layout(inputDocument, url);
                // Copies each autonumbered box's computed TorbeTra:autonum value onto its source
                // element as TorbeTra:presetAutonum. Missing or empty values are left alone.
                foreach (IBox b in comp.BoxLayout.AutoNumberedBoxes)
                {
                    string attrValue = XmlNodeWrapper.GetAttributeString(b.SourceElement, "TorbeTra:autonum");
                    if (!String.IsNullOrEmpty(attrValue))
                        XmlNodeWrapper.SetAttributeString(b.SourceElement, "TorbeTra:presetAutonum", attrValue);
                }
                
                // Duplicate bookmark names and image map IDs are resolved in this topic's layout
                // before its content joins a chapter that other topics also feed into.
                ResolveDuplicateBookmarkNames(comp.BoxLayout, url);
                ResolveDuplicateImageMapIDs(comp.BoxLayout, tempUrl);
                if (mCurrentChapter == null)
                {
                    // Let's create a new chapter
                    string	basename = tempUrl.NameWithoutExtension;
                    // The chapter file name comes from the TOC ChapterName attribute, or from the
                    // topic's file name when there is none. For example, if "Intro" and "Intro1"
                    // are taken, the loop tries "Intro1", then settles on "Intro2".
                    string	chapterOutputName = chapterName ?? basename;
                    int		i = 1;
                    while (mChapterNames.ContainsKey(chapterOutputName))
                    {
                        if (chapterName != null)
                            chapterOutputName = chapterName + i.ToString();
                        else
                            chapterOutputName = basename + i.ToString();
                        i++;
                    }
                    // Adds an .htm file to the output content folder. It is registered both by
                    // name and as the chapter's first temporary source URL.
                    IUrl chapterUrl = OutputContentFolder.AddFile(chapterOutputName, "htm");
                    mChapterNames[chapterOutputName] = chapterUrl;
                    mChapterUrlToFirstSourceUrlMap[chapterUrl] = tempUrl;
                    mCurrentChapter = new CatapultTopicFile(Project);
                    // The first topic's laid-out document becomes the chapter document itself.
                    // Later topics are appended to its body as sections, in a new body when it has none.
                    mCurrentChapter.Document			= comp.BoxDocument.XmlDocument;
                    // The body is the layout's body box element. When the layout has no body box,
                    // a new body child is added to the document element.
                    mCurrentChapterBody					= comp.BoxLayout.BodyBox?.SourceElement ?? XmlNodeWrapper.AddChild(comp.BoxDocument.XmlDocument.DocumentElement, "body");
                    // The chapter's first section is the body itself. CreateSection later receives
                    // it as the previous section for the next topic.
                    mCurrentChapterSection				= mCurrentChapterBody;
                    mCurrentChapter.SourceUrl			= chapterUrl;
                    CacheOutputFile(mCurrentChapter);

                    // mSectionMap is keyed by the original url, not tempUrl.
                    mSectionMap[url] = mCurrentChapterSection;
                    AddTorbeTraCssRuntimeToSourceFile(mCurrentChapter);
                    XmlNodeWrapper.SetAttribute(comp.BoxDocument.XmlDocument.DocumentElement, "TorbeTra:medium", Medium);
                    SetupPageNumberStyles(mCurrentChapter.XmlRoot, tempUrl, tocNode);
                    // Copies the formatter's chapter and volume number, text and format onto the
                    // chapter root as mc- style properties.
                    CssRulesetItem.SetStyleProperty(mCurrentChapter.XmlRoot, "mc-chapter-number", comp.DocumentFormatter.Formatter.ChapNum);
                    CssRulesetItem.SetStyleProperty(mCurrentChapter.XmlRoot, "mc-chapter-number-text", comp.DocumentFormatter.Formatter.ChapNumText);
                    CssRulesetItem.SetStyleProperty(mCurrentChapter.XmlRoot, "mc-chapter-number-format", comp.DocumentFormatter.Formatter.ChapNumFormat);
                    CssRulesetItem.SetStyleProperty(mCurrentChapter.XmlRoot, "mc-volume-number", comp.DocumentFormatter.Formatter.VolNum);
                    CssRulesetItem.SetStyleProperty(mCurrentChapter.XmlRoot, "mc-volume-number-text", comp.DocumentFormatter.Formatter.VolNumText);
                    CssRulesetItem.SetStyleProperty(mCurrentChapter.XmlRoot, "mc-volume-number-format", comp.DocumentFormatter.Formatter.VolNumFormat);
                }
                else
                {
                    // For PDF targets, the new topic's tracked changes are merged into the chapter
                    // document's change tracker.
                    if (Target.IsPdf)
                    {
                        ChangeTracker changeTracker = new ChangeTracker(mCurrentChapter.Document);
                        ChangeTracker newChanges	= new ChangeTracker(comp.BoxDocument.XmlDocument);
                        changeTracker.Merge(newChanges, null);
                    }

                    XmlNode body = null;
                    if (comp.BoxLayout.BodyBox != null)
                    {
                        body = comp.BoxLayout.BodyBox.SourceElement;
                        // Builds a section from this topic's body under the chapter body, placed
                        // relative to the previous section. The new section becomes the current
                        // one, and page number styles are applied to it.
                        mCurrentChapterSection = CreateSection(mCurrentChapterBody, mCurrentChapterSection, body, tempUrl);
                        mSectionMap[url] = mCurrentChapterSection;
                        SetupPageNumberStyles(mCurrentChapterSection, tempUrl, tocNode);
                        if (Target.IsEpub)
                        {
                            // We can't propagate StyleSheet links, we have to use <link>
                            // elements for that.
                            UrlList knownstylesheeturls = new UrlList();
                            // Collects the stylesheet URLs already linked from the chapter
                            // document. A topic stylesheet already among them is not linked again.
                            foreach (CssStylesheetLink link in new CssStylesheetLinkList(mCurrentChapter.BaseUrl, mCurrentChapter.Document, StylesheetType.StyleSheet))
                            {
                                if (link.Link != null)
                                    knownstylesheeturls.AddUnique(link.Link.ToUrl());
                            }
                            foreach (CssStylesheetLink link in new CssStylesheetLinkList(comp.BoxLayout.BaseUrl, comp.BoxLayout.BoxDocument.XmlDocument, StylesheetType.StyleSheet))
                            {
                                // Skips topic links that have no link, point to a stylesheet the
                                // chapter already has, or have no backing XML node.
                                if (link.Link == null || knownstylesheeturls.Contains(link.Link) || link.XmlNode == null)
                                    continue;

                                XmlNode head = XmlNodeWrapper.LookupChild(mCurrentChapter.Document.DocumentElement, "head");
                                // If the chapter has no head element, one is created as the first
                                // child of the document element.
                                if (head == null)
                                {
                                    head = XmlDocumentWrapper.CreateElement(mCurrentChapter.Document, "head");
                                    mCurrentChapter.Document.DocumentElement.PrependChild(head);
                                }
                                XmlNode reference = XmlDocumentWrapper.CreateElement(mCurrentChapter.Document, "link");
                                // The new link element copies the topic link's attributes, then
                                // its href is replaced by the link's resolved string.
                                XmlNodeWrapper.ReplaceAttributes(reference, link.XmlNode);
                                XmlNodeWrapper.SetAttribute(reference, "href", link.Link.ToString());
                                head.AppendChild(reference);
                            }
                        }
                    }
                    else
                    {
                        // A topic without a body box logs warning 40037 and adds no section. Its
                        // tempUrl is still mapped to the current chapter below.
                        LogEntry entry = new LogEntry();
                        entry.ErrorID			= 40037;
                        entry.Subsystem			= mSubsystemUIString;
                        entry.Message			= LocalizedStrings.Get(40, "Topic is missing the \"body\" element.");
                        entry.File				= url.ToFileSystemPath();
                        this.LogWarning(entry);
                    }

                    if (Target.IsPdf)
                    {
                        // For PDF targets, the markup of each node keyed in the layout's
                        // MapToNameDictionary is inserted via XmlNodeWrapper.InsertBefore relative
                        // to the chapter body.
                        foreach (XmlNode o in comp.BoxLayout.MapToNameDictionary.Keys)
                            XmlNodeWrapper.InsertBefore(mCurrentChapterBody, o.OuterXml);
                    }
                }
                // Every merged topic maps its tempUrl to the chapter it ended up in, whether it
                // opened that chapter or was appended.
                mSourceUrlToChapterMap[tempUrl] = mCurrentChapter;
                // A chapter is listed once in mChaptersWithCrossReferences, and only if at least
                // one of its topics has cross-reference marker boxes.
                if (comp.BoxLayout.CrossReferenceMarkerBoxes.Count > 0 && !mChaptersWithCrossReferences.Contains(mCurrentChapter))
                    mChaptersWithCrossReferences.Add(mCurrentChapter);
            }
        }

        /// <summary>
        /// Merges every temporary topic in list order and advances the progress bar by one per
        /// topic. After each topic it checks for an abort. The final CloseChapter closes the
        /// chapter still open after the last topic.
        /// </summary>
        protected void MergeTopics()
        {
            LogLine(LocalizedStrings.Get(9, "Creating chapters..."));
            SetProgress2(0, mTempTopics.Count);
            foreach (IUrl tempUrl in mTempTopics)
            {
                MergeSourceFile(tempUrl);
                IncProgress2(1);
                ThrowOnAborted();
            }
            CloseChapter();
        }

        /// <summary>
        /// Builds a preview for a single topic. It first resolves the topic's source URL through
        /// mFiles twice: the current source URL gives a FilePath, and that path's SourceUrl is
        /// looked up again. It then disposes and clears any earlier chapter layouts and makes this
        /// topic the only chapter. ProcessChapterProxies is then expected to fill mChapterLayouts,
        /// whose first layout is saved in the target's format.
        /// </summary>
        protected override IUrl GenerateFinalPreviewFile(CatapultTopicFile topic)
        {
            FilePath	filePath	= mFiles[topic.SourceUrl];
            topic.SourceUrl			= mFiles[filePath.SourceUrl];
            Url			finalPreview = null;
            mChapters.Clear();
            foreach (BoxLayout chapterLayout in mChapterLayouts)
            {
                chapterLayout.Dispose();
            }
            mChapterLayouts.Clear();
            mChapters.Add(topic);
            SetupPageNumberStyles(topic.XmlRoot, OriginalTopicUrl, null);
            ProcessChapterProxies();
            BoxLayout layout = mChapterLayouts[0];
            if (Target.IsXps)
            {
                // The XPS saver is wrapped in a delegate and run through ThreadUtilities on an STA
                // thread. The method continues once that action returns.
                finalPreview = Url.GenerateTemporary("xps");
                IBoxLayoutSaver saver = layout.LoadXpsSaver();
                // This action needs to be executed on an STA thread.
                Action saveAction = delegate { saver.Save(layout, finalPreview); };
                ThreadUtilities.ExecuteActionOnSTAThread(saveAction);
            }
            else if (Target.IsPdf)
            {
                finalPreview = Url.GenerateTemporary("pdf");
                IBoxLayoutPdfSaver saver = layout.LoadPdfSaver();
                // Bookmarks renamed while resolving duplicates are handed to the PDF saver.
                saver.RenamedBookmarks = mRenamedBookmarks;
                saver.Save(layout, finalPreview);
            }
            else if (Target.IsMsPowerPoint)
            {
                finalPreview = Url.GenerateTemporary("pptx");
                IBoxLayoutSaver saver = layout.LoadPptxSaver();
                saver.Save(layout, finalPreview);
            }
            else if (Target.IsEpub)
            {
                finalPreview = Url.GenerateTemporary("epub");
                // The EPUB preview URL carries the topic's source URL in its Tag.
                finalPreview.Tag = topic.SourceUrl;
                IBoxLayoutSaver saver = layout.LoadEpubSaver();
                saver.Save(layout, finalPreview);
            }
            else
            {
                // HTML final preview
                Url htmlUrl = Url.GenerateTemporary("htm");
                htmlUrl.OpenAs = "viewhtm";
                finalPreview = htmlUrl;
                topic.SourceUrl = finalPreview;
                topic.Save();
            }
            return finalPreview;
        }

        /// <summary>
        /// Makes sure the TorbeTraBlaze.css system resource exists in the output, with the
        /// project's Resources/Stylesheets copy as the source. It loads the stylesheet into
        /// TorbeTraStylesheet on the first call only, with root loading disallowed. Only files
        /// inside the output content folder get a link to it; others return after the stylesheet is
        /// loaded.
        /// </summary>
        protected override void AddTorbeTraCssRuntimeToSourceFile(CatapultTopicFile file)
        {
            IUrl source = new Url(Project.ContentFolder, "Resources/Stylesheets/TorbeTraBlaze.css");
            IUrl torbeTraCss = AssureSystemOutputResource(new Url("resources:BlazeTargetCompiler/TorbeTraBlaze.css", UrlParseOptions.Default, UriKind.RelativeOrAbsolute), source);
            if (TorbeTraStylesheet == null)
            {
                TorbeTraStylesheet = new CssStylesheet();
                TorbeTraStylesheet.Load(torbeTraCss, allowroot: false);
            }
            if (!OutputContentFolder.IsPrefixOf(file.SourceUrl))
                return;
            file.AquireStylesheetLink(torbeTraCss);
        }

        protected override XmlNode GenerateGlossary(IBox proxy)
        {
            // Each merged glossary term is paired with its SortAs value, which may be empty.
            List<KeyValuePair<string, string>> sortedKeys = new List<KeyValuePair<string, string>>();
            foreach (string term in MergedGlossaryFile.Term2EntryMap.Keys)
            {
                sortedKeys.Add(new KeyValuePair<string, string>(term, CatapultGlossaryFile.GetSortAs(MergedGlossaryFile.Term2EntryMap[term])));
            }
            // Sorting uses a language-aware sorter for the computed language, ignoring kana type
            // and using string sort. Each entry sorts by its SortAs value when non-empty,
            // otherwise by the term. So a term "The Widget" with SortAs "Widget" sorts among the W
            // entries.
            StringSorter sort = new StringSorter(GetComputedLanguage(), CompareOptions.IgnoreKanaType | CompareOptions.StringSort);
            sortedKeys.Sort((x, y) => sort.Compare(!String.IsNullOrEmpty(x.Value) ? x.Value : x.Key, !String.IsNullOrEmpty(y.Value) ? y.Value : y.Key));

            // Registers output CSS classes for entry, term and definition divs. The returned names
            // are the class attributes set on the generated elements.
            string divClass = AddOutputCssRule(proxy.Layout, proxy.Layout.EditorBehavior.divTag, "GlossaryPageEntry", proxy.Layout.EditorBehavior.divTag, "GlossaryPageEntry");
            string termClass = AddOutputCssRule(proxy.Layout, proxy.Layout.EditorBehavior.divTag, "GlossaryPageTerm", proxy.Layout.EditorBehavior.divTag, "GlossaryPageTerm");
            string definitionClass = AddOutputCssRule(proxy.Layout, proxy.Layout.EditorBehavior.divTag, "GlossaryPageDefinition", proxy.Layout.EditorBehavior.divTag, "GlossaryPageDefinition");

            // All glossary entries go into one container div with class MCGlossaryProxy, and that
            // div is what the method returns.
            XmlNode div = new XmlNodeCreator(proxy.Layout.EditorBehavior.divTag).Node;
            XmlNodeWrapper.SetAttributeString(div, "class", "MCGlossaryProxy");
            AddOutputCssRule(proxy, div);

            foreach (KeyValuePair<string, string> pair in sortedKeys)
            {
                string term = pair.Key;
                IUrl linkUrl = null;
                XmlNode entry = MergedGlossaryFile.Term2EntryMap[term];
                string termName = ProcessVariableText(term, Target, null, null);
                string linkVal = CatapultGlossaryFile.GetDefinitionLink(entry);
                string innerVal = CatapultGlossaryFile.GetDefinitionInnerText(entry);                
                innerVal = ProcessVariableText(innerVal, Target, null, null);

                // Letter headings are on unless the proxy's style sets mc-glossary-headings to
                // false. This is looked up again for each entry.
                bool generateHeadings = proxy.GetStyle().LookupBool("mc-glossary-headings", true);
                // An entry whose definition is a link logs warning 40011 against the resolved
                // link's file path. No markup is generated for that entry.
                if (!String.IsNullOrEmpty(linkVal))
                {
                    linkUrl = MergedGlossaryFile.ResolveLocalLink(linkVal, false);
                    LogEntry logEntry = new LogEntry();
                    logEntry.ErrorID = 40011;
                    logEntry.Subsystem = LocalizedStrings.Get(27, "Glossary Compiler");
                    logEntry.Message = LocalizedStrings.Get(28, "Glossary definition links are not supported in this output type.");
                    logEntry.File = linkUrl.ToFileSystemPath();
                    LogWarning(logEntry);
                }
                else
                {
                    if (generateHeadings && !String.IsNullOrEmpty(termName))
                    {
                        // The heading is the index heading for the first character of the SortAs
                        // value, or of the processed term name when SortAs is empty, upper-cased
                        // invariantly. Continuing the example above, "The Widget" gives a "W"
                        // heading.
                        string group = GetIndexHeading(!String.IsNullOrEmpty(pair.Value) ? pair.Value[0] : termName[0]).ToUpperInvariant();
                        // A heading is emitted for the first group. After that, without a
                        // collator, a heading is emitted for any group not yet in
                        // mGeneratedGlossaryHeaders. With a collator, one is emitted when the
                        // group's first character collates differently from the first character of
                        // the last recorded key. That dictionary is a field and is not cleared in
                        // this method.
                        if (mGeneratedGlossaryHeaders.Keys.Count == 0 ||
                            (_collator == null && !mGeneratedGlossaryHeaders.ContainsKey(group) || 
                            _collator != null && !_collator.SameCollatedCharForLanguage(mGeneratedGlossaryHeaders.Keys.Last()[0], group[0])))
                        {
                            mGeneratedGlossaryHeaders[group] = group;
                            GenerateGlossaryHeaderHtml(proxy, group, div);
                        }
                    }
                    
                    // Each entry is an entry div holding a term div, whose text is the
                    // variable-processed term, and a definition div holding the processed inner
                    // text.
                    XmlNode divEntry = XmlNodeWrapper.AddChild(div, proxy.Layout.EditorBehavior.divTag, false, null);
                    XmlNodeWrapper.SetAttribute(divEntry, "class", divClass);
                    XmlNode divTerm = XmlNodeWrapper.AddChild(divEntry, proxy.Layout.EditorBehavior.divTag, false, null);
                    XmlNodeWrapper.SetAttribute(divTerm, "class", termClass);
                    divTerm.InnerText = termName;
                    if (String.IsNullOrEmpty(linkVal))
                    {
                        XmlNode divDefinition = XmlNodeWrapper.AddChild(divEntry, proxy.Layout.EditorBehavior.divTag, false, null);
                        XmlNodeWrapper.SetAttribute(divDefinition, "class", definitionClass);
                        divDefinition.InnerText = innerVal;
                    }
                }
            }
            return div;
        }

        /// <summary>
        /// Reads the topic path from the proxy's sourcepath attribute and collects its
        /// relationships. It returns 0 and leaves the proxy untouched if the attribute is absent or
        /// no relationships are found. Otherwise it builds a RelationshipsProxy div, records the
        /// insert, swaps the div in for the proxy's source element and returns 1.
        /// </summary>
        protected override int ProcessRelationshipsProxy(IBox proxy)
        {
            string sourcepath = XmlNodeWrapper.GetAttributeString(proxy.SourceElement, "sourcepath");
            if (sourcepath == null)
                return 0;

            Url topicURL = new Url(sourcepath);
            Dictionary<string, UrlList> rellinks = new Dictionary<string, UrlList>();
            CollectRelationships(topicURL, rellinks);
            if (rellinks.Count == 0)
                return 0;

            XmlNode relnode = proxy.SourceElement.OwnerDocument.CreateElement(proxy.Layout.EditorBehavior.divTag);
            XmlNodeWrapper.SetAttribute(relnode, "class", "RelationshipsProxy");
            AddOutputCssRule(proxy, relnode);
            GenerateRelationshipsProxyHtml(proxy, rellinks, relnode);
            TargetCompiler.TrackProxyInsert(proxy, relnode);
            proxy.SourceElement.ParentNode.ReplaceChild(relnode, proxy.SourceElement);
            return 1;
        }
        
        /// <summary>
        /// Computes the inherited style of a relationships item element carrying the given class.
        /// The margin-left and margin-right values are returned, with "0" when a side is unset.
        /// Output class names are formed by prefixing the class, so "Concept" yields
        /// "GenRelItemTableConcept", "GenRelItemTextConcept", "GenRelItemPageTextConcept" and
        /// "GenRelItemAutoTextConcept". Table styles for these are generated against TorbeTra|xref.
        /// </summary>
        protected CssInheritedStyle GenerateRelationshipItemStyles(IBox proxy, string classname, out string tableclass, out string maintextclass, out string pagetextclass, out string leftmargin, out string rightmargin)
        {
            XmlNodeCreator nc = new XmlNodeCreator(proxy.Layout.EditorBehavior.relationshipsItemTag);
            nc.SetAttribute("class", classname);
            CssInheritedStyle itemstyledef = proxy.Layout.Stylesheet.GetInheritedStyle(nc.Node);
            
            leftmargin = itemstyledef.Style.LookupString("margin-left");
            if (leftmargin == null)
                leftmargin = "0";
            rightmargin = itemstyledef.Style.LookupString("margin-right");
            if (rightmargin == null)
                rightmargin = "0";

            tableclass     = "GenRelItemTable" + classname;
            maintextclass  = "GenRelItemText" + classname;
            pagetextclass  = "GenRelItemPageText" + classname;
            string autotextclass = "GenRelItemAutoText" + classname;
            
            GenerateOutputTableStyles(proxy, itemstyledef, tableclass, maintextclass, autotextclass, pagetextclass, "TorbeTra|xref");

            return itemstyledef;
        }
        
        /// <summary>
        /// Each relationship kind in rellinks gets a heading paragraph, then one table per linked
        /// topic that is included in the build. Page number layout depends on the target and the
        /// item style.
        /// </summary>
        protected void GenerateRelationshipsProxyHtml(IBox proxy, Dictionary<string, UrlList> rellinks, XmlNode div)
        {
            XmlNode insertnode = proxy.SourceElement;

            // Need this otherwise the tables will have all the properties from Normal.
            AssureResetStyle("td", "mcReset");
            foreach (KeyValuePair<string, UrlList> pair in rellinks)
            {
                // A kind is skipped when its URL list is empty or when none of its URLs is both
                // included in the build and present in mProcessedTopics. The scan stops at the
                // first match.
                if (pair.Value.Count == 0)
                    continue;

                // Only generate if we have at least one reference which is included in the build.

                int usedreferences = 0;
                foreach (Url url in pair.Value)
                {
                    IUrl tempTopicUrl;
                    if (IncludeInBuild(url) && mProcessedTopics.TryGetValue(url, out tempTopicUrl))
                    {
                        usedreferences++;
                        break;
                    }
                }
                if (usedreferences == 0)
                    continue;
                
                // Heading
                
                string pheadingclass = pair.Key + "Heading";
                // The heading paragraph's class is the kind plus "Heading". Its text is the
                // mc-label of the style computed for a relationships heading element with the kind
                // as class.
                XmlNode heading = insertnode.OwnerDocument.CreateElement("p");
                XmlNodeWrapper.SetAttribute(heading, "class", pheadingclass);
                div.AppendChild(heading);

                XmlNodeCreator nchnodecreator = new XmlNodeCreator(proxy.Layout.EditorBehavior.relationshipsHeadingTag);
                nchnodecreator.SetAttribute("class", pair.Key);
                CssInheritedStyle hstyledef = new CssInheritedStyle(new CssComputedStyle(proxy.Layout.Stylesheet.GetUncachedStyle(nchnodecreator.Node, nchnodecreator.Node, CssSkipLocalStyle.None), true));
                AddOutputCssRule(hstyledef, heading);
                heading.InnerText = GetLanguageSkinStyleProperty(hstyledef, "mc-label");

                // Items
                
                string ptableclass = null;
                string pmaintextclass = null;
                string ppagetextclass = null;
                string pleftmarginwithchnumwidth = null;
                string prightmarginwithchnumwidth = null;
                CssInheritedStyle itemstyledef = GenerateRelationshipItemStyles(proxy, pair.Key, out ptableclass, out pmaintextclass, out ppagetextclass, out pleftmarginwithchnumwidth, out prightmarginwithchnumwidth);
                
                foreach (Url url in pair.Value)
                {
                    // Items only need to be included in the build here. A bookmark fragment is
                    // added later only for topics that were also processed.
                    if (!IncludeInBuild(url))
                        continue;

                    // Get Title
                    string topicTitle = GetTopicTitle(url);
                               
                    // Construct rel table
                    
                    XmlNode ptable = XmlNodeWrapper.AddChild(div, "table", false, null);
                    CssRulesetItem.SetStyleProperty(ptable, "width", "100%");
                    XmlNodeWrapper.SetAttribute(ptable, "cellspacing", 0);
                    XmlNodeWrapper.SetAttribute(ptable, "cellpadding", 0);
                    XmlNodeWrapper.SetAttribute(ptable, "class", ptableclass);
                    XmlNodeWrapper.SetAttribute(ptable, "TorbeTra:generatedToc", true);

                    // Non-EPUB tables get a left margin column sized to the item's left margin.
                    // Every table has a text column and a right margin column sized to the right
                    // margin.
                    if (!Target.IsEpub)
                    {
                        XmlNode col1 = XmlNodeWrapper.AddChild(ptable, "col", false, null);
                        CssRulesetItem.SetStyleProperty(col1, "width", pleftmarginwithchnumwidth);
                    }
                    XmlNodeWrapper.AddChild(ptable, "col", false, null);
                    bool leader = false;
                    bool posinside = false;
                    // On non-EPUB targets, an mc-pagenum-position of "inside" puts the page number
                    // inside the text cell. Any other value adds a separate leader column and cell
                    // for it. EPUB gets neither, so no page number reference is generated.
                    if (!Target.IsEpub)
                    {
                        if (itemstyledef.Style.LookupString("mc-pagenum-position") == "inside")
                            posinside = true;
                        else
                            leader = true;
                    }
                    XmlNode col3 = null;
                    if (leader)
                    {
                        col3 = XmlNodeWrapper.AddChild(ptable, "col", false, null);
                        // The leader column width comes from mc-leader-offset, or 10pt when that
                        // is unset.
                        string offset = itemstyledef.Style.LookupString("mc-leader-offset");
                        if (offset == null)
                            offset = "10pt";
                        if (offset != null)
                            CssRulesetItem.SetStyleProperty(col3, "width", offset);
                    }
                    XmlNode col4 = XmlNodeWrapper.AddChild(ptable, "col", false, null);
                    CssRulesetItem.SetStyleProperty(col4, "width", prightmarginwithchnumwidth);

                    // Do the TR/TDs
                    
                    XmlNode tr = XmlNodeWrapper.AddChild(ptable, "tr", false, null);                    
                    if (!Target.IsEpub)
                    {
                        // The margin cells use the mcReset class that AssureResetStyle guarantees
                        // above, so they do not pick up Normal's properties.
                        XmlNode leftmargintd = XmlNodeWrapper.AddChild(tr, "td", false, null);
                        XmlNodeWrapper.SetAttribute(leftmargintd, "class", "mcReset");
                    }
                    
                    XmlNode td1 = XmlNodeWrapper.AddChild(tr, "td", false, null);
                    XmlNodeWrapper.SetAttribute(td1, "class", pmaintextclass);
                    XmlNode td2 = null;
                    if (leader)
                    {
                        td2 = XmlNodeWrapper.AddChild(tr, "td", false, null);
                        XmlNodeWrapper.SetAttribute(td2, "class", ppagetextclass);
                        XmlNodeWrapper.SetAttribute(td2, "TorbeTra:generatedLink", true);
                    }
                    XmlNode td4 = XmlNodeWrapper.AddChild(tr, "td", false, null);
                    XmlNodeWrapper.SetAttribute(td4, "class", "mcReset");
                    
                    // Content: paratext
                    int content = 1;
                    Url urlwithfragment = url.ToUrl();
                    IUrl tempTopicUrl;
                    string bookmark;
                    // When the topic was processed and its temporary topic has a recorded first
                    // bookmark, that bookmark becomes the URL fragment the xref targets.
                    if (mProcessedTopics.TryGetValue(url, out tempTopicUrl) && mTempTopicToFirstBookmark.TryGetValue(tempTopicUrl, out bookmark))
                        urlwithfragment.Fragment = bookmark;

                    if (content != 0)
                    {
                        // The text cell holds a TorbeTra:xref formatted as {paratext}. Its target
                        // is the unescaped plain fragment, so the displayed text is taken from the
                        // target paragraph. The class's source CSS rule is copied to the output.
                        XmlNode r = XmlNodeWrapper.AddChild(td1, "TorbeTra:xref", false, null);
                        CssRulesetItem.SetStyleProperty(r, "mc-format", "{paratext}");
                        XmlNodeWrapper.SetAttribute(r, "TorbeTra:xrefTarget", Url.SimpleUnescaped(urlwithfragment.PlainFragment));
                        XmlNodeWrapper.SetAttribute(r, "class", pmaintextclass);
                        XmlNodeWrapper.SetAttribute(td1, "TorbeTra:generatedLink", true);

                        CopySourceCssRuleToOutput(proxy.Layout, "TorbeTra:xref", pmaintextclass);
                    }
                    else
                    {
                        td1.InnerText = topicTitle;
                    }

                    // The leader is turned off for printer-based targets that are not Blaze, and
                    // whenever the page number sits inside the text cell.
                    if ((Target.IsPrinterBased && !Target.IsBlaze) || posinside)
                    {
                        CssRulesetItem.SetStyleProperty(td1, "mc-leader-format", "none");
                    }

                    XmlNode r2 = null;
                    if (leader)
                    {
                        // The page number xref goes into the leader cell in leader mode, or after
                        // the paragraph text in the text cell in inside mode. It shares the text
                        // xref's target and uses the RelLinkPageNumber class.
                        r2 = XmlNodeWrapper.AddChild(td2, "TorbeTra:xref", false, null);
                    }
                    else if (posinside)
                    {
                        r2 = XmlNodeWrapper.AddChild(td1, "TorbeTra:xref", false, null);
                    }
                    if (r2 != null)
                    {
                        XmlNodeWrapper.SetAttribute(r2, "class", "RelLinkPageNumber");
                        CopySourceCssRuleToOutput(proxy.Layout, "TorbeTra:xref", "RelLinkPageNumber");
                        XmlNodeWrapper.SetAttribute(r2, "TorbeTra:xrefTarget", Url.SimpleUnescaped(urlwithfragment.PlainFragment));
                    }
                }
            }
        }
        #endregion

        #region Blaze compiler helpers
        /// <summary>
        /// Gets the name of the current topic being processed.
        /// </summary>
        public string CurrentTitle
        {
            get
            {
                // Resolves the title of CurrentTopicSourceFile through GetTopicTitle on every
                // read.
                return GetTopicTitle(CurrentTopicSourceFile);
            }
        }

        /// <summary>
        /// The type of the last generated thumbnail image
        /// </summary>
        /// <value>The type of the thumbnail.</value>
        public string ThumbnailType
        {
            get
            {
                // Returns the stored mLastThumbnailType.
                return mLastThumbnailType;
            }
        }

        protected string GetSkinProperty(string what, string def)
        {
            // Prefixes the property name with "Formats/" and looks it up in the language skin for
            // the computed language, passing def as the default. For example, "Toolbar" is read as
            // "Formats/Toolbar".
            return GetLanguageSkinProperty(GetComputedLanguage(), String.Format("Formats/{0}", what), def);
        }
        #endregion
    }
}
