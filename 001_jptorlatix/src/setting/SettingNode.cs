namespace jp.torlatix.setting
{
    /// <summary>
    /// 設定ファイルの Setting 要素ひとつに対応する、SettingNodeクラス
    /// </summary>
    public class SettingNode
    {
    }
}
