/*
 * Compiles sample projects to EPUB with DynamicContent set and checks that glossary terms,
 * footnotes, effects, link controls, videos and thumbnails come out as script-driven markup and
 * stylesheet rules inside Book.epub. Interactive builds two chapters that share Styles.css, with
 * Two holding the keyword that link controls point at; tests add their own files before compiling.
 * Entry reads one archive entry as text, or null when it is absent, and tests query the XHTML with
 * XPath under an h prefix bound to the XHTML namespace.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CatapultCompilerKit;
using Xunit;

namespace BlazeKit.Tests {
   public class DynamicEpubTests {
      static SampleProject Interactive(string body) {
         var project = new SampleProject();
         project.Topic("One.htm", "<h1>One</h1>" + body, "<link rel=\"stylesheet\" href=\"Styles.css\"/>");
         // The keyword term contains an apostrophe, so a keyword link whose terms name it must
         // still find this topic.
         project.Topic("Two.htm", "<h1>Two</h1><p><TorbeTra:keyword term=\"it's set\"/>Setup text.</p>", "<link rel=\"stylesheet\" href=\"Styles.css\"/>");
         project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\"/>");
         project.Target("Book", "Type=\"Epub\" DynamicContent=\"true\"");
         return project;
      }

      static string Entry(SampleProject project, string name) {
         using (var zip = ZipFile.OpenRead(Path.Combine(project.Folder, "Output", "Book", "Book.epub"))) {
            var entry = zip.GetEntry(name);
            return entry == null ? null : new StreamReader(entry.Open()).ReadToEnd();
         }
      }

      [Fact]
      public void KeepsEffectsAsScriptMarkupMadeByTheHelpers() {
         using (var project = Interactive("<p>Runs on <TorbeTra:glossaryTerm>Mono</TorbeTra:glossaryTerm>.<TorbeTra:footnote>Keep them between 3 &amp; 5 <b>degrees</b></TorbeTra:footnote></p>" +
               "<p><TorbeTra:expanding><TorbeTra:expandingHead>Why</TorbeTra:expandingHead><TorbeTra:expandingBody>Because</TorbeTra:expandingBody></TorbeTra:expanding></p>" +
               "<TorbeTra:dropDown><TorbeTra:dropDownHead><TorbeTra:dropDownHotspot>Open</TorbeTra:dropDownHotspot></TorbeTra:dropDownHead><TorbeTra:dropDownBody><p>Body</p></TorbeTra:dropDownBody></TorbeTra:dropDown>" +
               "<TorbeTra:keywordLink class=\"List\" terms=\"it's set\"/><TorbeTra:relatedTopics class=\"List\"><TorbeTra:relatedTopic src=\"Two.htm\"/></TorbeTra:relatedTopics>" +
               "<p><object src=\"https://www.youtube.com/embed/abc\" TorbeTra:Param_autoplay=\"1\" TorbeTra:Param_controls=\"Off\"></object></p><p><img class=\"Thumb\" src=\"Big.png\" alt=\"x\"/></p>")) {
            project.Write("Project/Glossaries/G.flglo", "<CatapultGlossary><GlossaryEntry><Terms><Term>Mono</Term></Terms><Definition>A runtime.</Definition></GlossaryEntry></CatapultGlossary>");
            project.Write("Content/Styles.css", "TorbeTra|keywordLink.List, TorbeTra|relatedTopics.List { mc-help-control-display: list; } img.Thumb { mc-thumbnail: popup; mc-thumbnail-max-width: 8px; mc-thumbnail-max-height: 6px; } TorbeTra|popup { color: red; } " +
               "TorbeTra|expanding { font-style: italic; } TorbeTra|dropDown { border-left: 1px solid; } TorbeTra|dropDownHead { color: blue; }");
            using (var bitmap = new Bitmap(32, 24))
               bitmap.Save(Path.Combine(project.Folder, "Content", "Big.png"));
            project.Topic("It's.htm", "<h1>Three</h1><p>Third text.</p>", "<link rel=\"stylesheet\" href=\"Styles.css\"/>");
            project.Toc("<TocEntry Link=\"/Content/One.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/Two.htm\" BreakType=\"chapter\"/><TocEntry Link=\"/Content/It's.htm\" BreakType=\"chapter\"/>");
            var compiler = project.Compiler("Book");
            var copied = false;
            // The handler runs at every log event, so copied turns true if jquery.min.js is in the
            // output Resources/Scripts folder at any point during the compile, whether or not it
            // is still there afterwards.
            compiler.Logged += (kind, entry) => copied |= File.Exists(Path.Combine(project.Folder, "Output", "Book", "Resources", "Scripts", "jquery.min.js"));

            Assert.True(compiler.CompileAsync().Result);

            var one = new XmlDocument();
            one.LoadXml(Entry(project, "OEBPS/One.xhtml"));
            var ns = new XmlNamespaceManager(one.NameTable);
            ns.AddNamespace("h", "http://www.w3.org/1999/xhtml");
            // The glossary term becomes a text popup whose body holds the definition.
            Assert.Equal("A runtime.", one.SelectSingleNode("//h:span[contains(@class,'MCTextPopupBody')][1]", ns).InnerText);
            // The footnote is the second popup hotspot, and its marker reads 1 because it is the
            // first footnote.
            Assert.Equal("1", one.SelectSingleNode("(//h:a[@class='MCTextPopupHotSpot'])[2]", ns).InnerText);
            var note = one.SelectSingleNode("(//h:a[@class='MCTextPopupHotSpot'])[2]/following-sibling::h:span", ns);
            // The entity in the footnote is unescaped in the text, and the b element inside it is
            // kept as markup.
            Assert.Equal("Keep them between 3 & 5 degrees", note.InnerText);
            Assert.Equal("degrees", note.SelectSingleNode("h:b", ns).InnerText);
            // Only the first 17 characters, Two.xhtml#kanchor, are compared, so any suffix the
            // compiler adds to the keyword anchor is ignored.
            Assert.Equal("Two.xhtml#kanchor", one.SelectSingleNode("//h:ul[contains(@class,'MCKeywordLinkControlList')]//h:a/@href", ns).Value.Substring(0, 17));
            // The related-topic link points into Two at a TOC bookmark, and the compile logs a
            // RelatedTopicAnchorPromotion entry.
            Assert.StartsWith("Two.xhtml#TorbeTra_TOC", one.SelectSingleNode("//h:ul[contains(@class,'MCRelatedTopicsControlList')]//h:a/@href", ns).Value);
            Assert.Contains(compiler.Log, e => e.Value.ErrorID == CompilerException.ErrorID.RelatedTopicAnchorPromotion);
            // The object becomes an iframe whose query carries autoplay=1 and, for Off,
            // controls=0.
            Assert.Equal("https://www.youtube.com/embed/abc?autoplay=1&&controls=0", one.SelectSingleNode("//h:iframe/@src", ns).Value);
            Assert.True(copied);
            // The third topic's file name keeps its apostrophe inside the archive.
            Assert.Contains("Third text.", Entry(project, "OEBPS/It's.xhtml"));
            Assert.NotNull(Entry(project, "OEBPS/Resources/Scripts/TorbeTraGlobal.js"));
            var css = Entry(project, "OEBPS/Resources/Stylesheets/TorbeTraBlaze.css");
            // The TorbeTra|popup rule from Styles.css is rewritten onto the MCTextPopup class and
            // forced with !important.
            Assert.Contains(".MCTextPopup { color: red !important }", css);
            // These are lines of the generated CSS in the form tag.class {. Exactly the three
            // listed must appear, each mapped from a TorbeTra effect element to an HTML tag and
            // class, and each must match some element in One.xhtml.
            var effectRules = Regex.Matches(css, @"^(\w+)\.(\w+) \{", RegexOptions.Multiline).Cast<Match>().ToList();
            Assert.Equal(new[] { "span.expanding", "div.dropDown", "span.dropDownHead" }, effectRules.Select(r => r.Groups[1].Value + "." + r.Groups[2].Value));
            foreach (var rule in effectRules)
               Assert.NotNull(one.SelectSingleNode("//h:" + rule.Groups[1].Value + "[contains(concat(' ', @class, ' '), ' " + rule.Groups[2].Value + " ')]", ns));
            // Big.png is 32 by 24 and the limits are 8 by 6; both sides shrink by 4, so the
            // thumbnail is 8 by 6 and its name carries those sizes.
            using (var zip = ZipFile.OpenRead(Path.Combine(project.Folder, "Output", "Book", "Book.epub")))
            using (var thumb = Image.FromStream(zip.GetEntry("OEBPS/Big_thumb_8_6.png").Open()))
               Assert.Equal(new Size(8, 6), thumb.Size);
         }
      }

      [Fact]
      public void GlossaryTermsTakeTheShapeOfTheirClass() {
         using (var project = Interactive("<p><TorbeTra:glossaryTerm>Link</TorbeTra:glossaryTerm> <TorbeTra:glossaryTerm>Grow</TorbeTra:glossaryTerm> <TorbeTra:glossaryTerm>Pop</TorbeTra:glossaryTerm> <TorbeTra:glossaryTerm>None</TorbeTra:glossaryTerm> <TorbeTra:glossaryTerm>R&amp;D</TorbeTra:glossaryTerm></p>")) {
            project.Write("Project/Glossaries/G.flglo", "<CatapultGlossary>" +
               "<GlossaryEntry TermClass=\"Hyperlink\"><Terms><Term>Link</Term></Terms><Definition Link=\"/Content/Two.htm\">Linked.</Definition></GlossaryEntry>" +
               "<GlossaryEntry TermClass=\"Expanding\"><Terms><Term>Grow</Term></Terms><Definition>Grown.</Definition></GlossaryEntry>" +
               "<GlossaryEntry TermClass=\"Popup\"><Terms><Term>Pop</Term></Terms><Definition>Popped.</Definition></GlossaryEntry>" +
               "<GlossaryEntry TermClass=\"Popup\"><Terms><Term>R&amp;D</Term></Terms><Definition>Research &amp; development</Definition></GlossaryEntry></CatapultGlossary>");

            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var p = Entry(project, "OEBPS/One.xhtml");
            // Link has the Hyperlink class, so it becomes a link to Two.xhtml rather than a popup.
            Assert.Contains("<a href=\"Two.xhtml\" class=\"MCTopicPopupHotSpot_ glossaryTerm glossaryTermHyperlink\">Link</a> ", p);
            // Grow is an Expanding term, so its definition lands in an expanding body span.
            Assert.Contains("<span class=\"MCExpandingBody expandingBody \">Grown.</span>", p);
            Assert.Contains("<span class=\"MCTextPopup Popup\"><a class=\"MCTextPopupHotSpot\" href=\"javascript:void(0);\">Pop</a>", p);
            // None has no glossary entry and stays plain text between the Pop and R&D popups. The
            // ampersand of R&D is escaped again in the output.
            Assert.Contains("</span> None <span class=\"MCTextPopup Popup\"><a class=\"MCTextPopupHotSpot\" href=\"javascript:void(0);\">R&amp;D</a>", p);
            Assert.Contains("Research &amp; development</span>", p);
         }
      }

      [Fact]
      public void ADropDownWithoutABodyFailsWith130011() {
         using (var project = Interactive("<TorbeTra:dropDown><TorbeTra:dropDownHead>Head only</TorbeTra:dropDownHead></TorbeTra:dropDown>")) {
            var compiler = project.Compiler("Book");

            Assert.False(compiler.CompileAsync().Result);

            Assert.Equal(130011, Assert.Single(compiler.Log, e => e.Key == LogKind.Error).Value.ErrorID);
         }
      }

      [Fact]
      public void VideoParametersMapToTheSitesQueryNames() {
         using (var project = Interactive("")) {
            // No compile runs here: GenerateQuery is called on each object node directly, and
            // Select(".") hands it an iterator over that node alone.
            var compiler = project.Compiler("Book");
            var doc = new XmlDocument();
            doc.LoadXml("<p xmlns:T=\"urn:teltatro:torbetra\"><object src=\"https://www.youtube.com/embed/a\" T:Param_fullscreen=\"1\" T:Param_relatedvideos=\"0\" T:Param_annotations=\"3\" T:Param_progressbarcolor=\"white\" T:Param_controls=\"OnPlayback\"/>" +
               "<object src=\"https://vimeo.com/1\" T:Param_loop=\"1\" T:Param_controlscolor=\"ff0000\"/><object src=\"film.mp4\" T:Param_loop=\"1\"/></p>");
            var queries = doc.DocumentElement.ChildNodes.Cast<XmlNode>().Select(o => compiler.GenerateQuery(o.CreateNavigator().Select("."))).ToList();

            // The YouTube parameters map to fs, rel, iv_load_policy and color, and OnPlayback maps
            // to controls=2. Vimeo takes loop and color, and a local mp4 from neither site gets an
            // empty query.
            Assert.Equal(new[] { "?fs=1&rel=0&iv_load_policy=3&color=white&&controls=2", "?loop=1&color=ff0000", "" }, queries);
         }
      }
   }
}
