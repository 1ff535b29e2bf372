using System;

namespace Bririvia.TM5
{
    /// <summary>
    /// 接続結果イベントのパラメータ
    /// </summary>
    public class ReportConnectionResultEventArgs : EventArgs
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="connectionState">接続状態</param>
        public ReportConnectionResultEventArgs(ConnectionStates connectionState)
        {
            this.ConnectionState = connectionState;
        }

        /// <summary>
        /// 接続状態
        /// </summary>
        public ConnectionStates ConnectionState { get; }
    }
}
