/*
 * Reads and writes whole objects as XML files with XmlSerializer, one file per object. loadXML
 * returns an untyped object that the caller casts, so it must be given the same type that saveXML
 * wrote. saveXML picks the serializer from the object's runtime type, so a null object fails at
 * GetType before the file is touched.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace jp.torlatix.ex
{
    /// <summary>
    /// XmlSerializer でファイルを読み書きする、EXMLSerializerクラス
    /// </summary>
    public static class EXMLSerializer
    {
        /// <summary>
        /// ファイルから指定した型のインスタンスを読み込む。
        /// </summary>
        /// <param name="file">読み込むファイル。</param>
        /// <param name="type">読み込むインスタンスの型。</param>
        /// <returns>読み込んだインスタンス。</returns>
        public static object loadXML(FileInfo file, Type type)
        {
            using (var stream = file.OpenRead())
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        /// <summary>
        /// インスタンスをファイルに書き込む。ファイルのフォルダがなければ作る。
        /// </summary>
        /// <param name="file">書き込むファイル。</param>
        /// <param name="obj">書き込むインスタンス。</param>
        public static void saveXML(FileInfo file, object obj)
        {
            // Creates every missing folder on the path; it does nothing when the folder already
            // exists.
            file.Directory.Create();
            // Create truncates an existing file, so an earlier save is fully replaced rather than
            // appended to.
            using (var stream = file.Create())
            {
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            }
        }
    }
}
