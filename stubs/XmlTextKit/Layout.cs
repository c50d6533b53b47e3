// Stand-in for the host's layout engine: lays a document out as boxes and pages. Pages break only where the
// content asks for it (page-break-before/after: always); a page holds the boxes between two breaks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlPageKit;

namespace TELTATRO.XmlTextKit {
   public class LayoutSettings {
      public void InitForPrint() {
         Medium = "print";
      }

      public string Medium { get; set; }
      public bool ShowMarkers { get; set; }
      public CssRedactedTextConversion RedactedTextConversion { get; set; }
      public bool SupportsVector { get; set; }
      public bool InjectEmptyPages { get; set; }
      public bool InvertPageLayouts { get; set; }
      public bool CollapseMargins { get; set; }
      public bool ShowChanges { get; set; }
      public bool DoQuickCompilerLayout { get; set; }
      public bool SkipImageLayout { get; set; }
      public bool ShowInvisibleElements { get; set; }
   }

   /// <summary>The tag names the layout uses for the elements it generates.</summary>
   public class EditorBehavior {
      public string divTag => "div";
      public string relationshipsItemTag => "p";
      public string relationshipsHeadingTag => "p";
      public string glossaryTermTag => "TorbeTra:glossaryTerm";
   }

   public class SharedResourcesManager {
      /// <summary>The image a URL names, or null when it is not a local image that loads.</summary>
      public object GetImage(IUrl url) {
         if (!url.DoesFileExist())
            return null;
         try {
            return Image.FromFile(url.ToFileSystemPath());
         } catch (Exception) {
            return null;
         }
      }

      /// <summary>Writes source scaled down to fit width x height, keeping its proportions.</summary>
      public void GenerateThumbnailImage(IUrl source, IUrl dest, int width, int height, ImageFormat format) {
         using (var image = Image.FromFile(source.ToFileSystemPath())) {
            double scale = Math.Min(1.0, Math.Min((double)width / image.Width, (double)height / image.Height));
            int w = Math.Max(1, (int)(image.Width * scale)), h = Math.Max(1, (int)(image.Height * scale));
            using (var thumb = new Bitmap(w, h))
            using (var g = Graphics.FromImage(thumb)) {
               g.InterpolationMode = InterpolationMode.HighQualityBicubic;
               g.DrawImage(image, 0, 0, w, h);
               FileSystem.Shared.CreateDirectory(dest.ToFolder());
               thumb.Save(dest.ToFileSystemPath(), format);
            }
         }
      }
   }

   public class PageLayoutDocument {
      public string FormattedPageCount { get; set; }
   }

   public interface IBoxLayoutSaver {
      IUrl Url { get; }
      void Save(BoxLayout layout);
      void Save(BoxLayout layout, IUrl url);
      void StartPackage(IUrl url);
      void Add(BoxLayout layout);
      void AddPages(BoxLayout layout);
      void EndPackage();
      XmlDocument TOCDocument { set; }
      void LoadTargetSettings(XmlNode settings);
      bool RTL { set; }
      IUrl ProjectUrl { set; }
      object VariableSource { set; }
      string ProjectLanguage { set; }
      object DocumentMeta { set; }
   }

   public interface IBoxLayoutPdfSaver : IBoxLayoutSaver {
      Dictionary<string, string> RenamedBookmarks { set; }
      StringList NamedDestinations { set; }
   }

   public class BoxDocument {
      internal BoxDocument(XmlDocument doc, IUrl url) {
         XmlDocument = doc;
         SourceUrl = url;
      }

      public IUrl SourceUrl { get; set; }
      public XmlDocument XmlDocument { get; }
      public XmlNode RootNode => XmlDocument.DocumentElement;
      public IUrl BaseUrl => SourceUrl.ToFolder();
      public List<BoxLayout> BoxLayouts { get; } = new List<BoxLayout>();
   }

   public class BoxDocumentCompiler : IDisposable {
      public BoxDocumentCompiler(CatapultProject project) {
      }

      public bool TableStylesToRTL { get; set; }
      public ExecContext ExecContext { get; set; }
      public object ResourcesManager { get; set; }
      public LayoutSettings LayoutSettings { get; } = new LayoutSettings();
      public IUrl StylesheetOverride { get; set; }
      public object HyphenationRuleDocumentManager { get; set; }
      public string DefaultLanguage { get; set; }
      public object LanguageSkinProvider { get; set; }
      public object ConditionTagProvider { get; set; }
      public BoxLayout PreviousLayout { get; set; }
      public CssStylesheetsCache StylesheetsCache { get; set; }
      public object SnippetCache { get; set; }
      public DocumentFormatter DocumentFormatter { get; set; }
      public BoxLayout BoxLayout { get; private set; }
      public BoxDocument BoxDocument { get; private set; }

      /// <summary>The default styles, then the master stylesheet when one is set, else the stylesheets the document links.</summary>
      public void Layout(XmlDocument doc, IUrl url) {
         var cache = StylesheetsCache ?? new CssStylesheetsCache();
         var sheets = new List<CssStylesheet> { cache.Get(new Url("resources:XmlTextKit/Default.css")) };
         if (StylesheetOverride != null)
            sheets.Add(cache.Get(StylesheetOverride));
         else
            sheets.AddRange(new CssStylesheetLinkList(url.ToFolder(), doc, StylesheetType.StyleSheet).Select(l => cache.Get(l.Link)));
         BoxDocument = new BoxDocument(doc, url);
         DocumentFormatter = DocumentFormatter ?? new DocumentFormatter(cache);
         BoxLayout = new BoxLayout(BoxDocument, new CssComputedStylesheet(sheets, LayoutSettings.Medium, 1), DocumentFormatter);
         BoxDocument.BoxLayouts.Add(BoxLayout);
         BoxLayout.Layout(1000, 1000);
      }

      public void Dispose() {
      }
   }
}
