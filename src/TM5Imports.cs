using System;
using System.Runtime.InteropServices;

namespace Bririvia.TM5
{
    /// <summary>
    /// QuickLink2.dll の関数宣言
    /// </summary>
    internal static class TM5Imports
    {
        /// <summary>
        /// DLLファイル名
        /// </summary>
        const string DllName = "QuickLink2.dll";

        /// <summary>
        /// エラーコード
        /// </summary>
        public enum QLError
        {
            /// <summary>成功</summary>
            QL_ERROR_OK = 0,
            /// <summary>不正なデバイスID</summary>
            QL_ERROR_INVALID_DEVICE_ID = 1,
            /// <summary>不正な設定ID</summary>
            QL_ERROR_INVALID_SETTINGS_ID = 2,
            /// <summary>不正なキャリブレーションID</summary>
            QL_ERROR_INVALID_CALIBRATION_ID = 3,
            /// <summary>不正な目標ID</summary>
            QL_ERROR_INVALID_TARGET_ID = 4,
            /// <summary>不正なパスワード</summary>
            QL_ERROR_INVALID_PASSWORD = 5,
            /// <summary>不正なパス</summary>
            QL_ERROR_INVALID_PATH = 6,
            /// <summary>不正な時間</summary>
            QL_ERROR_INVALID_DURATION = 7,
            /// <summary>不正なポインタ</summary>
            QL_ERROR_INVALID_POINTER = 8,
            /// <summary>タイムアウト</summary>
            QL_ERROR_TIMEOUT_ELAPSED = 9,
            /// <summary>内部エラー</summary>
            QL_ERROR_INTERNAL_ERROR = 10,
            /// <summary>バッファ不足</summary>
            QL_ERROR_BUFFER_TOO_SMALL = 11,
            /// <summary>キャリブレーション未初期化</summary>
            QL_ERROR_CALIBRATION_NOT_INITIALIZED = 12,
            /// <summary>デバイス未開始</summary>
            QL_ERROR_DEVICE_NOT_STARTED = 13,
            /// <summary>未対応</summary>
            QL_ERROR_NOT_SUPPORTED = 14,
            /// <summary>見つからない</summary>
            QL_ERROR_NOT_FOUND = 15,
            /// <summary>許可されていないアプリケーションが実行中</summary>
            QL_ERROR_UNAUTHORIZED_APPLICATION_RUNNING = 16,
            /// <summary>不正なデバイスグループID</summary>
            QL_ERROR_INVALID_DEVICE_GROUP_ID = 17,
        }

        /// <summary>
        /// 設定値の型
        /// </summary>
        public enum QLSettingType
        {
            /// <summary>32ビット整数</summary>
            QL_SETTING_TYPE_INT32 = 3,
            /// <summary>浮動小数点数</summary>
            QL_SETTING_TYPE_FLOAT = 10,
            /// <summary>真偽値</summary>
            QL_SETTING_TYPE_BOOL = 12,
        }

        /// <summary>
        /// キャリブレーションの状態
        /// </summary>
        public enum QLCalibrationStatus
        {
            /// <summary>成功</summary>
            QL_CALIBRATION_STATUS_OK = 0,
            /// <summary>キャリブレーション中</summary>
            QL_CALIBRATION_STATUS_CALIBRATING = 1,
            /// <summary>左目のデータなし</summary>
            QL_CALIBRATION_STATUS_NO_LEFT_DATA = 2,
            /// <summary>右目のデータなし</summary>
            QL_CALIBRATION_STATUS_NO_RIGHT_DATA = 3,
            /// <summary>データなし</summary>
            QL_CALIBRATION_STATUS_NO_DATA = 4,
        }

        /// <summary>
        /// キャリブレーションの種類
        /// </summary>
        public enum QLCalibrationType
        {
            /// <summary>5点</summary>
            QL_CALIBRATION_TYPE_5 = 0,
            /// <summary>9点</summary>
            QL_CALIBRATION_TYPE_9 = 1,
            /// <summary>16点</summary>
            QL_CALIBRATION_TYPE_16 = 2,
            /// <summary>ユーザー主導9点</summary>
            QL_CALIBRATION_TYPE_USERDRIVEN_9 = 3,
        }

        /// <summary>
        /// 使用する目
        /// </summary>
        public enum QLDeviceEyesToUse
        {
            /// <summary>左目</summary>
            QL_DEVICE_EYES_TO_USE_LEFT = 0,
            /// <summary>右目</summary>
            QL_DEVICE_EYES_TO_USE_RIGHT = 1,
            /// <summary>両目</summary>
            QL_DEVICE_EYES_TO_USE_LEFT_OR_RIGHT = 2,
        }

        /// <summary>
        /// 目の種類
        /// </summary>
        public enum QLEyeType
        {
            /// <summary>左目</summary>
            QL_EYE_TYPE_LEFT = 0,
            /// <summary>右目</summary>
            QL_EYE_TYPE_RIGHT = 1,
        }

        /// <summary>
        /// 座標 (float)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct QLXYPairFloat
        {
            /// <summary>X座標</summary>
            public float x;
            /// <summary>Y座標</summary>
            public float y;
        }

        /// <summary>
        /// キャリブレーション目標
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct QLCalibrationTarget
        {
            /// <summary>目標ID</summary>
            public int targetId;
            /// <summary>X座標 (画面の%)</summary>
            public float x;
            /// <summary>Y座標 (画面の%)</summary>
            public float y;
        }

        /// <summary>
        /// キャリブレーションのスコア
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct QLCalibrationScore
        {
            /// <summary>目標からのXのずれ (%)</summary>
            public float x;
            /// <summary>目標からのYのずれ (%)</summary>
            public float y;
            /// <summary>ずれの大きさ</summary>
            public float score;
        }

        /// <summary>
        /// カメラ画像 (使用しない後続のフィールドは Size で確保)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 160)]
        public struct QLImageData
        {
            /// <summary>8ビットグレーの画素</summary>
            public IntPtr PixelData;
            /// <summary>幅</summary>
            public int Width;
            /// <summary>高さ</summary>
            public int Height;
            /// <summary>タイムスタンプ (ミリ秒)</summary>
            public double Timestamp;
        }

        /// <summary>
        /// 目のデータ (使用しない後続のフィールドは Size で確保)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 168)]
        public struct QLEyeData
        {
            /// <summary>検出したかどうか</summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool Found;
            /// <summary>キャリブレーション済みかどうか</summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool Calibrated;
            /// <summary>瞳孔の直径</summary>
            public float PupilDiameter;
            /// <summary>瞳孔の位置 (画像の画素)</summary>
            public QLXYPairFloat Pupil;
            /// <summary>反射点1の位置 (画像の画素)</summary>
            public QLXYPairFloat Glint0;
            /// <summary>反射点2の位置 (画像の画素)</summary>
            public QLXYPairFloat Glint1;
            /// <summary>視点 (画面の%)</summary>
            public QLXYPairFloat GazePoint;
        }

        /// <summary>
        /// 両目の重み付き視点 (使用しない後続のフィールドは Size で確保)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 152)]
        public struct QLWeightedGazePoint
        {
            /// <summary>有効かどうか</summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool Valid;
            /// <summary>X座標 (画面の%)</summary>
            public float x;
            /// <summary>Y座標 (画面の%)</summary>
            public float y;
        }

        /// <summary>
        /// フレームデータ (使用しない後続のフィールドは Size で確保)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 784)]
        public struct QLFrameData
        {
            /// <summary>カメラ画像</summary>
            public QLImageData ImageData;
            /// <summary>左目</summary>
            public QLEyeData LeftEye;
            /// <summary>右目</summary>
            public QLEyeData RightEye;
            /// <summary>重み付き視点</summary>
            public QLWeightedGazePoint WeightedGazePoint;
            /// <summary>フォーカス</summary>
            public float Focus;
            /// <summary>距離 (cm)</summary>
            public float Distance;
        }

        /// <summary>
        /// 全デバイスを停止
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_Stop_All();

        /// <summary>
        /// デバイスを列挙
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_Enumerate(ref int numDevices, [In, Out] int[] deviceBuffer);

        /// <summary>
        /// 前回の設定を読み込む
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_ImportLastSettings(int device);

        /// <summary>
        /// 設定に対応しているかどうか
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern QLError QLDevice_IsSettingSupported(int device, string settingName);

        /// <summary>
        /// 設定をデバイスに取り込む
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_ImportSettings(int device, int settings);

        /// <summary>
        /// パスワードを設定
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern QLError QLDevice_SetPassword(int device, string password);

        /// <summary>
        /// 前回のキャリブレーションを適用
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_ApplyLastCalibration(int device);

        /// <summary>
        /// デバイスを開始
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_Start(int device);

        /// <summary>
        /// フレームを取得
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_GetFrame(int device, int waitTime, ref QLFrameData frame);

        /// <summary>
        /// キャリブレーションを適用
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLDevice_ApplyCalibration(int device, int calibration);

        /// <summary>
        /// 設定をAPIに取り込む
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLAPI_ImportSettings(int settings);

        /// <summary>
        /// 設定を作成
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLSettings_Create(int source, ref int settings);

        /// <summary>
        /// 整数の設定値を設定
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern QLError QLSettings_SetValueInt32(int settings, string settingName, int value);

        /// <summary>
        /// 真偽値の設定値を設定
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern QLError QLSettings_SetValueBool(int settings, string settingName, [MarshalAs(UnmanagedType.U1)] bool value);

        /// <summary>
        /// キャリブレーションを作成
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_Create(int source, ref int calibration);

        /// <summary>
        /// キャリブレーションを読み込む
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern QLError QLCalibration_Load(string path, ref int calibration);

        /// <summary>
        /// キャリブレーションを保存
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern QLError QLCalibration_Save(string path, int calibration);

        /// <summary>
        /// キャリブレーションを初期化
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_Initialize(int device, int calibration, QLCalibrationType type);

        /// <summary>
        /// 目標を取得
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_GetTargets(int calibration, ref int numTargets, [In, Out] QLCalibrationTarget[] targets);

        /// <summary>
        /// 目標をキャリブレーション
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_Calibrate(int calibration, int target, int duration, [MarshalAs(UnmanagedType.U1)] bool block);

        /// <summary>
        /// 目標の状態を取得
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_GetStatus(int calibration, int target, ref QLCalibrationStatus status);

        /// <summary>
        /// 目標のスコアを取得
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_GetScoring(int calibration, int target, QLEyeType eye, ref QLCalibrationScore score);

        /// <summary>
        /// キャリブレーションを終了
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_Finalize(int calibration);

        /// <summary>
        /// キャリブレーションを取消
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_Cancel(int calibration);

        /// <summary>
        /// バイアスを加える
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_AddBias(int calibration, QLEyeType eye, float xOffset, float yOffset);

        /// <summary>
        /// 注視している目標を検出
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern QLError QLCalibration_DetectFocusedTarget(int calibration, int[] targets, int count, int duration, ref int focusedTarget);
    }
}
