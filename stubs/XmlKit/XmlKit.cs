// Replacements for the host's XML helpers. Names with the "TorbeTra:" prefix live in the TorbeTra namespace
// (XmlDocumentWrapper.TorbeTraURI); every other name is created in its parent's namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit {
   public class XmlNodeWrapper {
      const string Prefix = "TorbeTra:";
      readonly XmlNode mNode;

      public XmlNodeWrapper(XmlNode node) {
         mNode = node;
      }

      public XmlNamespaceManager NamespaceManager {
         get {
            var doc = mNode as XmlDocument ?? mNode.OwnerDocument;
            var manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraURI);
            return manager;
         }
      }

      static XmlDocument DocumentOf(XmlNode node) => node as XmlDocument ?? node.OwnerDocument;

      // A name without the TorbeTra prefix takes its parent's namespace, unless that is TorbeTra's.
      internal static XmlElement CreateElement(XmlDocument doc, string name, string parentNamespace) {
         if (name.StartsWith(Prefix))
            return doc.CreateElement(name, XmlDocumentWrapper.TorbeTraURI);
         return doc.CreateElement(name, parentNamespace == XmlDocumentWrapper.TorbeTraURI ? "" : parentNamespace ?? "");
      }

      // Parses outer XML in the context of the node's document, so the TorbeTra prefix is known.
      internal static List<XmlNode> Parse(XmlNode context, string xml) {
         var doc = DocumentOf(context);
         var fragment = doc.CreateDocumentFragment();
         var wrapper = string.Format("<x xmlns:TorbeTra=\"{0}\">{1}</x>", XmlDocumentWrapper.TorbeTraURI, xml);
         var temp = new XmlDocument();
         temp.LoadXml(wrapper);
         return temp.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => doc.ImportNode(n, true)).ToList();
      }

      public static XmlNode AddChild(XmlNode parent, string name, bool atStart = false, string text = null) {
         var child = CreateElement(DocumentOf(parent), name, parent.NamespaceURI);
         if (text != null)
            child.InnerText = text;
         return atStart ? parent.PrependChild(child) : parent.AppendChild(child);
      }

      public static void AddClass(XmlNode node, string className, bool unique, string unused) {
         var classes = (GetAttributeString(node, "class") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
         if (!unique || !classes.Contains(className))
            classes.Add(className);
         SetAttribute(node, "class", string.Join(" ", classes));
      }

      public static XmlNode AppendChild(XmlNode parent, XmlNode child) {
         if (child.OwnerDocument != DocumentOf(parent))
            child = DocumentOf(parent).ImportNode(child, true);
         return parent.AppendChild(child);
      }

      public static IEnumerable<XmlNode> AppendChildren(XmlNode parent, string innerXml) {
         var nodes = Parse(parent, innerXml);
         foreach (var n in nodes)
            parent.AppendChild(n);
         return nodes;
      }

      static XmlAttribute FindAttribute(XmlNode node, string name) {
         if (node?.Attributes == null)
            return null;
         var attr = node.Attributes[name];
         if (attr == null && name.StartsWith(Prefix))
            attr = node.Attributes[name.Substring(Prefix.Length), XmlDocumentWrapper.TorbeTraURI];
         return attr;
      }

      public static bool GetAttributeBool(XmlNode node, string name, bool defaultValue = false) {
         var s = GetAttributeString(node, name);
         bool result;
         return s != null && bool.TryParse(s.Trim(), out result) ? result : defaultValue;
      }

      public static int GetAttributeInt(XmlNode node, string name, int defaultValue) {
         return Value.GetIntValue(GetAttributeString(node, name), defaultValue);
      }

      public static string GetAttributeString(XmlNode node, string name, string defaultValue = null, bool unused3 = false, string unused4 = null, bool unused5 = false) {
         return FindAttribute(node, name)?.Value ?? defaultValue;
      }

      public static string GetTorbeTraAttributeString(XmlNode node, string name) => GetAttributeString(node, Prefix + name);

      public static void InsertAfter(XmlNode node, string outerXml) {
         var anchor = node;
         foreach (var n in Parse(node, outerXml))
            anchor = node.ParentNode.InsertAfter(n, anchor);
      }

      public static void InsertBefore(XmlNode node, string outerXml) {
         foreach (var n in Parse(node, outerXml))
            node.ParentNode.InsertBefore(n, node);
      }

      public static void InsertChildAt(XmlNode parent, int index, XmlNode child) {
         if (child.OwnerDocument != DocumentOf(parent))
            child = DocumentOf(parent).ImportNode(child, true);
         if (index >= parent.ChildNodes.Count)
            parent.AppendChild(child);
         else
            parent.InsertBefore(child, parent.ChildNodes[index]);
      }

      public static XmlNode LookupChild(XmlNode parent, string name) {
         return parent?.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.NodeType == XmlNodeType.Element && n.Name == name);
      }

      public static List<XmlNode> LookupChildren(XmlNode parent, string name) {
         return parent.ChildNodes.Cast<XmlNode>().Where(n => n.NodeType == XmlNodeType.Element && n.Name == name).ToList();
      }

      public static void RemoveAttribute(XmlNode node, string name) {
         var attr = FindAttribute(node, name);
         if (attr != null)
            node.Attributes.Remove(attr);
      }

      public static void RemoveNode(XmlNode node) {
         node.ParentNode?.RemoveChild(node);
      }

      public static void ReplaceAttributes(XmlNode node, XmlNode from) {
         node.Attributes.RemoveAll();
         foreach (XmlAttribute a in from.Attributes)
            node.Attributes.Append((XmlAttribute)DocumentOf(node).ImportNode(a, true));
      }

      public static void ReplaceChildWithClone(XmlNode node, string outerXml) => ReplaceWith(node, outerXml);

      public static XmlNode ReplaceName(XmlNode node, string newName) {
         var element = CreateElement(DocumentOf(node), newName, node.NamespaceURI);
         foreach (XmlAttribute a in node.Attributes)
            element.Attributes.Append((XmlAttribute)a.CloneNode(true));
         while (node.FirstChild != null)
            element.AppendChild(node.FirstChild);
         node.ParentNode.ReplaceChild(element, node);
         return element;
      }

      public static void ReplaceWith(XmlNode node, string outerXml) {
         InsertBefore(node, outerXml);
         RemoveNode(node);
      }

      public static void SetAttribute(XmlNode node, string name, string value) {
         var attr = FindAttribute(node, name);
         if (attr == null) {
            attr = name.StartsWith(Prefix) ? DocumentOf(node).CreateAttribute(name, XmlDocumentWrapper.TorbeTraURI) : DocumentOf(node).CreateAttribute(name);
            node.Attributes.Append(attr);
         }
         attr.Value = value ?? "";
      }

      public static void SetAttribute(XmlNode node, string name, bool value) => SetAttribute(node, name, value ? "true" : "false");
      public static void SetAttribute(XmlNode node, string name, int value) => SetAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
      public static void SetAttribute(XmlNode node, string name, IUrl value) => SetAttribute(node, name, value?.ToString());

      public static void SetAttributeString(XmlNode node, string name, string value, bool unused3 = false, string unused4 = null) => SetAttribute(node, name, value);

      public static void SetTorbeTraAttribute(XmlNode node, string name, int value) => SetAttribute(node, Prefix + name, value);
      public static void SetTorbeTraAttributeString(XmlNode node, string name, string value) => SetAttribute(node, Prefix + name, value);
   }

   public static class XmlNodeExtensions {
      public static string GetAttributeString(this XmlNode node, string name, string defaultValue = null, bool unused = false) => XmlNodeWrapper.GetAttributeString(node, name, defaultValue);
      public static int GetAttributeInt(this XmlNode node, string name, int defaultValue) => XmlNodeWrapper.GetAttributeInt(node, name, defaultValue);
      public static bool GetTorbeTraAttributeBool(this XmlNode node, string name, bool defaultValue) => XmlNodeWrapper.GetAttributeBool(node, "TorbeTra:" + name, defaultValue);
      public static void SetAttribute(this XmlNode node, string name, string value) => XmlNodeWrapper.SetAttribute(node, name, value);
      public static void SetAttribute(this XmlNode node, string name, bool value) => XmlNodeWrapper.SetAttribute(node, name, value);
      public static void SetAttribute(this XmlNode node, string name, int value) => XmlNodeWrapper.SetAttribute(node, name, value);
      public static void SetAttribute(this XmlNode node, string name, IUrl value) => XmlNodeWrapper.SetAttribute(node, name, value);
      public static void SetAttributeString(this XmlNode node, string name, string value, bool unused3 = false, string unused4 = null) => XmlNodeWrapper.SetAttribute(node, name, value);
      public static void SetTorbeTraAttribute(this XmlNode node, string name, bool value) => XmlNodeWrapper.SetAttribute(node, "TorbeTra:" + name, value);
      public static XmlNode LookupChild(this XmlNode node, string name) => XmlNodeWrapper.LookupChild(node, name);

      public static XmlNode LookupDecendant(this XmlNode node, string name) {
         return node.SelectSingleNode(".//*[name()='" + name + "']");
      }

      public static void RemoveNode(this XmlNode node) => XmlNodeWrapper.RemoveNode(node);

      /// <summary>Replaces the element by its children.</summary>
      public static void UnbindNode(this XmlNode node) {
         var parent = node.ParentNode;
         while (node.FirstChild != null)
            parent.InsertBefore(node.FirstChild, node);
         parent.RemoveChild(node);
      }

      public static void ReplaceWith(this XmlNode node, string outerXml) => XmlNodeWrapper.ReplaceWith(node, outerXml);
   }

   public static class XmlDocumentWrapper {
      public const string TorbeTraURI = "urn:teltatro:torbetra";

      public static XmlNode CreateElement(XmlDocument doc, string name) => XmlNodeWrapper.CreateElement(doc, name, doc.DocumentElement?.NamespaceURI);

      /// <summary>Loads the document; an XHTML file keeps its whitespace, which separates inline content.</summary>
      public static void Load(XmlDocument doc, IUrl url) {
         if (url.HasExtensionIn("htm;html;xhtml"))
            doc.PreserveWhitespace = true;
         doc.Load(url.ToFileSystemPath());
      }

      public static void Save(XmlDocument doc, IUrl url) {
         FileSystem.Shared.CreateDirectory(url.ToFolder());
         using (var writer = XmlWriter.Create(url.ToFileSystemPath(), new XmlWriterSettings { Indent = !doc.PreserveWhitespace, Encoding = new UTF8Encoding(false) }))
            doc.Save(writer);
      }

      /// <summary>Saves as XHTML: elements with no content are written with an end tag, so browsers read them right.</summary>
      public static void SaveAsXhtml(XmlDocument doc, IUrl url) {
         foreach (XmlElement e in doc.SelectNodes("//*[not(node())]"))
            if (!"br hr img meta link col input area base param".Split(' ').Contains(e.LocalName))
               e.IsEmpty = false;
         Save(doc, url);
      }
   }

   /// <summary>A document in which a name with the TorbeTra prefix and no namespace, as CreateElement("TorbeTra:footnote")
   /// makes, lands in the TorbeTra namespace (Mono would otherwise drop the prefix).</summary>
   public class TorbeTraXmlDocument : XmlDocument {
      public override XmlElement CreateElement(string prefix, string localName, string namespaceURI) {
         return base.CreateElement(prefix, localName, prefix == "TorbeTra" && string.IsNullOrEmpty(namespaceURI) ? XmlDocumentWrapper.TorbeTraURI : namespaceURI);
      }
   }

   public class XmlNodeCreator {
      public XmlNodeCreator(string name) {
         var doc = new XmlDocument();
         Node = XmlNodeWrapper.CreateElement(doc, name, "");
         doc.AppendChild(Node);
      }

      public XmlNode Node { get; }

      public void SetAttribute(string name, string value) => XmlNodeWrapper.SetAttribute(Node, name, value);
      public void SetAttribute(string name, bool value) => XmlNodeWrapper.SetAttribute(Node, name, value);
   }

   public class CustomXmlNodeList : List<XmlNode> {
   }

   public static class XmlObjectTagWrapper {
      public static bool IsVimeoUrl(this IUrl url) => url.ToString().IndexOf("vimeo.com", StringComparison.OrdinalIgnoreCase) >= 0;

      public static bool IsYouTubeUrl(this IUrl url) {
         var s = url.ToString();
         return s.IndexOf("youtube.com", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("youtu.be", StringComparison.OrdinalIgnoreCase) >= 0;
      }
   }

   public class XmlLanguageManager {
      public static XmlLanguageManager Shared { get; } = new XmlLanguageManager();

      /// <summary>The language's name in itself, as "Deutsch (Deutschland)" for "de-DE"; an unknown code is returned as it is.</summary>
      public string GetFullNativeName(string language) {
         try {
            return CultureInfo.GetCultureInfo(language).NativeName;
         } catch (CultureNotFoundException) {
            return language;
         }
      }
   }
}

namespace TELTATRO.XmlKit {
   /// <summary>The tracked changes of a document: the TorbeTra:change records in its head (id, author, date), which the
   /// changed content names through TorbeTra:changes attributes.</summary>
   public class ChangeTracker {
      readonly XmlDocument mDocument;

      public ChangeTracker(XmlDocument doc) {
         mDocument = doc;
      }

      IEnumerable<XmlElement> Records => mDocument.SelectNodes("//*[name()='TorbeTra:change']").Cast<XmlElement>();

      /// <summary>Copies the other document's change records that this one lacks into this one's head.</summary>
      public void Merge(ChangeTracker other, object unused) {
         var ids = new HashSet<string>(Records.Select(r => r.GetAttribute("id")));
         var head = mDocument.DocumentElement.LookupChild("head") ?? XmlNodeWrapper.AddChild(mDocument.DocumentElement, "head", true);
         foreach (var record in other.Records.Where(r => ids.Add(r.GetAttribute("id"))))
            head.AppendChild(mDocument.ImportNode(record, true));
      }
   }
}
