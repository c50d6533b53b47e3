// The host's part: loads a project and one of its targets, and compiles it with BlazeTargetCompiler.
using System;
using System.Linq;
using TELTATRO.CatapultCompilerBlazeKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;

static class Program {
   static int Main(string[] args) {
      if (args.Length < 2) {
         Console.Error.WriteLine("usage: BlazeBuild <project folder> <target name>");
         return 2;
      }
      var project = new CatapultProject(args[0]);
      var compiler = new BlazeTargetCompiler(project.LoadTarget(args[1]));
      compiler.Logged += (kind, entry) => Console.WriteLine((kind == LogKind.Line ? "" : kind.ToString().ToLowerInvariant() + " ") + entry);
      bool ok = compiler.CompileAsync().GetAwaiter().GetResult();
      if (ok)
         Console.WriteLine("output: " + compiler.Output.ToFileSystemPath());
      return ok ? 0 : 1;
   }
}
