/*
 * Rewrites links and cross-reference text in laid-out box documents for printer-based PDF and ePub
 * output, and drives the content pass that produces those layouts. ResolveDuplicateBookmarkNames
 * and ResolveDuplicateImageMapIDs rename bookmark and image-map names already met in earlier
 * layouts, using the shared NextAnchor counter, and record bookmark renames in mRenamedHrefs.
 * UpdateCrossReferences applies those renames and retargets hrefs through the topic and chapter
 * maps, then re-formats cross-reference text and caches loaded target documents in mXrefTargetMap.
 * UpdateCrossReferences2 reads that cache, so it sees loaded targets only after
 * UpdateCrossReferences has run, and it also joins runs of index page numbers into ranges. Both
 * update methods return how many changes they made.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Reflection;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.CssKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CatapultCompilerKit;

namespace TELTATRO.CatapultCompilerBlazeKit
{
    public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
    {

        /// <summary>
        /// Returns a count that includes only cross-reference boxes whose inner XML changed; href
        /// rewrites in this method are not counted.
        /// </summary>
        public int UpdateCrossReferences(BoxLayout layout)
        {
            int updateCount = 0;
            // Only for PDF. Each auto-numbered box whose first "a" descendant carries
            // generatedBookmark maps its old name to the autonumber text followed by a name built
            // from the element's text, trimmed at the end. For example, autonum "Figure 3: " and a
            // built name "Chart" give "Figure 3: Chart".
            if (Target.IsPdf)
            {
                foreach (IBox box in layout.AutoNumberedBoxes)
                {
                    XmlNode anode = box.SourceElement.LookupDecendant("a");
                    if (anode != null)
                    {
                        string name = anode.GetAttributeString("name");
                        if (anode.GetAttributeString("TorbeTra:generatedBookmark") != null)
                        {
                            string autoNum = box.SourceElement.GetAttributeString("TorbeTra:autonum");
                            string fullName = GenerateSafeBookmarkName(box.SourceElement.InnerText, null);
                            string newName = (autoNum + fullName).TrimEnd();
                            // The first rename recorded for a name is kept, and later boxes with
                            // the same name are ignored, so Add never meets a duplicate key.
                            if (!mRenamedBookmarks.ContainsKey(name))
                                mRenamedBookmarks.Add(name, newName);
                        }
                    }
                }
            }

            // links come from image map areas and from hyperlink boxes
            List<XmlNode> hrefNodes = new List<XmlNode>();
            // Every child node of each map element is taken as an area, without checking its
            // element name.
            foreach (XmlNode mapNode in layout.MapToNameDictionary.Keys)
            {
                foreach (XmlNode areaNode in mapNode.ChildNodes)
                    hrefNodes.Add(areaNode);
            }
            foreach (IBox box in layout.HyperlinkMarkerBoxes)
                hrefNodes.Add(box.SourceElement);

            // The cases are tried in order: an explicit rename, a bare "#", a link into a
            // processed topic, then an absolute local file outside the output folder. Any other
            // href is left unchanged.
            foreach (XmlNode hrefNode in hrefNodes)
            {
                string href = hrefNode.GetAttributeString("href");
                if (href != null)
                {
                    IUrl xurl = new Url(href);
                    if (mRenamedHrefs.ContainsKey(xurl))
                        hrefNode.SetAttribute("href", mRenamedHrefs[xurl].ToString());
                    else if (href == "#")
                    {
                        // A bare "#" targets the top of the current topic, so the layout's chapter
                        // URL is mapped to its first source topic, then to that topic's temp URL,
                        // then to the temp topic's first bookmark.
                        IUrl topicUrl = mChapterUrlToFirstSourceUrlMap[layout.BoxDocument.SourceUrl];
                        IUrl tempTopicUrl = mProcessedTopics[topicUrl];

                        // update topic to new bookmark
                        string firstBookmark = mTempTopicToFirstBookmark[tempTopicUrl];
                        hrefNode.SetAttribute("href", "#" + firstBookmark);
                    }
                    else if (mProcessedTopics.ContainsKey(xurl.ToPathOnly()))
                    {
                        Url pathOnlyUrl = xurl.ToPathOnly();
                        IUrl tempTopicUrl = mProcessedTopics[pathOnlyUrl];

                        // update topic to new bookmark
                        string firstBookmark = mTempTopicToFirstBookmark[tempTopicUrl];
                        // Making the URL relative to itself leaves only what the link holds beyond
                        // its own path. The code treats an empty result as a link to the whole
                        // topic and points it at the topic's first bookmark.
                        xurl = xurl.ToRelative(xurl);
                        // In ePub, topics that belong to a chapter file are linked through that
                        // file. An empty remainder becomes "chapterfile#firstBookmark"; otherwise
                        // the remainder is combined with the chapter file. Elsewhere, an empty
                        // remainder becomes a bare "#firstBookmark" and any other remainder is
                        // written as it is.
                        if (Target.IsEpub && mSourceUrlToChapterMap.ContainsKey(pathOnlyUrl))
                        {
                            if (xurl.IsEmpty)
                                xurl = new Url(mSourceUrlToChapterMap[pathOnlyUrl].SourceUrl.Name + "#" + firstBookmark);
                            else
                                xurl = new Url(mSourceUrlToChapterMap[pathOnlyUrl].SourceUrl.ToFileOnly(), xurl);
                        }
                        else if (xurl.IsEmpty)
                            xurl = new Url("#" + firstBookmark);
                        hrefNode.SetAttribute("href", xurl.ToString());
                    }
                    else
                    {
                        // Only absolute local-file links that point outside the output folder
                        // reach this branch.
                        if (xurl.IsLocalFile && !xurl.IsRelative && !OutputFolder.IsPrefixOf(xurl))
                        {
                            if (Target.IsEpub)
                            {
                                var relativePath = xurl.ToRelativeFile(OutputFolder).ToString();
                                // The "../" segments and everything up to and including "Content/"
                                // are removed. For example, "../../Content/Images/a.png" becomes
                                // "Images/a.png". A path with no "Content/" keeps what is left.
                                relativePath = relativePath.Replace("../", string.Empty);
                                // The Replace call drops every "../" anywhere in the string, not
                                // only the leading ones, and the cut happens after the first
                                // "Content/".
                                if (relativePath.Contains("Content/"))
                                    relativePath = relativePath.Substring(relativePath.IndexOf("Content/") + "Content/".Length);
                                hrefNode.SetAttribute("href", relativePath);
                            }
                            else
                            {
                                // mWarnedUrls is a field, so a file is warned about once across
                                // every layout this compiler updates, not once per layout.
                                if (!mWarnedUrls.Contains(xurl))
                                {
                                    mWarnedUrls.Add(xurl.ToUrl());
                                    LogEntry entry = new LogEntry();
                                    entry.ErrorID = 40017;
                                    entry.Subsystem = mSubsystemUIString;
                                    entry.Message = String.Format(LocalizedStrings.Get(42, "Unresolved link(s) to file: {0}. File may not be included in the output."), xurl.ToString());
                                    entry.File = xurl.ToString();
                                    LogWarning(entry);
                                }
                                // Only files under the project folder are rewritten. A PDF is
                                // first copied into the output folder and the returned URL is
                                // used; the href becomes the path relative to its own folder, and
                                // preserveLink marks it. Files outside the project keep their
                                // absolute href.
                                if (Project.SourceUrl.ToFolder().IsPrefixOf(xurl))
                                {
                                    if (xurl.HasExtensionIn("pdf"))
                                    {
                                        xurl = CopyPDFResourceToOutputFolder(xurl);
                                    }
                                    IUrl relative = xurl.ToRelative(xurl.ToFolder());
                                    hrefNode.SetAttribute("href", relative);
                                    hrefNode.SetTorbeTraAttribute("preserveLink", true);
                                }
                            }

                        }
                    }
                }
            }

            // The marker boxes are copied to an array once, so the loop indexes a fixed snapshot
            // even if the layout's collection changes during formatting.
            int count = layout.CrossReferenceMarkerBoxes.Count;
            IBox[] crossReferences = layout.CrossReferenceMarkerBoxes.ToArray();

            //loop in reverse order because the function can change the crossReferences population, which is layout.CrossReferenceBoxes
            for (int i = count - 1; i >= 0; i--)
            {
                IBox xrefBox = crossReferences[i];
                // Boxes that are detached from the box tree, or whose element has been removed
                // from the XML, are skipped.
                if (xrefBox.ParentBox == null) continue;
                if (xrefBox.SourceElement.ParentNode == null) continue;

                // The format comes from the box's mc-format style and is then adjusted for the
                // language skin.
                string format = xrefBox.GetStyle().LookupString("mc-format");
                format = layout.ProcessLanguageSkinFormat(format, xrefBox);

                string target = xrefBox.SourceNode.GetAttributeString("TorbeTra:xrefTarget");
                string path = xrefBox.SourceNode.GetAttributeString("href");
                IUrl foundTargetUrl = null;

                // This rewrites the href the same way the topic-link case above does, and it also
                // keeps the temp topic URL in foundTargetUrl so the target topic can be loaded
                // further down.
                if (path != null)
                {
                    IUrl xurl = new Url(path);
                    if (mProcessedTopics.ContainsKey(xurl.ToPathOnly()))
                    {
                        Url pathOnlyUrl = xurl.ToPathOnly();
                        foundTargetUrl = mProcessedTopics[xurl.ToPathOnly()];
                        string firstBookmark = mTempTopicToFirstBookmark[foundTargetUrl];
                        xurl = xurl.ToRelative(xurl);
                        if (Target.IsEpub && mSourceUrlToChapterMap.ContainsKey(pathOnlyUrl))
                        {
                            if (xurl.IsEmpty)
                                xurl = new Url(mSourceUrlToChapterMap[pathOnlyUrl].SourceUrl.Name + "#" + firstBookmark);
                            else
                                xurl = new Url(mSourceUrlToChapterMap[pathOnlyUrl].SourceUrl.ToFileOnly(), xurl);
                        }
                        else if (xurl.IsEmpty)
                            xurl = new Url("#" + firstBookmark);
                        xrefBox.SourceElement.SetAttribute("href", xurl.ToString());
                    }
                }

                if (target != null)
                {
                    // When the target name finds no box, the xref text stays as it was and is not
                    // counted.
                    var targetBox = FindCrossReferenceTargetBox(target);
                    if (targetBox != null)
                    {
                        // In ePub, an xref with no href gets one that names the target layout's
                        // file plus "#" and the target name.
                        if (path == null && Target.IsEpub)
                        {
                            // If the xref is internal, then we need to set the xurl
                            IUrl xurl = new Url(targetBox.Layout.BoxDocument.SourceUrl.Name + "#" + target);
                            xrefBox.SourceElement.SetAttribute("href", xurl.ToString());
                        }

                        //We can format any XRef, but we need to load the target document if possible to pass
                        //variable info to the formatter
                        XmlDocument sourceDoc = targetBox.SourceElement.OwnerDocument;
                        // When the target topic loads, its document replaces the target box's
                        // owner document and is cached by target name for UpdateCrossReferences2.
                        // A later xref to the same target overwrites the cached entry.
                        if (foundTargetUrl != null)
                        {
                            var foundTarget = Project.TryLoadTopic(foundTargetUrl, true);
                            if (foundTarget != null)
                            {
                                sourceDoc = foundTarget.Document;
                                mXrefTargetMap[target] = sourceDoc;
                            }
                        }
                        // The formatter is built on the chosen document and the target layout's
                        // stylesheet, is initialised from the document formatter, and is then set
                        // up by the xref's layout with the format and both boxes.
                        var formatter = new Formatter(sourceDoc, targetBox.Layout.Stylesheet);
                        formatter.InitFrom(DocumentFormatter.Formatter);
                        xrefBox.Layout.InitFormatter(formatter, format, xrefBox, targetBox);

                        var inner = formatter.Format(format);

                        // Only a real change is written and counted, so a return of zero means no
                        // xref text changed in this call.
                        if (inner != xrefBox.SourceElement.InnerXml)
                        {
                            xrefBox.SourceElement.InnerXml = inner;
                            updateCount++;
                        }
                    }
                }
            }

            return updateCount;
        }

        /// <summary>
        /// This second pass differs from UpdateCrossReferences in three ways: the format first goes
        /// through ProcessVariableText, no hrefs are rewritten, and target documents come only from
        /// mXrefTargetMap. After re-formatting, it joins index page runs.
        /// </summary>
        public int UpdateCrossReferences2(BoxLayout layout)
        {
            int updateCount = 0;
            int count = layout.CrossReferenceMarkerBoxes.Count;
            IBox[] crossReferences = layout.CrossReferenceMarkerBoxes.ToArray();

            //loop in reverse order because the function can change the crossReferences population, which is layout.CrossReferenceBoxes
            for (int i = count - 1; i >= 0; i--)
            {
                IBox xrefBox = crossReferences[i];
                if (xrefBox.ParentBox == null) continue;
                if (xrefBox.SourceElement.ParentNode == null) continue;

                string format = ProcessVariableText(xrefBox.GetStyle().LookupString("mc-format"), Target, null, null);
                format = layout.ProcessLanguageSkinFormat(format, xrefBox);

                string target = xrefBox.SourceNode.GetAttributeString("TorbeTra:xrefTarget");                

                if (target != null)
                {
                    var targetBox = FindCrossReferenceTargetBox(target);
                    if (targetBox != null)
                    {
                        //We can format any XRef, but we need to load the target document if possible to pass
                        //variable info to the formatter
                        XmlDocument sourceDoc = targetBox.SourceElement.OwnerDocument;
                        // When no document was cached for this target, the target box's own owner
                        // document is used.
                        if (mXrefTargetMap.ContainsKey(target))
                        {
                            sourceDoc = mXrefTargetMap[target];
                        }
                        var formatter = new Formatter(sourceDoc, targetBox.Layout.Stylesheet);
                        formatter.InitFrom(DocumentFormatter.Formatter);
                        xrefBox.Layout.InitFormatter(formatter, format, xrefBox, targetBox);

                        var inner = formatter.Format(format);

                        if (inner != xrefBox.SourceElement.InnerXml)
                        {
                            xrefBox.SourceElement.InnerXml = inner;
                            updateCount++;
                        }
                    }
                }
            }

            //join consecutive index page numbers into a page range
            for (int i = 0; i < crossReferences.Length; i++)
            {
                IBox xrefBox = crossReferences[i];
                if (xrefBox.ParentBox == null) continue;
                if (xrefBox.SourceElement.ParentNode == null) continue;
                // Only boxes with the class IndexPageNumber are joined.
                if (xrefBox.SourceElement.GetAttributeString("class") != "IndexPageNumber") continue;

                string format = ProcessVariableText(xrefBox.GetStyle().LookupString("mc-format"), Target, null, null);
                // Text that is not an integer gives -1, so such a box is never a starting point.
                // The format must be exactly "{page}".
                int page = Value.GetIntValue(xrefBox.SourceElement.InnerText, -1);
                // The separator may be inherited from ancestors and defaults to "-".
                string sep = xrefBox.GetStyle().LookupFullyInheritedString("mc-page-sequence-separator");
                if (sep == null)
                    sep = "-";

                if (format == "{page}" && page >= 0)
                {
                    IBox xrefMatch = xrefBox;
                    IBox lastMatch = null;
                    int destPage = page;
                    int lastPage = 0;

                    CustomXmlNodeList passedNodes = new CustomXmlNodeList();
                    // The walk follows visible boxes in the same column. Boxes that are not
                    // "{page}" inline boxes do not stop it. A page number equal to the previous
                    // one, or one greater, extends the run; any other page ends the walk before
                    // that box is recorded. For example, pages 4, 5, 5, 6, 8 give lastPage 6.
                    while (true)
                    {
                        xrefMatch = xrefMatch.NextVisibleSameColumnBox;
                        if (xrefMatch == null)
                            break;

                        if (xrefMatch.UsedDisplayType == CssDisplayType.Inline && xrefMatch.GetStyle().LookupString("mc-format") == "{page}")
                        {
                            int newPage = Value.GetIntValue(xrefMatch.SourceElement.InnerText, -1);

                            if (newPage != (destPage + 1) && newPage != (destPage))
                                break;
                            destPage = newPage;
                            lastMatch = xrefMatch;
                            lastPage = newPage;
                        }
                        // Every box passed is recorded, including the separators between page
                        // numbers, so they can be removed along with the joined numbers.
                        passedNodes.Add(xrefMatch.SourceElement);
                    }

                    // When the run only repeats the same page, as in 5, 5, the text stays as it is
                    // but the repeats are still removed.
                    if (lastMatch != null)
                    {
                        if (page != lastPage)
                        {
                            string pageFormat = string.Format("{0}{1}{2}", page, sep, lastPage);
                            updateCount++;
                            xrefBox.SourceElement.InnerText = pageFormat;
                        }

                        // Nodes are removed in walk order up to and including the last matching
                        // page, and each removal is counted. Boxes passed after that page stay in
                        // place.
                        foreach (XmlNode candidateToRemove in passedNodes)
                        {
                            candidateToRemove.ParentNode.RemoveChild(candidateToRemove);
                            updateCount++;
                            if (candidateToRemove == lastMatch.SourceElement)
                                break;
                        }
                    }
                }
            }

            return updateCount;
        }

        /// <summary>
        /// Fills the TOC link map, scans the condition-filtered TOC, and adds any proxies that are
        /// needed. It then links cross-references, merges topics and processes chapters, in that
        /// order.
        /// </summary>
        protected override void ProcessAllContent()
        {
            FillTocLinkMap();

            // This only logs a warning; compilation continues with the same settings.
            if (Target.EnableGenerateMobi && Target.IsDynamicEpub)
            {
                LogWarning(new LogEntry
                {
                    Message = LocalizedStrings.Get(75, "Dynamic content is not supported for mobi files.  Create another ePub target with dynamic content disabled for valid mobi output."),
                    ErrorID = 130010,
                    Subsystem = LocalizedStrings.Get(76, "Compiler"),
                    Target = Target.Name,
                    File = Target.SourceUrl.ToFileSystemPath()
                });
            }
            // The progress range is sized by the number of TOC links.
            SetProgress2(0, TocLinks.Count);

            var tocFile = ApplyConditions(FullTocFile);

            ScanTocEntryChildNodes(tocFile.XmlRoot, 0);
            // mCurrentTempTopic is saved here and restored after the proxy scans, so it stays as
            // the main TOC scan left it.
            IUrl oldTopicUrl = mCurrentTempTopic;
            // A TOC proxy is generated only when no topic already holds one and the target asks
            // for it. The glossary and index proxies also need glossary terms or index entries.
            // Each proxy is scanned as a depth-1 entry.
            if (TopicsWithTocProxies.Count == 0 && Target.GenerateTOCProxy)
            {
                var tocProxy = GenerateTOCProxy(tocFile);
                ScanTocEntry(tocProxy, 1);
            }

            if (TopicsWithGlossaryProxies.Count == 0 && Target.GenerateGlossaryProxy && MergedGlossaryFile.Term2EntryMap.Count > 0)
            {
                var glossaryProxy = GenerateGlossaryProxy(tocFile);
                ScanTocEntry(glossaryProxy, 1);
            }

            if (TopicsWithIndexProxies.Count == 0 && Target.GenerateIndexProxy && this.HasIndexEntries)
            {
                var indexProxy = GenerateIndexProxy(tocFile);
                ScanTocEntry(indexProxy, 1);
            }
            mCurrentTempTopic = oldTopicUrl;

            LinkCrossReferences();
            MergeTopics();
            ProcessChapters();
        }

        /// <summary>
        /// Bookmark names are checked against mBookmarkNames across every layout. A name met before
        /// is renamed to name_..N, and the original topic#name is mapped to the new anchor. For
        /// example, "intro" seen earlier with NextAnchor at 7 becomes "intro_..7", and
        /// "topic.htm#intro" maps to "#intro_..7".
        /// </summary>
        protected void ResolveDuplicateBookmarkNames(BoxLayout layout, IUrl url)
        {
            //(this handles the same topic referenced multiple times within one layout)
            if (mTempTopicToSourceUrlMap.ContainsKey(url))
                url = mTempTopicToSourceUrlMap[url];
            foreach (IBox hrefBox in layout.HyperlinkMarkerBoxes)
            {
                string name = hrefBox.SourceElement.GetAttributeString("name");
                if (!String.IsNullOrEmpty(name))
                {
                    if (mBookmarkNames.Contains(name))
                    {
                        IUrl urlToChange = new Url(String.Format("{0}#{1}", url.ToString(), name));
                        string newName = String.Format("{0}_..{1}", name, (NextAnchor++).ToString());
                        IUrl newHref = new Url("#" + newName);
                        mRenamedHrefs[urlToChange] = newHref;
                        hrefBox.SourceElement.SetAttributeString("name", newName, true, null);
                    }
                    else
                        mBookmarkNames.Add(name);
                }
            }

            //change hrefs that point to renamed bookmarks
            foreach (IBox box in layout.HyperlinkMarkerBoxes)
            {
                string href = box.SourceElement.GetAttributeString("href");
                if (!String.IsNullOrEmpty(href))
                {
                    IUrl xurl = new Url(href);
                    // Only bare "#name" links in this layout are fixed here. Links to this topic
                    // from other topics are matched through mRenamedHrefs in
                    // UpdateCrossReferences.
                    if (xurl.IsAnchorName)
                    {
                        IUrl fullUrl = xurl.ToAbsolute(url);
                        if (mRenamedHrefs.ContainsKey(fullUrl))
                            box.SourceElement.SetAttribute("href", mRenamedHrefs[fullUrl].ToString());
                    }
                }
            }

        }

        /// <summary>
        /// The map name comes from a usemap value starting with "#", or else from the ismap value;
        /// a usemap value without "#" is skipped. Names already met in earlier layouts are renamed
        /// to name_N through NextAnchor. For example, "nav" becomes "nav_3" when NextAnchor is 3.
        /// </summary>
        protected void ResolveDuplicateImageMapIDs(BoxLayout layout, IUrl sourceUrl)
        {
            // (this handles the same topic referenced multiple times within one layout)
            foreach (IBox mediaBox in layout.MediaBoxes)
            {
                if (mediaBox.SourceName == "img")
                {
                    string mapName = null;
                    bool isUseMap = true;
                    string value = mediaBox.SourceElement.GetAttributeString("usemap");
                    if (value != null)
                    {
                        if (value.StartsWith("#"))
                        {
                            mapName = value.Substring(1);
                        }
                    }
                    else
                    {
                        mapName = mediaBox.SourceElement.GetAttributeString("ismap");
                        isUseMap = false;
                    }

                    if (!String.IsNullOrEmpty(mapName))
                    {
                        // A map name with no matching map element only logs a warning, and the img
                        // is left unchanged.
                        if (!layout.NameToMapDictionary.ContainsKey(mapName))
                        {
                            // this shouldn't happen because the attribute existed and the name wasn't null
                            LogEntry logEntry = new LogEntry();
                            logEntry.ErrorID = 20049;
                            logEntry.Subsystem = mSubsystemUIString;
                            logEntry.Message = LocalizedStrings.Get(77, "Missing image map: ") + mapName;
                            logEntry.File = sourceUrl.ToFileSystemPath();
                            LogWarning(logEntry);
                        }
                        else if (mImageMapNames.Contains(mapName))
                        {
                            // this map needs to be renamed
                            string newName = String.Format("{0}_{1}", mapName, (NextAnchor++).ToString());
                            // The new name is written back to whichever attribute supplied the old
                            // one, keeping the "#" for usemap.
                            if (isUseMap)
                                mediaBox.SourceElement.SetAttributeString("usemap", "#" + newName, true, null);
                            else
                                mediaBox.SourceElement.SetAttributeString("ismap", newName, true, null);

                            // change the name of the xml node and in related dictionaries
                            XmlNode mapNode = layout.NameToMapDictionary[mapName];
                            mapNode.SetAttributeString("id", newName, true, null);
                            // Both dictionaries are updated together so they stay inverse to each
                            // other under the new name.
                            layout.NameToMapDictionary.Remove(mapName);
                            layout.MapToNameDictionary.Remove(mapNode);
                            layout.NameToMapDictionary[newName] = mapNode;
                            layout.MapToNameDictionary[mapNode] = newName;
                        }
                        else
                            mImageMapNames.Add(mapName);
                    }
                }
            }
        }
    }
}
