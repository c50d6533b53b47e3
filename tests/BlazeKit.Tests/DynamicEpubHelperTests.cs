/*
 * Checks SimpleList, which turns a packed list string into the markup of a help-control list for a
 * dynamic EPUB target, without compiling the project. Entries are separated by || and each holds a
 * title and a link separated by |, so A|a.xhtml||B|b.xhtml gives two items. Every ul, li and a
 * gets a generic MCHelpControlList class plus one built from the kind passed in, here KeywordLink.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BlazeKit.Tests {
   public class DynamicEpubHelperTests {
      [Fact]
      public void SimpleListBuildsOneLinkItemPerEntry() {
         using (var project = new SampleProject()) {
            project.Target("Book", "Type=\"Epub\" DynamicContent=\"true\"");
            var iterator = project.Compiler("Book").SimpleList("A|a.xhtml||B|b.xhtml", "KeywordLink");

            Assert.True(iterator.MoveNext());
            var list = XElement.Parse(iterator.Current.OuterXml);
            Assert.Equal("ul", list.Name.LocalName);
            Assert.Equal("MCHelpControlList MCKeywordLinkControlList", (string)list.Attribute("class"));
            var items = list.Elements("li").ToList();
            Assert.Equal(2, items.Count);
            Assert.All(items, li => Assert.Equal("MCHelpControlListItem MCKeywordLinkControlListItem", (string)li.Attribute("class")));
            var links = items.Select(li => li.Element("a")).ToList();
            Assert.Equal(new[] { "A", "B" }, links.Select(a => a.Value));
            Assert.Equal(new[] { "a.xhtml", "b.xhtml" }, links.Select(a => (string)a.Attribute("href")));
            Assert.All(links, a => Assert.Equal("MCHelpControlListItemLink MCKeywordLinkControlListItemLink", (string)a.Attribute("class")));
         }
      }
   }
}
