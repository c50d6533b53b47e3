// Replacements for the compiler framework's small types: exceptions, the file map, keywords, concepts and the collator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultCompilerKit {
   public class TargetCompilerException : Exception {
      public TargetCompilerException(LogEntry entry) : base(entry.Message ?? entry.LongMessage) {
         Entry = entry;
      }

      public TargetCompilerException(string message, int errorID) : this(new LogEntry { Message = message, ErrorID = errorID }) {
      }

      public LogEntry Entry { get; }
   }

   public class CompilerException {
      public static class ErrorID {
         public const int EPubFeatureUnsupported = 130002;
         public const int RelatedTopicAnchorPromotion = 40047;
      }
   }

   /// <summary>A file that the compile knows of, by its URL, with the output file it ends up in.</summary>
   public class FilePath : Url {
      internal FilePath(IUrl url) : base(url) {
      }

      public IUrl SourceUrl => ToUrl();
      public FilePath OutputLink { get; set; }
      public bool IsExcluded { get; internal set; }
   }

   public class FileMap {
      readonly Dictionary<IUrl, FilePath> mFiles = new Dictionary<IUrl, FilePath>();

      /// <summary>The entry of a URL, made on first use.</summary>
      public FilePath this[IUrl url] {
         get {
            FilePath path;
            if (!mFiles.TryGetValue(url, out path))
               mFiles[url] = path = new FilePath(url);
            return path;
         }
      }
   }

   public class CatapultKeywordsFile {
      readonly SortedDictionary<string, UrlList> mEntries = new SortedDictionary<string, UrlList>(StringComparer.CurrentCultureIgnoreCase);

      /// <summary>The terms in order, each with the places that hold it.</summary>
      public IEnumerable<KeyValuePair<string, UrlList>> Entries => mEntries;

      public XmlDocument Document { get; } = new XmlDocument();
      public int Count => mEntries.Count;

      public void AddEntry(string term, IUrl url) {
         UrlList links;
         if (!mEntries.TryGetValue(term, out links))
            mEntries[term] = links = new UrlList();
         links.AddUnique(url);
      }

      /// <summary>Writes the index as &lt;Index&gt;&lt;Entry Term=".."&gt;&lt;Link Href=".."/&gt;, each link relative to folder.</summary>
      public void GenerateXml(IUrl folder) {
         Document.LoadXml("<Index/>");
         foreach (var entry in mEntries) {
            var node = XmlNodeWrapper.AddChild(Document.DocumentElement, "Entry");
            XmlNodeWrapper.SetAttribute(node, "Term", entry.Key);
            foreach (var link in entry.Value)
               XmlNodeWrapper.SetAttribute(XmlNodeWrapper.AddChild(node, "Link"), "Href", folder == null ? link.ToString() : folder.ToString() + link.Name + link.ToUrl().Fragment);
         }
      }
   }

   public class ConceptEntry {
      public List<KeyValuePair<string, IUrl>> Links { get; } = new List<KeyValuePair<string, IUrl>>();

      public void AddLink(string title, IUrl url, object unused3, object unused4) {
         Links.Add(new KeyValuePair<string, IUrl>(title, url));
      }
   }

   public class CatapultConceptsFile {
      public SortedDictionary<string, ConceptEntry> Entries { get; } = new SortedDictionary<string, ConceptEntry>(StringComparer.CurrentCultureIgnoreCase);

      public ConceptEntry AquireEntry(string term) {
         ConceptEntry entry;
         if (!Entries.TryGetValue(term, out entry))
            Entries[term] = entry = new ConceptEntry();
         return entry;
      }
   }

   public class Collator {
      readonly CompareInfo mCompare;

      public Collator(string language) {
         try {
            mCompare = CultureInfo.GetCultureInfo(language).CompareInfo;
         } catch (CultureNotFoundException) {
            mCompare = CultureInfo.InvariantCulture.CompareInfo;
         }
      }

      /// <summary>Whether the two letters sort as one in the language, case and accents aside.</summary>
      public bool SameCollatedCharForLanguage(char a, char b) {
         return mCompare.Compare(a.ToString(), b.ToString(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth) == 0;
      }
   }
}
