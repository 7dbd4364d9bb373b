/*
 * Exercises the XML and byte-key helpers: EDictionary round trips and its ReadXml merge rules,
 * BytesKeyDictionary lookups by array content, BytesComparer's null handling, and EXMLSerializer
 * writing to a folder that does not yet exist.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using jp.torlatix.ex;
using Xunit;

namespace jp.torlatix.tests
{
    public class ExTests
    {
        [Fact]
        public void EDictionaryRoundTripsThroughXmlSerializer()
        {
            var dictionary = new EDictionary<string, int> { { "a", 1 }, { "b", 2 } };
            var serializer = new XmlSerializer(typeof(EDictionary<string, int>));
            var writer = new StringWriter();
            serializer.Serialize(writer, dictionary);

            var read = (EDictionary<string, int>)serializer.Deserialize(new StringReader(writer.ToString()));

            // Passes only when the deserialized dictionary holds the same keys with the same
            // values.
            Assert.Equal(dictionary, read);
        }

        static XmlReader reader(string xml)
        {
            var reader = XmlReader.Create(new StringReader(xml));
            // Moves the reader onto the root element, where ReadXml is expected to start.
            reader.MoveToContent();
            return reader;
        }

        [Fact]
        public void EDictionaryReadXmlKeepsEntriesOnEmptyRootAndLastValueOfRepeatedKey()
        {
            var dictionary = new EDictionary<string, int> { { "a", 1 } };
            // An empty root adds nothing and removes nothing, so ReadXml keeps the entries already
            // present.
            dictionary.ReadXml(reader("<root/>"));
            Assert.Equal(1, dictionary["a"]);

            // The second b entry replaces the first without throwing, giving two entries: a and b
            // with value 3.
            dictionary.ReadXml(reader("<root><Entry><string>b</string><int>2</int></Entry><Entry><string>b</string><int>3</int></Entry></root>"));
            Assert.Equal(2, dictionary.Count);
            Assert.Equal(3, dictionary["b"]);
        }

        [Fact]
        public void BytesKeyDictionaryFindsEntryBySeparateArrayWithSameBytes()
        {
            var dictionary = new BytesKeyDictionary<string> { { new byte[] { 1, 2 }, "x" } };

            // A separate array with the same bytes finds the entry, so keys are compared by
            // content, not by reference.
            Assert.Equal("x", dictionary[new byte[] { 1, 2 }]);
            Assert.False(dictionary.ContainsKey(new byte[] { 1, 3 }));
        }

        [Fact]
        public void BytesComparerNullRules()
        {
            var comparer = new BytesComparer();

            Assert.True(comparer.Equals(null, null));
            // Null is equal only to null; an empty array is not treated as null.
            Assert.False(comparer.Equals(null, new byte[0]));
            Assert.False(comparer.Equals(new byte[0], null));
            Assert.Throws<ArgumentNullException>(() => comparer.GetHashCode(null));
        }

        [Fact]
        public void SaveXMLCreatesMissingFolderAndLoadXMLGivesValuesBack()
        {
            // A fresh GUID folder holding a Setting subfolder, neither of which exists yet, so
            // saveXML has to create both levels.
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Setting", "WindowSetting.xml"));
            var dictionary = new EDictionary<string, int> { { "Width", 640 } };
            try
            {
                EXMLSerializer.saveXML(file, dictionary);

                Assert.Equal(dictionary, EXMLSerializer.loadXML(file, typeof(EDictionary<string, int>)));
            }
            finally
            {
                // Deletes the GUID folder and everything in it, whether or not the assertions
                // passed.
                file.Directory.Parent.Delete(true);
            }
        }
    }
}
