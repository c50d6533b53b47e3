// Stand-in for the host's XPS writer assembly. StartupChecks requires this assembly beside the program;
// BoxLayout.LoadXpsSaver loads its writer from here: a zip package of the pages (see ZipPackageSaver).
using TELTATRO.XmlTextKit;

namespace TELTATRO.XpsKit {
   public class XpsSaver : ZipPackageSaver {
      protected override string Extension => "xps";
      protected override string PageFolder => "Documents/1/Pages";
   }
}
