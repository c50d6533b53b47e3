// Replacement for the host's style computation: the rules of a document's stylesheets that match an element,
// in cascade order (specificity, then source order, then the inline style attribute).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit {
   public class CssStylesheetsCache {
      readonly Dictionary<IUrl, CssStylesheet> mSheets = new Dictionary<IUrl, CssStylesheet>();

      public bool AllowComputedCache { get; set; } = true;
      public ExecContext ExecContext { get; set; }

      public CssStylesheet Get(IUrl url) {
         CssStylesheet sheet;
         if (!AllowComputedCache || !mSheets.TryGetValue(url, out sheet)) {
            sheet = new CssStylesheet();
            sheet.Load(url, false);
            mSheets[url] = sheet;
         }
         return sheet;
      }

      public void ClearComputed() {
         mSheets.Clear();
      }
   }

   public class CssComputedStylesheet {
      static readonly HashSet<string> smInherited = new HashSet<string>(("color font font-family font-size font-style font-weight line-height text-align text-indent " +
         "text-transform direction visibility white-space list-style list-style-type letter-spacing word-spacing").Split(' '));

      readonly List<CssStylesheet> mSheets;
      readonly int mUserSheets;
      readonly Dictionary<XmlNode, CssComputedStyle> mCache = new Dictionary<XmlNode, CssComputedStyle>();

      /// <summary>The sheets in cascade order, later ones winning; the first defaultSheets of them are the layout's defaults, the rest the user's.</summary>
      public CssComputedStylesheet(IEnumerable<CssStylesheet> sheets, string medium, int defaultSheets = 0) {
         mSheets = sheets.ToList();
         mUserSheets = defaultSheets;
         Medium = medium;
      }

      public string Medium { get; set; }

      IEnumerable<CssRulesetItem> RulesFor(string medium, int fromSheet = 0) {
         return mSheets.Skip(fromSheet).SelectMany(s => s.Rules).Where(r => r.Media == null || (medium != null && r.Media.IndexOf(medium, StringComparison.OrdinalIgnoreCase) >= 0));
      }

      // A rule serves a selector when its selector list names it.
      static bool Names(CssRulesetItem rule, string selector) => rule.PrimarySelector.ToString() == selector || rule.PrimarySelector.Selectors.Any(s => s.ToString() == selector);

      public CssRulesetItem FindUserRule(string medium, CssSelectorItem selector) {
         var text = selector.ToString();
         return RulesFor(medium, mUserSheets).LastOrDefault(r => Names(r, text));
      }

      public string LookupString(CssSelectorItem selector, string property) {
         var text = selector.ToString();
         return RulesFor(Medium, mUserSheets).Where(r => Names(r, text)).Select(r => r.GetDeclarationValue(property)).LastOrDefault(v => v != null);
      }

      public CssComputedStyle GetStyle(XmlNode node) {
         CssComputedStyle style;
         if (!mCache.TryGetValue(node, out style))
            mCache[node] = style = GetUncachedStyle(node, node, CssSkipLocalStyle.None);
         return style;
      }

      public CssInheritedStyle GetInheritedStyle(XmlNode node) => new CssInheritedStyle(GetStyle(node));

      public CssComputedStyle GetUncachedStyle(XmlNode node, XmlNode element, CssSkipLocalStyle skip) {
         var values = new Dictionary<string, string>();
         var e = element as XmlElement;
         if (e != null) {
            var matches = RulesFor(Medium).Select((rule, order) => new { rule, order, spec = CssSelectorMatcher.Specificity(e, rule.PrimarySelector) })
               .Where(m => m.spec >= 0).OrderBy(m => m.spec).ThenBy(m => m.order);
            foreach (var m in matches)
               foreach (var d in m.rule.Declarations)
                  values[d.Name] = Resolve(m.rule, d.Value);
            foreach (var d in CssRulesetItem.SafeCreate(e).Declarations)
               values[d.Name] = d.Value;
         }
         return new CssComputedStyle(this, node, values);
      }

      // url(...) values are made absolute against the stylesheet that declares them.
      string Resolve(CssRulesetItem rule, string value) {
         var sheet = mSheets.FirstOrDefault(s => s.Rules.Contains(rule));
         if (sheet?.SourceUrl == null || !value.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            return value;
         var target = StringHelpers.StripCssUrl(value);
         return Url.HasAppReferenceScheme(target) ? value : "url('" + new Url(sheet.SourceUrl, target) + "')";
      }

      internal string Inherit(XmlNode node, string property, bool always) {
         if (!always && !smInherited.Contains(property))
            return null;
         var parent = node.ParentNode as XmlElement;
         return parent == null ? null : GetStyle(parent).LookupFullyInheritedString(property);
      }

      public void Recompute() {
         mCache.Clear();
      }

      public void ReleaseStylesForDocument(XmlDocument doc) {
         foreach (var node in mCache.Keys.Where(n => n.OwnerDocument == doc).ToList())
            mCache.Remove(node);
      }
   }

   public class CssComputedStyle {
      readonly CssComputedStylesheet mSheet;
      readonly Dictionary<string, string> mValues;

      internal CssComputedStyle(CssComputedStylesheet sheet, XmlNode element, Dictionary<string, string> values) {
         mSheet = sheet;
         Element = element;
         mValues = values;
      }

      public CssComputedStyle(CssComputedStyle style, bool copy) : this(style.mSheet, style.Element, new Dictionary<string, string>(style.mValues)) {
      }

      /// <summary>The properties the element's rules and style attribute set.</summary>
      internal IEnumerable<KeyValuePair<string, string>> Declared => mValues;

      public XmlNode Element { get; }
      public XmlNode NewElement => Element;

      // A value that is one CSS string gives its text.
      static string Unquoted(string value) {
         return value != null && value.Length > 1 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0] && value.IndexOf(value[0], 1) == value.Length - 1 ? value.Substring(1, value.Length - 2) : value;
      }

      public string LookupString(string property, string defaultValue = null) {
         string value;
         return Unquoted(mValues.TryGetValue(property, out value) ? value : mSheet.Inherit(Element, property, false)) ?? defaultValue;
      }

      public string LookupFullyInheritedString(string property) {
         string value;
         return Unquoted(mValues.TryGetValue(property, out value) ? value : mSheet.Inherit(Element, property, true));
      }

      public bool LookupBool(string property, bool defaultValue) {
         var value = LookupString(property);
         return value == null ? defaultValue : value == "true" || value == "yes" || value == "1";
      }

      public IUrl LookupUrl(string property) {
         var value = LookupString(property);
         return value != null && value.StartsWith("url(", StringComparison.OrdinalIgnoreCase) ? new Url(StringHelpers.StripCssUrl(value)) : null;
      }

      public Value Width {
         get {
            var width = LookupString("width");
            return width == null || width == "auto" ? null : new Value(width);
         }
      }
   }

   public class CssInheritedStyle {
      public CssInheritedStyle(CssComputedStyle style) {
         Style = style;
      }

      public CssComputedStyle Style { get; }
   }

   /// <summary>Matches elements against selectors made of type, class, id and attribute parts, with descendant and child combinators.</summary>
   static class CssSelectorMatcher {
      static readonly Regex smPart = new Regex(@"^(?<el>\*|[\w-]+\|[\w-]+|[\w-]+)?(?<mods>(\.[\w-]+|#[\w-]+|\[[^\]]+\]|:[\w-]+(\([^)]*\))?)*)$");

      /// <summary>The highest specificity among the selectors of the list that match, or -1.</summary>
      public static int Specificity(XmlElement e, CssSelectorItem selector) {
         int best = -1;
         foreach (var s in selector.Selectors) {
            var parts = Regex.Replace(s.ToString(), @"\s*>\s*", " > ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (MatchesFrom(e, parts, parts.Length - 1))
               best = Math.Max(best, parts.Where(p => p != ">").Sum(p => Weight(p)));
         }
         return best;
      }

      static bool MatchesFrom(XmlElement e, string[] parts, int i) {
         if (!MatchesCompound(e, parts[i]))
            return false;
         if (i == 0)
            return true;
         if (parts[i - 1] == ">")
            return i >= 2 && e.ParentNode is XmlElement && MatchesFrom((XmlElement)e.ParentNode, parts, i - 2);
         for (var a = e.ParentNode as XmlElement; a != null; a = a.ParentNode as XmlElement)
            if (MatchesFrom(a, parts, i - 1))
               return true;
         return false;
      }

      static bool MatchesCompound(XmlElement e, string compound) {
         var m = smPart.Match(compound);
         if (!m.Success)
            return false;
         var el = m.Groups["el"].Value;
         if (el.Length > 0 && el != "*" && !string.Equals(el.Replace('|', ':'), e.Name, StringComparison.OrdinalIgnoreCase))
            return false;
         var classes = e.GetAttribute("class").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
         foreach (Match mod in Regex.Matches(m.Groups["mods"].Value, @"\.[\w-]+|#[\w-]+|\[[^\]]+\]|:[\w-]+(\([^)]*\))?")) {
            var v = mod.Value;
            if (v[0] == '.' && !classes.Contains(v.Substring(1)))
               return false;
            if (v[0] == '#' && e.GetAttribute("id") != v.Substring(1))
               return false;
            if (v[0] == ':' && !(v == ":first-child" && e.PreviousSibling == null))
               return false;
            if (v[0] == '[') {
               var a = v.Trim('[', ']').Split(new[] { '=' }, 2);
               var name = a[0].Trim().Replace('|', ':');
               if (!e.HasAttribute(name) || (a.Length == 2 && e.GetAttribute(name) != a[1].Trim().Trim('"', '\'')))
                  return false;
            }
         }
         return true;
      }

      static int Weight(string compound) {
         var m = smPart.Match(compound);
         if (!m.Success)
            return 0;
         int w = m.Groups["el"].Value.Length > 0 && m.Groups["el"].Value != "*" ? 1 : 0;
         foreach (Match mod in Regex.Matches(m.Groups["mods"].Value, @"\.[\w-]+|#[\w-]+|\[[^\]]+\]|:[\w-]+"))
            w += mod.Value[0] == '#' ? 100 : 10;
         return w;
      }
   }
}
