using System;

namespace Bririvia.TM5
{
    /// <summary>
    /// 視線データイベントのパラメータ
    /// </summary>
    public class ReportEyeDataEventArgs : EventArgs
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="eyeData">視線データ</param>
        public ReportEyeDataEventArgs(EyeData eyeData)
        {
            this.EyeData = eyeData;
        }

        /// <summary>
        /// 視線データ
        /// </summary>
        public EyeData EyeData { get; }
    }
}
