// Replacement for the host's URL type: a path (local file, relative, or a URL with a scheme) and an optional fragment.
// "resources:PATH" and "app:NAME" resolve to files under the application's folder.
using System;
using System.IO;
using System.Linq;

namespace TELTATRO.CoreKit {
   public enum UrlParseOptions { Default, None }

   public interface IUrl {
      string Name { get; }
      string Extension { get; }
      string Fragment { get; }
      string PlainFragment { get; }
      string PlainPath { get; }
      string NormalizedPlainPath { get; }
      string NormalizedFileSystemFolderPath { get; }
      string NameWithoutExtension { get; }
      bool IsRelative { get; }
      bool IsLocalFile { get; }
      bool IsEmpty { get; }
      bool IsAnchorName { get; }
      object Tag { get; }
      Url ToUrl();
      IUrl AddFolder(string folder);
      IUrl AddFile(string file);
      IUrl AddFile(string name, string extension);
      IUrl ToExtension(string extension);
      IUrl ToFolder();
      IUrl ToBaseUrl();
      IUrl ToRelative(IUrl baseUrl);
      IUrl ToRelativeFile(IUrl baseUrl);
      IUrl ToAbsolute(IUrl baseUrl);
      IUrl ToResolved(IUrl baseUrl, IUrl sourceUrl);
      Url ToPathOnly();
      IUrl ToNoBookmark();
      IUrl ToFileOnly();
      string ToFileSystemPath();
      string GetFileName();
      string GetFileNameAndExtension();
      bool HasExtensionIn(string extensions);
      bool DoesFileExist();
      bool DoesDirectoryExist();
      bool IsPrefixOf(IUrl url);
      long GetByteSize();
   }

   public class Url : IUrl {
      protected string mPath = "";
      string mFragment;

      public static string AppFolder => AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/";

      public Url(string url) {
         Parse(url);
      }

      public Url(string url, UrlParseOptions options, UriKind kind) : this(url) {
      }

      public Url(IUrl url) {
         var u = (Url)url;
         mPath = u.mPath;
         mFragment = u.mFragment;
         Tag = u.Tag;
      }

      public Url(IUrl baseUrl, string relative) : this(baseUrl, new Url(relative)) {
      }

      public Url(IUrl baseUrl, IUrl relative) {
         var rel = (Url)relative;
         var b = (Url)baseUrl;
         mFragment = rel.mFragment;
         if (rel.mPath.Length == 0)
            mPath = b.mPath;
         else if (!rel.IsRelative || b == null)
            mPath = rel.mPath;
         else
            mPath = Normalize(b.FolderPath + rel.mPath);
      }

      protected Url() {
      }

      void Parse(string url) {
         url = url ?? "";
         int hash = url.IndexOf('#');
         if (hash >= 0) {
            mFragment = url.Substring(hash + 1);
            url = url.Substring(0, hash);
         }
         if (url.StartsWith("resources:", StringComparison.OrdinalIgnoreCase))
            url = AppFolder + "Resources/" + url.Substring("resources:".Length).TrimStart('/', '\\');
         else if (url.StartsWith("app:", StringComparison.OrdinalIgnoreCase))
            url = AppFolder + url.Substring("app:".Length).TrimStart('/', '\\');
         else if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            url = Uri.UnescapeDataString(new Uri(url).LocalPath);
         if (!HasScheme(url)) {
            url = url.Replace('\\', '/');
            if (!IsRelativePath(url))
               url = Normalize(url);
         }
         mPath = url;
      }

      static bool HasScheme(string s) {
         int colon = s.IndexOf(':');
         return colon > 1 && s.Substring(0, colon).All(c => char.IsLetterOrDigit(c) || c == '+' || c == '.' || c == '-');
      }

      static bool IsRelativePath(string s) {
         return !(s.StartsWith("/") || (s.Length > 1 && s[1] == ':') || HasScheme(s));
      }

      // Removes "." and "name/.." segments.
      static string Normalize(string path) {
         var parts = path.Split('/').ToList();
         for (int i = 0; i < parts.Count; i++) {
            if (parts[i] == "." && i < parts.Count - 1) {
               parts.RemoveAt(i--);
            } else if (parts[i] == ".." && i > 0 && parts[i - 1] != ".." && parts[i - 1] != "") {
               parts.RemoveAt(i);
               parts.RemoveAt(i - 1);
               i -= 2;
            }
         }
         return string.Join("/", parts);
      }

      bool IsFolderPath => mPath.EndsWith("/") || (IsLocalFile && !IsRelative && Directory.Exists(mPath));

      // The folder that relative links resolve against, with a trailing slash.
      string FolderPath {
         get {
            if (mPath.EndsWith("/"))
               return mPath;
            if (IsFolderPath)
               return mPath + "/";
            int slash = mPath.LastIndexOf('/');
            return slash < 0 ? "" : mPath.Substring(0, slash + 1);
         }
      }

      string FileName {
         get {
            var p = mPath.TrimEnd('/');
            return p.Substring(p.LastIndexOf('/') + 1);
         }
      }

      public static bool IsNullOrEmpty(IUrl url) => url == null || url.IsEmpty;

      public static IUrl GenerateTemporaryDirectory(IUrl parent, string name) {
         var dir = ((Url)parent).FolderPath + name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/";
         Directory.CreateDirectory(dir);
         return new Url(dir);
      }

      public static Url GenerateTemporary(string extension) {
         return new Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension.TrimStart('.')));
      }

      public static bool HasAppReferenceScheme(string url) {
         return url != null && (url.StartsWith("resources:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("app:", StringComparison.OrdinalIgnoreCase));
      }

      public static string SimpleUnescaped(string s) => s == null ? null : Uri.UnescapeDataString(s);

      public string Name => FileName;

      public string Extension {
         get {
            var name = FileName;
            int dot = name.LastIndexOf('.');
            return dot < 0 ? "" : name.Substring(dot + 1);
         }
         set {
            var ext = Extension;
            var stem = ext.Length == 0 && !FileName.EndsWith(".") ? mPath : mPath.Substring(0, mPath.Length - ext.Length - 1);
            mPath = string.IsNullOrEmpty(value) ? stem : stem + "." + value.TrimStart('.');
         }
      }

      public string Fragment {
         get => string.IsNullOrEmpty(mFragment) ? "" : "#" + mFragment;
         set => mFragment = value?.TrimStart('#');
      }

      public string PlainFragment {
         get => mFragment ?? "";
         set => mFragment = value;
      }

      public string PlainPath => mPath;
      public string NormalizedPlainPath => IsLocalFile && !IsRelative ? new Uri(mPath).AbsoluteUri : mPath;
      public string NormalizedFileSystemFolderPath => FolderPath;
      public string NameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
      public bool IsRelative => IsRelativePath(mPath);
      public bool IsLocalFile => !HasScheme(mPath) || (mPath.Length > 1 && mPath[1] == ':');
      public bool IsHttp => mPath.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || mPath.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
      public bool IsEmpty => mPath.Length == 0 && string.IsNullOrEmpty(mFragment);
      public bool IsAnchorName => mPath.Length == 0 && !string.IsNullOrEmpty(mFragment);
      public object Tag { get; set; }
      public string OpenAs { get; set; }

      public Url ToUrl() => new Url(this);
      public IUrl Duplicate() => new Url(this);

      public IUrl AddFolder(string folder) => new Url(FolderPath + folder.Replace('\\', '/').Trim('/') + "/");
      public IUrl AddFile(string file) => new Url(this, file.Replace('\\', '/'));
      public IUrl AddFile(string name, string extension) => AddFile(name + "." + extension.TrimStart('.'));
      public IUrl AddExtension(string extension) => new Url(mPath + "." + extension.TrimStart('.'));

      public IUrl ToExtension(string extension) {
         var u = new Url(this);
         u.Extension = extension;
         return u;
      }

      /// <summary>Renames the file, keeping its extension.</summary>
      public void SetFileName(string name) {
         var ext = Extension;
         mPath = FolderPath + name + (ext.Length > 0 ? "." + ext : "");
      }

      public IUrl ToFolder() => new Url(FolderPath);

      public IUrl ToBaseUrl() {
         var p = mPath.TrimEnd('/');
         int slash = p.LastIndexOf('/');
         return new Url(slash < 0 ? "" : p.Substring(0, slash + 1));
      }

      public IUrl ToRelative(IUrl baseUrl) {
         var b = (Url)baseUrl;
         var result = new Url { mFragment = mFragment };
         if (IsRelative || !IsLocalFile || b.IsRelative) {
            result.mPath = mPath;
            return result;
         }
         if (mPath == b.mPath) {
            result.mPath = "";
            return result;
         }
         var from = b.FolderPath.Split('/');
         var to = mPath.Split('/');
         int common = 0;
         while (common < from.Length - 1 && common < to.Length - 1 && from[common] == to[common])
            common++;
         var ups = string.Concat(Enumerable.Repeat("../", from.Length - 1 - common));
         result.mPath = ups + string.Join("/", to.Skip(common));
         return result;
      }

      public IUrl ToRelativeFile(IUrl baseUrl) {
         var r = (Url)ToRelative(baseUrl.ToFolder());
         if (r.mPath.Length == 0)
            r.mPath = FileName;
         return r;
      }

      public IUrl ToAbsolute(IUrl baseUrl) => IsRelative ? new Url(baseUrl, this) : new Url(this);

      public IUrl ToResolved(IUrl baseUrl, IUrl sourceUrl) {
         if (!IsRelative)
            return new Url(this);
         return new Url(mPath.Length == 0 ? sourceUrl : baseUrl ?? sourceUrl, this);
      }

      public Url ToPathOnly() => new Url { mPath = mPath };
      public IUrl ToNoBookmark() => ToPathOnly();
      public IUrl ToFileOnly() => new Url { mPath = FileName, mFragment = mFragment };

      public string ToFileSystemPath() => mPath;
      public string GetFileName() => NameWithoutExtension;
      public string GetFileNameAndExtension() => FileName;

      /// <summary>Whether the extension is one of a ';'-separated list; an empty entry stands for no extension.</summary>
      public bool HasExtensionIn(string extensions) {
         var ext = Extension;
         return (extensions ?? "").Split(';').Any(e => string.Equals(e.Trim().TrimStart('*', '.'), ext, StringComparison.OrdinalIgnoreCase));
      }

      public bool DoesFileExist() => IsLocalFile && File.Exists(mPath);
      public bool DoesDirectoryExist() => IsLocalFile && Directory.Exists(mPath);

      public bool IsPrefixOf(IUrl url) {
         var folder = FolderPath;
         return folder.Length > 0 && ((Url)url).mPath.StartsWith(folder, StringComparison.Ordinal);
      }

      public long GetByteSize() => DoesFileExist() ? new FileInfo(mPath).Length : 0;

      public override bool Equals(object obj) {
         var u = obj as Url;
         return u != null && u.mPath.TrimEnd('/') == mPath.TrimEnd('/') && (u.mFragment ?? "") == (mFragment ?? "");
      }

      public override int GetHashCode() => (mPath.TrimEnd('/') + "#" + mFragment).GetHashCode();

      public override string ToString() => mPath + Fragment;
   }
}
