// Stand-in for the host's PDF writer, through PdfPig: one A4 page per layout page, carrying the text of the blocks on
// that page and its footnotes below in Debian's DejaVu Sans (fonts-dejavu-core), and an outline of the headings; a page
// that holds a merged PDF page ("mergedPdf" element) is that page, copied.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;

namespace TELTATRO.XmlTextKit {
   class PdfSaver : LayoutSaver, IBoxLayoutPdfSaver {
      const double Margin = 50, LineHeight = 14, FontSize = 10;
      const int CharsPerLine = 95;
      static readonly byte[] smFontFile = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
      static readonly TrueTypeFont smFont = TrueTypeFontParser.Parse(new TrueTypeDataBytes(smFontFile));

      PdfDocumentBuilder mBuilder;
      // PdfPig's simple fonts hold 255 characters each, so a text with more uses further copies of the font.
      PdfDocumentBuilder.AddedFont mFont;
      readonly Dictionary<char, PdfDocumentBuilder.AddedFont> mFontOf = new Dictionary<char, PdfDocumentBuilder.AddedFont>();
      readonly Dictionary<BoxLayout, List<PdfPageBuilder>> mPages = new Dictionary<BoxLayout, List<PdfPageBuilder>>();
      readonly Dictionary<string, PdfDocument> mMerged = new Dictionary<string, PdfDocument>();

      protected override string Extension => "pdf";
      public Dictionary<string, string> RenamedBookmarks { get; set; }
      public StringList NamedDestinations { get; set; }

      public override void StartPackage(IUrl url) {
         Url = url;
         mBuilder = new PdfDocumentBuilder();
         mFontOf.Clear();
         var meta = DocumentMeta as IDictionary<string, string>;
         string value;
         if (meta != null && meta.TryGetValue("Title", out value))
            mBuilder.DocumentInformation.Title = value;
         if (meta != null && meta.TryGetValue("Author", out value))
            mBuilder.DocumentInformation.Author = value;
      }

      // The document outline: each heading's text, level and page number.
      readonly List<Tuple<string, int, int>> mHeadings = new List<Tuple<string, int, int>>();

      /// <summary>Adds the layout's pages, empty, so that later content can point at any of them, and its headings to the outline.</summary>
      public override void AddPages(BoxLayout layout) {
         int first = mBuilder.Pages.Count;
         foreach (var heading in layout.Boxes.Where(b => b.HeadingLevel > 0))
            mHeadings.Add(Tuple.Create(heading.SourceElement.InnerText.Trim(), heading.HeadingLevel, first + heading.PageIndex + 1));
         var pages = new List<PdfPageBuilder>();
         for (int i = 0; i < layout.Pages.Count; i++) {
            var merged = layout.Boxes.FirstOrDefault(b => b.PageIndex == i && b.SourceElement.Name == "mergedPdf");
            var page = merged != null ? CopyMergedPage(merged) : mBuilder.AddPage(PageSize.A4);
            // An operator in the page's own content stream keeps Mono's deflater from writing an invalid empty stream.
            page.SetTextAndFillColor(0, 0, 0);
            pages.Add(page);
         }
         mPages[layout] = pages;
      }

      PdfPageBuilder CopyMergedPage(Box box) {
         var file = new Url(box.Layout.BaseUrl, box.GetSourceString("href", "")).ToFileSystemPath();
         PdfDocument source;
         if (!mMerged.TryGetValue(file, out source))
            mMerged[file] = source = PdfDocument.Open(file);
         return mBuilder.AddPage(source, Value.GetIntValue(box.GetSourceString("TorbeTra:page", "1"), 1));
      }

      /// <summary>Writes the text of each page's blocks onto its page, with a link over the first line of a block for each link in it:
      /// to the page of its bookmark for "#name", else to the file or address it names.</summary>
      public override void Add(BoxLayout layout) {
         var pages = mPages[layout];
         for (int i = 0; i < pages.Count; i++) {
            if (layout.Boxes.Any(b => b.PageIndex == i && b.SourceElement.Name == "mergedPdf"))
               continue;
            var notes = new List<string>();
            var blocks = PageContent.Blocks(layout, i).Select(b => new { box = b, lines = Wrap(PageContent.OwnText(layout, (XmlElement)b.SourceElement, notes)).ToList() }).ToList();
            var noteLines = notes.SelectMany((note, n) => Wrap((n + 1) + ". " + note)).ToList();
            double lineHeight = Math.Min(LineHeight, (842 - 2 * Margin) / Math.Max(1, blocks.Sum(b => b.lines.Count) + noteLines.Count));
            double y = 842 - Margin;
            foreach (var block in blocks) {
               if (block.lines.Count > 0)
                  foreach (var link in PageContent.Links(layout, (XmlElement)block.box.SourceElement))
                     AddLink(pages[i], layout, link, new PdfRectangle(Margin, y - lineHeight / 4, 595 - Margin, y + lineHeight * 3 / 4));
               foreach (var line in block.lines) {
                  AddLine(pages[i], line, FontSize * lineHeight / LineHeight, y);
                  y -= lineHeight;
               }
            }
            foreach (var line in noteLines) {
               AddLine(pages[i], line, FontSize * lineHeight / LineHeight * 0.8, y);
               y -= lineHeight;
            }
         }
      }

      // Writes the line in runs of the characters that share a font copy, each run going on where the one before it ends.
      void AddLine(PdfPageBuilder page, string line, double size, double y) {
         var point = new PdfPoint(Margin, y);
         for (int start = 0, end; start < line.Length; start = end) {
            var font = FontOf(line[start]);
            for (end = start + 1; end < line.Length && FontOf(line[end]) == font; end++) { }
            point = page.AddText(line.Substring(start, end - start), size, point, font).Last().EndBaseLine;
         }
      }

      PdfDocumentBuilder.AddedFont FontOf(char c) {
         PdfDocumentBuilder.AddedFont font;
         if (!mFontOf.TryGetValue(c, out font)) {
            if (mFontOf.Count % 255 == 0)
               mFont = mBuilder.AddTrueTypeFont(smFontFile);
            mFontOf[c] = font = mFont;
         }
         return font;
      }

      void AddLink(PdfPageBuilder page, BoxLayout layout, string href, PdfRectangle area) {
         BookmarkInfo target;
         if (!href.StartsWith("#"))
            page.AddLink(href, area);
         else if (layout.SharedBookmarkInfoMap != null && layout.SharedBookmarkInfoMap.TryGetValue(href.Substring(1), out target) && target.PageIndex < mBuilder.Pages.Count)
            page.AddLink(new ExplicitDestination(target.PageIndex + 1, ExplicitDestinationType.FitPage, new ExplicitDestinationCoordinates(null)), area);
      }

      // The text in lines, each character that the font cannot show written as '?'.
      static IEnumerable<string> Wrap(string text) {
         PdfRectangle glyph;
         var safe = new string(text.Select(c => c >= 32 && smFont.TryGetBoundingBox(c, out glyph) ? c : '?').ToArray());
         while (safe.Length > CharsPerLine) {
            int cut = safe.LastIndexOf(' ', CharsPerLine);
            if (cut <= 0)
               cut = CharsPerLine;
            yield return safe.Substring(0, cut);
            safe = safe.Substring(cut).TrimStart();
         }
         if (safe.Length > 0)
            yield return safe;
      }

      // The outline entries from index on, while they are deeper than level.
      List<BookmarkNode> Outline(ref int index, int level) {
         var nodes = new List<BookmarkNode>();
         while (index < mHeadings.Count && mHeadings[index].Item2 > level) {
            var heading = mHeadings[index++];
            var children = Outline(ref index, heading.Item2);
            nodes.Add(new DocumentBookmarkNode(heading.Item1, heading.Item2 - 1, new ExplicitDestination(heading.Item3, ExplicitDestinationType.FitPage, new ExplicitDestinationCoordinates(null)), children));
         }
         return nodes;
      }

      public override void EndPackage() {
         int index = 0;
         mBuilder.Bookmarks = new Bookmarks(Outline(ref index, 0));
         mHeadings.Clear();
         FileSystem.Shared.CreateDirectory(Url.ToFolder());
         File.WriteAllBytes(Url.ToFileSystemPath(), mBuilder.Build());
         foreach (var doc in mMerged.Values)
            doc.Dispose();
         mMerged.Clear();
         mPages.Clear();
      }
   }
}
