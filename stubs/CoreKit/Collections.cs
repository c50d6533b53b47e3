// Replacements for the host's list types and file-system helper.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TELTATRO.CoreKit {
   public class UrlList : List<IUrl> {
      public UrlList() {
      }

      public UrlList(IEnumerable<IUrl> urls) : base(urls.Select(u => (IUrl)u.ToUrl())) {
      }

      public void AddUnique(IUrl url) {
         if (!Contains(url))
            Add(url);
      }
   }

   public class StringList : List<string> {
      public StringList() {
      }

      /// <summary>A list of the one item (the callers pass false for the flag, whose meaning they do not show).</summary>
      public StringList(string item, bool unused) {
         Add(item);
      }
   }

   public enum FileTreeOperation { ThisFolder, WithSubs, SearchEntireTree }

   public enum HiddenAttributeOperation { Skip, Continue }

   public class FileSystem {
      public static FileSystem Shared { get; } = new FileSystem();

      /// <summary>The command that opens a file with the system's default program, {0} standing for the file: the TELTATRO_OPEN
      /// environment setting, else the stand-in opener in the application's Tools folder.</summary>
      public string OpenCommand { get; set; } = Environment.GetEnvironmentVariable("TELTATRO_OPEN") ?? "sh \"" + Url.AppFolder + "Tools/open-file.sh\" \"{0}\"";

      public UrlList CollectFiles(IUrl folder, string pattern = null, FileTreeOperation op = default, HiddenAttributeOperation hidden = default) {
         var result = new UrlList();
         var path = folder.ToFileSystemPath();
         if (!Directory.Exists(path))
            return result;
         var option = op == FileTreeOperation.ThisFolder ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
         foreach (var f in Directory.GetFiles(path, pattern ?? "*", option).OrderBy(f => f, StringComparer.Ordinal)) {
            if (hidden == HiddenAttributeOperation.Skip && (File.GetAttributes(f) & FileAttributes.Hidden) != 0)
               continue;
            result.Add(new Url(f));
         }
         return result;
      }

      public UrlList CollectFolders(IUrl folder) {
         var result = new UrlList();
         var path = folder.ToFileSystemPath();
         if (Directory.Exists(path))
            foreach (var d in Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal))
               result.Add(new Url(d + "/"));
         return result;
      }

      public void Copy(IUrl source, IUrl dest) => CopyFile(source, dest);

      public void CopyFile(IUrl source, IUrl dest) {
         CreateDirectory(dest.ToFolder());
         File.Copy(source.ToFileSystemPath(), dest.ToFileSystemPath(), true);
      }

      public bool TryCopyFile(IUrl source, IUrl dest) {
         try {
            CopyFile(source, dest);
            return true;
         } catch (Exception) {
            return false;
         }
      }

      public void CreateDirectory(IUrl folder) {
         Directory.CreateDirectory(folder.ToFileSystemPath());
      }

      /// <summary>The url itself, or the first "name (n).ext" beside it, that neither exists nor has a name in exclude.</summary>
      public IUrl GenerateUniqueUrl(IUrl url, StringList exclude) {
         IUrl candidate = url;
         for (int n = 1; candidate.DoesFileExist() || (exclude != null && exclude.Contains(candidate.Name)); n++)
            candidate = url.ToFolder().AddFile(string.Format("{0} ({1})", url.NameWithoutExtension, n), url.Extension);
         return candidate;
      }

      public void MoveFile(IUrl source, IUrl dest) {
         if (source.Equals(dest))
            return;
         CreateDirectory(dest.ToFolder());
         if (File.Exists(dest.ToFileSystemPath()))
            File.Delete(dest.ToFileSystemPath());
         File.Move(source.ToFileSystemPath(), dest.ToFileSystemPath());
      }

      public bool TryDeleteFile(IUrl file) {
         try {
            File.Delete(file.ToFileSystemPath());
            return true;
         } catch (Exception) {
            return false;
         }
      }

      public bool TryDeleteFolder(IUrl folder) {
         try {
            Directory.Delete(folder.ToFileSystemPath(), true);
            return true;
         } catch (Exception) {
            return false;
         }
      }

      /// <summary>Hands the file to the system: the "default" verb runs OpenCommand on it; true when that succeeds.</summary>
      public bool TrySendFile(string verb, IUrl file) {
         try {
            var command = string.Format(OpenCommand, file.ToFileSystemPath());
            using (var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + command.Replace("'", "'\\''") + "'") { UseShellExecute = false })) {
               p.WaitForExit();
               return p.ExitCode == 0;
            }
         } catch (Exception) {
            return false;
         }
      }
   }
}
