/*
 * Tests for the Pdf target. Chapters builds two chapters: One, with Two merged into it, and Three,
 * followed by a prebuilt two-page PDF taken from the TOC. The text includes accented letters and a
 * long run of characters. The tests cover a single merged PDF, per-chapter PDFs with a book file,
 * copying and relinking linked project files, warning 40036 for a repeated anchor name, and
 * warning 80001 for password settings.
 */
using System.IO;
using System.Linq;
using TELTATRO.CatapultCompilerKit;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;
using Xunit;

namespace BlazeKit.Tests {
   public class PdfTests {
      // More letters than one of PdfPig's simple fonts holds.
      static readonly string Many = string.Concat(Enumerable.Range(0x400, 290).Select(c => (char)c));

      static SampleProject Chapters() {
         var project = new SampleProject();
         project.Topic("One.htm", "<h1>One</h1><p>First text.</p><p>Curaçao, Göteborg or Cádiz.</p>");
         project.Topic("Two.htm", "<h1>Two</h1><p>Second text.</p>");
         project.Topic("Three.htm", "<h1>Three</h1><p>Third text.</p><p>" + Many + "</p>");
         // TwoPages.pdf must sit in the test run folder. Its pages are expected to read "Appendix
         // page one" and "Appendix page two".
         File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "TwoPages.pdf"), Path.Combine(project.Folder, "Content", "Extra.pdf"));
         project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\"/>" +
            "<TocEntry Link=\"/Content/Three.htm\" BreakType=\"chapter\"/><TocEntry Title=\"Extra\" Link=\"/Content/Extra.pdf\"/>");
         return project;
      }

      /// <summary>
      /// Returns the extracted text of every page, in page order.
      /// </summary>
      static string[] PageTexts(string pdf) {
         using (var document = PdfDocument.Open(pdf))
            return document.GetPages().Select(p => p.Text).ToArray();
      }

      [Fact]
      public void CompilesAllChaptersAndTocPdfsIntoOnePdf() {
         using (var project = Chapters()) {
            project.Target("Book", "Type=\"Pdf\"");

            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var pages = PageTexts(Path.Combine(project.Folder, "Output", "Book", "Book.pdf"));
            // One page for chapter One with Two, one page for Three, then the two appended pages
            // of Extra.pdf.
            Assert.Equal(4, pages.Length);
            Assert.Contains("First text.", pages[0]);
            Assert.Contains("Second text.", pages[0]);
            // The merged topic must follow its chapter's first topic, not come before it.
            Assert.True(pages[0].IndexOf("First text.") < pages[0].IndexOf("Second text."));
            Assert.Contains("Curaçao, Göteborg or Cádiz.", pages[0]);
            Assert.Contains("Third text.", pages[1]);
            // The whole run must come back as one string, so text past a single font's range must
            // still extract correctly.
            Assert.Contains(Many, pages[1]);
            Assert.Contains("Appendix page one", pages[2]);
            Assert.Contains("Appendix page two", pages[3]);
         }
      }

      [Fact]
      public void MultiDocOutputWritesOnePdfPerChapterAndABook() {
         using (var project = Chapters()) {
            // Replaces the Book target written by no one else with one that sets MultiDocOutput.
            project.Write("Project/Targets/Book.xml", "<CatapultTarget Type=\"Pdf\"><PrintedOutput MultiDocOutput=\"true\"/></CatapultTarget>");

            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var output = Path.Combine(project.Folder, "Output", "Book");
            // Chapter files are named after each chapter's first topic. Two's text sits in
            // One.pdf, and Extra.pdf, which follows Three, is appended to Three.pdf.
            Assert.Contains("<Chapter Link=\"One.pdf\" />", File.ReadAllText(Path.Combine(output, "Book.mcbook")));
            Assert.Contains("Second text.", string.Join(" ", PageTexts(Path.Combine(output, "One.pdf"))));
            Assert.Contains("Appendix page two", string.Join(" ", PageTexts(Path.Combine(output, "Three.pdf"))));
         }
      }

      [Fact]
      public void LinkedProjectFilesAreCopiedBesideThePdfAndLinkedThere() {
         using (var project = new SampleProject()) {
            // The bytes are not an image; only the copy and the link are checked.
            project.Write("Content/Images/Logo.png", "not really a picture");
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "TwoPages.pdf"), Path.Combine(project.Folder, "Content", "Sheet.pdf"));
            // Three links: a project image in a subfolder, a project PDF, and an external address.
            project.Topic("One.htm", "<h1>One</h1><p><a href=\"Images/Logo.png\">logo</a></p><p><a href=\"Sheet.pdf\">sheet</a></p><p><a href=\"http://example.invalid/x\">site</a></p>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
            project.Target("Book", "Type=\"Pdf\"");

            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var output = Path.Combine(project.Folder, "Output", "Book");
            Assert.True(File.Exists(Path.Combine(output, "Logo.png")));
            Assert.True(File.Exists(Path.Combine(output, "Sheet.pdf")));
            using (var document = PdfDocument.Open(Path.Combine(output, "Book.pdf"))) {
               var uris = document.GetPage(1).GetAnnotations().Select(a => (a.Action as UriAction)?.Uri).ToList();
               // The link annotations keep document order. Project files are linked by bare file
               // name, matching the copies beside the PDF, and the external address is left
               // unchanged.
               Assert.Equal(new[] { "Logo.png", "Sheet.pdf", "http://example.invalid/x" }, uris);
            }
         }
      }

      [Fact]
      public void ADuplicateNamedDestinationWarns40036() {
         using (var project = new SampleProject()) {
            // Both topics declare the same anchor name. With no chapter breaks, both end up in one
            // PDF.
            project.Topic("One.htm", "<h1>One</h1><p><a name=\"same\"></a>First.</p>");
            project.Topic("Two.htm", "<h1>Two</h1><p><a name=\"same\"></a>Second.</p>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/><TocEntry Link=\"/Content/Two.htm\"/>");
            project.Target("Book", "Type=\"Pdf\"");
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            // Exactly one 40036 entry, attributed to the second topic, the one that repeats the
            // name.
            var warning = Assert.Single(compiler.Log, e => e.Value.ErrorID == 40036);
            Assert.EndsWith("Two.htm", warning.Value.File);
         }
      }

      /// <summary>
      /// The fourth case matches the first except that RequireOpenPasswordPdf is false, and it must
      /// not warn. The third case differs from the first only by lacking Version="1".
      /// </summary>
      [Theory]
      [InlineData("Version=\"1\" RequireOpenPasswordPdf=\"true\" OpenPasswordPdf=\"c2VjcmV0\"", true)]
      [InlineData("RestrictPermissionsPdf=\"true\" ModifyPasswordPdf=\"plain text\"", true)]
      [InlineData("RequireOpenPasswordPdf=\"true\" OpenPasswordPdf=\"c2VjcmV0\"", false)]
      [InlineData("Version=\"1\" RequireOpenPasswordPdf=\"false\" OpenPasswordPdf=\"c2VjcmV0\"", false)]
      public void APasswordInTheOldFormatWarns80001(string settings, bool warns) {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
            project.Target("Book", "Type=\"Pdf\" " + settings);
            var compiler = project.Compiler("Book");

            // The warning never fails the build, whichever case applies.
            Assert.True(compiler.CompileAsync().Result);

            Assert.Equal(warns, compiler.Log.Any(e => e.Key == LogKind.Warning && e.Value.ErrorID == 80001));
         }
      }
   }
}
