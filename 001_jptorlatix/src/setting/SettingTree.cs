/*
 * Maps a settings XML document to objects: the root element is SettingTree, and each repeated
 * Setting child becomes one SettingNodeList entry. The load method builds the whole tree in a
 * single XmlSerializer pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace jp.torlatix.setting
{
    /// <summary>
    /// 設定ファイルに対応する根本要素、SettingTreeクラス
    /// </summary>
    [XmlRoot("SettingTree")]
    public class SettingTree
    {
        /// <summary>
        /// 設定の一覧を返す、SettingNodeListプロパティ
        /// </summary>
        [XmlElement("Setting")]
        public List<SettingNode> SettingNodeList
        {
            get;
            set;
        }

        #region Serialize/Deserialize

        /// <summary>
        /// 設定情報を読み込む、loadメソッド
        /// </summary>
        /// <param name="reader">設定情報を提供する入力ストリーム</param>
        /// <returns>与えられた入力ストリームから読み取った情報をもとに構築したインスタンス</returns>
        public static SettingTree load(TextReader reader)
        {
            // Deserialize throws InvalidOperationException when the text is not a valid
            // SettingTree document; the caller keeps ownership of the reader.
            XmlSerializer serializer = new XmlSerializer(typeof(SettingTree));
            return (SettingTree)serializer.Deserialize(reader);
        }

        #endregion
    }
}
