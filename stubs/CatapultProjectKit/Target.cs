// Replacement for the host's target file: Project/Targets/NAME.xml, whose root attributes hold the settings
// (Type, OutputFolder, OutputFile, GenerateTOCProxy, ...) and whose PrintedOutput child the printed options.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultProjectKit {
   public class CatapultTargetFile {
      readonly XmlDocument mDocument = new XmlDocument();
      readonly CatapultProject mProject;

      public CatapultTargetFile(CatapultProject project, IUrl url) {
         mProject = project;
         SourceUrl = url;
         XmlDocumentWrapper.Load(mDocument, url);
      }

      bool Flag(string name, bool defaultValue = false) => XmlNodeWrapper.GetAttributeBool(XmlRoot, name, defaultValue);

      public string LookupAttribute(string name) => XmlNodeWrapper.GetAttributeString(XmlRoot, name);

      public string Name => SourceUrl.NameWithoutExtension;
      public IUrl SourceUrl { get; }
      public XmlNode XmlRoot => mDocument.DocumentElement;
      public CatapultProject Project => mProject;

      /// <summary>Html, Pdf, Xps, Epub or PowerPoint.</summary>
      public string OutputTypeName => LookupAttribute("Type") ?? "Html";

      /// <summary>The languages of a multilingual build, from the ';'-separated Languages setting.</summary>
      public List<string> Languages => (LookupAttribute("Languages") ?? "").Split(';').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
      bool IsType(string type) => string.Equals(OutputTypeName, type, StringComparison.OrdinalIgnoreCase);
      public bool IsEpub => IsType("Epub");
      public bool IsDynamicEpub => IsEpub && Flag("DynamicContent");
      public bool IsPdf => IsType("Pdf");
      public bool IsXps => IsType("Xps");
      public bool IsHtml => IsType("Html");
      public bool IsMsPowerPoint => IsType("PowerPoint");
      public bool IsPrinterBased => true;
      public bool IsBlaze => true;

      public int CurrentFormatVersion => 2;
      public int Version => XmlNodeWrapper.GetAttributeInt(XmlRoot, "Version", CurrentFormatVersion);
      public bool RequireOpenPasswordPdf => Flag("RequireOpenPasswordPdf");
      public bool RestrictPermissionsPdf => Flag("RestrictPermissionsPdf");
      public string OpenPasswordPdf => LookupAttribute("OpenPasswordPdf");
      public string ModifyPasswordPdf => LookupAttribute("ModifyPasswordPdf");

      public PreserveTrackedChangesType PreserveTrackedChanges {
         get {
            PreserveTrackedChangesType type;
            return Enum.TryParse(LookupAttribute("PreserveTrackedChanges") ?? "", true, out type) ? type : PreserveTrackedChangesType.None;
         }
      }

      public bool InvertPageLayouts => Flag("InvertPageLayouts");
      public bool InjectEmptyPages => Flag("InjectEmptyPages");
      public bool InjectBookHeadings => Flag("InjectBookHeadings");
      public bool PatchHeadingLevels => Flag("PatchHeadingLevels");
      public bool ShowCorrectAnswers => Flag("ShowCorrectAnswers");
      public string RedactedTextConversion => LookupAttribute("RedactedTextConversion");
      public string ExpandingTextConversion => LookupAttribute("ExpandingTextConversion") ?? "expand";
      public string PopupConversion => LookupAttribute("PopupConversion") ?? "footnote";

      /// <summary>The output folder: the OutputFolder setting from the project folder, else Output/NAME.</summary>
      public IUrl OutputFolder => mProject.BaseUrl.AddFolder(LookupAttribute("OutputFolder") ?? "Output/" + Name);
      public string OutputFile => LookupAttribute("OutputFile");
      public bool EnableEpubCheck => Flag("EnableEpubCheck");
      public bool EnableGenerateMobi => Flag("EnableGenerateMobi");
      public string MobiPath => LookupAttribute("MobiPath");
      public bool GenerateTOCProxy => Flag("GenerateTOCProxy");
      public bool GenerateIndexProxy => Flag("GenerateIndexProxy");
      public bool GenerateGlossaryProxy => Flag("GenerateGlossaryProxy");

      /// <summary>Runs Debian's epubcheck on the file: its errors and fatal errors come back as "Error: ...", its warnings as "Warning: ...",
      /// and its other lines as they are.</summary>
      public IEnumerable<string> ValidateEpubFile(string path) {
         var run = new ProcessStartInfo("java", "-jar /usr/share/java/epubcheck.jar \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
         var lines = new List<string>();
         using (var process = Process.Start(run)) {
            var error = process.StandardError.ReadToEndAsync();
            lines.AddRange(process.StandardOutput.ReadToEnd().Split('\n'));
            lines.AddRange(error.Result.Split('\n'));
            process.WaitForExit();
         }
         foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0)) {
            if (line.StartsWith("ERROR") || line.StartsWith("FATAL"))
               yield return "Error: " + line.Substring(line.IndexOf(':') + 1).Trim();
            else if (line.StartsWith("WARNING"))
               yield return "Warning: " + line.Substring(line.IndexOf(':') + 1).Trim();
            else
               yield return line;
         }
      }
   }
}
