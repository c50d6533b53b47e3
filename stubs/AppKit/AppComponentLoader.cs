// Stand-in for the host's component loader and its vector-image renderer, which is not rebuilt here:
// Rasterize gives a blank white PNG of the drawing's declared size (100 x 100 when it declares none).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
   public static class AppComponentLoader {
      public static IVectorImageManager TryLoadVectorImageManagerInstance() => new BlankRasterizer();

      class BlankRasterizer : IVectorImageManager {
         public IUrl Rasterize(IUrl source) {
            int width = 100, height = 100;
            try {
               var doc = new XmlDocument();
               doc.Load(source.ToFileSystemPath());
               width = (int)new Value(doc.DocumentElement.GetAttribute("width")).GetPixelValue();
               height = (int)new Value(doc.DocumentElement.GetAttribute("height")).GetPixelValue();
            } catch (Exception) {
            }
            var png = Url.GenerateTemporary("png");
            using (var bitmap = new Bitmap(Math.Max(1, width > 0 ? width : 100), Math.Max(1, height > 0 ? height : 100))) {
               using (var g = Graphics.FromImage(bitmap))
                  g.Clear(Color.White);
               bitmap.Save(png.ToFileSystemPath(), ImageFormat.Png);
            }
            return png;
         }
      }
   }
}
