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
      public static IPdfReader TryLoadPdfReader() => throw new NotImplementedException();
   }
}
