/*
 * A preview is built for each target type. It must be one file with the type's extension, holding
 * the topic text and sample entries for TOC levels 1 to 9 that fill a tocProxy. View is tested by
 * swapping FileSystem.Shared.OpenCommand for a shell printf that writes the opened path into a
 * temp file. The test then reads that file back.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using TELTATRO.CoreKit;
using UglyToad.PdfPig;
using Xunit;

namespace BlazeKit.Tests {
   public class PreviewAndViewTests {
      /// <summary>
      /// Gets searchable text by extension: page text for .pdf, raw markup for .htm, and otherwise
      /// every zip entry joined together, which covers the Xps, PowerPoint and Epub packages.
      /// </summary>
      static string Text(string file) {
         if (file.EndsWith(".pdf"))
            using (var pdf = PdfDocument.Open(file))
               return string.Join(" ", pdf.GetPages().Select(p => p.Text));
         if (file.EndsWith(".htm"))
            return File.ReadAllText(file);
         using (var zip = ZipFile.OpenRead(file))
            return string.Join(" ", zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
      }

      [Theory]
      [InlineData("Html", ".htm")]
      [InlineData("Pdf", ".pdf")]
      [InlineData("Xps", ".xps")]
      [InlineData("PowerPoint", ".pptx")]
      [InlineData("Epub", ".epub")]
      public void APreviewHoldsTheTopicWithSampleTocLevels(string type, string extension) {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1><p>Preview text.</p><TorbeTra:tocProxy/>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
            project.Target("Book", "Type=\"" + type + "\"");

            var preview = project.Compiler("Book").Preview(Path.Combine(project.Folder, "Content", "One.htm"));

            Assert.EndsWith(extension, preview.ToFileSystemPath());
            var text = Text(preview.ToFileSystemPath());
            File.Delete(preview.ToFileSystemPath());
            Assert.Contains("Preview text.", text);
            // Each of the nine levels must appear, for example "p.TOC3 (Sample)".
            Assert.Equal(9, Enumerable.Range(1, 9).Count(i => text.Contains("p.TOC" + i + " (Sample)")));
         }
      }

      [Fact]
      public void ViewOpensAPdfOrTheFirstChapterOfABook() {
         var opened = Path.GetTempFileName();
         var opener = FileSystem.Shared.OpenCommand;
         try {
            // {0} is filled with the path to open. printf '%s' adds no newline, so the file holds
            // exactly that path.
            FileSystem.Shared.OpenCommand = "printf '%s' \"{0}\" > " + opened;
            using (var project = new SampleProject()) {
               project.Topic("One.htm", "<h1>One</h1>");
               project.Topic("Two.htm", "<h1>Two</h1>");
               project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\"/>");
               project.Target("Book", "Type=\"Pdf\"");
               // A second target over the same TOC, but writing one PDF per chapter.
               project.Write("Project/Targets/Chapters.xml", "<CatapultTarget Type=\"Pdf\"><PrintedOutput MultiDocOutput=\"true\"/></CatapultTarget>");
               Assert.True(project.Compiler("Book").CompileAsync().Result);
               Assert.True(project.Compiler("Chapters").CompileAsync().Result);

               Assert.True(project.Compiler("Book").ViewAsync().Result);
               Assert.Equal(Path.Combine(project.Folder, "Output", "Book", "Book.pdf"), File.ReadAllText(opened));
               Assert.True(project.Compiler("Chapters").ViewAsync().Result);
               // For per-chapter output, View is expected to open the first chapter's PDF.
               Assert.Equal(Path.Combine(project.Folder, "Output", "Chapters", "One.pdf"), File.ReadAllText(opened));
               Assert.False(project.Compiler("Book").ViewAsync("false").Result);
            }
         } finally {
            // The open command is shared state, so it is restored even if the test fails.
            FileSystem.Shared.OpenCommand = opener;
            File.Delete(opened);
         }
      }
   }
}
