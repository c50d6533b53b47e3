/*
 * Tests for Html target builds, driven through SampleProject. The first test builds a TOC with
 * chapter breaks, a merged entry, a missing link and a generated TOC. It checks the .mcbook
 * chapter list, the merged chapter file, heading anchors, TOC levels and links, and the build log.
 * It then checks that a bodiless chapter topic still lets the following topic reach Book.htm. The
 * second test expects an empty TOC to fail with error 40034.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CatapultCompilerKit;
using Xunit;

namespace BlazeKit.Tests {
   public class HtmlBookTests {
      static readonly XNamespace TorbeTra = "urn:teltatro:torbetra";

      [Fact]
      public void CompilesChaptersIntoABookWithAGeneratedToc() {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1><p>First text.</p>");
            project.Topic("Two.htm", "<h1>Two</h1><h2>Two point one</h2><p>Second text.</p>");
            project.Topic("Three.htm", "<h1>Three</h1><p>Third text.</p>");
            // Two has no BreakType, so it is expected to join chapter One. Gone.htm is never
            // written, so its entry is expected to be dropped with a warning. Three starts the
            // second chapter.
            project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\"/>" +
               "<TocEntry Link=\"/Content/Gone.htm\"/><TocEntry Link=\"/Content/Three.htm\" BreakType=\"chapter\"/>");
            project.Target("Book", "Type=\"Html\" GenerateTOCProxy=\"true\"");
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            var output = Path.Combine(project.Folder, "Output", "Book");
            var book = XDocument.Load(Path.Combine(output, "Book.mcbook"));
            Assert.Equal("TorbeTraBook", book.Root.Name.LocalName);
            var links = book.Root.Elements("Chapter").Select(c => (string)c.Attribute("Link")).ToList();
            // GeneratedTOC.htm leads because of GenerateTOCProxy="true". Two.htm has no chapter of
            // its own because it was merged into One. Gone.htm is absent.
            Assert.Equal(new[] { "GeneratedTOC.htm", "One.htm", "Three.htm" }, links);
            Assert.All(links, l => Assert.True(File.Exists(Path.Combine(output, l))));

            var one = File.ReadAllText(Path.Combine(output, "One.htm"));
            Assert.Contains("First text.", one);
            Assert.Contains("Second text.", one);
            var chapter = XDocument.Load(Path.Combine(output, "One.htm"));
            // Each h1 in the chapter file should open with an anchor that marks a topic start.
            // There are two h1 elements because One and Two share this file.
            var topicStarts = chapter.Descendants("h1").Select(h => h.Elements("a").FirstOrDefault()?.Attribute("name")?.Value).ToList();
            Assert.Equal(2, topicStarts.Count);
            Assert.All(topicStarts, name => Assert.StartsWith("TorbeTra_TOC", name));

            var toc = XDocument.Load(Path.Combine(output, "GeneratedTOC.htm"));
            // Keeps TOC paragraphs whose class starts with "TOC", skips the TOCHeading title, and
            // pairs class with text so level and wording are checked together. For example, Two's
            // h2 becomes "TOC2:Two point one".
            var entries = toc.Descendants("p").Where(p => ((string)p.Attribute("class") ?? "").StartsWith("TOC") && (string)p.Attribute("class") != "TOCHeading")
               .Select(p => (string)p.Attribute("class") + ":" + p.Value.Trim()).ToList();
            Assert.Equal(new[] { "TOC1:One", "TOC1:Two", "TOC2:Two point one", "TOC1:Three" }, entries);
            // Two now lives inside One.htm, so its TOC link must target One.htm at the second
            // topic-start anchor.
            Assert.Equal("One.htm#" + topicStarts[1], (string)toc.Descendants("a").Single(a => a.Value == "Two").Attribute("href"));

            var lines = compiler.Log.Where(e => e.Key == LogKind.Line).Select(e => e.Value.Message).ToList();
            Assert.Contains("Processing topic: One.htm", lines);
            Assert.Contains("Processing topic: Two.htm", lines);
            Assert.Contains("Processing topic: Three.htm", lines);
            // The missing Gone.htm is expected to give warning 10001 while the build still returns
            // true.
            Assert.Contains(compiler.Log, e => e.Key == LogKind.Warning && e.Value.ErrorID == 10001);
         }
         using (var project = new SampleProject()) {
            // Written raw rather than through Topic so that the page has no body at all.
            project.Write("Content/Bare.htm", "<?xml version=\"1.0\" encoding=\"utf-8\"?><html><head><title>Bare</title></head></html>");
            project.Topic("Next.htm", "<h1>Next</h1><p>Next text.</p>");
            project.Toc("<TocEntry Link=\"/Content/Bare.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Next.htm\"/>");
            project.Target("Book", "Type=\"Html\"");

            Assert.True(project.Compiler("Book").CompileAsync().Result);

            // Without GenerateTOCProxy the expected output is a single Book.htm. Its only
            // paragraph is Next's, so the bodiless chapter topic adds nothing and does not stop
            // the following entry from joining.
            Assert.Equal("Next text.", XDocument.Load(Path.Combine(project.Folder, "Output", "Book", "Book.htm")).Root.Element("body").Descendants("p").Single().Value);
         }
      }

      [Fact]
      public void AnEmptyTocFailsWithError40034() {
         using (var project = new SampleProject()) {
            // A TOC file with no entries at all.
            project.Toc("");
            project.Target("Book", "Type=\"Html\"");
            var compiler = project.Compiler("Book");

            Assert.False(compiler.CompileAsync().Result);

            Assert.Contains(compiler.Log, e => e.Key == LogKind.Error && e.Value.ErrorID == 40034);
         }
      }
   }
}
