using System.Diagnostics;

namespace Bririvia.TM5
{
    /// <summary>
    /// ライブラリのトレース出力
    /// </summary>
    internal static class ApplicationTraceSource
    {
        /// <summary>
        /// トレースソース
        /// </summary>
        static TraceSource s_traceSource = new TraceSource("Bririvia.TM5", SourceLevels.All);

        /// <summary>
        /// イベントを出力
        /// </summary>
        /// <param name="eventType">イベントの種類</param>
        /// <param name="id">イベントID</param>
        /// <param name="message">メッセージ</param>
        public static void TraceEvent(TraceEventType eventType, int id, string message)
        {
            s_traceSource.TraceEvent(eventType, id, message);
        }
    }
}
