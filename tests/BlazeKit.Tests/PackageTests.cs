/*
 * Tests for Xps and PowerPoint targets, whose output is read as zip packages. Chapters writes a
 * two-chapter project with a generated TOC and a MultiDocOutput switch, and Pages returns a
 * package's .xhtml entries as text in a stable order. One test expects a single package with the
 * TOC and both chapters, with TOC links to chapter bookmarks. Another expects one package per
 * chapter, listed in Book.mcbook. StartupCheckTests hides the Xps assembly and expects the build
 * to fail with one error before any topic is processed.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using TELTATRO.CatapultCompilerKit;
using Xunit;

namespace BlazeKit.Tests {
   public class PackageTests {
      /// <summary>
      /// Writes the target file directly instead of through SampleProject.Target so that
      /// MultiDocOutput can be set. ToLower turns bool's "True"/"False" into "true"/"false".
      /// </summary>
      static SampleProject Chapters(string type, bool multiDoc) {
         var project = new SampleProject();
         project.Topic("One.htm", "<h1>One</h1><p>First text.</p>");
         project.Topic("Two.htm", "<h1>Two</h1><p>Second text.</p>");
         project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\"/>");
         project.Write("Project/Targets/Book.xml", "<CatapultTarget Type=\"" + type + "\" GenerateTOCProxy=\"true\"><PrintedOutput MultiDocOutput=\"" + multiDoc.ToString().ToLower() + "\"/></CatapultTarget>");
         return project;
      }

      /// <summary>
      /// Ordering by length before name puts a name such as p2.xhtml ahead of p10.xhtml, which
      /// ordinal order alone would reverse.
      /// </summary>
      static string[] Pages(string package) {
         using (var zip = ZipFile.OpenRead(package))
            return zip.Entries.Where(e => e.FullName.EndsWith(".xhtml")).OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName)
               .Select(e => new StreamReader(e.Open()).ReadToEnd()).ToArray();
      }

      [Theory]
      [InlineData("Xps", "xps", "Book.mcbook")]
      [InlineData("PowerPoint", "pptx", "Book.pptx")]
      public void OnePackageHoldsEveryChapterWithBookmarkLinks(string type, string extension, string output) {
         using (var project = Chapters(type, false)) {
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var folder = Path.Combine(project.Folder, "Output", "Book");
            Assert.True(File.Exists(Path.Combine(folder, output)));
            var pages = Pages(Path.Combine(folder, "Book." + extension));
            // Generated TOC, One and Two, in that order.
            Assert.Equal(3, pages.Length);
            Assert.Contains("First text.", pages[1]);
            Assert.Contains("Second text.", pages[2]);
            // Takes the first name attribute on Two's page as its bookmark and expects the TOC
            // page to link to it as a fragment.
            var bookmark = System.Text.RegularExpressions.Regex.Match(pages[2], "name=\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("href=\"#" + bookmark + "\"", pages[0]);
         }
      }

      [Theory]
      [InlineData("Xps", "xps")]
      [InlineData("PowerPoint", "pptx")]
      public void MultiDocOutputWritesAPackagePerChapterAndABook(string type, string extension) {
         using (var project = Chapters(type, true)) {
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var folder = Path.Combine(project.Folder, "Output", "Book");
            var book = File.ReadAllText(Path.Combine(folder, "Book.mcbook"));
            foreach (var chapter in new[] { "GeneratedTOC", "One", "Two" })
               Assert.Contains("<Chapter Link=\"" + chapter + "." + extension + "\" />", book);
            Assert.Contains("Second text.", Pages(Path.Combine(folder, "Two." + extension)).Single());
         }
      }
   }

   public class StartupCheckTests {
      [Fact]
      public void WithoutTheXpsAssemblyNoBuildStarts() {
         var dll = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "TELTATRO.XpsKit.dll");
         using (var project = Chapters())
            try {
               // The finally block moves the assembly back even when an assertion fails, so later
               // tests can still load it.
               File.Move(dll, dll + ".away");
               var compiler = project.Compiler("Book");

               Assert.False(compiler.CompileAsync().Result);

               // Exactly one error must be logged, and it must name the missing assembly.
               var error = Assert.Single(compiler.Log, e => e.Key == LogKind.Error);
               Assert.Contains("TELTATRO.XpsKit.dll", error.Value.Message);
               // No topic-processing line may appear, so the check has to happen before any build
               // work.
               Assert.DoesNotContain(compiler.Log, e => e.Value.Message != null && e.Value.Message.StartsWith("Processing topic"));
            } finally {
               File.Move(dll + ".away", dll);
            }
      }

      /// <summary>
      /// An Html target is used, so the check is shown to apply even to builds that produce no Xps.
      /// </summary>
      static SampleProject Chapters() {
         var project = new SampleProject();
         project.Topic("One.htm", "<h1>One</h1>");
         project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
         project.Target("Book", "Type=\"Html\"");
         return project;
      }
   }
}
