using System.Windows;

namespace Bririvia.TM5
{
    /// <summary>
    /// 視線データ
    /// </summary>
    public class EyeData
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="gazePoint">視点 (画面座標、無効ならnull)</param>
        /// <param name="leftEyeFound">左目を検出したかどうか</param>
        /// <param name="rightEyeFound">右目を検出したかどうか</param>
        /// <param name="eyeFound">どちらかの目を検出したかどうか</param>
        public EyeData(Point? gazePoint, bool leftEyeFound, bool rightEyeFound, bool eyeFound)
        {
            this.GazePoint = gazePoint;
            this.LeftEyeFound = leftEyeFound;
            this.RightEyeFound = rightEyeFound;
            this.EyeFound = eyeFound;
        }

        /// <summary>
        /// 視点 (画面座標、無効ならnull)
        /// </summary>
        public Point? GazePoint { get; }

        /// <summary>
        /// 左目を検出したかどうか
        /// </summary>
        public bool LeftEyeFound { get; }

        /// <summary>
        /// 右目を検出したかどうか
        /// </summary>
        public bool RightEyeFound { get; }

        /// <summary>
        /// どちらかの目を検出したかどうか
        /// </summary>
        public bool EyeFound { get; }
    }
}
