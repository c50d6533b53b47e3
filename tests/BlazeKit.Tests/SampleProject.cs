/*
 * A test helper that writes a minimal project into a unique temp folder. Tests add topics, a TOC
 * and targets through Write, and Compiler loads the named target from disk. Dispose deletes the
 * folder.
 */
using System;
using System.IO;
using TELTATRO.CatapultCompilerBlazeKit;
using TELTATRO.CatapultProjectKit;

namespace BlazeKit.Tests {
   /// <summary>A small project written into a temp folder: topics, one TOC, and targets.</summary>
   sealed class SampleProject : IDisposable {
      /// <summary>
      /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own folder.
      /// </summary>
      public string Folder { get; } = Path.Combine(Path.GetTempPath(), "BlazeKitTest_" + Guid.NewGuid().ToString("N"));

      public SampleProject() {
         Write("project.xml", "<CatapultProject Language=\"en-US\"/>");
      }

      public void Write(string path, string text) {
         var full = Path.Combine(Folder, path);
         // Creates parent folders so that nested paths such as "Project/Targets/Book.xml" can be
         // written.
         Directory.CreateDirectory(Path.GetDirectoryName(full));
         File.WriteAllText(full, text);
      }

      public void Topic(string name, string body, string head = "") {
         // The TorbeTra prefix is declared on the root so that proxy elements in the body parse.
         // The title is the file name without its extension, so One.htm gets "One".
         Write("Content/" + name, "<?xml version=\"1.0\" encoding=\"utf-8\"?><html xmlns:TorbeTra=\"urn:teltatro:torbetra\"><head><title>" + Path.GetFileNameWithoutExtension(name) + "</title>" + head + "</head><body>" + body + "</body></html>");
      }

      public void Toc(string entries) => Write("Project/TOCs/Main.fltoc", "<CatapultToc>" + entries + "</CatapultToc>");

      /// <summary>
      /// Writes an empty PrintedOutput. Tests that need settings inside it write the file
      /// themselves.
      /// </summary>
      public void Target(string name, string attributes) => Write("Project/Targets/" + name + ".xml", "<CatapultTarget " + attributes + "><PrintedOutput/></CatapultTarget>");

      /// <summary>
      /// The project is read from disk on each call, so files written after an earlier call are
      /// seen.
      /// </summary>
      public BlazeTargetCompiler Compiler(string target) => new BlazeTargetCompiler(new CatapultProject(Folder).LoadTarget(target));

      public void Dispose() {
         try {
            // An IOException is ignored, so a folder that cannot be removed does not fail the
            // test.
            Directory.Delete(Folder, true);
         } catch (IOException) {
         }
      }
   }
}
