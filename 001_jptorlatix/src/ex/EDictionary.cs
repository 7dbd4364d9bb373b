/*
 * Provides dictionary types that can round-trip through XML, or that match byte-array keys by
 * content. EDictionary writes each pair as an Entry element holding the key and then the value,
 * each in its type's XmlSerializer format. ReadXml expects exactly that order back, so the two
 * methods must change together. BytesKeyDictionary hands a BytesComparer to the base Dictionary,
 * so two distinct arrays with the same bytes find the same slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace jp.torlatix.ex
{
    [XmlRoot]
    public class EDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public EDictionary()
        {
        }

        public EDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        #region IXmlSerializable メンバ

        public XmlSchema GetSchema()
        {
            // No schema is supplied; XmlSerializer relies only on ReadXml and WriteXml for this
            // type.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // An empty wrapper such as <Items/> holds no entries; consuming it leaves the reader
            // past the element, where the calling serializer expects it.
            if (reader.IsEmptyElement)
            {
                reader.ReadStartElement();
                return;
            }

            reader.ReadStartElement();

            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Reading stops at the first element that is not an Entry, after which ReadEndElement
            // expects the wrapper's closing tag.
            while (reader.IsStartElement("Entry"))
            {
                if (reader.IsEmptyElement)
                {
                    var key = (TKey)keySerializer.Deserialize(reader);
                    var value = (TValue)valueSerializer.Deserialize(reader);
                    this[key] = value;
                    reader.ReadStartElement("Entry");
                }
                else
                {
                    reader.ReadStartElement("Entry");

                    var key = (TKey)keySerializer.Deserialize(reader);
                    var value = (TValue)valueSerializer.Deserialize(reader);
                    // Indexer assignment means a repeated key in the XML overwrites the earlier
                    // value instead of throwing.
                    this[key] = value;

                    // Consumes the closing Entry tag so that the loop test sees the next sibling.
                    reader.ReadEndElement();
                }
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Key is serialized before value inside each Entry, the order ReadXml reads them back
            // in.
            foreach (var key in this.Keys)
            {
                writer.WriteStartElement("Entry");

                keySerializer.Serialize(writer, key);
                valueSerializer.Serialize(writer, this[key]);

                writer.WriteEndElement();
            }
        }

        #endregion
    }

    /// <summary>
    /// KeyにSerializeできる2元データを代入できるDictionaryクラス。
    /// </summary>
    /// <typeparam name="TValue">値の型</typeparam>
    public class BytesKeyDictionary<TValue> : Dictionary<byte[], TValue>
    {
        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public BytesKeyDictionary()
            : base(new BytesComparer())
        {
        }

        /// <summary>
        /// コンストラクタ。指定したコレクションから初期化される。
        /// </summary>
        /// <param name="dictionary">初期化に使用されるコレクション。</param>
        public BytesKeyDictionary(IDictionary<byte[], TValue> dictionary)
            : base(dictionary, new BytesComparer())
        {
        }
    }

    /// <summary>
    /// Keyに2元データを受けるEqualityComparerクラス。
    /// </summary>
    public class BytesComparer : IEqualityComparer<byte[]>
    {
        /// <summary>
        /// 2つの配列が等しいか調べる。
        /// </summary>
        /// <param name="left">左辺。</param>
        /// <param name="right">右辺。</param>
        /// <returns>2つの配列が等しければtrue。</returns>
        public bool Equals(byte[] left, byte[] right)
        {
            // Two nulls count as equal, and a null never equals an array; only two non-null arrays
            // are compared byte by byte.
            if (left == null || right == null)
            {
                return left == right;
            }
            return left.SequenceEqual(right);
        }

        /// <summary>
        /// ハッシュ値独自計算関数。
        /// </summary>
        /// <param name="key">対象とする配列。</param>
        /// <returns>ハッシュ値。</returns>
        public int GetHashCode(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // Polynomial hash over the bytes: {1, 2} gives 31*1 + 2 = 33, and an empty array gives
            // 0. Equal contents always give equal hashes, as Equals requires; int overflow wraps
            // unless checked arithmetic is enabled.
            int sum = 0;
            foreach (byte cur in key)
                sum = 31 * sum + cur;
            return sum;
        }
    }

}
