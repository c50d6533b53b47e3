// Replacements for the host's component interfaces: the PDF reader and the vector-image rasterizer.
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.CommonInterfacesKit {
   public interface IPdfReader {
      void LoadPdfReader(IUrl url);
      int NumberOfPages { get; }
   }

   public interface IVectorImageManager {
      IUrl Rasterize(IUrl source);
   }

   public static class ComponentLoader {
      public static IPdfReader TryLoadPdfReader() => new PdfReader();

      /// <summary>Reads a PDF's page count through PdfPig.</summary>
      class PdfReader : IPdfReader, IDisposable {
         UglyToad.PdfPig.PdfDocument mDocument;

         public void LoadPdfReader(IUrl url) {
            mDocument = UglyToad.PdfPig.PdfDocument.Open(url.ToFileSystemPath());
         }

         public int NumberOfPages => mDocument.NumberOfPages;

         public void Dispose() {
            mDocument?.Dispose();
         }
      }
   }
}
