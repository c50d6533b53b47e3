/*
 * Compiles one topic full of help controls to PDF, EPUB or HTML and checks how each control
 * becomes static content and which warnings come with it. Project writes the topic with a
 * stylesheet that numbers code snippet captions, a one-entry TOC and a target of the given type
 * and settings. Controls is the default body, and tests that need a single control pass their own.
 * Warnings returns warning IDs in the order they were logged, so the tests that compare whole
 * arrays depend on that order.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using TELTATRO.CatapultCompilerKit;
using UglyToad.PdfPig;
using Xunit;

namespace BlazeKit.Tests {
   public class HelpControlTests {
      const string Controls = "<h1>Controls</h1>" +
         "<p>Press <TorbeTra:expanding><TorbeTra:expandingHead>Build</TorbeTra:expandingHead><TorbeTra:expandingBody> to compile</TorbeTra:expandingBody></TorbeTra:expanding> now.</p>" +
         "<p>A <TorbeTra:popup><TorbeTra:popupHead>target</TorbeTra:popupHead><TorbeTra:popupBody>an output</TorbeTra:popupBody></TorbeTra:popup> is built.</p>" +
         "<p><TorbeTra:conceptLink/><TorbeTra:keywordLink/><TorbeTra:shortcut/><TorbeTra:relatedTopics/></p>" +
         "<TorbeTra:slideshow><TorbeTra:slide><p>Slide text</p></TorbeTra:slide></TorbeTra:slideshow>" +
         "<p><img src=\"x.xyz\"/><img src=\"http://example.invalid/a.png\"/><object src=\"https://www.youtube.com/embed/a\"></object></p>" +
         "<TorbeTra:multipleChoice><p>Question?</p><TorbeTra:buttonReviewed TorbeTra:correctAnswer=\"true\">Answer</TorbeTra:buttonReviewed>" +
         "<TorbeTra:buttonArea>Area</TorbeTra:buttonArea><TorbeTra:buttonFeedback>Feedback</TorbeTra:buttonFeedback><TorbeTra:buttonChecked>Checked</TorbeTra:buttonChecked></TorbeTra:multipleChoice>" +
         "<TorbeTra:codeSnippet><TorbeTra:codeSnippetCaption>Caption</TorbeTra:codeSnippetCaption><TorbeTra:codeSnippetBody>code()</TorbeTra:codeSnippetBody></TorbeTra:codeSnippet>";

      static SampleProject Project(string type, string settings, string body = Controls) {
         var project = new SampleProject();
         project.Topic("One.htm", body, "<link rel=\"stylesheet\" href=\"Styles.css\"/>");
         // The {n+} format numbers captions from 1, so the first snippet's caption reads Example
         // 1: Caption.
         project.Write("Content/Styles.css", "TorbeTra|codeSnippetCaption { mc-auto-number-format: \"Example {n+}: \"; }");
         project.Toc("<TocEntry Link=\"/Content/One.htm\"/>");
         project.Target("Book", "Type=\"" + type + "\" " + settings);
         return project;
      }

      static int[] Warnings(TargetCompiler compiler) => compiler.Log.Where(e => e.Key == LogKind.Warning).Select(e => e.Value.ErrorID).ToArray();

      [Fact]
      public void PrintedOutputMakesHelpControlsStatic() {
         using (var project = Project("Pdf", "")) {
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            Assert.Equal(new[] { 40040, 40040, 40040, 40040, 40019, 40018, 40042, 40040 }, Warnings(compiler));
            string text;
            using (var pdf = PdfDocument.Open(Path.Combine(project.Folder, "Output", "Book", "Book.pdf")))
               text = string.Join(" ", pdf.GetPages().Select(p => p.Text));
            Assert.Contains("Press Build to compile now.", text);
            // By default the popup becomes a footnote: its head stays in the text with marker [1],
            // and its body is listed as 1. an output.
            Assert.Contains("A target[1] is built.", text);
            Assert.Contains("1. an output", text);
            // The slideshow is dropped. The multiple choice keeps its question and the reviewed
            // answer but none of the area, feedback or checked buttons.
            Assert.DoesNotContain("Slide text", text);
            Assert.Contains("Question?Answer", text);
            Assert.DoesNotContain("Area", text);
            Assert.DoesNotContain("Feedback", text);
            Assert.DoesNotContain("Checked", text);
            Assert.Contains("Example 1: Caption", text);
         }
      }

      [Fact]
      public void EpubMakesHelpControlsStatic() {
         using (var project = Project("Epub", "")) {
            var compiler = project.Compiler("Book");

            Assert.True(compiler.CompileAsync().Result);

            // Compared with the PDF run, the EPUB list starts with 130002 and has no 40042.
            Assert.Equal(new[] { 130002, 40040, 40040, 40040, 40040, 40019, 40018, 40040 }, Warnings(compiler));
            string one;
            using (var zip = ZipFile.OpenRead(Path.Combine(project.Folder, "Output", "Book", "Book.epub")))
               one = new StreamReader(zip.GetEntry("OEBPS/One.xhtml").Open()).ReadToEnd();
            // In EPUB the expanding text keeps both parts as MC-classed spans rather than being
            // flattened into plain text.
            Assert.Contains("Press <span class=\"MCExpanding\"><span class=\"MCExpandingHead\">Build</span><span class=\"MCExpandingBody\"> to compile</span></span> now.", one);
            Assert.Contains("<div class=\"codeSnippetCaption\">Example 1: Caption</div>", one);
            Assert.DoesNotContain("Slide text", one);
         }
      }

      /// <summary>
      /// Each row sets one conversion on a PDF target and expects a line on page 1. Remove-body
      /// drops the effect's body, footnote turns it into marker [1], and expand puts the popup body
      /// in brackets after its head.
      /// </summary>
      [Theory]
      [InlineData("ExpandingTextConversion=\"remove-body\"", "Press Build now.")]
      [InlineData("ExpandingTextConversion=\"footnote\"", "Press Build[1] now.")]
      [InlineData("PopupConversion=\"remove-body\"", "A target is built.")]
      [InlineData("PopupConversion=\"expand\"", "A target (an output) is built.")]
      public void ConversionSettingsShapeEffects(string setting, string expected) {
         using (var project = Project("Pdf", setting)) {
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            using (var pdf = PdfDocument.Open(Path.Combine(project.Folder, "Output", "Book", "Book.pdf")))
               Assert.Contains(expected, pdf.GetPage(1).Text);
         }
      }

      [Fact]
      public void ExpandingTextWithoutAHeadFailsWith10125() {
         // With footnote conversion, an expanding text that has a body but no head fails the
         // compile, and that must be the only error logged.
         using (var project = Project("Pdf", "ExpandingTextConversion=\"footnote\"", "<p><TorbeTra:expanding><TorbeTra:expandingBody>Body</TorbeTra:expandingBody></TorbeTra:expanding></p>")) {
            var compiler = project.Compiler("Book");

            Assert.False(compiler.CompileAsync().Result);

            Assert.Equal(10125, Assert.Single(compiler.Log, e => e.Key == LogKind.Error).Value.ErrorID);
         }
      }

      /// <summary>
      /// A PDF shows the correct-answer mark only when ShowCorrectAnswers is set, while HTML keeps
      /// the multiple choice as markup.
      /// </summary>
      [Theory]
      [InlineData("Pdf", "ShowCorrectAnswers=\"true\"", "(correct answer) Answer")]
      [InlineData("Pdf", "", "Question?Answer")]
      [InlineData("Html", "", "(correct answer) Answer")]
      public void MultipleChoiceKeepsTheCorrectMarkOnlyWhenAnswersShow(string type, string setting, string expected) {
         using (var project = Project(type, setting, "<TorbeTra:multipleChoice><p>Question?</p><TorbeTra:buttonReviewed TorbeTra:correctAnswer=\"true\">Answer</TorbeTra:buttonReviewed><TorbeTra:buttonArea>Area</TorbeTra:buttonArea></TorbeTra:multipleChoice>")) {
            Assert.True(project.Compiler("Book").CompileAsync().Result);

            var folder = Path.Combine(project.Folder, "Output", "Book");
            // A single-topic HTML target writes Book.htm. This branch checks that file for the
            // correctAnswer attribute and the Area button, not for the expected text.
            if (type == "Html") {
               var chapter = File.ReadAllText(Path.Combine(folder, "Book.htm"));
               Assert.Contains("TorbeTra:correctAnswer=\"true\"", chapter);
               Assert.Contains("Area", chapter);
            } else
               using (var pdf = PdfDocument.Open(Path.Combine(folder, "Book.pdf")))
                  Assert.Contains(expected, pdf.GetPage(1).Text);
         }
      }
   }
}
