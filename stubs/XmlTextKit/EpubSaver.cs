// Stand-in for the host's EPUB writer: a minimal EPUB 3 (System.IO.Compression) with the mimetype, the container,
// the package document, a navigation document from the TOC, and the chapters as XHTML (each "name.htm" becomes
// "name.xhtml") with the stylesheets and images they reference, inline styles' url()s included. TorbeTra markup is
// unwrapped, cross-references with an href become links, footnotes become notes, anchors become ids, empty paragraphs go.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XmlTextKit {
   class EpubSaver : LayoutSaver {
      const string Xhtml = "http://www.w3.org/1999/xhtml", Ops = "http://www.idpf.org/2007/ops";
      static readonly Dictionary<string, string> smMediaTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
         { "css", "text/css" }, { "png", "image/png" }, { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "gif", "image/gif" },
         { "svg", "image/svg+xml" }, { "js", "application/javascript" }, { "mp4", "video/mp4" }
      };

      StoredZip mZip;
      IUrl mRoot;
      string mTitle;
      readonly List<string> mChapters = new List<string>();
      readonly Dictionary<string, string> mProperties = new Dictionary<string, string>();
      readonly Dictionary<string, string> mResources = new Dictionary<string, string>();

      protected override string Extension => "epub";

      public override void LoadTargetSettings(XmlNode settings) {
         mTitle = XmlNodeWrapper.GetAttributeString(settings, "Title");
      }

      public override void StartPackage(IUrl url) {
         Url = url;
         FileSystem.Shared.CreateDirectory(url.ToFolder());
         if (url.DoesFileExist())
            File.Delete(url.ToFileSystemPath());
         mZip = new StoredZip(url.ToFileSystemPath());
         mZip.Add("mimetype", "application/epub+zip");
      }

      static string ChapterName(IUrl url) => url.NameWithoutExtension + ".xhtml";

      public override void Add(BoxLayout layout) {
         mRoot = mRoot ?? layout.BaseUrl;
         var source = layout.BoxDocument.XmlDocument;
         mTitle = mTitle ?? source.SelectSingleNode("//title")?.InnerText.Trim();
         var doc = new XmlDocument();
         var html = doc.AppendChild(doc.CreateElement("html", Xhtml));
         ((XmlElement)html).SetAttribute("xmlns:epub", Ops);
         var lang = ProjectLanguage ?? "en";
         ((XmlElement)html).SetAttribute("lang", lang);
         ((XmlElement)html).SetAttribute("xml:lang", lang);
         var ids = new HashSet<string>();
         var notes = new List<XmlElement>();
         foreach (XmlNode child in source.DocumentElement.ChildNodes)
            Copy(child, html, layout.BaseUrl, ids, notes);
         var body = html.SelectSingleNode("*[local-name()='body']") ?? html;
         foreach (var note in notes)
            body.AppendChild(note);
         if (html.SelectSingleNode("*[local-name()='head']") == null)
            html.PrependChild(doc.CreateElement("head", Xhtml));
         var head = html.SelectSingleNode("*[local-name()='head']");
         if (head.SelectSingleNode("*[local-name()='title']") == null)
            head.PrependChild(doc.CreateElement("title", Xhtml)).InnerText = layout.BoxDocument.SourceUrl.NameWithoutExtension;
         var name = ChapterName(layout.BoxDocument.SourceUrl);
         mChapters.Add(name);
         var properties = (doc.SelectSingleNode("//*[local-name()='script']") != null ? " scripted" : "") + (doc.SelectSingleNode("//@src[starts-with(., 'http')]") != null ? " remote-resources" : "");
         if (properties.Length > 0)
            mProperties[name] = properties.Trim();
         Write("OEBPS/" + name, doc.OuterXml);
      }

      static XmlElement Typed(XmlDocument doc, string name, string type) {
         var e = doc.CreateElement(name, Xhtml);
         var attribute = doc.CreateAttribute("epub", "type", Ops);
         attribute.Value = type;
         e.Attributes.Append(attribute);
         return e;
      }

      // Footnotes, and popup bodies left in place, become numbered note references with their notes at the chapter's end.
      void Copy(XmlNode node, XmlNode parent, IUrl baseUrl, HashSet<string> ids, List<XmlElement> notes) {
         var doc = parent.OwnerDocument;
         var e = node as XmlElement;
         if (e == null) {
            if (node is XmlText || node is XmlWhitespace || node is XmlSignificantWhitespace || node is XmlCDataSection)
               parent.AppendChild(doc.CreateTextNode(node.Value));
            return;
         }
         if (e.Name == "TorbeTra:footnote" || e.Name == "TorbeTra:popupBody") {
            var id = "footnote_" + (notes.Count + 1);
            var reference = parent.AppendChild(Typed(doc, "a", "noteref"));
            ((XmlElement)reference).SetAttribute("href", "#" + id);
            reference.InnerText = (notes.Count + 1).ToString();
            var note = Typed(doc, "aside", "footnote");
            note.SetAttribute("id", id);
            notes.Add(note);
            foreach (XmlNode child in e.ChildNodes)
               Copy(child, note, baseUrl, ids, notes);
            return;
         }
         XmlNode target = parent;
         if (e.LocalName == "p" && !e.HasChildNodes && !e.HasAttributes)
            return;
         if (e.NamespaceURI.Length == 0) {
            var copy = doc.CreateElement(e.LocalName, Xhtml);
            if (e.LocalName == "col" && parent.LocalName == "table") {
               // Table columns go in a column group, and their widths in their style.
               parent = parent.LastChild?.LocalName == "colgroup" ? parent.LastChild : parent.AppendChild(doc.CreateElement("colgroup", Xhtml));
               if (e.HasAttribute("width"))
                  copy.SetAttribute("style", "width: " + e.GetAttribute("width") + "; " + e.GetAttribute("style"));
            }
            foreach (XmlAttribute a in e.Attributes) {
               if (a.NamespaceURI.Length > 0 || a.Name.StartsWith("xmlns") || a.Name == "cellspacing" || a.Name == "cellpadding" || (e.LocalName == "col" && (a.Name == "width" || a.Name == "style")))
                  continue;
               var value = a.Name == "href" || a.Name == "src" ? Link(a.Value, baseUrl, e.LocalName == "a") : a.Name == "style" ? Style(a.Value, baseUrl) : a.Value;
               if (value == null)
                  continue;
               if (a.Name == "name" && e.LocalName == "a" || a.Name == "id") {
                  value = Id(value);
                  if (!ids.Add(value))
                     continue;
                  copy.SetAttribute("id", value);
               } else if (!(a.Name == "name" && e.LocalName == "a"))
                  copy.SetAttribute(a.Name, value);
            }
            target = parent.AppendChild(copy);
         } else if (e.Name == "TorbeTra:xref" && e.SelectSingleNode("ancestor::a[@href]") == null) {
            // A cross-reference with an href is a link to its target, unless it stands in a link already.
            var href = Link(e.GetAttribute("href"), baseUrl, true);
            if (!string.IsNullOrEmpty(href)) {
               target = parent.AppendChild(doc.CreateElement("a", Xhtml));
               ((XmlElement)target).SetAttribute("href", href);
            }
         }
         foreach (XmlNode child in e.ChildNodes)
            Copy(child, target, baseUrl, ids, notes);
      }

      // Ids and fragments keep only the characters an XML id may hold.
      static string Id(string name) {
         var id = Regex.Replace(name, @"[^A-Za-z0-9_.\-]", "_");
         return id.Length == 0 || !char.IsLetter(id[0]) && id[0] != '_' ? "_" + id : id;
      }

      // A link to a chapter, whose topic lies beside the others while the book is written, names its .xhtml file; a file of
      // a kind the e-book can hold is packed beside the chapters; a hyperlink to a local file that is no chapter, or a
      // reference to a file the e-book can't hold, is dropped (null).
      string Link(string link, IUrl baseUrl, bool hyperlink = false) {
         var url = new CoreKit.Url(link);
         if (!url.IsLocalFile || CoreKit.Url.HasAppReferenceScheme(link))
            return link;
         var fragment = url.PlainFragment.Length > 0 ? "#" + Id(CoreKit.Url.SimpleUnescaped(url.PlainFragment)) : "";
         if (url.PlainPath.Length == 0)
            return fragment;
         var file = new CoreKit.Url(baseUrl, url.ToNoBookmark());
         var path = file.ToRelative(mRoot).PlainPath;
         if (file.HasExtensionIn("htm;html;xhtml"))
            return !path.Contains("/") && new CoreKit.Url(mRoot, file.NameWithoutExtension + ".htm").DoesFileExist() ? ChapterName(file) + fragment : null;
         if (hyperlink || !file.DoesFileExist() || path.StartsWith("../") || !smMediaTypes.ContainsKey(file.Extension))
            return null;
         AddResource(file, path);
         return path + fragment;
      }

      // A style's url()s point at the files they name, packed as Link packs them.
      string Style(string style, IUrl baseUrl) {
         using (var links = CssKit.CssLinkManager.Create(style)) {
            links.RenameLinks(link => Link(link, baseUrl) is string packed ? new CoreKit.Url(packed) : null);
            return (string)links.TokenCollection;
         }
      }

      void AddResource(IUrl file, string path) {
         if (mResources.ContainsKey(path))
            return;
         mResources[path] = smMediaTypes[file.Extension];
         mZip.Add("OEBPS/" + path, File.ReadAllBytes(file.ToFileSystemPath()));
         if (file.HasExtensionIn("css"))
            foreach (Match m in Regex.Matches(File.ReadAllText(file.ToFileSystemPath()), @"url\(\s*['""]?([^'"")]+)['""]?\s*\)"))
               Link(new CoreKit.Url(file, m.Groups[1].Value).ToString(), mRoot);
      }

      void Write(string name, string content) {
         mZip.Add(name, content.StartsWith("<?xml") ? content : "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + content);
      }

      string Nav() {
         var nav = new StringBuilder("<html xmlns=\"" + Xhtml + "\" xmlns:epub=\"" + Ops + "\"><head><title>" + Escape(mTitle ?? "Contents") + "</title></head><body><nav epub:type=\"toc\" id=\"toc\"><ol>");
         var entries = TOCDocument?.DocumentElement?.SelectNodes("TocEntry").Cast<XmlElement>().ToList();
         // Before the first chapter (a build stopped early) no TOC link can be resolved.
         if (entries == null || entries.Count == 0 || mRoot == null)
            nav.Append(string.Concat(mChapters.Select(c => "<li><a href=\"" + c + "\">" + Escape(Path.GetFileNameWithoutExtension(c)) + "</a></li>")));
         else
            NavEntries(entries, nav);
         return nav.Append("</ol></nav></body></html>").ToString();
      }

      void NavEntries(IEnumerable<XmlElement> entries, StringBuilder nav) {
         foreach (var entry in entries) {
            var link = Link(entry.GetAttribute("Link"), mRoot);
            nav.Append("<li><a href=\"" + Escape(link) + "\">" + Escape(entry.GetAttribute("Title")) + "</a>");
            var children = entry.SelectNodes("TocEntry").Cast<XmlElement>().ToList();
            if (children.Count > 0) {
               nav.Append("<ol>");
               NavEntries(children, nav);
               nav.Append("</ol>");
            }
            nav.Append("</li>");
         }
      }

      static string Escape(string s) => System.Security.SecurityElement.Escape(s ?? "");

      public override void EndPackage() {
         try {
            Write("OEBPS/nav.xhtml", Nav());
            var lang = ProjectLanguage ?? "en";
            var opf = new StringBuilder("<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"uid\" xml:lang=\"" + Escape(lang) + "\">");
            opf.Append("<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:identifier id=\"uid\">urn:uuid:" + Guid.NewGuid() + "</dc:identifier>");
            opf.Append("<dc:title>" + Escape(mTitle ?? Url.NameWithoutExtension) + "</dc:title><dc:language>" + Escape(lang) + "</dc:language>");
            opf.Append("<meta property=\"dcterms:modified\">" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</meta></metadata><manifest>");
            opf.Append("<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>");
            for (int i = 0; i < mChapters.Count; i++)
               opf.Append("<item id=\"c" + i + "\" href=\"" + Escape(mChapters[i]) + "\" media-type=\"application/xhtml+xml\"" + (mProperties.ContainsKey(mChapters[i]) ? " properties=\"" + mProperties[mChapters[i]] + "\"" : "") + "/>");
            int r = 0;
            foreach (var resource in mResources)
               opf.Append("<item id=\"r" + r++ + "\" href=\"" + Escape(resource.Key) + "\" media-type=\"" + resource.Value + "\"/>");
            opf.Append("</manifest><spine" + (RTL ? " page-progression-direction=\"rtl\"" : "") + ">");
            for (int i = 0; i < mChapters.Count; i++)
               opf.Append("<itemref idref=\"c" + i + "\"/>");
            Write("OEBPS/content.opf", opf.Append("</spine></package>").ToString());
            Write("META-INF/container.xml", "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles>" +
               "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
         } finally {
            mZip.Dispose();
         }
      }
   }
}
