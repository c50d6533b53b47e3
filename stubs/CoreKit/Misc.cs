// Replacements for the host's small core helpers: log entries, strings, values, images and threads.
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace TELTATRO.CoreKit {
   public static class FileExtensions {
      public static string Flash => "swf";
      public static string H264 => "mp4;m4v;mov";
      public static string Image => "png;jpg;jpeg;gif;bmp;tif;tiff;svg;wdp;hdp;emf;wmf;ico";
      public static string MimicMovie => "mcmm";
      public static string Model3D => "u3d;prc";
      public static string MsPowerPoint => "pptx";
      public static string Multimedia => "swf;mp4;m4v;mov;ogg;ogv;webm;avi;wmv;wma;asf;mp3;wav;mid;mpg;mpeg;qt;mcmm;u3d;prc";
      public static string NonNativeVector => "svg;emf;wmf;eps;ps";
      public static string Ogg => "ogg;ogv";
      public static string Quicktime => "mov;qt";
      public static string WindowsMultimedia => "avi;wmv;wma;asf;mpg;mpeg";
      public static string XhtmlFile => "htm;html;xhtml";
   }

   public class LogEntry {
      public LogEntry() {
      }

      public LogEntry(string subsystem, string message, int errorID) {
         Subsystem = subsystem;
         Message = message;
         ErrorID = errorID;
      }

      public string Message { get; set; }
      public string LongMessage { get; set; }
      public int ErrorID { get; set; }
      public string Target { get; set; }
      public string Subsystem { get; set; }
      public string File { get; set; }

      public override string ToString() {
         var text = Message ?? LongMessage;
         return (ErrorID != 0 ? ErrorID + ": " : "") + text + (File != null ? " (" + File + ")" : "");
      }
   }

   /// <summary>No string tables ship, so every lookup gives the fallback text.</summary>
   public class StringManager {
      public static string Get(Type key, int id, string s) => s;
      public static string Get(StringList langs, Type key, int id, string s) => s;
      public static string GetSL(Type key, int id, string s) => s;
   }

   public static class SharedStrings {
      public static string Compiler => "Compiler";
      public static string ExternalImageSkipped => "External image skipped: {0}";
   }

   public enum Brand { Desktop, ComposerServer }

   public static class Branding {
      public static Brand Name => Brand.Desktop;
      public static string GetBrandedString(string s) => s;
      public static string GetProjectBrandedString(string s) => s;
   }

   /// <summary>A CSS length or number such as "48px", "12pt" or "1.5in".</summary>
   public class Value {
      readonly string mText;

      public Value(string value) {
         mText = value?.Trim() ?? "";
      }

      public static int GetIntValue(string value, int defaultValue) {
         int result;
         return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
      }

      public double GetPixelValue() {
         var m = Regex.Match(mText, @"^(-?[0-9]*\.?[0-9]+)\s*([a-z%]*)$", RegexOptions.IgnoreCase);
         if (!m.Success)
            return 0;
         double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
         switch (m.Groups[2].Value.ToLowerInvariant()) {
            case "pt": return n * 96 / 72;
            case "pc": return n * 16;
            case "in": return n * 96;
            case "cm": return n * 96 / 2.54;
            case "mm": return n * 96 / 25.4;
            case "em": return n * 16;
            default: return n;
         }
      }

      public override string ToString() => mText;
   }

   public static class ThreadUtilities {
      public static void ExecuteActionOnSTAThread(Action action) {
         Exception error = null;
         var thread = new Thread(() => {
            try {
               action();
            } catch (Exception e) {
               error = e;
            }
         });
         thread.SetApartmentState(ApartmentState.STA);
         thread.Start();
         thread.Join();
         if (error != null)
            throw error;
      }
   }

   public static class StringHelpers {
      /// <summary>"url('a.png')" gives "a.png".</summary>
      public static string StripCssUrl(string s) {
         var m = Regex.Match(s ?? "", @"url\(\s*['""]?([^'"")]*)['""]?\s*\)", RegexOptions.IgnoreCase);
         return m.Success ? m.Groups[1].Value : s;
      }
   }

   public static class StringExtensions {
      public static bool ContainsIgnoreCase(this string s, string value) => s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
      public static bool StartsWithIgnoreCase(this string s, string value) => s.StartsWith(value, StringComparison.OrdinalIgnoreCase);
   }

   public class StringSorter {
      readonly CompareInfo mCompare;
      readonly CompareOptions mOptions;

      public StringSorter(string language, CompareOptions options) {
         CultureInfo culture;
         try {
            culture = CultureInfo.GetCultureInfo(language ?? "");
         } catch (CultureNotFoundException) {
            culture = CultureInfo.InvariantCulture;
         }
         mCompare = culture.CompareInfo;
         mOptions = options;
      }

      public int Compare(string x, string y) => mCompare.Compare(x, y, mOptions);
   }

   public static class ImageHelper {
      public static Size GetPixelSize(IUrl url) {
         using (var image = System.Drawing.Image.FromFile(url.ToFileSystemPath()))
            return image.Size;
      }
   }

   public class CustomImage : IDisposable {
      readonly System.Drawing.Image mImage;

      public CustomImage(IUrl url, bool lockFile) {
         mImage = System.Drawing.Image.FromFile(url.ToFileSystemPath());
      }

      public Size Size => mImage.Size;

      public void Dispose() {
         mImage.Dispose();
      }
   }

   public class ExecContext {
      volatile bool mAborted;

      public int LogIndent { get; private set; }

      public void Abort() {
         mAborted = true;
      }

      public void ThrowOnAborted() {
         if (mAborted)
            throw new OperationCanceledException("The build was aborted.");
      }

      public void IndentStandardLog(int amount) {
         LogIndent = Math.Max(0, LogIndent + amount);
      }
   }
}

namespace TELTATRO.CoreKit {
   /// <summary>Stand-in for the maker's password encryption, which can't be had: a target keeps a PDF password
   /// Base64-encoded (UTF-8), and anything else is refused.</summary>
   public static class PdfPasswordEncryptionWrapper {
      public static string Decrypt(string password, int version) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(password ?? ""));
   }
}
