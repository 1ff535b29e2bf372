using System;
using System.Runtime.InteropServices;

namespace Bririvia.TM5
{
    /// <summary>
    /// user32.dll の関数宣言
    /// </summary>
    internal static class Win32Imports
    {
        /// <summary>
        /// 拡張ウィンドウスタイルのインデックス
        /// </summary>
        public const int GWL_EXSTYLE = -20;

        /// <summary>
        /// ウィンドウの属性を取得
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// ウィンドウの属性を設定
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
