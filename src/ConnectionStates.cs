namespace Bririvia.TM5
{
    /// <summary>
    /// 接続状態
    /// </summary>
    public enum ConnectionStates
    {
        /// <summary>
        /// 接続した
        /// </summary>
        Connected,

        /// <summary>
        /// 接続していない
        /// </summary>
        NotConnected,
    }
}
