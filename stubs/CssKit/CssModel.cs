// Replacement for the host's CSS model: stylesheets of rulesets read from CSS text, selectors, and declarations.
// Namespaced element selectors are written "TorbeTra|name" and match the element "TorbeTra:name".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit {
   public enum CssDisplayType {
      None, Inline, Block, ListItem, TableRow, TableCell, Index, ConceptTerm,
      MCDropDownHead, MCDropDownBody, MCExpandingHead, MCExpandingBody, MCPopupHead, MCPopupBody,
      TorbeTraButtonArea, TorbeTraButtonChecked, TorbeTraButtonFeedback, TorbeTraButtonReviewed
   }

   public enum CssRedactedTextConversion { None }

   public enum StylesheetType { StyleSheet }

   public enum CssSkipLocalStyle { None }

   public class CssExpression {
      readonly string mText;

      public CssExpression(string text) {
         mText = text;
      }

      public string ToNakedString() => mText;
   }

   public class CssGenericDeclarationItem {
      public CssGenericDeclarationItem(CssRulesetItem parent, string name, string value) {
         ParentRuleset = parent;
         Name = name;
         Value = value;
      }

      public string Name { get; }
      public string Value { get; internal set; }
      public CssExpression Expression => new CssExpression(Value);
      public CssRulesetItem ParentRuleset { get; }
   }

   /// <summary>One selector of a selector list: a compound or complex selector such as "p.note" or ".a .b".</summary>
   public class CssSimpleSelectorItem {
      string mText;

      public CssSimpleSelectorItem(string text) {
         mText = text.Trim();
      }

      public CssSimpleSelectorItem(string element, string className) {
         mText = (element ?? "") + (className != null ? "." + className.TrimStart('.') : "");
      }

      public void AddClass(string className) {
         mText += "." + className.TrimStart('.');
      }

      /// <summary>The CSS name of an XML element name: "TorbeTra:popup" gives "TorbeTra|popup".</summary>
      public static string ToXmlToCssLongName(string name) => name?.Replace(':', '|');

      public override string ToString() => mText;
   }

   /// <summary>A selector list such as "h1, p.note".</summary>
   public class CssSelectorItem {
      public CssSelectorItem(string selector) {
         Selectors = selector.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => new CssSimpleSelectorItem(s)).ToList();
      }

      public CssSelectorItem(string element, string className) {
         Selectors = new List<CssSimpleSelectorItem> { new CssSimpleSelectorItem(element, className) };
      }

      public List<CssSimpleSelectorItem> Selectors { get; }
      public CssSimpleSelectorItem PrimarySelector => Selectors[0];

      public override string ToString() => string.Join(", ", Selectors);
   }

   public class CssRulesetItem {
      readonly List<CssGenericDeclarationItem> mDeclarations = new List<CssGenericDeclarationItem>();

      public CssRulesetItem(CssSelectorItem selector) {
         PrimarySelector = selector;
      }

      public CssRulesetItem(string element, string className) : this(new CssSelectorItem(element, className)) {
      }

      /// <summary>The medium of the @media block that holds the rule, or null.</summary>
      public string Media { get; set; }
      public CssSelectorItem PrimarySelector { get; }
      public IEnumerable<object> Items => mDeclarations.ToList();
      public IEnumerable<CssGenericDeclarationItem> Declarations => mDeclarations;

      /// <summary>The ruleset of an element's inline style attribute.</summary>
      public static CssRulesetItem SafeCreate(XmlNode node) {
         var rule = new CssRulesetItem(new CssSelectorItem("*"));
         rule.AddDeclarations(node?.Attributes?["style"]?.Value ?? "");
         return rule;
      }

      /// <summary>Sets a property in an element's inline style attribute.</summary>
      public static void SetStyleProperty(XmlNode node, string property, string value) {
         var rule = SafeCreate(node);
         rule.Set(property, value);
         var attr = node.OwnerDocument.CreateAttribute("style");
         attr.Value = rule.DeclarationText();
         node.Attributes.SetNamedItem(attr);
      }

      internal void AddDeclarations(string text) {
         foreach (var part in CssStylesheet.SplitOutsideQuotes(text, ';')) {
            int colon = part.IndexOf(':');
            if (colon > 0)
               Set(part.Substring(0, colon).Trim().ToLowerInvariant(), part.Substring(colon + 1).Trim());
         }
      }

      public string LookupString(string property, bool important = false) => GetDeclarationValue(property);

      public string GetDeclarationValue(string property) => mDeclarations.LastOrDefault(d => d.Name == property)?.Value;

      public void Set(string property, string value, string priority = null) {
         var existing = mDeclarations.FirstOrDefault(d => d.Name == property);
         if (value == null)
            Remove(property);
         else if (existing != null)
            existing.Value = value;
         else
            mDeclarations.Add(new CssGenericDeclarationItem(this, property, value));
      }

      public void Remove(string property) {
         mDeclarations.RemoveAll(d => d.Name == property);
      }

      internal string DeclarationText() => string.Join("; ", mDeclarations.Select(d => d.Name + ": " + d.Value));

      public override string ToString() => PrimarySelector + " { " + DeclarationText() + " }";
   }

   public class CssStylesheet {
      readonly List<CssRulesetItem> mRules = new List<CssRulesetItem>();
      // Other at-rules (@font-face, @page, ...) and @import statements, kept as written.
      readonly List<string> mAtRules = new List<string>();

      public IEnumerable<object> Items => mRules.ToList();
      public IEnumerable<CssRulesetItem> Rules => mRules;
      public IUrl SourceUrl { get; private set; }

      public void Load(IUrl url, bool allowroot) {
         SourceUrl = url;
         if (url.DoesFileExist())
            LoadText(File.ReadAllText(url.ToFileSystemPath()));
      }

      /// <summary>Reads rulesets, and the rulesets inside @media blocks; other at-rules are skipped.</summary>
      public void LoadText(string css) {
         css = Regex.Replace(css, @"/\*.*?\*/", "", RegexOptions.Singleline);
         int pos = 0;
         Parse(css, ref pos, null);
      }

      // The position of c at or after start, outside quoted strings; -1 when there is none.
      static int Find(string css, char c, int start) {
         char quote = '\0';
         for (int i = start; i < css.Length; i++) {
            if (quote != '\0') {
               if (css[i] == quote)
                  quote = '\0';
            } else if (css[i] == '"' || css[i] == '\'')
               quote = css[i];
            else if (css[i] == c)
               return i;
         }
         return -1;
      }

      internal static IEnumerable<string> SplitOutsideQuotes(string text, char separator) {
         int start = 0;
         for (int end = Find(text, separator, 0); end >= 0; end = Find(text, separator, start)) {
            yield return text.Substring(start, end - start);
            start = end + 1;
         }
         yield return text.Substring(start);
      }

      void Parse(string css, ref int pos, string media) {
         while (pos < css.Length) {
            int open = Find(css, '{', pos);
            int close = Find(css, '}', pos);
            if (close >= 0 && (open < 0 || close < open)) {
               pos = close + 1;
               return;
            }
            if (open < 0)
               return;
            var prelude = css.Substring(pos, open - pos).Trim();
            int semi = prelude.LastIndexOf(';');
            if (semi >= 0) {
               mAtRules.AddRange(prelude.Substring(0, semi).Split(';').Select(a => a.Trim()).Where(a => a.StartsWith("@")).Select(a => a + ";"));
               prelude = prelude.Substring(semi + 1).Trim();
            }
            pos = open + 1;
            if (prelude.StartsWith("@media", StringComparison.OrdinalIgnoreCase)) {
               Parse(css, ref pos, prelude.Substring(6).Trim());
            } else {
               int end = Find(css, '}', pos);
               if (end < 0)
                  end = css.Length;
               if (prelude.StartsWith("@"))
                  mAtRules.Add(prelude + " {" + css.Substring(pos, end - pos) + "}");
               else if (prelude.Length > 0) {
                  var rule = new CssRulesetItem(new CssSelectorItem(prelude)) { Media = media };
                  rule.AddDeclarations(css.Substring(pos, end - pos));
                  mRules.Add(rule);
               }
               pos = end + 1;
            }
         }
      }

      public void Save(bool withBom) {
         var text = new StringBuilder();
         foreach (var atRule in mAtRules)
            text.AppendLine(atRule);
         foreach (var group in mRules.GroupBy(r => r.Media)) {
            if (group.Key != null)
               text.AppendLine("@media " + group.Key + " {");
            foreach (var rule in group)
               text.AppendLine(rule.ToString());
            if (group.Key != null)
               text.AppendLine("}");
         }
         FileSystem.Shared.CreateDirectory(SourceUrl.ToFolder());
         File.WriteAllText(SourceUrl.ToFileSystemPath(), text.ToString(), new UTF8Encoding(withBom));
      }

      public CssRulesetItem FindRule(CssSelectorItem selector, bool includeMedia) {
         var text = selector?.ToString();
         return mRules.LastOrDefault(r => r.PrimarySelector.ToString() == text && (includeMedia || r.Media == null));
      }

      public CssRulesetItem FindRule(CssRulesetItem rule) => FindRule(rule.PrimarySelector, rule.Media != null);

      public CssRulesetItem AddRule(CssSelectorItem selector) {
         var rule = new CssRulesetItem(selector);
         mRules.Add(rule);
         return rule;
      }

      public void Add(CssRulesetItem rule) {
         mRules.Add(rule);
      }
   }

   public static class CssReader {
      public static CssSelectorItem TryParseSelector(string selector) {
         return string.IsNullOrWhiteSpace(selector) ? null : new CssSelectorItem(selector);
      }

      public static CssRulesetItem TryParseRule(string rule) {
         var sheet = new CssStylesheet();
         sheet.LoadText(rule ?? "");
         return sheet.Rules.FirstOrDefault();
      }
   }

   public class CssToken {
      readonly string mText;

      public CssToken(string text) {
         mText = text;
      }

      public CssRedactedTextConversion ToRedactedTextConversion() {
         CssRedactedTextConversion result;
         return Enum.TryParse((mText ?? "").Replace("-", ""), true, out result) ? result : CssRedactedTextConversion.None;
      }
   }

   /// <summary>The url(...) references of a CSS text, which RenameLinks can rewrite.</summary>
   public class CssLinkManager : IDisposable {
      string mText;

      public static CssLinkManager Create(string content) => new CssLinkManager { mText = content ?? "" };

      public int RenameLinks(Func<string, IUrl> renamer) {
         int count = 0;
         mText = Regex.Replace(mText, @"url\(\s*(['""]?)([^'"")]*)\1\s*\)", m => {
            var renamed = renamer(m.Groups[2].Value);
            if (renamed == null)
               return m.Value;
            count++;
            return "url('" + renamed + "')";
         });
         return count;
      }

      public object TokenCollection => mText;

      public void Dispose() {
      }
   }

   public class CssStylesheetLink {
      public CssStylesheetLink(IUrl link, XmlNode node) {
         Link = link;
         XmlNode = node;
      }

      public IUrl Link { get; }
      public XmlNode XmlNode { get; }
   }

   /// <summary>The stylesheets that a document links with &lt;link rel="stylesheet" href="..."/&gt;, resolved against baseUrl.</summary>
   public class CssStylesheetLinkList : List<CssStylesheetLink> {
      public CssStylesheetLinkList(IUrl baseUrl, XmlDocument doc, StylesheetType type) {
         foreach (XmlElement link in doc.SelectNodes("//*[local-name()='link']")) {
            var href = link.GetAttribute("href");
            if (href.Length > 0 && link.GetAttribute("rel").IndexOf("stylesheet", StringComparison.OrdinalIgnoreCase) >= 0)
               Add(new CssStylesheetLink(new Url(baseUrl, href), link));
         }
      }
   }
}
