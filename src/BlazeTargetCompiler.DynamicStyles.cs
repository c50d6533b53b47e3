/*
 * Exports user-defined CSS for dynamic content such as glossary terms, popups, footnotes,
 * togglers, expanding and drop-down effects, slideshows and help-control link lists, and builds
 * thumbnail images for images styled with mc-thumbnail. ProcessDynamicContentStyles walks every
 * box of every layout and branches on the box's source element name. Each branch calls
 * ExportUserStyle, ExportUserStyleSourceOnly or GenerateUserStyledBackgroundImage; the last writes
 * hotspot and state rules into the TorbeTra stylesheet and copies icon files to the output. Around
 * popup work the layout stylesheet's Medium is cleared and then restored, so those styles are read
 * without a medium. CleanUpStyle separately reloads a stylesheet file, strips listed property
 * values, corrects fallbacks and saves it.
 */
using System;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;
using System.Linq;

namespace TELTATRO.CatapultCompilerBlazeKit
{
	public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
	{
		/// <summary>
		/// The branches below are separate ifs, not else-ifs, so one box can match several of them;
		/// a footnote, for example, runs the popup, popupHead and popupBody branches in that order.
		/// The missing-child checks throw TargetCompilerException, which ends processing of the
		/// file at that box.
		/// </summary>
		protected void ProcessDynamicContentStyles(CatapultTopicFile file, BoxDocument boxDoc)
		{
			foreach (BoxLayout layout in boxDoc.BoxLayouts)
			{
				foreach (IBox box in layout.Boxes)
				{
					// Saved here so the popup branches can set Medium to null and put the original
					// value back afterwards.
					var medium = box.Layout.Stylesheet.Medium;
					// Checked for every box, because the branches below read TorbeTraStylesheet
					// and write rules into it.
					if (this.TorbeTraStylesheet == null)
					{
						this.AddTorbeTraCssRuntimeToSourceFile(file);
					}
					// EndsWith matches a glossaryTerm element under any prefix, not only
					// TorbeTra:glossaryTerm.
					if (box.SourceNode.Name.EndsWith("glossaryTerm"))
					{
						string termText = box.SourceElement.InnerText;
						// The glossTerm attribute names the glossary database. When it is absent
						// only a warning is logged, and the lookup below still runs with a null
						// database.
						string glossDatabase = XmlNodeWrapper.GetAttributeString(box.SourceElement, "glossTerm", null, true, null, true);
						if (glossDatabase == null)
						{
							CoreKit.LogEntry entry = new CoreKit.LogEntry();
							entry.ErrorID = 10132;
							entry.Message = string.Format(LocalizedStrings.Get(98, "Glossary link in \"{0}\" for term \"{1}\" was created using an older version of Flare. Click \"Update Glossary Reference Markup\" in Glossary Editor to update."), this.CurrentSourceFile.Name, termText);
							entry.Subsystem = "Glossary";
							this.LogWarning(entry);
						}
						string glossTermClass = XmlNodeWrapper.GetAttributeString(box.SourceElement, "class", null, true, null, true);
						XmlNode termDescendant = this.LookupGlossaryEntry(termText, glossDatabase);
						// An explicit class on the term wins; only when it is null or empty is the
						// glossary entry's TermClass used.
						if (string.IsNullOrEmpty(glossTermClass))
						{
							glossTermClass = XmlNodeWrapper.GetAttributeString(termDescendant, "TermClass", null, true, null, true);
						}
						// Builds a selector from the editor's glossary term tag plus the term's
						// class, so mc-term-display is read from the class-specific rule.
						CssSelectorItem selector = new CssSelectorItem(CssSimpleSelectorItem.ToXmlToCssLongName(box.Layout.EditorBehavior.glossaryTermTag), glossTermClass);
						
						string termDisplay = box.Layout.Stylesheet.LookupString(selector, "mc-term-display");
						
						string href;

						// A null or unrecognised mc-term-display value matches no case, so nothing
						// term-specific is exported for this box.
						switch (termDisplay)
						{
							
							case "expanding-text":
								this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|expandingBody.glossterm", ".expandingBody .glossterm", false);
								this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|expandingBody", ".expandingBody", false);
								
								this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCExpanding", "Open", "mc-open-image");
								this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCExpanding", "Closed", "mc-closed-image");
								break;
							
							// Hyperlink display styles the term as an anchor. The Hyperlink class
							// is added only when the element has no class, so a class set by the
							// user is kept.
							case "hyperlink":
								this.ExportUserStyleSourceOnly(box, "a");
								if (box.SourceNode.Attributes["class"] == null)
								{
									XmlNodeWrapper.AddClass(box.SourceNode, "Hyperlink", true, null);
								}
								
								this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCTextPopup", "Open", "mc-open-image");
								this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCTextPopup", "Closed", "mc-closed-image");
								break;
							
							// Medium is cleared for the popup lookups and restored to the saved
							// value at the end of this case. A term with a definition link is
							// styled as an anchor; a term without one gets the popupBody style
							// instead.
							case "popup":
								box.Layout.Stylesheet.Medium = null;
								if (termDescendant != null)
								{
									href = CatapultGlossaryFile.GetDefinitionLink(termDescendant);
								}
								else
								{
									href = null;
								}
								if (string.IsNullOrEmpty(href))
								{
									this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|popupBody", ".popupBody", false);
								}
								else
								{
									this.ExportUserStyleSourceOnly(box, "a");
								}
								if (box.SourceNode.Attributes["class"] == null)
								{
									XmlNodeWrapper.AddClass(box.SourceNode, "Popup", true, null);
								}
								
								this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCTextPopup", "Open", "mc-open-image");
								this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCTextPopup", "Closed", "mc-closed-image");
								box.Layout.Stylesheet.Medium = medium;
								break;
						}
					}
					
					// Maps each of the 21 slideshow styles to the selector used by the generated
					// slideshow markup. It also logs a warning that viewers may not support
					// slideshows.
					if (box.SourceNode.Name == "TorbeTra:slide")
					{
						base.LogWarning(new CoreKit.LogEntry { Message = LocalizedStrings.Get(62, "Slideshows are not supported on all viewers."), ErrorID = 130008, Subsystem = LocalizedStrings.Get(63, "Compiler"), Target = base.Target.Name, File = file.SourceUrl.ToFileSystemPath() });
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshow", ".mc-wrapper .mc-viewport", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slide", "div.MCSlide", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowCaption", ".mc-wrapper .mc-caption div", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowBullet", ".mc-wrapper .mc-pager.mc-default-pager a", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowBullet:hover", ".mc-wrapper .mc-pager.mc-default-pager a:hover", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowBullet.active", ".mc-wrapper .mc-pager.mc-default-pager a.active", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowNavigationControls", ".mc-wrapper .mc-controls-direction a", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowNavigationControls.Previous", ".mc-wrapper .mc-prev", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowNavigationControls.Previous:hover", ".mc-wrapper .mc-prev:hover", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowNavigationControls.Next", ".mc-wrapper .mc-next", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowNavigationControls.Next:hover", ".mc-wrapper .mc-next:hover", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls", ".mc-wrapper .mc-controls-auto", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls.Start", ".mc-wrapper .mc-controls-auto .mc-start", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls.Start:hover", ".mc-wrapper .mc-controls-auto .mc-start:hover", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls.Start.active", ".mc-wrapper .mc-controls-auto .mc-start.active", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls.Stop", ".mc-wrapper .mc-controls-auto .mc-stop", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls.Stop:hover", ".mc-wrapper .mc-controls-auto .mc-stop:hover", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideshowAutoControls.Stop.active", ".mc-wrapper .mc-controls-auto .mc-stop.active", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideThumbnail", ".mc-thumbnail a img", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideThumbnail:hover", ".mc-thumbnail a:hover img", true);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|slideThumbnail.active", ".mc-thumbnail a.active img", true);

					}

					// Exact TorbeTra:glossaryTerm elements also get MCTopicPopup icons, on top of
					// whatever the glossary branch above exported.
					if (box.SourceElement.Name == "TorbeTra:glossaryTerm")
					{
						
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCTopicPopup", "Open", "mc-open-image");
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCTopicPopup", "Closed", "mc-closed-image");
					}

					// StartsWith covers popup, popupHead and popupBody. The branches between here
					// and the matching restore below therefore run with Medium null.
					if (box.SourceElement.Name.StartsWith("TorbeTra:popup") || box.SourceElement.Name == "TorbeTra:footnote")
					{
						box.Layout.Stylesheet.Medium = null;
					}

					if (box.SourceElement.Name == "TorbeTra:popup" || box.SourceElement.Name == "TorbeTra:footnote")
					{
						
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|popup", ".MCTextPopup", true);
					}

					if (box.SourceElement.Name == "TorbeTra:popupHead" || box.SourceElement.Name == "TorbeTra:footnote")
					{
						
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|popupHead", ".popupHead", true);
						// Both the enclosing box and the head itself are exported as anchors.
						this.ExportUserStyleSourceOnly(box.ParentBox, "a");
						this.ExportUserStyleSourceOnly(box, "a");
					}

					if (box.SourceElement.Name == "TorbeTra:popupBody" || box.SourceElement.Name == "TorbeTra:footnote")
					{
						
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|popupBody", ".popupBody", true);
						this.ExportUserStyleSourceOnly(box, "span");
						// The popup arrow takes its colour from the .popupBody background. For
						// example, a background-color of #ffffe0 sets border-bottom-color on
						// .MCTextPopupArrow and border-top-color on the inverted arrow, both to
						// #ffffe0. The arrow rules are created when missing.
						CssRulesetItem popupRule = this.TorbeTraStylesheet.FindRule(CssReader.TryParseSelector(".popupBody"), false);
						if (popupRule != null)
						{
							string bgcolor = popupRule.LookupString("background-color", false);
							CssRulesetItem arrowRule = this.TorbeTraStylesheet.FindRule(CssReader.TryParseSelector(".MCTextPopupArrow"), false);
							CssRulesetItem arrowInvertedRule = this.TorbeTraStylesheet.FindRule(CssReader.TryParseSelector(".MCTextPopupBodyBottom .MCTextPopupArrow"), false);
							if (arrowRule == null)
							{
								arrowRule = this.TorbeTraStylesheet.AddRule(new CssSelectorItem(".MCTextPopupArrow"));
							}
							if (arrowInvertedRule == null)
							{
								arrowInvertedRule = this.TorbeTraStylesheet.AddRule(new CssSelectorItem(".MCTextPopupBodyBottom .MCTextPopupArrow"));
							}
							arrowRule.Set("border-bottom-color", bgcolor, null);
							arrowInvertedRule.Set("border-top-color", bgcolor, null);
						}
					}

					// Restores the Medium saved at the start of this box's iteration.
					if (box.SourceElement.Name.StartsWith("TorbeTra:popup") || box.SourceElement.Name == "TorbeTra:footnote")
					{
						box.Layout.Stylesheet.Medium = medium;
					}

					if (box.SourceElement.Name == "TorbeTra:toggler")
					{
						this.ExportUserStyleSourceOnly(box, "a");
						
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCToggler", "Open", "mc-open-image");
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCToggler", "Closed", "mc-closed-image");
					}

					// An expanding effect needs both an expandingBody and an expandingHead child
					// box. The body is checked first, and the first one missing throws.
					if (box.SourceElement.Name == "TorbeTra:expanding")
					{
						this.ExportUserStyleSourceOnly(box, "span");
						
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCExpanding", "Open", "mc-open-image");
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCExpanding", "Closed", "mc-closed-image");
						if (this.FindChildBox(box, CssDisplayType.MCExpandingBody) == null)
						{
							throw new TargetCompilerException(new CoreKit.LogEntry { ErrorID = 130011, Target = base.Target.Name, Subsystem = LocalizedStrings.Get(64, "Compiler"), File = base.CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), Message = LocalizedStrings.Get(65, "Missing expandingBody in expanding effect in file") });
						}
						if (this.FindChildBox(box, CssDisplayType.MCExpandingHead) == null)
						{
							throw new TargetCompilerException(new CoreKit.LogEntry { ErrorID = 130011, Target = base.Target.Name, Subsystem = LocalizedStrings.Get(66, "Compiler"), File = base.CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), Message = LocalizedStrings.Get(67, "Missing expandingHead in expanding effect in file") });
						}
					}

					if (box.SourceElement.Name == "TorbeTra:expandingBody")
					{
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|expandingBody", ".expandingBody", false);
						this.ExportUserStyleSourceOnly(box, "span");
					}

					if (box.SourceElement.Name == "TorbeTra:expandingHead")
					{
						this.ExportUserStyleSourceOnly(box, "a");
					}

					// A drop-down needs both a dropDownBody and a dropDownHead child box. The body
					// is checked first, and the first one missing throws.
					if (box.SourceElement.Name == "TorbeTra:dropDown")
					{
						this.ExportUserStyleSourceOnly(box, "div");
						
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCDropDown", "Open", "mc-open-image");
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCDropDown", "Closed", "mc-closed-image");
						box.SourceElement.SelectNodes("TorbeTra:dropDownHead", new XmlNodeWrapper(box.SourceElement).NamespaceManager);
						if (this.FindChildBox(box, CssDisplayType.MCDropDownBody) == null)
						{
							throw new TargetCompilerException(new CoreKit.LogEntry { ErrorID = 130011, Target = base.Target.Name, Subsystem = LocalizedStrings.Get(68, "Compiler"), File = base.CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), Message = LocalizedStrings.Get(69, "Missing dropDownBody in dropdown effect in file") });
						}
						if (this.FindChildBox(box, CssDisplayType.MCDropDownHead) == null)
						{
							throw new TargetCompilerException(new CoreKit.LogEntry { ErrorID = 130011, Target = base.Target.Name, Subsystem = LocalizedStrings.Get(70, "Compiler"), File = base.CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), Message = LocalizedStrings.Get(71, "Missing dropDownHead in dropdown effect in file") });
						}
					}

					if (box.SourceElement.Name == "TorbeTra:dropDownHead")
					{
						this.ExportUserStyleSourceOnly(box, "span");
					}

					if (box.SourceElement.Name == "TorbeTra:dropDownHotspot")
					{
						this.ExportUserStyleSourceOnly(box, "a");
					}

					if (box.SourceElement.Name == "TorbeTra:dropDownBody")
					{
						this.ExportUserStyleSourceOnly(box, "div");
					}

					// Menu and list styles shared by all three help-control link types. The
					// per-type rules follow in the branches below.
					if (box.SourceNode.Name == "TorbeTra:keywordLink" || box.SourceNode.Name == "TorbeTra:conceptLink" || box.SourceNode.Name == "TorbeTra:relatedTopics")
					{
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlMenu", ".link-list-popup", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlMenuItem", ".link-list-popup ul li", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlMenuItem.Highlighted", ".link-list-popup ul li:hover", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlList", ".MCHelpControlList", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlListItem", ".MCHelpControlListItem", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlListItemLink", ".MCHelpControlListItem a", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlListItemLink:link", ".MCHelpControlListItem a:link", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlListItemLink:visited", ".MCHelpControlListItem a:visited", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlListItemLink:hover", ".MCHelpControlListItem a:hover", false);
						this.ExportUserStyle(box.Layout.Stylesheet, "TorbeTra|helpControlListItemLink:focus", ".MCHelpControlListItem a:focus", false);
						this.ExportUserStyleSourceOnly(box, "a");
					}

					if (box.SourceElement.Name == "TorbeTra:keywordLink")
					{
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlList", ".MCKeywordLinkControlList", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlListItem", ".MCKeywordLinkControlListItem", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlListItemLink", ".MCKeywordLinkControlListItem a", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlListItemLink:link", ".MCKeywordLinkControlListItem a:link", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlListItemLink:visited", ".MCKeywordLinkControlListItem a:visited", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlListItemLink:hover", ".MCKeywordLinkControlListItem a:hover", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|keywordLinkControlListItemLink:focus", ".MCKeywordLinkControlListItem a:focus", false);
						// An empty state makes GenerateUserStyledBackgroundImage name the state
						// rule after the prefix alone.
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCHelpControl-Index", string.Empty, "mc-image");
					}

					if (box.SourceElement.Name == "TorbeTra:conceptLink")
					{
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlList", ".MCConceptLinkControlList", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlListItem", ".MCConceptLinkControlListItem", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlListItemLink", ".MCConceptLinkControlListItem a", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlListItemLink:link", ".MCConceptLinkControlListItem a:link", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlListItemLink:visited", ".MCConceptLinkControlListItem a:visited", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlListItemLink:hover", ".MCConceptLinkControlListItem a:hover", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|conceptLinkControlListItemLink:focus", ".MCConceptLinkControlListItem a:focus", false);
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCHelpControl-Concept", string.Empty, "mc-image");
					}

					if (box.SourceElement.Name == "TorbeTra:relatedTopics")
					{
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlList", ".MCRelatedTopicsControlList", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlListItem", ".MCRelatedTopicsControlListItem", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlListItemLink", ".MCRelatedTopicsControlListItem a", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlListItemLink:link", ".MCRelatedTopicsControlListItem a:link", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlListItemLink:visited", ".MCRelatedTopicsControlListItem a:visited", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlListItemLink:hover", ".MCRelatedTopicsControlListItem a:hover", false);
						this.ExportUserStyle(layout.Stylesheet, "TorbeTra|relatedTopicsControlListItemLink:focus", ".MCRelatedTopicsControlListItem a:focus", false);
						this.GenerateUserStyledBackgroundImage(box, this.TorbeTraStylesheet, "MCHelpControl-Related", string.Empty, "mc-image");
					}

					if (box.SourceElement.Name == "img")
					{

						var origUrl = new Url(XmlNodeWrapper.GetAttributeString(box.SourceNode, "src", null, true, null, true), UrlParseOptions.None, UriKind.RelativeOrAbsolute);

						// Defaults to "none"; both "none" and "inherited" mean no thumbnail.
						var thumbnailSpecifier = box.CachedStyle.Style.LookupString("mc-thumbnail", "none");

						if ((thumbnailSpecifier != "none") && (thumbnailSpecifier != "inherited"))
						{

							LogWarning(new CoreKit.LogEntry() { Message = LocalizedStrings.Get(72, "Image thumbnails are not fully supported on all viewers."), ErrorID = 130009, Subsystem = LocalizedStrings.Get(73, "Compiler"), Target = Target.Name, File = file.SourceUrl.ToFileSystemPath() });

							var srcUrl = base.ResolveLink(origUrl.ToString()).ToUrl();

							// The maximum width and height default to 48px. GetVLength converts
							// them to pixels, and the cast truncates any fraction.
							var widthValue = new Value(box.CachedStyle.Style.LookupString("mc-thumbnail-max-width", "48px"));

							var width = (int)((Box)box).GetVLength(widthValue, false);

							var heightValue = new Value(box.CachedStyle.Style.LookupString("mc-thumbnail-max-height", "48px"));

							var height = (int)((Box)box).GetVLength(heightValue, false);

							var srcResolvedUrl = base.GetOutputUrl(srcUrl);

							// For an output image photo.png with a 48x48 limit, the name is
							// photo_thumb_48_48.jpg in the same output folder. For PNG or GIF
							// sources the extension becomes png further down.
							var thumbnailName = string.Format("{0}_thumb_{1}_{2}.{3}", srcResolvedUrl.NameWithoutExtension, width, height, "jpg");

							var newurl = new Url(srcResolvedUrl.ToFolder(), thumbnailName);

							// Uses the copy already in the output folder when it exists, and
							// otherwise the original source URL.
							IUrl source = origUrl;

							if (srcResolvedUrl.DoesFileExist())
							{
								source = srcResolvedUrl;
							}

							if (source.DoesFileExist())
							{
								// A thumbnail is generated only when no file exists at the .jpg
								// name built above; otherwise the existing file is opened instead.
								if (!newurl.DoesFileExist())
								{
									var vectorImageManager = AppComponentLoader.TryLoadVectorImageManagerInstance();
									// Vector formats that System.Drawing cannot read are
									// rasterized first.
									if (source.HasExtensionIn(FileExtensions.NonNativeVector))
									{
										source = vectorImageManager.Rasterize(source);
									}

									// Loaded only to read its raw format. It is disposed before
									// generation because Image.FromFile keeps the file locked
									// until disposal.
									var image = System.Drawing.Image.FromFile(source.ToFileSystemPath());

									var imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;

									// Keep Png's for transparency
									if (image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png) ||
										image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Gif))
									{
										newurl.Extension = "png";
										imgFormat = System.Drawing.Imaging.ImageFormat.Png;
									}

									image.Dispose();

									box.Layout.SharedResourcesManager.GenerateThumbnailImage(source, newurl, width, height, imgFormat);
								}
								else
								{
									using (var customImage = new CustomImage(newurl, false))
									{
										_ = customImage.Size;
									}
								}
							}
							

							// Written whenever thumbnails are enabled, including when no source
							// file was found and nothing was generated.
							XmlNodeWrapper.SetAttributeString(box.SourceNode, "data-mc-thumbnail-src", newurl.ToString(), true, null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates a bare element with the given tag in the box's document, so the box's user style
		/// is exported against that tag.
		/// </summary>
		protected void ExportUserStyleSourceOnly(IBox src, string tag)
		{
			var e = XmlDocumentWrapper.CreateElement(src.SourceNode.OwnerDocument, tag);
			this.ExportUserStyle(src, e);
		}

		/// <summary>
		/// Builds two rules. The hotspot rule carries background-position for the mc-image-position
		/// side. The state rule carries the icon image and the padding that leaves room for it. For
		/// example, prefix MCToggler, state Open and class Red give the hotspot names
		/// MCTogglerHotSpot_ and MCTogglerHotSpot_Red, and the state name MCToggler_Open.
		/// </summary>
		protected void GenerateUserStyledBackgroundImage(IBox box, CssStylesheet dest, string prefix, string state, string definition)
		{
			var style = box.CachedStyle.Style;

			var position = style.LookupString("mc-image-position");
			// Any position other than "left", including "right" or null, gives "left" as the
			// opposite side.
			var opposite = position == "left" ? "right" : "left";

			
			var spacing = style.LookupString("mc-image-spacing");

			var styleName = XmlNodeWrapper.GetAttributeString(style.Element, "class", null, true, null, true);


			var selectorString = prefix + "HotSpot" + "_";

			
			var selectorStringWithStyle = selectorString + styleName;

			
			// The class-specific hotspot class is added only when the style element has a class;
			// that class is also copied onto the style's NewElement.
			var selector = new CssSelectorItem(null, selectorString);
			if (!string.IsNullOrEmpty(styleName))
			{
				selector.PrimarySelector.AddClass(selectorStringWithStyle);
				XmlNodeWrapper.SetAttributeString(style.NewElement, "class", styleName, true, null);
			}

			// Looked up in TorbeTraStylesheet but added to dest. Every call in this file passes
			// TorbeTraStylesheet as dest.
			var positionRule = this.TorbeTraStylesheet.FindRule(selector, false);

			if (positionRule == null)
			{
				dest.Add(positionRule = new CssRulesetItem(selector));
			}

			positionRule.Set("background-position", position, null);

			var stateRule = new CssRulesetItem(null, string.IsNullOrEmpty(state) ? prefix : string.Format("{0}_{1}", prefix, state));
			// For togglers and popups the hotspot classes are merged into the state rule's own
			// simple selector. For other prefixes they go into a separate simple selector appended
			// to the rule's selector sequence.
			if(new[]{"MCToggler", "MCTextPopup", "MCTopicPopup"}.Contains(prefix))
			{
				stateRule.PrimarySelector.PrimarySelector.AddClass(selectorString);
				if (!string.IsNullOrEmpty(styleName))
				{
					stateRule.PrimarySelector.PrimarySelector.AddClass(selectorStringWithStyle);
				}
			}
			else
			{
				var simpleSel = new CssSimpleSelectorItem(null, selectorString);
				if (!string.IsNullOrEmpty(styleName))
				{
					simpleSel.AddClass(selectorStringWithStyle);
				}
				stateRule.PrimarySelector.Selectors.Add(simpleSel);
			}
			// Keeps a second identical state rule from being added for later boxes with the same
			// prefix, state and class.
			if (dest.FindRule(stateRule) == null)
			{
				dest.Add(stateRule);
			} 

			// definition names the property to read, such as mc-open-image. When it gives no URL,
			// or the file is absent, the only declaration set is padding-left 0px.
			var url = style.LookupUrl(definition);
			if (url != null && url.DoesFileExist())
			{
				// The icon goes to Resources/Stylesheets/Images in the output and is referenced as
				// Images/name, relative to the stylesheet folder. It is copied only when not
				// already there.
				var destUrl = this.OutputFinalFolder.AddFolder("Resources/Stylesheets/Images").AddFile(url.Name);
				stateRule.Set("background-image", string.Format("Images/{0}", url.Name), null);
				
				var sizeImage = ImageHelper.GetPixelSize(url);
				var pixelSpacing = (int)new Value(spacing).GetPixelValue();
				// Popups pass a transparent width of 0; every other prefix passes 16.
				var paddingPosition = this.CalculatePadding(true, pixelSpacing, prefix == "MCTextPopup" || prefix == "MCTopicPopup" ? 0 : 16, sizeImage.Width);
				stateRule.Set("padding-" + position, paddingPosition.ToString() + "px", null);
				stateRule.Set("padding-" + opposite, "0px", null);
				stateRule.Set("background-repeat", "no-repeat", null);
				if (!destUrl.DoesFileExist())
				{
					FileSystem.Shared.CopyFile(url, destUrl);
				}
			}
			else
			{
				stateRule.Set("padding-left", "0px", null);
			}
		}

		/// <summary>
		/// Outside preview mode with adjustment, images wider than 16 pixels get just the spacing;
		/// narrower ones get image width plus spacing minus transWidth. For example, spacing 4 and
		/// transWidth 16 give 4 for a 16-pixel icon and 4 for a 20-pixel icon. In preview mode the
		/// result is always image width plus spacing: 20 for a 16-pixel icon.
		/// </summary>
		private int CalculatePadding(bool needsAdjustment, int spacing, int transWidth, int imgWidth)
		{
			if (!this.InPreviewMode & needsAdjustment)
			{
				if (imgWidth > 16)
				{
					return spacing;
				}
				return imgWidth + spacing - transWidth;
			}
			return imgWidth + spacing;
		}
		

		/// <summary>
		/// Each pair is a property and a value to strip from the sheet. Fallback correction runs
		/// once per pair, and the sheet is saved after all pairs are processed.
		/// </summary>
		private void CleanUpStyle(Url css)
		{
			var replacements = new string[][] { new string[] { "position", "fixed" } };
			var sheet = new CssStylesheet();
			sheet.Load(css, false);
			foreach (var replacement in replacements)
			{
				this.StripFromStyle(sheet, replacement[0], replacement.Length > 1 ? replacement[1] : string.Empty);
				this.CorrectFallbacksInStyle(sheet);
			}
			sheet.Save(SaveXmlWithBom);
		}
	}
}
