/*
 * Builds three-topic sample projects, compiles them to HTML or PDF, and checks cross-references,
 * rewritten links, index ranges, renamed bookmarks and page counts. Chapters writes the topics
 * and, unless given another, a TOC that starts each topic as a chapter, so One, Two and Three
 * begin on pages 1, 2 and 3. Body reads a compiled chapter file back from Output/Book.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CatapultCompilerKit;
using UglyToad.PdfPig;
using Xunit;

namespace BlazeKit.Tests {
   public class CrossReferenceTests {
      static readonly XNamespace TorbeTra = "urn:teltatro:torbetra";

      static SampleProject Chapters(string one, string two, string three, string toc = null) {
         var project = new SampleProject();
         project.Topic("One.htm", one);
         project.Topic("Two.htm", two);
         project.Topic("Three.htm", three);
         project.Toc(toc ?? "<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Three.htm\" BreakType=\"chapter\"/>");
         return project;
      }

      /// <summary>
      /// Element("body") is looked up with no namespace, so this returns the body only if the
      /// compiled chapter file puts its elements in no namespace.
      /// </summary>
      static XElement Body(SampleProject project, string chapter) => XDocument.Load(Path.Combine(project.Folder, "Output", "Book", chapter)).Root.Element("body");

      [Fact]
      public void CrossReferencesShowTheirTargetsTextAndPage() {
         using (var project = Chapters("<h1>One</h1><p>See \"<TorbeTra:xref href=\"Three.htm#goal\" style=\"mc-format: {paratext}\"/>\" on page <TorbeTra:xref href=\"Three.htm#goal\" style=\"mc-format: {page}\"/>.</p>" +
               "<p><a href=\"Two.htm\">Two</a> <TorbeTra:xref href=\"Gone.htm\"/> <TorbeTra:xref href=\"Extra.htm\"/></p>",
               "<h1>Two</h1><p>Middle.</p>", "<h1>Three</h1><p><a name=\"goal\"></a>The goal text.</p>")) {
            project.Topic("Extra.htm", "<h1>Extra</h1>");
            project.Target("Book", "Type=\"Html\"");
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            // The four xrefs in order: the goal's paragraph text, then its page (3, as Three is
            // the third chapter). The last two point at Gone.htm, which has no topic, and at
            // Extra.htm, which is not in the TOC; both give empty text.
            var xrefs = Body(project, "One.htm").Descendants(TorbeTra + "xref").Select(x => x.Value).ToList();
            Assert.Equal(new[] { "The goal text.", "3", "", "" }, xrefs);
            // The compiler puts a named anchor on Two's heading, and the plain link to Two.htm in
            // One must be rewritten to a fragment naming it.
            var two = Body(project, "Two.htm").Element("h1").Element("a").Attribute("name").Value;
            Assert.Equal("#" + two, (string)Body(project, "One.htm").Descendants("a").Single(a => a.Value == "Two").Attribute("href"));
            // The four warning IDs are sorted, so the order they were logged in does not matter.
            Assert.Equal(new[] { 10031, 40017, 40017, 40035 }, compiler.Log.Where(e => e.Key == LogKind.Warning).Select(e => e.Value.ErrorID).OrderBy(i => i));
         }
      }

      [Fact]
      public void IndexPagesInARunJoinIntoARange() {
         // The pages run A 1, B 2, C 3 after its break, D 4 as Three starts, and E 5 after D's
         // break. The keyword sits on 1, 2, 3 and 5, so the run from 1 to 3 joins into a range,
         // and the index follows E on page 5.
         using (var project = Chapters("<h1>One</h1><p><TorbeTra:keyword term=\"run\"/>A</p>", "<h1>Two</h1><p><TorbeTra:keyword term=\"run\"/>B</p><p style=\"page-break-before: always\"><TorbeTra:keyword term=\"run\"/>C</p>",
               "<h1>Three</h1><p style=\"page-break-after: always\">D</p><p><TorbeTra:keyword term=\"run\"/>E</p><TorbeTra:indexProxy/>")) {
            project.Target("Book", "Type=\"Pdf\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            using (var pdf = PdfDocument.Open(Path.Combine(project.Folder, "Output", "Book", "Book.pdf")))
               Assert.Contains("run 1-3, 5", pdf.GetPage(5).Text);
         }
      }

      [Fact]
      public void ARepeatedBookmarkIsRenamedAndLinksFollow() {
         using (var project = Chapters("<h1>One</h1><p><a name=\"same\"></a>First.</p>",
               "<h1>Two</h1><p><a name=\"same\"></a>Second. <a href=\"#same\">here</a> <TorbeTra:xref href=\"#same\" style=\"mc-format: {page}\"/></p>",
               "<h1>Three</h1><p><a href=\"Two.htm#same\">there</a> <TorbeTra:xref href=\"Two.htm#same\" style=\"mc-format: {page}\"/></p>")) {
            project.Target("Book", "Type=\"Html\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            Assert.Equal("same", (string)Body(project, "One.htm").Descendants("a").Single(a => a.Attribute("name")?.Value.StartsWith("same") == true).Attribute("name"));
            var renamed = (string)Body(project, "Two.htm").Descendants("a").Single(a => a.Attribute("name")?.Value.StartsWith("same") == true).Attribute("name");
            // The first bookmark keeps its name and only the later duplicate gets a new one
            // beginning with same_.., whatever follows that.
            Assert.StartsWith("same_..", renamed);
            Assert.Equal("#" + renamed, (string)Body(project, "Two.htm").Descendants("a").Single(a => a.Value == "here").Attribute("href"));
            Assert.Equal("#" + renamed, (string)Body(project, "Three.htm").Descendants("a").Single(a => a.Value == "there").Attribute("href"));
            // Both the same-topic xref (#same) and the cross-topic one (Two.htm#same) must follow
            // the rename. Both show page 2 because Two starts the second chapter.
            foreach (var chapter in new[] { "Two.htm", "Three.htm" }) {
               var xref = Body(project, chapter).Descendants(TorbeTra + "xref").Single();
               Assert.Equal("#" + renamed, (string)xref.Attribute("href"));
               Assert.Equal("2", xref.Value);
            }
         }
      }

      [Fact]
      public void APageNumberResetStartsAPageCountRange() {
         // One runs two pages, Two runs one and resets the numbering, and Three runs two, five in
         // all. The reset splits the count: One reports 2, and Two and Three share the 3 pages
         // from the reset on.
         using (var project = Chapters("<h1>One</h1><p style=\"page-break-after: always\">A</p><p>B</p>", "<h1>Two</h1>", "<h1>Three</h1><p style=\"page-break-after: always\">C</p><p>D</p>",
               "<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\" PageNumberReset=\"reset\"/><TocEntry Link=\"/Content/Three.htm\" BreakType=\"chapter\"/>")) {
            project.Target("Book", "Type=\"Html\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var counts = new[] { "One.htm", "Two.htm", "Three.htm" }.Select(c => Body(project, c).Parent).Select(h => h.Attribute(TorbeTra + "pageCount").Value + "/" + h.Attribute(TorbeTra + "bookPageCount").Value);
            Assert.Equal(new[] { "2/5", "3/5", "3/5" }, counts);
         }
         // With one TOC entry the output is Book.htm, and One's two pages are both the range and
         // the whole book.
         using (var project = Chapters("<h1>One</h1><p style=\"page-break-after: always\">A</p><p>B</p>", "", "", "<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/>")) {
            project.Target("Book", "Type=\"Html\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var root = XDocument.Load(Path.Combine(project.Folder, "Output", "Book", "Book.htm")).Root;
            Assert.Equal("2/2", root.Attribute(TorbeTra + "pageCount").Value + "/" + root.Attribute(TorbeTra + "bookPageCount").Value);
         }
      }
   }
}
