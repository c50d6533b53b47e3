/*
 * Compiles sample projects to static EPUB and opens Book.epub as a zip to check its packaging,
 * rewritten links, converted help controls and the messages of the EpubCheck and mobi steps. Entry
 * reads one archive entry as text and expects it to exist; a missing entry throws instead of
 * giving null.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CatapultCompilerKit;
using Xunit;

namespace BlazeKit.Tests {
   public class EpubTests {
      static string Entry(string epub, string name) {
         using (var zip = ZipFile.OpenRead(epub))
            return new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
      }

      [Fact]
      public void CompilesChaptersIntoOneValidEpubAndCleansUp() {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1><p>First text. <a href=\"Two.htm\">Next</a> <TorbeTra:xref href=\"Two.htm#blades\"/> <a href=\"/b.txt\">Elsewhere</a></p>" +
               "<p style=\"background-image: url('Images/Hedge.png')\">Hedges.</p>");
            project.Topic("Two.htm", "<h1>Two</h1><p>Second text.</p><p><a name=\"blades\"></a>Blades.</p>");
            Directory.CreateDirectory(Path.Combine(project.Folder, "Content", "Images"));
            using (var image = new System.Drawing.Bitmap(2, 2))
               image.Save(Path.Combine(project.Folder, "Content", "Images", "Hedge.png"), System.Drawing.Imaging.ImageFormat.Png);
            project.Toc("<TocEntry Title=\"One\" Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Title=\"Two\" Link=\"/Content/Two.htm\" BreakType=\"chapter\"/>");
            // EnableEpubCheck turns on validation, whose clean result is the message asserted
            // below.
            project.Target("Book", "Type=\"Epub\" EnableEpubCheck=\"true\"");
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            Assert.DoesNotContain(compiler.Log, e => e.Key == LogKind.Error);
            Assert.Contains(compiler.Log, e => e.Value.Message == "No errors or warnings detected.");
            var output = Path.Combine(project.Folder, "Output", "Book");
            // Only Book.epub may remain, so every intermediate file the compile wrote into the
            // output folder must be gone.
            Assert.Equal(new[] { "Book.epub" }, Directory.GetFileSystemEntries(output).Select(Path.GetFileName));
            var epub = Path.Combine(output, "Book.epub");
            Assert.Equal("application/epub+zip", Entry(epub, "mimetype"));
            var opf = XDocument.Parse(Entry(epub, "OEBPS/content.opf"));
            // Each spine itemref's idref is looked up by id to get its manifest href. This gives
            // the reading order, which must follow the TOC.
            Assert.Equal(new[] { "One.xhtml", "Two.xhtml" }, opf.Descendants().Where(e => e.Name.LocalName == "itemref")
               .Select(i => (string)opf.Descendants().Single(m => (string)m.Attribute("id") == (string)i.Attribute("idref")).Attribute("href")));
            var two = XDocument.Parse(Entry(epub, "OEBPS/Two.xhtml"));
            // The first a in Two is the bookmark made for its TOC entry, and the plain link to
            // Two.htm in One must target it.
            var bookmark = (string)two.Descendants().First(e => e.Name.LocalName == "a").Attribute("id");
            Assert.StartsWith("TorbeTra_TOC1_", bookmark);
            var one = Entry(epub, "OEBPS/One.xhtml");
            Assert.Contains("href=\"Two.xhtml#" + bookmark + "\"", one);
            // The xref to Two.htm#blades becomes a link showing the text of the paragraph that
            // holds the anchor.
            Assert.Contains("<a href=\"Two.xhtml#blades\">Blades.</a>", one);
            // The link to /b.txt keeps its text and loses its href.
            Assert.Contains("<a>Elsewhere</a>", one);
            // The background image url is kept as written, and the image file is packaged at the
            // matching path under OEBPS.
            Assert.Contains("url('Images/Hedge.png')", one);
            Assert.NotNull(Entry(epub, "OEBPS/Images/Hedge.png"));
            Assert.Contains("Second text.", Entry(epub, "OEBPS/Two.xhtml"));
         }
      }

      [Fact]
      public void StaticEpubConvertsDropDownsTogglersScriptsAndPluginMedia() {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1><script>var x = 1;</script>" +
               "<TorbeTra:dropDown><TorbeTra:dropDownHead><TorbeTra:dropDownHotspot>Open</TorbeTra:dropDownHotspot></TorbeTra:dropDownHead>" +
               "<TorbeTra:dropDownBody><p>Hidden text.</p></TorbeTra:dropDownBody></TorbeTra:dropDown>" +
               "<p><TorbeTra:toggler targets=\"t\">Toggle me</TorbeTra:toggler></p><p>Film: <object src=\"film.swf\"></object></p>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
            // Without DynamicContent the target is a static EPUB, so effects and scripts are
            // flattened or removed.
            project.Target("Book", "Type=\"Epub\"");
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            var one = XDocument.Parse(Entry(Path.Combine(project.Folder, "Output", "Book", "Book.epub"), "OEBPS/One.xhtml"));
            var divs = one.Descendants().Where(e => e.Name.LocalName == "div").Select(d => (string)d.Attribute("class") + ":" + d.Value).ToList();
            // Descendants come in document order and Value joins all text below an element. The
            // outer div therefore reads OpenHidden text. and comes before its head and body.
            Assert.Equal(new[] { "MCDropDown:OpenHidden text.", "MCDropDownHead:Open", "MCDropDownBody:Hidden text." }, divs);
            Assert.Contains(one.Descendants(), e => e.Name.LocalName == "p" && e.Value == "Toggle me");
            // The script and the plugin object are removed; the object is a .swf, so its warning
            // names Shockwave Flash.
            Assert.DoesNotContain(one.Descendants(), e => e.Name.LocalName == "script" || e.Name.LocalName == "object");
            Assert.Contains(compiler.Log, e => e.Key == LogKind.Warning && e.Value.ErrorID == 130000);
            Assert.Contains(compiler.Log, e => e.Key == LogKind.Warning && e.Value.ErrorID == CompilerException.ErrorID.EPubFeatureUnsupported && e.Value.Message.Contains("Shockwave Flash"));
         }
      }

      [Fact]
      public void ValidationMessagesAreLoggedAndTheMobiAndIndexAreWritten() {
         using (var project = new SampleProject()) {
            project.Topic("One.htm", "<h1>One</h1><p><TorbeTra:keyword term=\"alpha;beta\"/>Text.</p><p><img src=\"missing.png\"/></p>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
            project.Target("Book", "Type=\"Epub\" EnableEpubCheck=\"true\" EnableGenerateMobi=\"true\" MobiPath=\"app:Tools/mobi-convert.sh\"");
            var compiler = project.Compiler("Book");
            var output = Path.Combine(project.Folder, "Output", "Book");
            string index = null;
            // Index.xml is read when the validation message is logged, because by the end only
            // Book.epub and Book.mobi remain in the output folder.
            compiler.Logged += (kind, entry) => {
               if (entry.Message == "Validating epub file...")
                  index = File.ReadAllText(Path.Combine(output, "Index.xml"));
            };

            Assert.True(compiler.CompileAsync().Result);

            // The missing image gives the only error, whose message starts with Error: and names
            // img, while the compile still returns true.
            var error = Assert.Single(compiler.Log, e => e.Key == LogKind.Error);
            Assert.Equal(130001, error.Value.ErrorID);
            Assert.StartsWith("Error: ", error.Value.Message);
            Assert.Contains("img", error.Value.Message);
            Assert.Contains(compiler.Log, e => e.Key == LogKind.Line && e.Value.Message.StartsWith("Messages: 0 fatals / 1 error"));
            // The keyword alpha;beta splits at the semicolon into two index entries.
            Assert.Equal(new[] { "alpha", "beta" }, XDocument.Parse(index).Root.Elements("Entry").Select(e => (string)e.Attribute("Term")));
            Assert.Equal(new[] { "Book.epub", "Book.mobi" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(f => f));
         }
      }
   }
}
