/*
 * Turns a product's source list XML into sources numbered by their position, filling in missing
 * names and visibility.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CyreTro.Os
{
    public interface ITopology2Source
    {
        uint Index { get; }
        string Name { get; }
        string SystemName { get; }
        string Type { get; }
        bool Visible { get; }
    }

    /// <summary>
    /// Reads a product's source list: &lt;SourceList&gt;&lt;Source&gt; with Name, SystemName, Type and
    /// Visible. A source without a name takes the product's.
    /// </summary>
    public class SourceXmlParser
    {
        public IEnumerable<ITopology2Source> ParseSourceXml(string aXml, string aProductName)
        {
            if (string.IsNullOrEmpty(aXml))
            {
                return Enumerable.Empty<ITopology2Source>();
            }
            // The root's name is not checked and only its direct Source children count; empty or
            // null text gives no sources, and text that is not XML makes XElement.Parse throw.
            return XElement.Parse(aXml).Elements("Source").Select((e, i) =>
            {
                var name = (string)e.Element("Name");
                // A missing or empty Name takes the product's name, a missing SystemName takes the
                // element's own Name text (null when that too is missing, not the product name), a
                // missing Type stays null and a missing Visible counts as true.
                return new Source2((uint)i, string.IsNullOrEmpty(name) ? aProductName : name, (string)e.Element("SystemName") ?? name,
                    (string)e.Element("Type"), (bool?)e.Element("Visible") ?? true);
            }).ToList();
        }

        private class Source2 : ITopology2Source
        {
            public Source2(uint aIndex, string aName, string aSystemName, string aType, bool aVisible)
            {
                Index = aIndex;
                Name = aName;
                SystemName = aSystemName;
                Type = aType;
                Visible = aVisible;
            }

            public uint Index { get; }
            public string Name { get; }
            public string SystemName { get; }
            public string Type { get; }
            public bool Visible { get; }
        }
    }
}
