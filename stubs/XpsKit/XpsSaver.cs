// Stand-in for the host's XPS writer assembly. StartupChecks requires this assembly beside the program;
// BoxLayout.LoadXpsSaver loads its writer from here.
namespace TELTATRO.XpsKit {
   public class XpsSaver {
   }
}
