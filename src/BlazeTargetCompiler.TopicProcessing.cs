/*
 * Rewrites one compiled topic's XML for a printer-based output (EPUB, dynamic EPUB, PDF or
 * PowerPoint) once the base class has laid it out. UpdateSourceFile1 walks the box layout's lists
 * of boxes by kind and changes the source nodes behind them. For targets that can't run effects,
 * it flattens, replaces or removes expanding text, popups, dropdowns, togglers, slideshows and
 * scripts. For dynamic EPUB, it copies support scripts and styles and runs an XSLT transform
 * instead. For PDF, it marks local links with a preserveLink attribute, and PatchResourceLinks
 * later skips src and href on nodes that carry it; named destinations are tracked across topics in
 * mNamedDestinations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlPageKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;

namespace TELTATRO.CatapultCompilerBlazeKit
{
    public partial class BlazeTargetCompiler : PrinterBasedTargetCompiler
    {
        /// <summary>
        /// Casts CurrentSourceFile to CatapultTopicFile, which throws if the current file is
        /// another kind. Runs the base update first, then a fixed series of passes chosen by the
        /// target flags, each changing the topic's XML in place. Returns 1 on every path that
        /// doesn't throw.
        /// </summary>
        protected override int UpdateSourceFile1(BoxDocumentCompiler comp)
        {
            CatapultTopicFile file = (CatapultTopicFile)CurrentSourceFile;

            base.UpdateSourceFile1(comp);

            // Only dynamic EPUB hands each concept node of the topic to ProcessConcept.
            if (Target.IsDynamicEpub)
            {
                foreach (XmlNode conceptNode in file.ConceptNodes)
                {
                    ProcessConcept(file, conceptNode);
                }
            }

            // Proxy boxes whose computed mc-proxy style is "relationships" get the topic's file
            // system path written to a sourcepath attribute on their source element; other proxies
            // are left alone.
            if (comp.BoxLayout.ProxyBoxes.Count > 0)
            {
                foreach (IBox proxyBox in comp.BoxLayout.ProxyBoxes)
                {
                    if (proxyBox.GetStyle().LookupString("mc-proxy") == "relationships")
                    {
                        proxyBox.SourceElement.SetAttribute("sourcepath", file.SourceUrl.ToFileSystemPath());
                    }
                }
            }

            // Nothing is recorded while mCurrentTempTopic is null, and a topic without
            // cross-reference marker boxes is never added.
            if (mCurrentTempTopic != null)
            {
                // Keep a record of the topics that have cross-references, so we can pick up the sequences with them.
                if (comp.BoxLayout.CrossReferenceMarkerBoxes.Count > 0)
                {
                    mTempTopicsWithXRefs.Add(mCurrentTempTopic.ToUrl());
                }
            }
            
            // Targets other than dynamic EPUB can't keep live effects. Expanding text, popups and
            // media are converted by their helpers. Concept links, keyword links, shortcuts and
            // related-topic controls are each only reported through LogHelpControlWarning.
            if (!Target.IsDynamicEpub)
            {
                if (comp.BoxLayout.ExpandingBoxes.Count > 0)
                {
                    foreach (var box in comp.BoxLayout.ExpandingBoxes)
                    {
                        ProcessExpandingText(box);
                    }
                }
                if (comp.BoxLayout.PopupBoxes.Count > 0)
                {
                    foreach (IBox box in comp.BoxLayout.PopupBoxes)
                    {
                        ProcessTextPopup(box);
                    }
                }
                if (comp.BoxLayout.MediaBoxes.Count > 0)
                {
                    foreach (IBox box in comp.BoxLayout.MediaBoxes)
                    {
                        ProcessMediaBox(box);
                    }
                }
                foreach (IBox box in comp.BoxLayout.AlinkBoxes)
                {
                    LogHelpControlWarning(box, LocalizedStrings.Get(21, "Concept Link"));
                }
                foreach (IBox box in comp.BoxLayout.KlinkBoxes)
                {
                    LogHelpControlWarning(box, LocalizedStrings.Get(22, "Keyword Link"));
                }
                foreach (IBox box in comp.BoxLayout.ShortcutBoxes)
                {
                    LogHelpControlWarning(box, LocalizedStrings.Get(23, "Shortcut"));
                }
                foreach (IBox box in comp.BoxLayout.RelatedTopicBoxes)
                {
                    LogHelpControlWarning(box, LocalizedStrings.Get(24, "Related Topic"));
                }
            }
            else
            {
                // Dynamic EPUB keeps effects working by copying support files and transforming the
                // topic, in place of the conversions above.
                ProcessDynamicContent(file, comp);
            }

            // Every .css file under OutputContentFolder, subfolders included, goes through
            // CleanUpStyle. Because this runs per topic, the same stylesheets are visited again
            // for each topic.
            if (Target.IsEpub)
            {
                foreach (Url url in FileSystem.Shared.CollectFiles(OutputContentFolder, "*.css", FileTreeOperation.WithSubs))
                {
                    CleanUpStyle(url);
                }
            }

            // This media filter runs for every target, dynamic EPUB included, and after
            // ProcessMediaBox has already seen these boxes on other targets. Boxes whose src is
            // empty or missing are passed over.
            foreach (IBox mediaBox in comp.BoxLayout.MediaBoxes)
            {
                XmlNode mediaNode = mediaBox.SourceElement;
                string mediaSourceValue = mediaNode.GetAttributeString("src");

                if (!string.IsNullOrEmpty(mediaSourceValue))
                {
                    Url mediaSource = new Url(mediaSourceValue);

                    // A source is kept if any of these holds: it is an image (any target); it is
                    // multimedia other than a 3D model on EPUB, PDF or PowerPoint; it is a 3D
                    // model on PDF or PowerPoint. The Replace call removes the 3D-model extensions
                    // from the multimedia list string. For example, a 3D model on EPUB fails the
                    // last two tests and is removed with warning 40019.
                    if (!mediaSource.HasExtensionIn(FileExtensions.Image) &&
                        (!mediaSource.HasExtensionIn(FileExtensions.Multimedia.Replace(FileExtensions.Model3D, "")) || (!Target.IsEpub && !Target.IsPdf && !Target.IsMsPowerPoint)) &&
                        (!mediaSource.HasExtensionIn(FileExtensions.Model3D) || (!Target.IsPdf && !Target.IsMsPowerPoint)))
                    {
                        LogEntry entry = new LogEntry();
                        entry.ErrorID = 40019;
                        entry.Subsystem = mSubsystemUIString;
                        entry.Message = string.Format(
                            LocalizedStrings.Get(43,
                                "Unsupported file format. This file will be skipped in the output: {0}"),
                            mediaSource.Name);
                        entry.File = mediaSource.ToFileSystemPath();

                        LogWarning(entry);
                        // Removing the node and continuing skips the remote and video handling
                        // below for this source.
                        mediaNode.RemoveNode();
                        continue;
                    }

                    // For remote sources other than YouTube or Vimeo, the node stays only if the
                    // shared resources manager returns an image for the URL. Otherwise the node is
                    // removed and warning 40018 is logged against the topic file, not the media
                    // URL as with 40019.
                    if (mediaSource.IsHttp)
                    {
                        if (!mediaSource.IsYouTubeUrl() && !mediaSource.IsVimeoUrl())
                        {
                            if (mediaBox.Layout.SharedResourcesManager.GetImage(mediaSource) == null)
                            {
                                string warningMessage = string.Format(SharedStrings.ExternalImageSkipped, mediaSource.ToFileSystemPath());
                                XmlNodeWrapper.RemoveNode(mediaNode);

                                LogEntry entry = new LogEntry();
                                entry.ErrorID = 40018;
                                entry.Subsystem = mSubsystemUIString;
                                entry.Message = warningMessage;
                                entry.File = file.SourceUrl.ToFileSystemPath();

                                LogWarning(entry);
                            }
                        }
                        else if (Target.IsPdf || Target.IsMsPowerPoint)
                        {
                            LogEntry entry = new LogEntry();

                            entry.ErrorID = 40042;
                            entry.Subsystem = LocalizedStrings.Get(95, "YouTube/Vimeo Compiler");
                            entry.File = file.SourceUrl.ToFileSystemPath();
                            entry.Message = LocalizedStrings.Get(96,
                                "YouTube/Vimeo not supported in this output. Replaced with static images.");

                            LogWarning(entry);
                        }
                    }
                    else if (mediaSource.HasExtensionIn(CatapultMultimediaFile.ExtensionList) && Target.IsEpub)
                    {
                        // For TorbeTra:media build an HTML video tag to pick up its output class
                        XmlNode htmlVideoNode = mediaNode.OwnerDocument.CreateElement("video");

                        // Copy over the attributes.
                        foreach (XmlAttribute attribute in mediaNode.Attributes)
                        {
                            // Cloning leaves each attribute attached to mediaNode while a copy
                            // goes onto the new element.
                            htmlVideoNode.Attributes.Append(attribute.Clone() as XmlAttribute);
                        }
                        // The relevant class is added to the new element by the output CSS rule
                        AddOutputCssRule(mediaBox, htmlVideoNode);
                        // accordingly, update the class on the original element
                        mediaNode.SetAttribute("class", htmlVideoNode.Attributes["class"].Value);
                    }
                }
            }

            // Outside dynamic EPUB, every slideshow is reported and its source element removed;
            // dynamic EPUB keeps them.
            if (!Target.IsDynamicEpub)
            {
                // remove slideshows
                foreach (var slideshowBox in comp.BoxLayout.SlideshowBoxes)
                {
                    LogHelpControlWarning(slideshowBox, LocalizedStrings.Get(53, "Slideshow"));
                    slideshowBox.SourceElement.RemoveNode();
                }
            }

            if (Target.IsPdf)
            {
                #region Process hyperlinks for PDF
                // Link candidates come from two places: the children of every key node in
                // MapToNameDictionary, and the source element of each hyperlink marker box. A node
                // found in both is handled once per occurrence.
                List<XmlNode> linkNodes = new List<XmlNode>();

                foreach (XmlNode node in comp.BoxLayout.MapToNameDictionary.Keys)
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        linkNodes.Add(childNode);
                    }
                }
                foreach (IBox nodeOfInterest in comp.BoxLayout.HyperlinkMarkerBoxes)
                {
                    linkNodes.Add(nodeOfInterest.SourceElement);
                }
                foreach (XmlNode nodeOfInterest in linkNodes)
                {
                    string nodeValue = nodeOfInterest.GetAttributeString("href");

                    // Empty hrefs, app-reference schemes and in-page anchors are skipped. For
                    // example, "#intro" is ignored, while "Files/guide.pdf" is resolved against
                    // the topic's location.
                    if (!string.IsNullOrEmpty(nodeValue) &&
                        !Url.HasAppReferenceScheme(nodeValue) &&
                        !nodeValue.StartsWith("#"))
                    {
                        IUrl linkUrl = file.ResolveLocalLink(nodeValue);

                        // Only links that resolve to local files are examined; all others get no
                        // preserveLink mark.
                        if (linkUrl.IsLocalFile)
                        {
                            // There are four outcomes. A link outside the project folder is
                            // preserved unchanged. A link inside the project to a missing file or
                            // folder is also preserved. An existing topic (XHTML) link gets no
                            // mark. Any other existing content is copied, re-pointed and
                            // preserved.
                            bool preserveLink = false;

                            // Check to see if this link is pointing to content within the project?
                            if (Project.SourceUrl.ToFolder().IsPrefixOf(linkUrl))
                            {
                                // Check to see if the linked content exists in the project
                                if (linkUrl.DoesFileExist() || linkUrl.DoesDirectoryExist())
                                {
                                    if (linkUrl.HasExtensionIn(FileExtensions.XhtmlFile))
                                    {
                                        // Do not preserve links to topics, as they'll be resolved by the PDF generator
                                        continue;
                                    }
                                    else
                                    {
                                        // Need to preserve links to non-topic content - and ensure that the file has been copied to the output.
                                        preserveLink = true;

                                        // Copy the resource file to the appropriate place in the output folder.
                                        linkUrl = this.CopyPDFResourceToOutputFolder(linkUrl);

                                        // As we've processed it, we need to update the link value
                                        IUrl currentLink = linkUrl.ToRelative(linkUrl.ToFolder());
                                        nodeOfInterest.SetAttribute("href", currentLink);
                                    }
                                }
                                else
                                {
                                    preserveLink = true;
                                }
                            }
                            else
                            {
                                preserveLink = true;
                            }


                            // PatchResourceLinks reads this flag and leaves the node's src and
                            // href as they are.
                            if (preserveLink)
                            {
                                // Preserve the link, irrespective of whether it was fixed up or not.
                                nodeOfInterest.SetTorbeTraAttribute("preserveLink", true);
                            }
                        }
                    }
                }
                #endregion

                #region Processing of named destinations in PDF
                // Process named destinations
                foreach (IBox nodeOfInterest in comp.BoxLayout.NamedDestinationBoxes)
                {
                    // Names are kept in the field mNamedDestinations, which this method never
                    // clears. A repeat found in a later topic therefore also logs warning 40036,
                    // and only the first occurrence of a name is added.
                    string nodeValue = nodeOfInterest.SourceElement.GetAttributeString("name");

                    if (!string.IsNullOrEmpty(nodeValue))
                    {
                        if (mNamedDestinations.Contains(nodeValue))
                        {
                            LogEntry entry = new LogEntry();

                            entry.ErrorID = 40036;
                            entry.Subsystem = mSubsystemUIString;
                            entry.Message = string.Format(LocalizedStrings.Get(49, "Duplicate named destination (\"{0}\") found in file. This destination will be renamed in the output."), nodeValue);
                            entry.File = file.SourceUrl.ToFileSystemPath();

                            LogWarning(entry);
                        }
                        else
                        {
                            mNamedDestinations.Add(nodeValue);
                        }
                    }
                }
                #endregion
            }

            if (Target.IsPdf || Target.IsMsPowerPoint)
            {
                // PDF and PowerPoint get their multiple-choice controls replaced by
                // ReplaceAndProcessMultipleChoiceControls.
                ReplaceAndProcessMultipleChoiceControls(comp);
            }

            // Remove script boxes
            if (Target.IsEpub && !Target.IsDynamicEpub)
            {
                // Dropdowns are sorted with BaseBox.CompareBoxPaths and then handled from the end
                // of the list. The position i is passed as the dropdown's idNumber. Boxes whose
                // source node no longer has a parent are skipped, because ReplaceChild and
                // RemoveChild need one.
                comp.BoxLayout.DropDownBoxes.Sort(BaseBox.CompareBoxPaths);

                for (int i = comp.BoxLayout.DropDownBoxes.Count - 1; i >= 0; i--)
                {
                    IBox childBox = comp.BoxLayout.DropDownBoxes[i];
                    if (childBox.SourceNode.ParentNode != null)
                    {
                        ProcessDropDownControl(childBox, i);
                    }
                }

                // Togglers still attached to a parent are unbound; detached ones are skipped.
                foreach (IBox box in comp.BoxLayout.TogglerBoxes)
                {
                    if (box.SourceNode.ParentNode != null)
                    {
                        ProcessTogglerControl(box);
                    }
                }

                {
                    // The count only decides whether warning 130000 is logged, so a topic with
                    // several scripts produces one warning.
                    int scriptsRemoved = 0;
                    foreach (IBox box in comp.BoxLayout.ScriptBoxes)
                    {
                        if (box.SourceNode.ParentNode != null)
                        {
                            box.SourceNode.ParentNode.RemoveChild(box.SourceNode);
                            scriptsRemoved++;
                        }
                    }
                    if (scriptsRemoved > 0)
                    {
                       if (!Target.IsDynamicEpub)
                       {
                          LogEntry entry = new LogEntry();
                          entry.ErrorID = 130000;
                          entry.Subsystem = mSubsystemUIString;
                          entry.Message = LocalizedStrings.Get(50, "Script(s) excluded from EPUB output.");
                          entry.File = file.SourceUrl.ToFileSystemPath();

                          LogWarning(entry);
                       }
                    }
                }
            }

            // The result does not depend on which passes ran.
            return 1;
        }

        /// <summary>
        /// Process a dropdown box, converting it into a set of div elements with the appropriate hierarchy,
        /// simulating the functionality implemented in TorbeTraDropDown.js in order to ensure that dropdown 
        /// functionality is preserved within the EPUB file.
        /// </summary>
        /// <param name="box">The IBox instance representing the torbetra:dropDown element</param>
        /// <param name="idNumber">The index of the dropdown</param>
        private void ProcessDropDownControl(IBox box, int idNumber)
        {
            XmlNode dropDownSourceElement = box.SourceElement;

            // The replacement div is built apart from the tree, and its classes come from the
            // output CSS rules for the dropdown box.
            XmlNode newDropDownElement = dropDownSourceElement.OwnerDocument.CreateElement("div");
            newDropDownElement.SetAttribute("class", "MCDropDown");
            base.AddOutputCssRule(box, newDropDownElement);

            // The early return happens before any change to the tree, so the half-built div is
            // simply dropped.
            IBox dropDownHeadBox = base.FindChildBox(box, CssDisplayType.MCDropDownHead);

            if (dropDownHeadBox == null)
            {
                // Unlikely that we'll reach here, but if we do, we can't preserve a dropdown header child node,
                // so leave the dropdown unchanged
                return;
            }

            XmlNode newDropDownHeadElement = dropDownSourceElement.OwnerDocument.CreateElement("div");
            newDropDownHeadElement.SetAttribute("class", "MCDropDownHead");
            base.AddOutputCssRule(dropDownHeadBox, newDropDownHeadElement);
            // Copy the dropdown head source element's XML content to the new div element
            newDropDownHeadElement.InnerXml = dropDownHeadBox.SourceElement.InnerXml;

            // The lookup runs on the copied head content, so unbinding the hotspot changes only
            // the new div.
            XmlNode dropDownHotspotNode = newDropDownHeadElement.LookupChild("TorbeTra:dropDownHotspot");

            if (dropDownHotspotNode != null)
            {
                // In JavaScript, the div that parses to become the dropDownHotspot is found at runtime using
                // .parentElement and .queryselectorAll(".MCDropDownHotspot") on the dropDownHeadBox - this is not
                // currently possible in our C# runtime environment. In any case, such a div seems unnecessary.
                dropDownHotspotNode.UnbindNode();
            }

            newDropDownElement.AppendChild(newDropDownHeadElement);

            // A dropdown with a head but no body becomes a div containing only the head div.
            IBox dropDownBodyBox = base.FindChildBox(box, CssDisplayType.MCDropDownBody);

            if (dropDownBodyBox != null)
            {
                // Create a new div for the dropdown body
                XmlNode newDropDownBodyElement = dropDownBodyBox.SourceElement.OwnerDocument.CreateElement("div");
                newDropDownBodyElement.SetAttribute("class", "MCDropDownBody");
                base.AddOutputCssRule(dropDownBodyBox, newDropDownBodyElement);
                // Copy the dropdown body source element's XML content to the new div element
                newDropDownBodyElement.InnerXml = dropDownBodyBox.SourceElement.InnerXml;

                // An empty body gets a single non-breaking space (&#160;) so the body div is not
                // left empty.
                if (string.IsNullOrEmpty(newDropDownBodyElement.InnerXml))
                {
                    // Dropdown bodies can potentially contain no content, but we don't want to create a dropdown with
                    // nothing in it, so add a non-breaking space.
                    newDropDownBodyElement.InnerXml += "&#160;";
                }

                newDropDownElement.AppendChild(newDropDownBodyElement);
            }

            // The source dropdown and its original head and body leave the tree together and the
            // new div takes their place. The source element must still have a parent at this
            // point, which the caller checks.
            dropDownSourceElement.ParentNode.ReplaceChild(newDropDownElement, dropDownSourceElement);
        }

        /// <summary>
        /// The behaviour is chosen by ExpandingTextConversion. "expand" acts only on EPUB and turns
        /// the effect into span elements. "remove-body" keeps only the head's text. "footnote"
        /// keeps the head's text and puts the body into a footnote element after it. Any other
        /// value, or "expand" on a target other than EPUB, leaves the box unchanged.
        /// </summary>
        protected void ProcessExpandingText(IBox box)
        {

            if (ExpandingTextConversion == "expand")
            {
                if (Target.IsEpub)
                {
                    XmlNode node = box.SourceElement;

                    XmlNode spanNode = node.OwnerDocument.CreateElement("span");
                    spanNode.SetAttribute("class", "MCExpanding");
                    
                    base.AddOutputCssRule(box, spanNode);

                    // A missing head or body just leaves out the matching span; the outer span
                    // still replaces the source element.
                    IBox headBox = this.FindChildBox(box, CssDisplayType.MCExpandingHead);
                    if (headBox != null)
                    {
                        XmlNode spanTitle = node.OwnerDocument.CreateElement("span");
                        spanTitle.SetAttribute("class", "MCExpandingHead");
                        
                        base.AddOutputCssRule(headBox, spanTitle);
                        spanTitle.InnerXml = headBox.SourceElement.InnerXml;

                        spanNode.AppendChild(spanTitle);
                    }

                    IBox bodyBox = this.FindChildBox(box, CssDisplayType.MCExpandingBody);
                    if (bodyBox != null)
                    {
                        XmlNode spanBody = node.OwnerDocument.CreateElement("span");
                        spanBody.SetAttribute("class", "MCExpandingBody");
                        
                        base.AddOutputCssRule(bodyBox, spanBody);
                        spanBody.InnerXml = bodyBox.SourceElement.InnerXml;

                        spanNode.AppendChild(spanBody);
                    }

                    node.ParentNode.ReplaceChild(spanNode, node);
                }
            }
            else if (ExpandingTextConversion == "remove-body")
            {
                // A missing head throws TargetCompilerException (error 10125) and stops the
                // compile; a body box is also required, because it is used without a check.
                IBox headBox = this.FindChildBox(box, CssDisplayType.MCExpandingHead);
                if (headBox == null)
                {
                   throw new TargetCompilerException(new LogEntry { ErrorID = 10125, Target = Target.Name, File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), LongMessage = string.Format("{0}: {1}", LocalizedStrings.Get(54, "Missing expandingHead in expanding effect in file"), CurrentTopicSourceFile.SourceUrl.ToFileSystemPath()), Message = LocalizedStrings.Get(55, "Missing expandingHead in expanding effect"), Subsystem = SharedStrings.Compiler });
                }

                IBox bodyBox = this.FindChildBox(box, CssDisplayType.MCExpandingBody);
                bodyBox.SourceNode.ParentNode.RemoveChild(bodyBox.SourceNode);
                // InnerText flattens the head to plain text, so any formatting or links inside it
                // are dropped. For example, a head of <b>Term</b> becomes the text "Term".
                XmlText text = bodyBox.SourceNode.OwnerDocument.CreateTextNode(headBox.SourceNode.InnerText);
                // Replacing the whole expanding element also removes the head; the body was
                // already detached above.
                box.SourceNode.ParentNode.ReplaceChild(text, box.SourceNode);
            }
            else if (ExpandingTextConversion == "footnote")
            {
                IBox headBox = this.FindChildBox(box, CssDisplayType.MCExpandingHead);
                if (headBox == null)
                {
                   throw new TargetCompilerException(new LogEntry { ErrorID = 10125, Target = Target.Name, File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), LongMessage = string.Format("{0}: {1}", LocalizedStrings.Get(56, "Missing expandingHead in expanding effect in file"), CurrentTopicSourceFile.SourceUrl.ToFileSystemPath()), Message = LocalizedStrings.Get(57, "Missing expandingHead in expanding effect"), Subsystem = SharedStrings.Compiler });
                }

                IBox bodyBox = this.FindChildBox(box, CssDisplayType.MCExpandingBody);
                // The footnote keeps the body's markup, unlike the head, which is reduced to plain
                // text.
                XmlText text = bodyBox.SourceNode.OwnerDocument.CreateTextNode(headBox.SourceNode.InnerText);
                box.SourceNode.ParentNode.ReplaceChild(text, box.SourceNode);

                XmlNode footNode = bodyBox.SourceNode.OwnerDocument.CreateElement("TorbeTra:footnote");
                footNode.InnerXml = bodyBox.SourceNode.InnerXml;
                // The footnote is inserted from its serialized OuterXml after the text node. This
                // must come after the ReplaceChild above, because the text node needs a parent for
                // anything to be inserted next to it.
                XmlNodeWrapper.InsertAfter(text, footNode.OuterXml);
            }
        }

        /// <summary>
        /// The behaviour is chosen by PopupConversion. "footnote" makes no change here,
        /// "remove-body" keeps only the head's plain text, and "expand" hands the popup to
        /// ExpandTextPopupInline. Any other value leaves the popup untouched.
        /// </summary>
        protected void ProcessTextPopup(IBox box)
        {
            if (PopupConversion == "footnote")
            {
                return;
            }
            else if (PopupConversion == "remove-body")
            {
                // Popup body and head boxes are both used without null checks, so both must exist
                // under "remove-body".
                IBox bodyBox = this.FindChildBox(box, CssDisplayType.MCPopupBody);
                bodyBox.SourceNode.ParentNode.RemoveChild(bodyBox.SourceNode);

                IBox headBox = this.FindChildBox(box, CssDisplayType.MCPopupHead);
                XmlText text = box.SourceNode.OwnerDocument.CreateTextNode(headBox.SourceNode.InnerText);
                // ReplaceWith receives the text node's serialized form rather than the node
                // itself.
                box.SourceNode.ReplaceWith(text.OuterXml);
                return;
            }
            else if (PopupConversion == "expand")
            {
                ExpandTextPopupInline(box);
                return;
            }
        }

        /// <summary>
        /// Rewrites each linking node's src and href, and on EPUB its inline style url()
        /// references. Each link is resolved by ResolveTopicLink against the source topic and the
        /// temp output file, and every rewritten value is made relative to tempName's folder. A
        /// value is written back only when the resolved link is non-null and differs from the
        /// original.
        /// </summary>
        protected void PatchResourceLinks(CatapultTopicFile file, IUrl tempName)
        {
            IUrl sourceFolder = file.SourceUrl.ToFolder();
            IUrl outFolder = tempName.ToFolder();

            foreach (XmlNode link in file.NodesWithLinks)
            {
                // Checking per node lets an aborted compile stop between nodes instead of after
                // the whole topic.
                ThrowOnAborted();

                // The src and href attributes get the same handling.
                string srcAttributeName = "src";
                string srcValue = link.GetAttributeString(srcAttributeName, null, true);
                if (srcValue != null)
                {
                   // Nodes flagged preserveLink (set by the PDF link pass) keep their src; the
                   // same check guards href below but not style.
                   if (!link.GetTorbeTraAttributeBool("preserveLink", false))
                   {
                      string newLink = ResolveTopicLink(srcValue, new Url(srcValue), file.SourceUrl, sourceFolder, tempName, outFolder, null);
                      if (newLink != null && srcValue != newLink)
                      {
                         // The resolved link is joined to the temp topic's folder before being
                         // stored.
                         Url url = new Url(tempName.ToFolder(), newLink);
                         link.SetAttribute(srcAttributeName, url.ToString());
                      }
                   }
                }

                string hrefAttributeName = "href";
                string hrefValue = link.GetAttributeString(hrefAttributeName, null, true);
                if (hrefValue != null)
                {
                    if (!link.GetTorbeTraAttributeBool("preserveLink", false))
                    {
                        string newLink = ResolveTopicLink(hrefValue, new Url(hrefValue), file.SourceUrl, sourceFolder, tempName, outFolder, null);
                        if (newLink != null && hrefValue != newLink)
                        {
                            Url url = new Url(tempName.ToFolder(), newLink);
                            link.SetAttribute(hrefAttributeName, url.ToString());
                        }
                    }
                }

                if (Target.IsEpub)
                {
                    // Inline styles are rewritten only for EPUB, and only when the attribute has
                    // content.
                    string content = link.GetAttributeString("style", null);
                    if (!string.IsNullOrEmpty(content))
                    {
                        using (CssLinkManager cssLinkManager = CssLinkManager.Create(content))
                        {
                            // The callback returns null when the resolved link is missing or equal
                            // to the original. The style attribute is rewritten only when
                            // RenameLinks reports at least one renamed link, by reserializing the
                            // token collection.
                            if (cssLinkManager.RenameLinks(delegate(string cssLink)
                            {
                                string linkResult = ResolveTopicLink(cssLink, new Url(cssLink), file.SourceUrl, sourceFolder, tempName, outFolder, null);
                                if (linkResult != null && linkResult != cssLink)
                                {
                                    return new Url(tempName.ToFolder(), linkResult);
                                }

                                return null;
                            }) > 0)
                            {
                                string revisedContent = cssLinkManager.TokenCollection.ToString();
                                link.SetAttribute("style", revisedContent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the toggler's source node to UnbindNode; no other part of the toggler is looked
        /// at.
        /// </summary>
        private void ProcessTogglerControl(IBox box)
        {
            XmlNode toggler = box.SourceNode;

            toggler.UnbindNode();
        }

        private void ProcessDynamicContent(CatapultTopicFile file, BoxDocumentCompiler comp)
        {
            // The topic URL is stored in mCurrentDynamicTopic and tagged with the stylesheet of
            // the first box layout, so the box document must have at least one layout.
            mCurrentDynamicTopic = file.SourceUrl.ToUrl();
            mCurrentDynamicTopic.Tag = comp.BoxDocument.BoxLayouts[0].Stylesheet;

            // Copy the additional support files into the output
            CopyDynamicSupportContent();

            // Process the associated dynamic content styles
            ProcessDynamicContentStyles(file, comp.BoxDocument);

            // These steps run in order: copy support files, process dynamic styles, then transform
            // the topic's own document.
            XmlDocument document = file.Document;

            // It's likely that we could move this to a higher level and just do this
            // once per compile, since really the outcome should be exactly the same
            // each time.
            Url sourceUrl = new Url(@"resources:PrinterBasedTargetCompiler/DynamicEffects.xslt");

            // Transform all of the dynamic effect content in the original source into
            // inline <script> elements containing the required script. We don't transform
            // the output from a previous transform, since that could pick up some
            // false positives as part of the transform.
            var parameters = new string[][]
            {
                new string[] { @"content_dir", OutputFinalFolder.ToString() },
                new string[] { @"topic_dir", file.SourceUrl.ToBaseUrl().ToFileSystemPath() }
            };
            // The XSLT gets two parameters: content_dir, the final output folder, and topic_dir,
            // the topic's base folder as a file system path.
            this.Transform(document, sourceUrl, parameters);
        }

        /// <summary>
        /// Copy the support script files, etc., required for Dynamic Help.
        /// </summary>
        protected void CopyDynamicSupportContent()
        {
            // Note: <desktopDir> isn't required for the dynamic EPUB output as it's all handled via JavaScript and jQuery

            // Get the source relative paths
            Url sourceRoot = new Url(@"resources:WebHelp2");
            Url sourceDesktopRoot = sourceRoot.AddFolder("Desktop").ToUrl();   // Relative, but Uri created in ctor
            Url sourceDesktopStylesheetsDir = sourceDesktopRoot.AddFolder(@"Skins/Default/Stylesheets").ToUrl();
            Url sourceDesktopStylesheetsImagesDir = sourceDesktopStylesheetsDir.AddFolder("Images").ToUrl();
            Url sourceScriptsDir = sourceRoot.AddFolder("Scripts").ToUrl();
            Url sourceDesktopScriptsDir = sourceDesktopRoot.AddFolder("Scripts").ToUrl();

            // Get the output relative paths
            Url outRoot = this.OutputFinalFolder.ToUrl();
            Url outResourcesStylesheetsDir = outRoot.AddFolder("Resources/Stylesheets").ToUrl();
            Url outResourcesImagesDir = outRoot.AddFolder(@"Resources/Images").ToUrl();
            Url outResourcesScriptsDir = outRoot.AddFolder(@"Resources/Scripts").ToUrl();
            Url outStyleSheetsImagesDir = outRoot.AddFolder(@"Resources/Stylesheets/Images").ToUrl();
            Url outDesktopStylesheetsImagesDir = outRoot.AddFolder(@"Resources/Stylesheets/Skins/Default/Stylesheets/Images").ToUrl();

            // Each file name is shared by both lists, so renaming a resource means changing only
            // its constant.
            const string transparentGif = "Transparent.gif";
            const string sliderGif = "MCSlider_loader.gif";
            const string sliderControlsPng = "MCSlider_controls.png";
            const string sliderThumbnailPng = "MCSlider_thumbnail.png";
            const string collapsePng = "collapse.png";
            const string expandPng = "expand.png";
            const string groupCollapsePng = "minus.png";
            const string groupExpandPng = "plus.png";
            const string printerPng = "printer.png";
            const string navigatePreviousPng = "navigate-previous.png";
            const string navigateNextPng = "navigate-next.png";
            const string highlightPng = "highlight.png";
            const string loadingGif = "loading.gif";
            const string favoritePng = "star-full.png";
            const string unfavoritePng = "star-empty.png";
            const string loginPng = "login.png";
            const string editProfilePng = "edit-profile.png";
            // This has the same value as sliderThumbnailPng, so the one source image is copied to
            // two places: Resources/Stylesheets/Images and the Skins/Default/Stylesheets/Images
            // folder.
            const string thumbnailPng = "MCSlider_thumbnail.png";
            const string joinControlPng = "help-control.png";
            const string magnifyingGlassPng = "magnifying_glass.png";

            const string topicCss = "Topic.css";
            const string textEffectsCss = "TextEffects.css";
            const string slideshowCss = "Slideshow.css";

            const string jqueryMinJs = "jquery.min.js";
            const string foundationMinJs = "foundation.min.js";
            const string pluginsMinJs = "plugins.min.js";
            const string requireMinJs = "require.min.js";
            const string requireConfigJs = "require.config.js";

            const string globalJs = "TorbeTraGlobal.js";
            const string domJs = "TorbeTraDom.js";
            const string utilitiesJs = "TorbeTraUtilities.js";
            const string xhrJs = "TorbeTraXhr.js";
            const string textEffectsJs = "TorbeTraTextEffects.js";
            const string slideshowJs = "TorbeTraSlideshow.js";
            const string feedbackJs = "TorbeTraFeedback.js";

            const string helpSystemJs = "TorbeTraHelpSystem.js";
            const string topicJs = "TorbeTraTopic.js";
            const string pieHtc = "PIE-no-motw.htc";

            // Images listed twice, such as navigate-previous.png, are paired below with two
            // different targets, one under Resources/Stylesheets/Images and one under
            // Resources/Stylesheets/Skins/Default/Stylesheets/Images.
            UrlList sourceFiles = new UrlList(new IUrl[] {
                sourceDesktopStylesheetsImagesDir.AddFile(transparentGif),
                sourceDesktopStylesheetsImagesDir.AddFile(sliderGif),
                sourceDesktopStylesheetsImagesDir.AddFile(sliderControlsPng),
                sourceDesktopStylesheetsImagesDir.AddFile(sliderThumbnailPng),
                sourceDesktopStylesheetsImagesDir.AddFile(groupCollapsePng),
                sourceDesktopStylesheetsImagesDir.AddFile(groupExpandPng),
                sourceDesktopStylesheetsImagesDir.AddFile(navigatePreviousPng),
                sourceDesktopStylesheetsImagesDir.AddFile(navigatePreviousPng),
                sourceDesktopStylesheetsImagesDir.AddFile(navigateNextPng),
                sourceDesktopStylesheetsImagesDir.AddFile(navigateNextPng),
                sourceDesktopStylesheetsImagesDir.AddFile(expandPng),
                sourceDesktopStylesheetsImagesDir.AddFile(expandPng),
                sourceDesktopStylesheetsImagesDir.AddFile(collapsePng),
                sourceDesktopStylesheetsImagesDir.AddFile(collapsePng),
                sourceDesktopStylesheetsImagesDir.AddFile(printerPng),
                sourceDesktopStylesheetsImagesDir.AddFile(printerPng),
                sourceDesktopStylesheetsImagesDir.AddFile(highlightPng),
                sourceDesktopStylesheetsImagesDir.AddFile(highlightPng),
                sourceDesktopStylesheetsImagesDir.AddFile(loadingGif),
                sourceDesktopStylesheetsImagesDir.AddFile(favoritePng),
                sourceDesktopStylesheetsImagesDir.AddFile(unfavoritePng),
                sourceDesktopStylesheetsImagesDir.AddFile(loginPng),
                sourceDesktopStylesheetsImagesDir.AddFile(loginPng),
                sourceDesktopStylesheetsImagesDir.AddFile(editProfilePng),
                sourceDesktopStylesheetsImagesDir.AddFile(editProfilePng),
                sourceDesktopStylesheetsImagesDir.AddFile(thumbnailPng),
                sourceDesktopStylesheetsImagesDir.AddFile(joinControlPng),
                sourceDesktopStylesheetsImagesDir.AddFile(magnifyingGlassPng),

                sourceDesktopStylesheetsDir.AddFile(topicCss),
                sourceDesktopStylesheetsDir.AddFile(textEffectsCss),
                sourceDesktopStylesheetsDir.AddFile(slideshowCss),

                sourceScriptsDir.AddFile(jqueryMinJs),
                sourceScriptsDir.AddFile(foundationMinJs),
                sourceScriptsDir.AddFile(pluginsMinJs),
                // Require.JS is required for the export functionality as used with CKEditor
                sourceScriptsDir.AddFile(requireMinJs),
                sourceScriptsDir.AddFile(requireConfigJs),

                sourceScriptsDir.AddFile(globalJs),
                sourceScriptsDir.AddFile(domJs),
                sourceScriptsDir.AddFile(utilitiesJs),
                sourceScriptsDir.AddFile(xhrJs),
                sourceScriptsDir.AddFile(textEffectsJs),
                sourceScriptsDir.AddFile(slideshowJs),
                sourceScriptsDir.AddFile(feedbackJs),

                sourceDesktopScriptsDir.AddFile(helpSystemJs),
                sourceDesktopScriptsDir.AddFile(topicJs),

                // some required files in there
                sourceScriptsDir.AddFile(pieHtc), 
            });

            // Transparent.gif alone goes to Resources/Images; the other images go to one of the
            // two stylesheet image folders, depending on the entry at the same position.
            UrlList targetFiles = new UrlList(new IUrl[] {
                outResourcesImagesDir.AddFile(transparentGif),
                outStyleSheetsImagesDir.AddFile(sliderGif),
                outStyleSheetsImagesDir.AddFile(sliderControlsPng),
                outStyleSheetsImagesDir.AddFile(sliderThumbnailPng),
                outStyleSheetsImagesDir.AddFile(groupCollapsePng),
                outStyleSheetsImagesDir.AddFile(groupExpandPng),
                outStyleSheetsImagesDir.AddFile(navigatePreviousPng),
                outDesktopStylesheetsImagesDir.AddFile(navigatePreviousPng),
                outStyleSheetsImagesDir.AddFile(navigateNextPng),
                outDesktopStylesheetsImagesDir.AddFile(navigateNextPng),
                outStyleSheetsImagesDir.AddFile(expandPng),
                outDesktopStylesheetsImagesDir.AddFile(expandPng),
                outStyleSheetsImagesDir.AddFile(collapsePng),
                outDesktopStylesheetsImagesDir.AddFile(collapsePng),
                outStyleSheetsImagesDir.AddFile(printerPng),
                outDesktopStylesheetsImagesDir.AddFile(printerPng),
                outStyleSheetsImagesDir.AddFile(highlightPng),
                outDesktopStylesheetsImagesDir.AddFile(highlightPng),
                outStyleSheetsImagesDir.AddFile(loadingGif),
                outStyleSheetsImagesDir.AddFile(favoritePng),
                outStyleSheetsImagesDir.AddFile(unfavoritePng),
                outStyleSheetsImagesDir.AddFile(loginPng),
                outDesktopStylesheetsImagesDir.AddFile(loginPng),
                outStyleSheetsImagesDir.AddFile(editProfilePng),
                outDesktopStylesheetsImagesDir.AddFile(editProfilePng),
                outDesktopStylesheetsImagesDir.AddFile(thumbnailPng),
                outStyleSheetsImagesDir.AddFile(joinControlPng),
                outStyleSheetsImagesDir.AddFile(magnifyingGlassPng),

                outResourcesStylesheetsDir.AddFile(topicCss),
                outResourcesStylesheetsDir.AddFile(textEffectsCss),
                outResourcesStylesheetsDir.AddFile(slideshowCss),

                outResourcesScriptsDir.AddFile(jqueryMinJs),
                outResourcesScriptsDir.AddFile(foundationMinJs),
                outResourcesScriptsDir.AddFile(pluginsMinJs),
                // Require.JS is required for the export functionality as used with CKEditor
                outResourcesScriptsDir.AddFile(requireMinJs),
                outResourcesScriptsDir.AddFile(requireConfigJs),

                outResourcesScriptsDir.AddFile(globalJs),
                outResourcesScriptsDir.AddFile(domJs),
                outResourcesScriptsDir.AddFile(utilitiesJs),
                outResourcesScriptsDir.AddFile(xhrJs),
                outResourcesScriptsDir.AddFile(textEffectsJs),
                outResourcesScriptsDir.AddFile(slideshowJs),
                outResourcesScriptsDir.AddFile(feedbackJs),

                outResourcesScriptsDir.AddFile(helpSystemJs),
                outResourcesScriptsDir.AddFile(topicJs),

                // some required files in there
                outResourcesScriptsDir.AddFile(pieHtc)
            });

            // The loop is bounded by sourceFiles.Count and indexes targetFiles by the same
            // position, so targetFiles must be at least as long. A target that already exists is
            // left as it is, so across topics each file is copied at most once unless it is
            // deleted in between.
            for (int index = 0; index < sourceFiles.Count; ++index)
            {
                // I don't need to force this down over an existing file, since 
                // when they've been compiled, they're only not going to have been
                // copied because they were already there.
                if (!targetFiles[index].DoesFileExist())
                {
                    // We've chosen not to update the file in process, but just 
                    // copy it.
                    FileSystem.Shared.Copy(sourceFiles[index], targetFiles[index]);
                }
            }
        }
    }
}
