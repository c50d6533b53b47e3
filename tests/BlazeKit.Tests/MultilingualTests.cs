/*
 * Builds one topic for two languages with a Pdf target and an Epub target. Each language is
 * expected in its own output subfolder. The Pdf target also writes a combined Book.pdf with one
 * bookmark per language, titled with the culture's display name. Folders that are not languages
 * are expected to be cleared from the Epub output.
 */
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Outline;
using Xunit;

namespace BlazeKit.Tests {
   public class MultilingualTests {
      [Fact]
      public void EachLanguageBuildsInItsFolderAndPdfCombinesThem() {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1><p>Text.</p>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
            project.Target("Book", "Type=\"Pdf\" Languages=\"en-US;fr-FR\"");
            project.Target("Ebook", "Type=\"Epub\" Languages=\"en-US;fr-FR\"");
            // Created before the build so that the folder listing below can show the Epub build
            // removed it.
            Directory.CreateDirectory(Path.Combine(project.Folder, "Output", "Ebook", "Stale"));

            Assert.True(project.Compiler("Book").CompileAsync().Result);
            Assert.True(project.Compiler("Ebook").CompileAsync().Result);

            var output = Path.Combine(project.Folder, "Output");
            foreach (var language in new[] { "en-US", "fr-FR" })
               using (var pdf = PdfDocument.Open(Path.Combine(output, "Book", language, "Book.pdf")))
                  Assert.Contains("Text.", pdf.GetPage(1).Text);
            using (var pdf = PdfDocument.Open(Path.Combine(output, "Book", "Book.pdf"))) {
               // One page per language, since each language's book is one page long.
               Assert.Equal(2, pdf.NumberOfPages);
               Bookmarks outline;
               Assert.True(pdf.TryGetBookmarks(out outline));
               Assert.Equal(new[] { "English (United States)", "français (France)" }, outline.Roots.Select(r => r.Title));
            }
            Assert.Equal(new[] { "en-US", "fr-FR" }, Directory.GetDirectories(Path.Combine(output, "Ebook")).Select(Path.GetFileName).OrderBy(d => d));
            Assert.True(File.Exists(Path.Combine(output, "Ebook", "fr-FR", "Ebook.epub")));
         }
      }
   }
}
