/*
 * Tests for proxy elements that a build fills from the project: TOC, index from keyword markers,
 * concepts, glossary from a .flglo file, relationships from a .flrtb table, and mini-TOC. Web-only
 * proxies are expected to be logged and dropped. Book writes three chapter topics, One, Two and
 * Ref, and puts the proxies under test into Ref. Results are read back from Html output files or
 * from page text of the Pdf output.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CatapultCompilerKit;
using UglyToad.PdfPig;
using Xunit;

namespace BlazeKit.Tests {
   public class ProxyTests {
      static readonly XNamespace TorbeTra = "urn:teltatro:torbetra";

      /// <summary>
      /// By default two glossary entries, where "1st" sorts as "Alpha".
      /// </summary>
      static SampleProject Book(string reference, string glossary = "<GlossaryEntry><Terms><Term>Zeta</Term></Terms><Definition>Last.</Definition></GlossaryEntry>" +
            "<GlossaryEntry><Terms><Term SortAs=\"Alpha\">1st</Term></Terms><Definition>First.</Definition></GlossaryEntry>") {
         var project = new SampleProject();
         project.Topic("One.htm", "<h1>One</h1><p><TorbeTra:keyword term=\"apple\"/><TorbeTra:concept term=\"fruit\"/>First.</p><h2>One more</h2>");
         project.Topic("Two.htm", "<h1>Two</h1><p><TorbeTra:keyword term=\"banana\"/>Second.</p>");
         project.Topic("Ref.htm", reference);
         project.Write("Project/Glossaries/G.flglo", "<CatapultGlossary>" + glossary + "</CatapultGlossary>");
         // One row relates Ref as a Task to Two as a Concept, so Ref's relationships proxy should
         // list Two under "Concept".
         project.Write("Project/Relationships/R.flrtb", "<CatapultRelationshipTable><Row><Link Class=\"Task\" Href=\"/Content/Ref.htm\"/><Link Class=\"Concept\" Href=\"/Content/Two.htm\"/></Row></CatapultRelationshipTable>");
         project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Ref.htm\" BreakType=\"chapter\"/>");
         return project;
      }

      const string AllProxies = "<h1>Ref</h1><TorbeTra:tocProxy/><TorbeTra:indexProxy/><TorbeTra:conceptsProxy/><TorbeTra:glossaryProxy/><TorbeTra:relationshipsProxy/>";

      static XDocument Chapter(SampleProject project, string name) => XDocument.Load(Path.Combine(project.Folder, "Output", "Book", name));

      [Fact]
      public void ProxiesAreFilledFromTheProject() {
         using (var project = Book(AllProxies)) {
            project.Target("Book", "Type=\"Html\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var body = Chapter(project, "Ref.htm").Root.Element("body");
            // The first div is the TOC, where One's h2 shows as a TOC2 entry right after One.
            Assert.Equal(new[] { "TOC1:One", "TOC2:One more", "TOC1:Two", "TOC1:Ref" }, body.Element("div").Elements("p").Select(p => (string)p.Attribute("class") + ":" + p.Value));
            var index = body.Elements("div").Single(d => (string)d.Attribute("class") == "Index").Elements("p").Select(p => p.Value).ToList();
            // Letter headings group the terms. Each term carries the number of its topic's
            // chapter: apple from One is 1, banana from Two is 2.
            Assert.Equal(new[] { "A", "apple 1", "B", "banana 2" }, index);
            Assert.Contains(body.Descendants("a"), a => a.Value == "One" && ((string)a.Attribute("href")).StartsWith("One.htm#"));
            var related = body.Elements("div").Single(d => (string)d.Attribute("class") == "RelationshipsProxy");
            Assert.Equal("Concept", related.Element("p").Value);
            Assert.Equal("Two", related.Descendants(TorbeTra + "xref").First().Value);
         }
         using (var project = Book(AllProxies)) {
            project.Target("Book", "Type=\"Pdf\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            using (var pdf = PdfDocument.Open(Path.Combine(project.Folder, "Output", "Book", "Book.pdf"))) {
               // Page 3 is Ref, since each chapter takes one page. Term and definition extract as
               // one run, such as "ZetaLast.".
               var text = pdf.GetPage(3).Text;
               Assert.Contains("apple 1", text);
               Assert.Contains("fruit", text);
               Assert.Contains("ZetaLast.", text);
            }
         }
      }

      [Fact]
      public void MiniTocStopsAtTheNextHeadingOfItsLevelAndKeepsToItsDepth() {
         // The mini-TOC sits under h2 Part with depth 1. It should list only the h3 headings up to
         // the next h2, skipping the h4 and the h3 after "Next part".
         using (var project = Book("<h1>Ref</h1><h2>Part</h2><TorbeTra:miniTocProxy style=\"mc-toc-depth: 1\"/><h3>Inner</h3><h4>Too deep</h4><h3>Second</h3><h2>Next part</h2><h3>Not listed</h3>")) {
            project.Target("Book", "Type=\"Html\"");
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var mini = Chapter(project, "Ref.htm").Descendants("div").Single(d => (string)d.Attribute("class") == "MCMiniTocBox");
            Assert.Equal(new[] { "Inner", "Second" }, mini.Elements("p").Select(p => p.Value));
         }
      }

      [Fact]
      public void GlossaryListsTermsBySortTextUnderLetterHeadings() {
         using (var project = Book("<h1>Ref</h1><TorbeTra:glossaryProxy/>", "<GlossaryEntry><Terms><Term>Zeta</Term></Terms><Definition>Last.</Definition></GlossaryEntry>" +
               "<GlossaryEntry><Terms><Term SortAs=\"Alpha\">1st</Term></Terms><Definition>First.</Definition></GlossaryEntry>" +
               "<GlossaryEntry><Terms><Term>apex</Term></Terms><Definition>Top.</Definition></GlossaryEntry>" +
               "<GlossaryEntry><Terms><Term>Wharf</Term><Term>Jetty</Term></Terms><Definition>Quay.</Definition></GlossaryEntry>" +
               "<GlossaryEntry><Terms><Term>Linked</Term></Terms><Definition Link=\"/Content/One.htm\">See one.</Definition></GlossaryEntry>")) {
            project.Target("Book", "Type=\"Html\"");
            var compiler = project.Compiler("Book");
            Assert.True(compiler.CompileAsync().Result);

            var glossary = Chapter(project, "Ref.htm").Descendants("div").Single(d => (string)d.Attribute("class") == "MCGlossaryProxy");
            // Sorting uses SortAs, so "1st" sorts as "Alpha" and comes before "apex" under A. An
            // entry with two terms appears once per term, under each term's own letter. The entry
            // whose Definition has a Link is absent, and warning 40011 is expected.
            Assert.Equal(new[] { "A", "1stFirst.", "apexTop.", "J", "JettyQuay.", "W", "WharfQuay.", "Z", "ZetaLast." }, glossary.Elements("div").Select(d => d.Value));
            Assert.Contains(compiler.Log, e => e.Key == LogKind.Warning && e.Value.ErrorID == 40011);
         }
      }

      [Fact]
      public void WebOnlyProxiesAreLoggedAndDropped() {
         using (var project = Book("<h1>Ref</h1><TorbeTra:topicToolbarProxy/><TorbeTra:searchBarProxy/><TorbeTra:menuProxy/><TorbeTra:searchResultsProxy/>" +
               "<TorbeTra:centralAccountProxy/><TorbeTra:knowledgeProxy/><TorbeTra:promotionProxy/><TorbeTra:indexProxy TorbeTra:conditions=\"Online\"/>")) {
            // ExcludeConditions="Online" removes the indexProxy marked with that condition.
            project.Target("Book", "Type=\"Pdf\" ExcludeConditions=\"Online\"");
            var compiler = project.Compiler("Book");
            Assert.True(compiler.CompileAsync().Result);

            // Equal on the sequence fixes both the seven warning IDs and their order.
            Assert.Equal(new[] { 40003, 40043, 40045, 40044, 40046, 10186, 10189 }, compiler.Log.Where(e => e.Key == LogKind.Warning).Select(e => e.Value.ErrorID));
            using (var pdf = PdfDocument.Open(Path.Combine(project.Folder, "Output", "Book", "Book.pdf")))
               Assert.Equal("Ref", pdf.GetPage(3).Text);
         }
      }
   }
}
