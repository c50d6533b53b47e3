// The host's part: loads a project and one of its targets, and compiles it with BlazeTargetCompiler (the default),
// previews one topic in the target's output type (--preview <topic file>), or opens the finished output (--view [command]).
using System;
using TELTATRO.CatapultCompilerBlazeKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;

static class Program {
   static int Main(string[] args) {
      if (args.Length < 2 || (args.Length > 2 && args[2] != "--view" && (args[2] != "--preview" || args.Length < 4))) {
         Console.Error.WriteLine("usage: BlazeBuild <project folder> <target name> [--preview <topic file> | --view [open-with command]]");
         return 2;
      }
      var project = new CatapultProject(args[0]);
      var compiler = new BlazeTargetCompiler(project.LoadTarget(args[1]));
      compiler.Logged += (kind, entry) => Console.WriteLine((kind == LogKind.Line ? "" : kind.ToString().ToLowerInvariant() + " ") + entry);
      if (args.Length > 2 && args[2] == "--view")
         return compiler.ViewAsync(args.Length > 3 ? args[3] : null).GetAwaiter().GetResult() ? 0 : 1;
      bool ok = args.Length > 2 ? compiler.Preview(args[3]) != null : compiler.CompileAsync().GetAwaiter().GetResult();
      if (ok)
         Console.WriteLine("output: " + compiler.Output.ToFileSystemPath());
      return ok ? 0 : 1;
   }
}
