/*
 * Writes the paginated chapter layouts in mChapterLayouts to XPS, EPUB, PDF or PowerPoint. When
 * mMultiDocument is set, each layout is saved to its own file. Otherwise the first layout's saver
 * opens one package, every layout is added to it in order, and EndPackage closes it in a finally
 * block. MakeSingleDocumentLinks collects bookmark positions, offset by the page counts of earlier
 * chapters, and shortens relative links before anything is saved. Every output URL is appended to
 * mFinalChapterFiles. AddTocEntry builds a nested TOC tree across calls through mCurrentTocEntry,
 * and CopyPDFResourceToOutputFolder copies each linked resource into the output folder at most
 * once.
 */
using TELTATRO.AppKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlPageKit;
using TELTATRO.XmlTextKit;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace TELTATRO.CatapultCompilerBlazeKit
{
	public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
	{
		/// <summary>
		/// Returns without output when there are no layouts; the single-package path writes to
		/// OutputFile with its extension changed to xps.
		/// </summary>
		protected void GenerateChapterXps()
		{
			if (mChapterLayouts.Count == 0)
				return;
			IUrl outputFile = OutputFile.ToExtension("xps");
			if (mMultiDocument)
			{
				foreach (BoxLayout layout in mChapterLayouts)
				{
					LogLine(string.Format(LocalizedStrings.Get(29, "Generating XPS for {0}..."), layout.BoxDocument.SourceUrl.Name));
					ExecContext.ThrowOnAborted();
					IBoxLayoutSaver xpsBuilder = layout.LoadXpsSaver();
					xpsBuilder.Save(layout);
					ThrowOnAborted();

					mFinalChapterFiles.Add(xpsBuilder.Url.ToUrl());
				}
			}
			else
			{
				// Runs before the package is filled so the shared bookmark map and shortened hrefs
				// are in place when each layout is added.
				MakeSingleDocumentLinks();

				IBoxLayoutSaver xpsBuilder = mChapterLayouts[0].LoadXpsSaver();
				xpsBuilder.StartPackage(outputFile);
				try
				{
					// The package counts as one final file, so its URL is recorded once rather
					// than once per chapter.
					mFinalChapterFiles.Add(xpsBuilder.Url.ToUrl());					
					foreach (BoxLayout layout in mChapterLayouts)
					{
						LogLine(string.Format(LocalizedStrings.Get(30, "Adding XPS for {0}..."), layout.BoxDocument.SourceUrl.Name));
						// Chapter counters are cleared before each Add, as in the EPUB, PDF and
						// PowerPoint package paths.
						layout.FeaderDocumentFormatter.ChapterCounterManager.Clear(); 

						xpsBuilder.Add(layout);
						ThrowOnAborted();
					}
					LogLine(string.Format(LocalizedStrings.Get(31, "Saving XPS {0}..."), outputFile.Name));
				}
				finally
				{
					// EndPackage sits in finally so the package is closed even when ThrowOnAborted
					// throws partway through the loop.
					xpsBuilder.EndPackage();
				}
				ThrowOnAborted();
			}
		}
		/// <summary>
		/// Before saving, formats auto-numbers in every layout and writes computed CSS column
		/// widths into the source markup, then saves the shared stylesheet once, then saves per
		/// chapter or as one package like the XPS path.
		/// </summary>
		protected void GenerateChapterEpub()
		{
			if (mChapterLayouts.Count == 0)
				return;
			DocumentFormatter.UsePresets = true;

			foreach (BoxLayout layout in mChapterLayouts)
			{
				DocumentFormatter.FormatAutoNumbers(layout.BoxDocument.XmlDocument, TorbeTraStylesheet, layout.Stylesheet);
				foreach (TableOuterBox tableWrapper in layout.TableBoxes)
				{
					TableBox table = tableWrapper.InnerTable;
					if (table == null || table.Columns == null)
						continue;
					foreach (TableColumn column in table.Columns)
					{
						if (column.SourceNode == null)
							continue;
						// An explicit width attribute always wins; only columns without one get a
						// width, and only if the computed style has one.
						if (!string.IsNullOrEmpty(column.SourceNode.GetAttributeString("width")))
							continue;
						CssComputedStyle style = layout.Stylesheet.GetStyle(column.SourceNode);
						if (style.Width != null)
							column.SourceNode.SetAttributeString("width", style.Width.ToString());
					}
				}
			}

			if (TorbeTraStylesheet != null)
				TorbeTraStylesheet.Save(SaveXmlWithBom);

			if (mMultiDocument)
			{
				foreach (BoxLayout layout in mChapterLayouts)
				{
					LogLine(string.Format(LocalizedStrings.Get(26, "Generating eBook document for {0}..."), layout.BoxDocument.SourceUrl.Name));
					ExecContext.ThrowOnAborted();
					IBoxLayoutSaver epubBuilder = layout.LoadEpubSaver();
					// Every per-chapter saver gets the same generated TOC document, target
					// settings and direction.
					epubBuilder.TOCDocument = mGeneratedTocDocument.Document;
					epubBuilder.LoadTargetSettings(Target.XmlRoot);
					epubBuilder.RTL = IsRTL;
					epubBuilder.Save(layout);
					ThrowOnAborted();

					mFinalChapterFiles.Add(epubBuilder.Url.ToUrl());
				}
			}
			else
			{
				MakeSingleDocumentLinks();

				IBoxLayoutSaver epubBuilder = mChapterLayouts[0].LoadEpubSaver();
				epubBuilder.TOCDocument = mGeneratedTocDocument.Document;
				epubBuilder.LoadTargetSettings(Target.XmlRoot);
				epubBuilder.RTL = IsRTL;
				// Only the single-package saver also receives the project URL, variable source and
				// computed language.
				epubBuilder.ProjectUrl = Project.BaseUrl;
				epubBuilder.VariableSource = this;
				epubBuilder.ProjectLanguage = GetComputedLanguage();
				epubBuilder.StartPackage(OutputFile);
				try
				{
					mFinalChapterFiles.Add(epubBuilder.Url.ToUrl());
					foreach (BoxLayout layout in mChapterLayouts)
					{
						// For dynamic EPUB, the runtime transform and then the cleanup transform
						// run on each chapter's XML before the chapter is added.
						if (Target.IsDynamicEpub)
						{ 
                            Transform(layout.BoxDocument.XmlDocument, new Url("resources:PrinterBasedTargetCompiler/DynamicEffectsRuntime.xslt", UrlParseOptions.Default, UriKind.RelativeOrAbsolute), null);
                            Transform(layout.BoxDocument.XmlDocument, new Url("resources:PrinterBasedTargetCompiler/DynamicEffectsCleanup.xslt", UrlParseOptions.Default, UriKind.RelativeOrAbsolute), null); 
							// Finds topic-popup links whose href contains this chapter's own file
							// name, quoted for XPath by XPathLiteral; a warning is logged but the
							// chapter is still added.
							var selfTopicPopups = layout.BoxDocument.XmlDocument.SelectNodes(string.Format("//a[contains(@class,'MCTopicPopup') and contains(@href,{0})]", XPathLiteral(layout.BoxDocument.SourceUrl.Name)));
							if (selfTopicPopups != null && selfTopicPopups.Count > 0)
							{
								var log = new LogEntry
								{
									Target = Target.Name,
									ErrorID = 130007,
									Subsystem = SharedStrings.Compiler,
									Message = String.Format(LocalizedStrings.Get(61, "Chapter {0} contains self-referencing topic-popup, place chapter breaks to enable proper display of topic popup."), layout.BoxDocument.SourceUrl)		
								};
								LogWarning(log);
							}
						}
						LogLine(string.Format(LocalizedStrings.Get(35, "Adding eBook chapter for {0}..."), layout.BoxDocument.SourceUrl.Name));
						layout.FeaderDocumentFormatter.ChapterCounterManager.Clear();
						epubBuilder.Add(layout);
						ThrowOnAborted();
					}
					LogLine(LocalizedStrings.Get(36, "Saving eBook {0}..."), OutputFile.Name);
				}
				finally
				{
					epubBuilder.EndPackage();
				}
				ThrowOnAborted();
			}
		}

		/// <summary>
		/// Builds bookmark positions for every box that carries an xref target name and for every
		/// hyperlink marker with a name. In single-document mode one map is shared and page indices
		/// are offset: if chapter 1 has 10 pages, a box on page index 2 of chapter 2 is stored at
		/// index 12.
		/// </summary>
		private void MakeSingleDocumentLinks()
		{
			var bookmarkMap = new Dictionary<string, BookmarkInfo>();
			int accumulatedPageCount = 0;
			foreach (BoxLayout layout in mChapterLayouts)
			{
				// In single-document mode all layouts hold the same dictionary instance, so
				// entries added by later chapters are visible through earlier layouts too.
				layout.SharedBookmarkInfoMap = bookmarkMap;
				foreach (Box box in layout.Boxes)
				{
					string targetName = box.GetSourceString("TorbeTra:xrefTargetName", null);
					if (string.IsNullOrEmpty(targetName))
						continue;
					// Boxes not placed in a page column are skipped because AddBookmarkInfo reads
					// the page through RootBox.Column.Page.
					if (box.RootBox == null || box.RootBox.Column == null)
						continue;
					AddBookmarkInfo(bookmarkMap, accumulatedPageCount, box, targetName);
				}
				foreach (Box box in layout.HyperlinkMarkerBoxes)
				{
					string targetName = box.GetSourceString("name", null);
					if (string.IsNullOrEmpty(targetName))
						continue;
					if (box.RootBox == null || box.RootBox.Column == null)
						continue;
					AddBookmarkInfo(bookmarkMap, accumulatedPageCount, box, targetName);
				}

				// Multi-document mode gives each layout a fresh map and never advances the offset,
				// so page indices stay local to each file.
				if (mMultiDocument)
					bookmarkMap = new Dictionary<string, BookmarkInfo>();
				else
					accumulatedPageCount += layout.PageCount;
			}

			// Link shortening applies only to a single non-EPUB document, where all chapters end
			// up in one file.
			if (!Target.IsEpub && !mMultiDocument)
			{
				foreach (BoxLayout layout in mChapterLayouts)
				{
					foreach (Box box in layout.HyperlinkMarkerBoxes)
					{
						string href = box.GetSourceString("href", null);
						if (href == null)
							continue;
						IUrl target = new Url(href, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
						target.ToResolved(layout.BaseUrl, layout.BoxDocument.SourceUrl);
						// A relative link such as chapter2.htm#intro becomes #intro unless
						// preserveLink is set; links without a fragment are left as they are.
						if (target.IsRelative && !box.SourceElement.GetTorbeTraAttributeBool("preserveLink", false))
						{
							string fragment = target.Fragment;
							if (!string.IsNullOrEmpty(fragment))
								box.SourceNode.SetAttribute("href", fragment);
						}
					}

				}
			}
		}

		/// <summary>
		/// The first box registered under a name wins; later duplicates are ignored. The page index
		/// is the box's page index within its chapter plus pcount.
		/// </summary>
		private void AddBookmarkInfo(Dictionary<string, BookmarkInfo> bookmarkMap, int pcount, IBox box, string name)
		{
			if (bookmarkMap.ContainsKey(name))
				return;

			BookmarkInfo info = new BookmarkInfo();
			int pageIndex = box.RootBox.Column.Page.PageIndex + pcount;
			RectangleF rc = box.ComputeViewRectangle();

			info.PageIndex = pageIndex;
			info.PagePosition = rc.Location;
			info.Size = rc.Size;
			info.Generated = box.SourceElement.GetAttributeString("TorbeTra:generatedBookmark");

			// A zero-height box, such as an empty anchor, takes the height of the first line of
			// its nearest block box; with no lines the height stays zero.
			if (rc.Size.Height == 0f && box.NearestBlockBox.Lines.Count > 0)
			{
				Line line = box.NearestBlockBox.Lines[0];

				info.Size.Height = line.Height;
			}

			bookmarkMap[name] = info;
		}

		/// <summary>
		/// Settings are applied to a deep clone of the target XML, so the language and password
		/// changes never reach Target.XmlRoot.
		/// </summary>
		protected void GenerateChapterPdf()
		{
			if (mChapterLayouts.Count == 0)
				return;

			IUrl outputFile = this.OutputFile;

			var targetConfig = Target.XmlRoot.CloneNode(true);

			targetConfig.SetAttribute("PDFLanguage", GetComputedLanguage());
			
			// Under a multilingual parent compiler, the open-password requirement is switched off
			// in the cloned PDF settings.
			if (MultilingualParentCompiler != null)
			{
				XmlNode pdfSettings = targetConfig.LookupChild("PDF");
				if (pdfSettings != null)
					pdfSettings.SetAttribute("RequireOpenPassword", false);
			}

			// Called in both modes; in multi-document mode it only builds per-chapter bookmark
			// maps.
			MakeSingleDocumentLinks();

			StylesheetsCache.AllowComputedCache = true;
			// Metadata is compiled once and shared by every saver.
			var meta=CompileTargetMeta(true);

			if (mMultiDocument)
			{
				foreach (BoxLayout layout in mChapterLayouts)
				{
					LogLine(string.Format(LocalizedStrings.Get(32, "Generating PDF for {0}..."), layout.BoxDocument.SourceUrl.Name));
					IBoxLayoutPdfSaver pdfBuilder = layout.LoadPdfSaver();
					pdfBuilder.LoadTargetSettings(targetConfig);
					pdfBuilder.RenamedBookmarks = this.mRenamedBookmarks;
					pdfBuilder.NamedDestinations = this.mNamedDestinations;
					pdfBuilder.DocumentMeta = meta;
					pdfBuilder.VariableSource = this;
                    // Each chapter file takes the source name without its extension, with .pdf,
                    // inside OutputFinalFolder.
                    var outputLayoutUrl = OutputFinalFolder.AddFile(layout.BoxDocument.SourceUrl.NameWithoutExtension, "pdf");
					pdfBuilder.ProjectUrl = Project.BaseUrl;
                    pdfBuilder.Save(layout, outputLayoutUrl);
					ExecContext.ThrowOnAborted();
					
					mFinalChapterFiles.Add(pdfBuilder.Url.ToUrl());
				}
			}
			else
			{
				// GlobalPageCount is the sum of all chapters' pages and is set before any pages
				// are added.
				GlobalPageCount = 0;
				foreach (BoxLayout layout in mChapterLayouts)
					GlobalPageCount += layout.Pages.Count;
				
				IBoxLayoutPdfSaver pdfBuilder = mChapterLayouts[0].LoadPdfSaver();
				pdfBuilder.LoadTargetSettings(targetConfig);
				pdfBuilder.RenamedBookmarks = this.mRenamedBookmarks;
				pdfBuilder.NamedDestinations = this.mNamedDestinations;
				pdfBuilder.DocumentMeta = meta;
				pdfBuilder.RTL = IsRTL;
				pdfBuilder.ProjectUrl = Project.BaseUrl;
				pdfBuilder.VariableSource = this;

				pdfBuilder.StartPackage(outputFile);
				try
				{
					// Pages of every layout are added in a first pass and their content in a
					// second pass; the PowerPoint path keeps the same order.
					foreach (BoxLayout layout in mChapterLayouts)
					{
						ExecContext.ThrowOnAborted();
						pdfBuilder.AddPages(layout);
					}
					mFinalChapterFiles.Add(pdfBuilder.Url.ToUrl());

					foreach (BoxLayout layout in mChapterLayouts)
					{
						LogLine(string.Format(LocalizedStrings.Get(33, "Adding PDF for {0}..."), layout.BoxDocument.SourceUrl.Name));
						ExecContext.ThrowOnAborted();
						layout.FeaderDocumentFormatter.ChapterCounterManager.Clear(); 

						pdfBuilder.Add(layout);
						ThrowOnAborted();
					}

					SetProgress2(-1, -1);

					LogLine(string.Format(LocalizedStrings.Get(34, "Saving PDF {0}..."), outputFile.Name));
				}
				finally
				{
					pdfBuilder.EndPackage();
				}
			}
		}
		
		/// <summary>
		/// Follows the PDF flow without language or password changes; the single-package saver gets
		/// its own fresh clone of Target.XmlRoot, or null if Target or XmlRoot is null.
		/// </summary>
		protected void GenerateChapterPptx()
		{
			if (mChapterLayouts.Count == 0)
				return;

			IUrl outputFile = OutputFile.ToExtension(FileExtensions.MsPowerPoint);

			var targetConfig = Target.XmlRoot.CloneNode(true);

			MakeSingleDocumentLinks();
						
			StylesheetsCache.AllowComputedCache = true;
			var meta=CompileTargetMeta(true);

			if (mMultiDocument)
			{
				foreach (BoxLayout layout in mChapterLayouts)
				{
					LogLine(string.Format(LocalizedStrings.Get(105, "Generating PowerPoint for {0}..."), layout.BoxDocument.SourceUrl.Name));
					IBoxLayoutSaver powerpointBuilder = layout.LoadPptxSaver();
					powerpointBuilder.LoadTargetSettings(targetConfig);
					powerpointBuilder.DocumentMeta = meta;
					powerpointBuilder.VariableSource = this;
					powerpointBuilder.ProjectUrl = Project.BaseUrl;
					powerpointBuilder.Save(layout, OutputFinalFolder.AddFile(layout.BoxDocument.SourceUrl.NameWithoutExtension, FileExtensions.MsPowerPoint));
					ExecContext.ThrowOnAborted();
					
					mFinalChapterFiles.Add(powerpointBuilder.Url.ToUrl());
				}
			}
			else
			{
				GlobalPageCount = 0;
				foreach (BoxLayout layout in mChapterLayouts)
					GlobalPageCount += layout.Pages.Count;
				
				IBoxLayoutSaver powerpointBuilder = mChapterLayouts[0].LoadPptxSaver();
				powerpointBuilder.LoadTargetSettings(Target?.XmlRoot?.CloneNode(true));
				powerpointBuilder.DocumentMeta = meta;
				powerpointBuilder.VariableSource = this;

				powerpointBuilder.StartPackage(outputFile);
				try
				{
					foreach (BoxLayout layout in mChapterLayouts)
					{
						ExecContext.ThrowOnAborted();
						powerpointBuilder.AddPages(layout);
					}

					foreach (BoxLayout layout in mChapterLayouts)
					{
						LogLine(string.Format(LocalizedStrings.Get(107, "Adding PowerPoint for {0}..."), layout.BoxDocument.SourceUrl.Name));
						ExecContext.ThrowOnAborted();
						layout.FeaderDocumentFormatter.ChapterCounterManager.Clear(); 

						powerpointBuilder.Add(layout);
						ThrowOnAborted();
					}

					SetProgress2(-1, -1);

					LogLine(string.Format(LocalizedStrings.Get(106, "Saving PowerPoint {0}..."), outputFile.Name));
				}
				finally
				{
					powerpointBuilder.EndPackage();
				}
			}
		}
		

		/// <summary>
		/// Passes the box's source element and layout to the overload and discards the returned
		/// target name.
		/// </summary>
		protected void AddTocEntry(IBox src, CatapultTocFile tocFile, int level, int altLevel)
		{
			XmlNode srcNode = src.SourceElement;
			AddTocEntry(srcNode, src.Layout, tocFile, level, altLevel);
		}

		/// <summary>
		/// Returns null without adding anything when level is -1 and altLevel is 0. The same
		/// counter is passed by reference through the target-name, bookmark-name and bookmark
		/// calls; EPUB targets use the variant that also takes the levels.
		/// </summary>
		protected string AddTocEntry(XmlNode srcNode, BoxLayout layout, CatapultTocFile tocFile, int level, int altLevel)
		{
			if (level == -1 && altLevel == 0)
				return null;
			XmlDocument tocDoc = tocFile.Document;
			int counter = 0;
			string targetName;
			if (Target.IsEpub)
				targetName = AquireXrefTargetName(srcNode, "TOC", ref counter, level, altLevel);
			else
				targetName = AquireXRefTargetName(srcNode, "TOC", ref counter);
			string bookmarkName = AquireBookmarkName(srcNode, "TOC", ref counter);
			string autoNum = srcNode.GetAttributeString("TorbeTra:autonum");
			string autoNumText = null;
			// The autonum attribute holds markup, so it is parsed as inner XML of a throwaway
			// element to get plain text, e.g. <span>1.2</span> gives 1.2.
			if (!string.IsNullOrEmpty(autoNum))
			{
				var wrapper = new XmlNodeCreator("dummy");
				wrapper.Node.InnerXml = autoNum;
				autoNumText = wrapper.Node.InnerText;
			}
			XmlNode entry = tocDoc.CreateElement("TocEntry");
			IUrl u = layout.BoxDocument.SourceUrl;
			Url linkUrl = u.ToUrl();
			linkUrl.PlainFragment = targetName;
			Url bookmarkRefUrl = u.ToUrl();
			bookmarkRefUrl.PlainFragment = bookmarkName;
			// The link URL is given the bookmark URL as its output link only if it has none yet.
			if (mFiles[linkUrl].OutputLink == null)
				mFiles[linkUrl].OutputLink = mFiles[bookmarkRefUrl];
			string path = linkUrl.ToString();
			entry.SetAttribute("SourceTag", srcNode.Name);
			entry.SetAttribute("Link", path);
			entry.SetAttribute("Title", srcNode.InnerText.Trim());
			entry.SetAttribute("Level", level);
			entry.SetAttribute("TargetName", targetName);
			entry.SetAttribute("TargetBookmarkName", bookmarkName);
			entry.SetAttribute("AutoNumber", autoNumText);
			// Climbs from the last entry until it finds an ancestor with a lower Level, which
			// defaults to 1. Example: current entry at level 3, new entry at level 2: it climbs to
			// the level-2 parent, then to a level-1 entry, and appends there. Reaching the
			// document element resets the pointer to null, so the entry is appended at the top.
			while (true)
			{
				if (mCurrentTocEntry == null)
				{
					tocDoc.DocumentElement.AppendChild(entry);
					mCurrentTocEntry = entry;
					break;
				}
				else if (mCurrentTocEntry.GetAttributeInt("Level", 1) < level)
				{
					mCurrentTocEntry.AppendChild(entry);
					mCurrentTocEntry = entry;
					break;
				}
				else
				{
					mCurrentTocEntry = mCurrentTocEntry.ParentNode;
					if (mCurrentTocEntry == mCurrentTocEntry.OwnerDocument.DocumentElement)
					{
						mCurrentTocEntry = null;
					}
				}
			}
			// mCurrentTocEntry is now the new entry; its parent is treated as none when it is the
			// document root.
			XmlNode parentEntry = mCurrentTocEntry.ParentNode;
			if (parentEntry == mCurrentTocEntry.OwnerDocument.DocumentElement)
				parentEntry = null;
			XmlNode bookmark = AquireBookmark(srcNode, null, "TOC", ref counter, null);
            // An existing parentName is kept; otherwise the bookmark points to the parent entry's
            // bookmark name.
            if (bookmark.GetAttributeString("TorbeTra:parentName") == null)
            {
                if (parentEntry != null)
                {
					string parentBookmarkTargetName = parentEntry.GetAttributeString("TargetBookmarkName");
					bookmark.SetAttribute("TorbeTra:parentName", parentBookmarkTargetName);
				}
				else // if there is no parent bookmark, add a default one.
				{
					bookmark.SetAttribute("TorbeTra:parentName", "$$toc$$");
				}
			}
			return targetName;
		}

		/// <summary>
		/// In preview mode, or with no output folder, the resource is returned unchanged. Otherwise
		/// the fragment is removed for the cache key and the copy, then put back on the returned
		/// URL.
		/// </summary>
		private IUrl CopyPDFResourceToOutputFolder(IUrl resource)
		{
			if (InPreviewMode || Url.IsNullOrEmpty(OutputFinalFolder))
				return resource;

			var fragment = resource.Fragment;
			resource = resource.ToNoBookmark();
			IUrl outputResource;
			// mCopiedPDFResources ensures each resource is copied once; repeated links reuse the
			// first copy's URL.
			if (!mCopiedPDFResources.TryGetValue(resource, out outputResource))
			{
				outputResource = OutputFinalFolder.AddFile(resource.Name);
				// The output file's name is passed to GenerateUniqueUrl when a unique name is
				// chosen for the copy.
				outputResource = FileSystem.Shared.GenerateUniqueUrl(outputResource, new StringList(OutputFile.Name, false));
				FileSystem.Shared.TryCopyFile(resource, outputResource);
				mCopiedPDFResources[resource] = outputResource;
			}
			var retVal = outputResource.ToUrl();
			retVal.Fragment = fragment;
			return retVal;
		}

	}
}
