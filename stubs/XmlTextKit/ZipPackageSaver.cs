// Stand-in for the host's XPS and PowerPoint writers: a zip package (System.IO.Compression) holding one XHTML
// part per layout page, with the text, links and anchors of the blocks laid on that page, and its footnotes.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlTextKit {
   public abstract class ZipPackageSaver : LayoutSaver {
      ZipArchive mZip;
      int mPageCount;

      /// <summary>The folder of the package's page parts.</summary>
      protected abstract string PageFolder { get; }


      public override void StartPackage(IUrl url) {
         Url = url;
         FileSystem.Shared.CreateDirectory(url.ToFolder());
         mZip = ZipFile.Open(url.ToFileSystemPath(), ZipArchiveMode.Create);
         mPageCount = 0;
         Write("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"xhtml\" ContentType=\"application/xhtml+xml\"/></Types>");
      }

      public override void Add(BoxLayout layout) {
         for (int i = 0; i < layout.Pages.Count; i++) {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true })) {
               writer.WriteStartElement("html", "http://www.w3.org/1999/xhtml");
               writer.WriteStartElement("body");
               var notes = new List<string>();
               foreach (var block in PageContent.Blocks(layout, i).Where(b => PageContent.OwnText(layout, (XmlElement)b.SourceElement, new List<string>()).Length > 0)) {
                  writer.WriteStartElement("p");
                  PageContent.WriteInline(layout, (XmlElement)block.SourceElement, writer, notes);
                  writer.WriteEndElement();
               }
               for (int n = 0; n < notes.Count; n++)
                  writer.WriteElementString("p", (n + 1) + ". " + notes[n]);
               writer.WriteEndElement();
               writer.WriteEndElement();
            }
            Write(string.Format("{0}/{1}.xhtml", PageFolder, ++mPageCount), text.ToString());
         }
      }

      void Write(string name, string content) {
         using (var stream = new StreamWriter(mZip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            stream.Write(content);
      }

      public override void EndPackage() {
         mZip.Dispose();
      }
   }

   class PptxSaver : ZipPackageSaver {
      protected override string Extension => "pptx";
      protected override string PageFolder => "ppt/slides";
   }
}
