using System.Windows;

namespace Bririvia.TM5
{
    /// <summary>
    /// 補助関数
    /// </summary>
    internal static class MiscHelper
    {
        /// <summary>
        /// プライマリ画面のサイズを取得
        /// </summary>
        /// <returns>画面のサイズ</returns>
        public static Size GetScreenSize()
        {
            return new Size(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }
    }
}
