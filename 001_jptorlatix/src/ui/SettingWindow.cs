namespace jp.torlatix.ui
{
    /// <summary>
    /// 設定用のウィンドウ。SettingCommands のコマンドの所有者。
    /// </summary>
    public class SettingWindow : EWindow
    {
    }
}
