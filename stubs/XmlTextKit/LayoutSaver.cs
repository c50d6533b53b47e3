// Part of the output writer stand-ins: what every writer shares, its settings and the one-layout save.
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlTextKit {
   public abstract class LayoutSaver : IBoxLayoutSaver {
      /// <summary>The extension of the files this writer makes.</summary>
      protected abstract string Extension { get; }

      public IUrl Url { get; protected set; }
      public XmlDocument TOCDocument { get; set; }
      public bool RTL { get; set; }
      public IUrl ProjectUrl { get; set; }
      public object VariableSource { get; set; }
      public string ProjectLanguage { get; set; }
      public object DocumentMeta { get; set; }

      public virtual void LoadTargetSettings(XmlNode settings) {
      }

      public void Save(BoxLayout layout) => Save(layout, layout.BoxDocument.SourceUrl.ToExtension(Extension));

      public void Save(BoxLayout layout, IUrl url) {
         StartPackage(url);
         try {
            AddPages(layout);
            Add(layout);
         } finally {
            EndPackage();
         }
      }

      public abstract void StartPackage(IUrl url);

      /// <summary>Adds the layout's pages ahead of any content, where the format has pages of its own to lay out first.</summary>
      public virtual void AddPages(BoxLayout layout) {
      }

      public abstract void Add(BoxLayout layout);
      public abstract void EndPackage();
   }
}
