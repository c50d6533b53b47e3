// Replacement for the host's project model, read from a project folder (see README, "Project folder"):
//   project.xml                  <CatapultProject Language="en-US" PrimaryToc="Project/TOCs/Main.fltoc"/>
//   Content/                     topics (XHTML), stylesheets and images
//   Project/TOCs/*.fltoc         <CatapultToc> of <TocEntry Title=".." Link="/Content/a.htm" BreakType="chapter"/>
//   Project/Targets/NAME.xml     <CatapultTarget Type="Html|Pdf|Xps|Epub|PowerPoint" ...><PrintedOutput .../></CatapultTarget>
//   Project/Glossaries/*.flglo   <CatapultGlossary> of <GlossaryEntry><Terms><Term>..</Term></Terms><Definition Link="..">..</Definition></GlossaryEntry>
//   Project/Relationships/*.flrtb <CatapultRelationshipTable> of <Row><Link Class="Concept" Href="/Content/a.htm"/>...</Row>
// Links in TOCs start at the project folder ("/Content/a.htm"); links in topics are relative to the topic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultProjectKit {
   /// <summary>
   /// Models a project folder as XML files. CatapultProject reads project.xml, falling back to an
   /// empty root and defaults such as Language "en-US", and locates TOCs, glossaries, relationship
   /// tables and targets by fixed subfolders and extensions. Each CatapultFile loads one XML
   /// document and finds its href and src attributes that point at local files. CacheLinkSet keeps
   /// that list until MakeRelativeLinks or MakeAbsoluteLinks clears it. Topics that fail to parse
   /// are marked IsNonXml instead of throwing. Glossaries merge other glossaries' entries, and a
   /// term keeps the first entry that named it.
   /// </summary>
   public enum PreserveTrackedChangesType { None, If, PreservePrintedOnly }

   public class CatapultProject {
      readonly XmlDocument mDocument = new XmlDocument();

      /// <summary>Opens the project in folder (the folder that holds project.xml).</summary>
      public CatapultProject(string folder) {
         BaseUrl = new Url(Path.GetFullPath(folder).TrimEnd('/') + "/");
         SourceUrl = BaseUrl.AddFile("project.xml");
         if (SourceUrl.DoesFileExist())
            XmlDocumentWrapper.Load(mDocument, SourceUrl);
         else
            mDocument.LoadXml("<CatapultProject/>");
      }

      public IUrl BaseUrl { get; }
      public IUrl SourceUrl { get; }
      public IUrl ContentFolder => BaseUrl.AddFolder("Content");
      public object HyphenationRuleDocumentManager => null;
      public string Language => XmlNodeWrapper.GetAttributeString(mDocument.DocumentElement, "Language", "en-US");

      /// <summary>The primary TOC: the one project.xml names, else the first in Project/TOCs.</summary>
      public IUrl PrimaryTocUrl {
         get {
            var toc = XmlNodeWrapper.GetAttributeString(mDocument.DocumentElement, "PrimaryToc");
            return toc != null ? ResolveLocalLink(toc) : FileSystem.Shared.CollectFiles(BaseUrl.AddFolder("Project/TOCs"), "*.fltoc").FirstOrDefault();
         }
      }

      public UrlList GlossaryUrls => FileSystem.Shared.CollectFiles(BaseUrl.AddFolder("Project/Glossaries"), "*.flglo");
      public UrlList RelationshipTableUrls => FileSystem.Shared.CollectFiles(BaseUrl.AddFolder("Project/Relationships"), "*.flrtb");

      public CatapultTargetFile LoadTarget(string name) {
         var url = BaseUrl.AddFolder("Project/Targets").AddFile(name + ".xml");
         if (!url.DoesFileExist())
            throw new FileNotFoundException("No target named " + name, url.ToFileSystemPath());
         return new CatapultTargetFile(this, url);
      }

      public IUrl GetMasterStylesheetUrl(CatapultTargetFile target) {
         var sheet = target.LookupAttribute("MasterStylesheet");
         return string.IsNullOrEmpty(sheet) ? null : ResolveLocalLink(sheet);
      }

      /// <summary>A link as a TOC or target writes it: from the project folder, or with a scheme.</summary>
      public IUrl ResolveLocalLink(string link) {
         var url = new Url(link);
         return url.IsRelative ? new Url(BaseUrl, link.TrimStart('/', '\\')) : (!url.IsLocalFile || File.Exists(url.ToFileSystemPath()) || Url.HasAppReferenceScheme(link) ? url : new Url(BaseUrl, link.TrimStart('/', '\\')));
      }

      public IUrl ResolveUrl(string link) => ResolveLocalLink(link);

      public CatapultFile TryLoadFile(IUrl url, bool unused) {
         if (url.HasExtensionIn("fltoc")) {
            var toc = new CatapultTocFile(this);
            toc.Load(url);
            return toc;
         }
         return TryLoadTopic(url, unused);
      }

      public CatapultTopicFile TryLoadTopic(IUrl url, bool unused) {
         if (!url.DoesFileExist())
            return null;
         var topic = new CatapultTopicFile(this);
         topic.Load(url);
         return topic;
      }
   }

   public class CatapultFile {
      protected List<XmlAttribute> mLinkSet;
      protected IUrl mResolveUrl;
      IUrl mSourceUrl;

      public CatapultFile(CatapultProject project) {
         Project = project;
      }

      protected CatapultProject Project { get; }
      public string Name => SourceUrl?.Name;
      /// <summary>The file's URL; a file made in memory has its ResolveUrl instead.</summary>
      public IUrl SourceUrl {
         get => mSourceUrl ?? mResolveUrl;
         set => mSourceUrl = value;
      }
      public XmlDocument Document { get; set; } = new TorbeTraXmlDocument();
      public XmlNode XmlRoot => Document.DocumentElement;

      public virtual void Load(IUrl url) {
         SourceUrl = url;
         XmlDocumentWrapper.Load(Document, url);
      }

      static bool IsFileLink(string value) {
         return !string.IsNullOrEmpty(value) && !value.StartsWith("#") && !Url.HasAppReferenceScheme(value) && new Url(value).IsLocalFile;
      }

      /// <summary>The href and src attributes that point at files.</summary>
      protected IEnumerable<XmlAttribute> LinkAttributes() {
         return mLinkSet ?? Document.SelectNodes("//@href | //@src").Cast<XmlAttribute>().Where(a => IsFileLink(a.Value)).ToList();
      }

      public void CacheLinkSet() {
         mLinkSet = null;
         mLinkSet = LinkAttributes().ToList();
      }

      /// <summary>Makes the absolute links to files under url's folder relative to url; links elsewhere stay absolute.</summary>
      public void MakeRelativeLinks(IUrl url) {
         foreach (var a in LinkAttributes()) {
            var link = new Url(a.Value);
            if (!link.IsRelative && url.ToFolder().IsPrefixOf(link))
               a.Value = link.ToRelative(url).ToString();
         }
         mLinkSet = null;
      }
   }

   public class CatapultTopicFile : CatapultFile {
      public CatapultTopicFile(CatapultProject project) : base(project) {
      }

      public static string ExtensionList => "htm;html;xhtml";

      public IUrl BaseUrl => SourceUrl?.ToFolder();
      public IUrl ResolveUrl {
         get => mResolveUrl;
         set => mResolveUrl = value;
      }
      public bool IsNonXml { get; private set; }
      public Exception XmlLoadException { get; private set; }

      public IEnumerable<XmlNode> NodesWithLinks => Document.SelectNodes("//*[@href or @src or @style]").Cast<XmlNode>().ToList();
      public IEnumerable<XmlNode> ConceptNodes => Document.SelectNodes("//*[name()='TorbeTra:concept']").Cast<XmlNode>().ToList();

      public override void Load(IUrl url) {
         try {
            base.Load(url);
         } catch (XmlException e) {
            IsNonXml = true;
            XmlLoadException = e;
         }
      }

      /// <summary>Makes every relative file link absolute, from the topic's own folder; links marked preserveLink stay as written.</summary>
      public void MakeAbsoluteLinks() {
         foreach (var a in LinkAttributes()) {
            var link = new Url(a.Value);
            if (link.IsRelative && link.PlainPath.Length > 0 && !a.OwnerElement.GetTorbeTraAttributeBool("preserveLink", false))
               a.Value = new Url(BaseUrl, link).ToString();
         }
         mLinkSet = null;
      }

      public void Save() {
         XmlDocumentWrapper.SaveAsXhtml(Document, SourceUrl);
      }

      public IUrl ResolveLocalLink(string link) => new Url(BaseUrl ?? Project.BaseUrl, link);

      /// <summary>Links the stylesheet from the topic's head, once.</summary>
      public void AquireStylesheetLink(IUrl url) {
         var href = url.ToRelative(SourceUrl).ToString();
         var head = XmlRoot.LookupChild("head");
         if (head == null) {
            head = XmlDocumentWrapper.CreateElement(Document, "head");
            XmlRoot.PrependChild(head);
         }
         if (head.SelectNodes("link").Cast<XmlNode>().Any(l => l.GetAttributeString("href") == href))
            return;
         var link = XmlNodeWrapper.AddChild(head, "link");
         XmlNodeWrapper.SetAttribute(link, "rel", "stylesheet");
         XmlNodeWrapper.SetAttribute(link, "type", "text/css");
         XmlNodeWrapper.SetAttribute(link, "href", href);
      }
   }

   public class CatapultTocFile : CatapultFile {
      public CatapultTocFile(CatapultProject project) : base(project) {
         Document.LoadXml("<CatapultToc/>");
      }

      public static string GetBreakType(XmlNode tocNode) => XmlNodeWrapper.GetAttributeString(tocNode, "BreakType")?.ToLowerInvariant();
   }

   public class CatapultGlossaryFile : CatapultFile {
      public CatapultGlossaryFile(CatapultProject project) : base(project) {
         Document.LoadXml("<CatapultGlossary/>");
      }

      /// <summary>Each term of the glossaries' entries, the first glossary that names a term winning.</summary>
      public Dictionary<string, XmlNode> Term2EntryMap { get; } = new Dictionary<string, XmlNode>();

      public void Merge(CatapultGlossaryFile other) {
         foreach (XmlNode entry in other.Document.SelectNodes("//GlossaryEntry")) {
            var copy = XmlRoot.AppendChild(Document.ImportNode(entry, true));
            foreach (XmlNode term in copy.SelectNodes("Terms/Term"))
               if (!Term2EntryMap.ContainsKey(term.InnerText.Trim()))
                  Term2EntryMap[term.InnerText.Trim()] = copy;
         }
      }

      public IUrl ResolveLocalLink(string link, bool unused) => Project.ResolveLocalLink(link);

      public static string GetDefinitionLink(XmlNode entry) => XmlNodeWrapper.GetAttributeString(entry.LookupChild("Definition"), "Link");
      public static string GetDefinitionInnerText(XmlNode entry) => entry.LookupChild("Definition")?.InnerText.Trim();
      public static string GetSortAs(XmlNode entry) => XmlNodeWrapper.GetAttributeString(entry.SelectSingleNode("Terms/Term"), "SortAs");
   }

   public class CatapultMultimediaFile {
      public static string ExtensionList => FileExtensions.Multimedia;
   }

   public class CatapultTargetOutputFile {
      public UrlList Files { get; set; }
   }
}
