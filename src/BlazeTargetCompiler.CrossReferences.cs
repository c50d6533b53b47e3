/*
 * Post-processes compiler output: it edits stylesheet declarations, replaces unsupported media in
 * static EPUB output, prunes multiple-choice controls and resolves cross-references.
 * LinkCrossReferences() walks every topic in mTempTopicsWithXRefs, lays each out quickly, fills
 * each xref marker with text formatted from its target document, tags that target with a name, and
 * saves the changed XML. UpdateCrossReferences() then numbers pages across mChapterLayouts, sets
 * page counts per reset range, lays out every chapter fully, and renumbers and lays out again when
 * page counts change or UpdateCrossReferences2 reports work. Target names come from mNextXRefId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.AppKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlPageKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;


namespace TELTATRO.CatapultCompilerBlazeKit
{
	public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
	{
		/// <summary>
		/// Removes declarations named attrib from each ruleset. An empty val removes every such
		/// declaration, and any other val removes only those whose naked expression equals it. Only
		/// items whose exact type is CssRulesetItem are visited, so subclasses are skipped.
		/// </summary>
		private void StripFromStyle(CssStylesheet sheet, string attrib, string val = "")
		{
			var rulesets = sheet.Items.Where(item => typeof(CssRulesetItem) == item.GetType()).Select(item => item as CssRulesetItem);
			foreach(var ruleset in rulesets)
			{
				// Matches are copied into lists first so that removing them does not change the
				// collection being enumerated.
				var decl_items = new List<CssGenericDeclarationItem>(ruleset.Items.Where(item => item is CssGenericDeclarationItem).Select(item => item as CssGenericDeclarationItem));
				var match_items = new List<CssGenericDeclarationItem>(decl_items.Where(item => item.Name == attrib && (val == string.Empty || item.Expression.ToNakedString() == val)));
				foreach(var it in match_items)				
				{
					it.ParentRuleset.Remove(it.Name);
				}
			}
		}

		/// <summary>
		/// For each url(...) declaration whose file is missing next to the stylesheet, looks for a
		/// file with the same name plus any extension and rewrites the declaration to point at the
		/// first one found.
		/// </summary>
		private void CorrectFallbacksInStyle(CssStylesheet sheet)
		{
			var rulesets = sheet.Items.Where(item => typeof(CssRulesetItem) == item.GetType()).Select(item => item as CssRulesetItem);
			foreach(var ruleset in rulesets)
			{
				var decl_items = new List<CssGenericDeclarationItem>(ruleset.Items.Where(item => item is CssGenericDeclarationItem).Select(item => item as CssGenericDeclarationItem));
				var match_items = new List<CssGenericDeclarationItem>(decl_items.Where(item => item.Expression != null && item.Expression.ToNakedString().StartsWith("url(")));
		
				foreach(var it in match_items)
				{
					var str = it.Expression.ToNakedString();
					var uurl = sheet.SourceUrl.ToBaseUrl().AddFile(StringHelpers.StripCssUrl(str)).ToUrl();
					
					if(!uurl.DoesFileExist())
					{
						try
						{
							// Any failure while searching is swallowed, and the declaration is
							// left as it was.
							var flist = FileSystem.Shared.CollectFiles(uurl.ToBaseUrl(), string.Format("{0}.*", uurl.GetFileName()), default(FileTreeOperation), default(HiddenAttributeOperation));
							if(flist != null && flist.Count > 0)
							{
								var rurl = flist[0].ToRelative(sheet.SourceUrl.ToBaseUrl()).ToString();
								// The new path is relative to the stylesheet's folder, so url()
								// resolves from the same place as the original.
								ruleset.Set(it.Name, string.Format("url({0})",rurl));
							}
						}
						catch(Exception) {}
					}
				}
			}
		}
		
		/// <summary>
		/// Acts only for non-dynamic EPUB output. The first call records this box's document as
		/// mCurrentDynamicTopic. Each matching video type logs its own warning, and any match
		/// replaces the media element with an empty paragraph.
		/// </summary>
		protected void ProcessMediaBox(IBox box)
		{
			if(!Target.IsDynamicEpub && Target.IsEpub)
			{
				bool is_unsupported = false;

				if(mCurrentDynamicTopic == null)
				{
					mCurrentDynamicTopic = box.Layout.BoxDocument.SourceUrl.ToUrl();
				}
				if(IsVideoOfType(box.SourceElement.CreateNavigator().Select("."), "quicktime"))
				{
					is_unsupported = true;
					EmitWarning("classloading,quicktime");
				}
				if(IsVideoOfType(box.SourceElement.CreateNavigator().Select("."), "windowsmedia"))
				{
					is_unsupported = true;
					EmitWarning("classloading,windowsmedia");
				}
				if(IsVideoOfType(box.SourceElement.CreateNavigator().Select("."), "flash"))
				{
					is_unsupported = true;
					EmitWarning("classloading,flash");
				}
				if(IsVideoOfType(box.SourceElement.CreateNavigator().Select("."), "youtube"))
				{
					is_unsupported = true;
					EmitWarning("remotevideo");
				}
				if(is_unsupported)
				{
					// The paragraph is created in the real source node's document, and its markup
					// is cloned in place of the media node.
					var par = XmlDocumentWrapper.CreateElement(box.RealSourceNode.OwnerDocument, "p");
					XmlNodeWrapper.ReplaceChildWithClone(box.SourceNode, par.OuterXml);
				}
			}
			
		}

		/// <summary>
		/// Inside each multiple-choice box, reviewed buttons lose their correct-answer attribute
		/// unless the target shows answers. Area, feedback and checked buttons are deleted, and
		/// other children are untouched.
		/// </summary>
		protected override void ReplaceAndProcessMultipleChoiceControls(BoxDocumentCompiler comp)
		{
			foreach(IBox mcbox in comp.BoxLayout.MultiChoiceBoxes)
			{
				foreach(IBox b in mcbox.ChildBoxes)
				{
					if(b.UsedDisplayType == CssDisplayType.TorbeTraButtonReviewed)
					{
						// correct answer
						if(!Target.ShowCorrectAnswers)
						{
							XmlNodeWrapper.RemoveAttribute(b.SourceNode, "TorbeTra:correctAnswer");
						}
					}
					else if(b.UsedDisplayType == CssDisplayType.TorbeTraButtonArea || b.UsedDisplayType == CssDisplayType.TorbeTraButtonFeedback || b.UsedDisplayType == CssDisplayType.TorbeTraButtonChecked)
					{
						XmlNodeWrapper.RemoveNode(b.SourceNode);
					}
				}
			}
		}

		/// <summary>
		/// Returns the first match across chapter layouts in their order. It returns null if no
		/// layout knows the name, or if the match is not a Box.
		/// </summary>
		protected Box	FindCrossReferenceTargetBox(string name)
		{
			foreach(BoxLayout ll in mChapterLayouts)
			{
				IBox result = ll.LookupXRefTargetName(name);
				if(result != null)
				{
					return result as Box;
				}
			}
			return null;
		}

		/// <summary>
		/// Loads the topic from disk and delegates to the overload below.
		/// </summary>
		protected void LinkCrossReferences(IUrl srcurl)
		{
			XmlDocument srcdoc = new XmlDocument();
			
			XmlDocumentWrapper.Load(srcdoc, srcurl);
			
			LinkCrossReferences(srcdoc, srcurl);
		}
		
		/// <summary>
		/// The layout is a quick pass without images, markers or invisible elements, enough to
		/// locate xref markers and their mc-format styles. Each marker found is resolved to its
		/// target topic, formatted and tagged, and the source document is saved only if at least
		/// one marker was linked.
		/// </summary>
		protected void LinkCrossReferences(XmlDocument srcdoc, IUrl srcurl)
		{
			using(BoxDocumentCompiler comp = new BoxDocumentCompiler(Project))
			{

				comp.TableStylesToRTL = mTableStylesToRTL;
				
				comp.ResourcesManager = ResourcesManager;
				
				comp.LayoutSettings.DoQuickCompilerLayout = true;
				comp.LayoutSettings.Medium = Medium;
				comp.LayoutSettings.ShowMarkers = false;
				comp.LayoutSettings.SkipImageLayout = true;
				comp.LayoutSettings.ShowInvisibleElements = false;
				
				comp.StylesheetOverride = Project.GetMasterStylesheetUrl(Target);
				
				comp.DefaultLanguage = GetComputedLanguage();
				
				comp.LanguageSkinProvider = Project;
				comp.ConditionTagProvider = Project;
				
				StylesheetsCache.ExecContext = ExecContext;
				comp.StylesheetsCache = StylesheetsCache;
				comp.SnippetCache = SnippetCache;
				
				comp.Layout(srcdoc, srcurl);
				
				BoxLayout boxlayout = comp.BoxLayout;
				BoxDocument boxdoc = boxlayout.BoxDocument;
				
				// Replaces the temporary path with the topic's original source path so relative
				// hrefs resolve as they would from the project file.
				boxdoc.SourceUrl = mTempTopicToSourceUrlMap[srcurl].ToPathOnly();
				
				int numLinked = 0;
				int numXRefs = comp.BoxLayout.CrossReferenceMarkerBoxes.Count;
				IBox[] xrefBoxes = comp.BoxLayout.CrossReferenceMarkerBoxes.ToArray();
				string subsys = LocalizedStrings.Get(10, "Cross-Reference Compiler");
				
				Formatter fmt = null;
				XmlDocument lastDstDoc = null;
				// Markers are handled from last to first.
				for(int i=numXRefs-1; i>=0 ; i--)
				{
					IBox xrefBox = xrefBoxes[i];
					
					// Markers already detached from the tree are skipped.
					if(xrefBox.ParentBox != null && xrefBox.SourceElement.ParentNode != null)
					{
						string format = xrefBox.GetStyle().LookupString("mc-format");
						
						comp.BoxLayout.ProcessLanguageSkinFormat(format, xrefBox);
	
						string uriStr = XmlNodeWrapper.GetAttributeString(xrefBox.SourceNode, "href", "", true);
					
						IUrl url = new Url(uriStr, UrlParseOptions.None, UriKind.RelativeOrAbsolute);
						
						string formatted = "";
						
						url = url.ToResolved(boxdoc.BaseUrl, boxdoc.SourceUrl);
						
						// An unresolvable or missing file only logs warning 10031, and the marker
						// keeps its content.
						if(url == null || !url.DoesFileExist())
						{
							LogEntry entry = new LogEntry();
							
							entry.ErrorID = 10031;
							
							entry.Subsystem = subsys;
							entry.Message = LocalizedStrings.Get(11, "Missing cross-referenced file: ") + uriStr;
							entry.File = boxdoc.SourceUrl.ToFileSystemPath();

							LogWarning(entry);
	    				}
						else
						{
								IUrl dsturl = null;
								
								// Only topics already processed into the output have a destination
								// URL, so references to anything else log warning 40035.
								if(!mProcessedTopics.TryGetValue(url.ToPathOnly(), out dsturl))
								{
									LogEntry entry = new LogEntry();
									
									entry.ErrorID = 40035;

									entry.Subsystem = subsys;
									entry.Message = LocalizedStrings.Get(51, "Cross-referenced topic is not part of TOC: ") + uriStr;
									entry.File = boxdoc.SourceUrl.ToFileSystemPath();

									LogWarning(entry);
								}
								else
								{
									XmlDocument dstdoc = null;

									// A reference into the same topic uses the in-memory document,
									// so its edits are kept by the single save at the end.
									if(url.ToPathOnly().Equals(boxdoc.SourceUrl))
									{
										dstdoc = boxdoc.XmlDocument;
									}
									else
									{
										dstdoc = new XmlDocument();
										
										// A destination that fails to load skips this marker, and
										// it is not counted as linked.
										try
										{
											XmlDocumentWrapper.Load(dstdoc, dsturl);
										}
										catch(Exception)
										{
											// For now just ignore this file
											continue;
										}
									}
        
		        					// The formatter is reused while consecutive markers point into
		        					// the same document and is rebuilt when the document changes.
		        					if(fmt == null || dstdoc != lastDstDoc)
									{
										fmt = new Formatter(dstdoc, boxlayout.Stylesheet);
									}
									
									fmt.InitFrom(DocumentFormatter.Formatter);
									// The bookmark is the percent-decoded fragment, so %20 becomes
									// a space.
									fmt.Bookmark = Uri.UnescapeDataString(url.PlainFragment);
									
									formatted = fmt.Format(format);
									
									xrefBox.SourceElement.InnerXml = formatted;
									
									lastDstDoc = dstdoc;
									
									if(fmt.ComputedTarget != null)
									{
										// add target attrib to xref
										string target = XmlNodeWrapper.GetAttributeString(fmt.ComputedTarget, "TorbeTra:xrefTargetName");
										// An existing target name is reused. Otherwise a new one
										// is made from the counter: with mNextXRefId at 7 the name
										// is $$xref$$_7 and the counter moves to 8, keeping names
										// unique across topics in a run.
										if(target == null)
										{
											target = string.Format("$$xref$$_{0}", mNextXRefId.ToString());
											mNextXRefId++;
											XmlNodeWrapper.SetAttribute(fmt.ComputedTarget, "TorbeTra:xrefTargetName", target);
										}
										
										XmlNodeWrapper.SetAttribute(fmt.ComputedTarget, "TorbeTra:sourceTitle", fmt.FindTitle());
										
										
										// Another topic's document is saved right away because it
										// was loaded fresh for this marker.
										if(dstdoc != boxdoc.XmlDocument)
										{
											XmlDocumentWrapper.SaveAsXhtml(dstdoc, new Url(dstdoc.BaseURI, UrlParseOptions.None, UriKind.RelativeOrAbsolute));
										}
										
										XmlNodeWrapper.SetAttribute(xrefBox.SourceElement, "TorbeTra:xrefTarget", target);
									}
									
									// Counts every formatted marker, including those with no
									// computed target.
									numLinked++;
								}
						}
					}
				}
				if(numLinked > 0)
				{
					XmlDocumentWrapper.SaveAsXhtml(boxdoc.XmlDocument, srcurl);
				}
			}
		}	
		
		/// <summary>
		/// Links topics one at a time, advancing progress and checking for abort after each.
		/// </summary>
		protected void LinkCrossReferences()
		{
			LogLine(LocalizedStrings.Get(12, "Linking cross-references..."));
			
			SetProgress2(0, mTempTopicsWithXRefs.Count);
			
			foreach(var srcurl in mTempTopicsWithXRefs)
			{
				LinkCrossReferences(srcurl);
				
				IncProgress2(1);
				ThrowOnAborted();
			}
		}
		
		protected void	UpdateCrossReferences()
		{
			int numTopics = mChapterLayouts.Count;
			
			LogLine(LocalizedStrings.Get(37, "Formatting page numbers") + "...");
			
			SetProgress2(0, numTopics);
			
			SetPageCount();
			
			PageXmlPageObject prevPage = null;
			
			// Remembers each chapter's page count from this first numbering so a change after full
			// layout can be detected.
			List<int> pc_old = new List<int>();
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				// The previous chapter's last page is passed on so numbering continues across
				// chapters.
				boxlayout.FormatPageNumbers(prevPage, MultilingualPageOffset);
				if(boxlayout.Pages.Count > 0)
				{
					prevPage = boxlayout.Pages[boxlayout.Pages.Count - 1];
				}
				pc_old.Add(boxlayout.Pages.Count);
				
				IncProgress2(1);
				ThrowOnAborted();
			}

			LogLine(LocalizedStrings.Get(13, "Updating cross-references...")); 
			
			SetProgress2(0, numTopics);
			
			// create document formatter that will create other sub-topic context formatters as needed
			// that DocumentFormatter object will be given to Variable formatters that need deferred evaluation of variables
			DocumentFormatter feaderFormatter = new DocumentFormatter(StylesheetsCache);
			
			// pre-cache xreferences
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				// Targets are cached in every layout before any chapter is updated, so references
				// between chapters can be found.
				boxlayout.CacheXRefTargets();
				ThrowOnAborted();
			}
			
			mXrefTargetMap.Clear();
			
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				
				UpdateCrossReferences(boxlayout);
				
				ThrowOnAborted();
			}
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				
				LogLine(LocalizedStrings.Get(38, "Processing variables in {0}") + "...", boxlayout.BoxDocument.SourceUrl.Name);
				boxlayout.CompileVariables(true);
				
				boxlayout.FullLayout = true;
				boxlayout.ReportPageProgress = true;
				boxlayout.FeaderDocumentFormatter = feaderFormatter;
				boxlayout.BasePageOffset = MultilingualPageOffset;
				
				LogLine(LocalizedStrings.Get(39, "Paginating {0}") + "...", boxlayout.BoxDocument.SourceUrl.Name);

                ExecContext.IndentStandardLog(5);
				boxlayout.Layout(1000, 1000);
				ExecContext.IndentStandardLog(-5);
				
				// Styles for the document are released once its layout is finished.
				boxlayout.Stylesheet.ReleaseStylesForDocument(boxlayout.BoxDocument.XmlDocument);
				
				IncProgress2(1);
				ThrowOnAborted();
			}
			
			// check page numbers recalculation
			int pg = 0;
			// The first chapter whose page count changed triggers one renumbering of all chapters
			// and sets pg to 1, which forces the final relayout.
			for(int i=0;i < mChapterLayouts.Count;i++)
			{
				if(mChapterLayouts[i].Pages.Count != pc_old[i])
				{
					SetPageCount();
					
					prevPage = null;
			
					foreach(BoxLayout boxlayout in mChapterLayouts)
					{
						boxlayout.FormatPageNumbers(prevPage, MultilingualPageOffset);
						if(boxlayout.Pages.Count > 0)
						{
							prevPage = boxlayout.Pages[boxlayout.Pages.Count - 1];
						}
						
						ThrowOnAborted();
					}
					++pg;
					break;
				}
			}
			
			// Targets are cached again because pages may have moved.
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				boxlayout.CacheXRefTargets();
				ThrowOnAborted();
			}

			// update xrefs
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				// Adds the count returned for each chapter, and any nonzero total forces another
				// layout pass.
				pg += UpdateCrossReferences2(boxlayout);
				
				ThrowOnAborted();
			}
			
			if(pg > 0)
			{
				foreach(BoxLayout boxlayout in mChapterLayouts)
				{
					boxlayout.ReportPageProgress = false;
					boxlayout.FullLayout = true;
					boxlayout.Layout(1000, 1000);
					ThrowOnAborted();
				}
			}
		}
		
		/// <summary>
		/// Sets each chapter's pageCount to the total of its range, where ranges split at chapters
		/// styled mc-page-number-reset: reset, and sets bookPageCount to the whole book. With four
		/// chapters of 3, 5, 2 and 4 pages and a reset on the third, the first two get 8, the last
		/// two get 6, and all get 14.
		/// </summary>
		private void SetPageCount()
		{
			int numTopics = mChapterLayouts.Count;
			int pagesInBook = 0;
			
			foreach(BoxLayout boxlayout in mChapterLayouts)
			{
				pagesInBook += boxlayout.Pages.Count;
			}
			
			int pagesInRange = 0;
			int chapstart = 0;
			for(int i=0;i<numTopics;i++)
			{
				string pg_rst = CssRulesetItem.SafeCreate(mChapterLayouts[i].BoxDocument.RootNode).LookupString("mc-page-number-reset");
				if(pg_rst == "reset" || i == numTopics-1)
				{
					// A reset on the first chapter starts no new range, since chapstart is already
					// 0. A single chapter still gets its count.
					if(i > 0 || numTopics == 1)
					{
						int chapend = i-1;
						
						// The last chapter closes its own range unless it resets, in which case
						// the branch below gives it a range of its own.
						if(i == numTopics-1 && pg_rst != "reset")
						{
							chapend = i;
						}
						pagesInRange = 0;
						
						for(int n=chapstart;n <= chapend;n++)
						{
							pagesInRange += mChapterLayouts[n].Pages.Count;
						}
						for(int n=chapstart;n <= chapend;n++)
						{
							BoxLayout boxlayout = mChapterLayouts[n];
							
							XmlNode docRoot = boxlayout.BoxDocument.RootNode;
							
							boxlayout.PageLayoutDocument.FormattedPageCount = pagesInRange.ToString(); 
							XmlNodeWrapper.SetAttribute(docRoot, "TorbeTra:pageCount", pagesInRange);
							XmlNodeWrapper.SetAttribute(docRoot, "TorbeTra:bookPageCount", pagesInBook);
						}
						
						chapstart = i;
						if(i == numTopics-1 && pg_rst == "reset")
						{
							BoxLayout boxlayout = mChapterLayouts[i];
							XmlNode docRoot = boxlayout.BoxDocument.RootNode;
							boxlayout.PageLayoutDocument.FormattedPageCount = boxlayout.Pages.Count.ToString();
							XmlNodeWrapper.SetAttribute(docRoot, "TorbeTra:pageCount", boxlayout.Pages.Count);
							XmlNodeWrapper.SetAttribute(docRoot, "TorbeTra:bookPageCount", pagesInBook);
						
						}
					}
				}
				
				
			}
		}
	}
}
