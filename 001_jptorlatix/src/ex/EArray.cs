namespace jp.torlatix.ex
{
    /// <summary>
    /// 配列の拡張メソッドを集めた、EArrayクラス
    /// </summary>
    public static class EArray
    {
        /// <summary>
        /// 同じ要素を持つ新しい配列を返す。
        /// </summary>
        /// <param name="array">元の配列。</param>
        /// <returns>複製した配列。</returns>
        public static byte[] copy(this byte[] array)
        {
            return (byte[])array.Clone();
        }
    }
}
