/*
 * Declares four routed commands for starting, finishing, committing and rolling back a settings
 * edit, each registered with SettingWindow as its owner type. As static readonly fields, each
 * command is one shared instance referenced from XAML and code, while CommandBindings on elements
 * decide what runs and when it can execute.
 */
using System.Windows;
using System.Windows.Interop;
using System.Xml.Serialization;
using System.Windows.Input;
using System.Windows.Controls;
using jp.torlatix.setting;

namespace jp.torlatix.ui
{
    /// <summary>
    /// 設定用のコマンドを集めたクラス。
    /// </summary>
    /// <remarks>
    /// <h3>追加分のコマンド。</h3>
    /// <dl>
    /// <dt>StartSettingCommand</dt><dd>設定変更が開始できる場合に使えるコマンド。設定を変更できるモードにする。</dd>
    /// <dt>FinishSettingCommand</dt><dd>設定変更が行われた場合に使えるコマンド。設定変更を終了する。</dd>
    /// <dt>CommitSettingCommand</dt><dd>設定変更が行われた場合に使えるコマンド。設定変更を確定させる。</dd>
    /// <dt>RollbackSettingCommand</dt><dd>設定変更が行われた場合に使えるコマンド。設定変更を行う前の値に戻す。</dd>
    /// </dl>
    /// </remarks>
    public class SettingCommands
    {
        /// <summary>
        /// The first argument becomes the command's Name and the second its OwnerType; no input
        /// gestures are attached here.
        /// </summary>
        public static readonly RoutedCommand StartSettingCommand = new RoutedCommand("StartSettingCommand", typeof(SettingWindow));
        public static readonly RoutedCommand FinishSettingCommand = new RoutedCommand("FinishSettingCommand", typeof(SettingWindow));
        public static readonly RoutedCommand CommitSettingCommand = new RoutedCommand("CommitSettingCommand", typeof(SettingWindow));
        public static readonly RoutedCommand RollbackSettingCommand = new RoutedCommand("RollbackSettingCommand", typeof(SettingWindow));
    }
}
