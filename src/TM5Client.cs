/*
 * Wraps a native eye-tracker API, reached through the statically imported TM5Imports functions, in
 * a client that connects to the first enumerated device, applies a few settings overrides and a
 * stored calibration, and then streams gaze samples. Initialize must run before Connect, because
 * it sets the calibration file path and the initialized flag that Connect checks; Activate then
 * starts a background thread that polls frames from the device ID captured at that moment. The
 * thread shares byte flags and screen-size doubles with the UI thread through volatile reads and
 * writes, and turns valid gaze points into screen coordinates raised through ReportEyeData. While
 * a calibration window is open, frames go to that window through the dispatcher instead, and
 * closing the window clears the flags and refreshes the screen size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Bririvia.TM5
{
    using static TM5Imports;

    /// <summary>
    /// TM5クライアントクラス
    /// </summary>
    public sealed class TM5Client
    {
        /// <summary>
        /// 初期化済みかどうか
        /// </summary>
        bool m_initialized;

        /// <summary>
        /// 接続しているデバイスのID
        /// </summary>
        int m_deviceID;

        /// <summary>
        /// デバイスの設定データのID
        /// </summary>
        int m_settingID;

        /// <summary>
        /// キャリブレーションデータのID
        /// </summary>
        int? m_calibrationID;

        /// <summary>
        /// 設定データファイルのパス
        /// </summary>
        string? m_settingFilePath;

        /// <summary>
        /// キャリブレイションデータファイルのパス
        /// </summary>
        string? m_calibrationDataFilePath;

        /// <summary>
        /// フレーム取得スレッド
        /// </summary>
        Thread? m_getGazeFrameThread;

        /// <summary>
        /// フレーム取得スレッド停止要求
        /// </summary>
        byte m_stopGetGazeFrameThread;

        /// <summary>
        /// キャリブレーションウィンドウ
        /// </summary>
        TM5CalibrationWindow? m_calibrationWindow;

        /// <summary>
        /// キャリブレーションウィンドウの表示要求
        /// </summary>
        byte m_positionChecking;

        /// <summary>
        /// キャリブレーション中
        /// </summary>
        byte m_calibrating;

        /// <summary>
        /// 画面の幅
        /// </summary>
        double m_screenWidth;

        /// <summary>
        /// 画面の高さ
        /// </summary>
        double m_screenHeight;

        /// <summary>
        /// ウィンドウのディスパッチャ
        /// </summary>
        Dispatcher m_dispatcher;

        /// <summary>
        /// 設定値ディクショナリ
        /// </summary>
        Dictionary<string, QLSettingType> m_supportedSettingTypesDictionary;

        /// <summary>
        /// 設定値
        /// </summary>
        Tuple<string, QLSettingType>[] m_settingValues = new[]
        {
                new  Tuple<string,QLSettingType>("DeviceBandwidthMode", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceBandwidthPercentFull", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceBandwidthPercentTracking", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceBinning", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceCalibrateEnabled", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("DeviceDistance", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceExposure", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceFlipX", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("DeviceFlipY", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("DeviceGainMode", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceGainValue", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceGazePointFilterMode", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceGazePointFilterValue", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceImageProcessingEnabled", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("DeviceImageProcessingEyesToUse", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceImageProcessingEyeRadiusLeft", QLSettingType.QL_SETTING_TYPE_FLOAT),
                new  Tuple<string,QLSettingType>("DeviceImageProcessingEyeRadiusRight", QLSettingType.QL_SETTING_TYPE_FLOAT),
                new  Tuple<string,QLSettingType>("DeviceInterpolateEnabled", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("DeviceIRLightMode", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceLensFocalLength", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceRoiMoveThresholdPercentX", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceRoiMoveThresholdPercentY", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceRoiSizePercentX", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceRoiSizePercentY", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceDownsampleScaleFactor", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceEyePositionDataSource", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DeviceDistanceFilterValue", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DefaultDeviceLensFocalLength", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DefaultDeviceDistance", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("DefaultValid", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("SystemCalibrationMarginLeft", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("SystemCalibrationMarginRight", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("SystemCalibrationMarginTop", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("SystemCalibrationMarginBottom", QLSettingType.QL_SETTING_TYPE_INT32),
                new  Tuple<string,QLSettingType>("EyeWakeCommandEnable", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("EyeWakeCommandSleep", QLSettingType.QL_SETTING_TYPE_BOOL),
                new  Tuple<string,QLSettingType>("EyeWakeMode", QLSettingType.QL_SETTING_TYPE_INT32)
        };


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public TM5Client()
        {
            // As shown, CheckInstalled returns true, so this is true after construction; Connect
            // evaluates it again on each attempt.
            this.IsInstalled = CheckInstalled();

            // Captures the dispatcher of the constructing thread; the frame thread later posts the
            // screen-size read and calibration-window updates to it, so that work runs on the
            // thread that created this client.
            m_dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// 初期化
        /// Connectメソッドの前に呼び出す必要がある
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Stops any devices that are already running before the file paths are prepared,
                // so a later Connect starts from a stopped device.
                QLDevice_Stop_All();

                string folderPath = TM5Settings.GetFolderPath();
                // CreateDirectory also creates any missing parent folders, so a nested settings
                // path is handled in one call.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // Both paths sit in the same folder; the calibration path is read by
                // LoadAndApplyCalibrationData and written by SaveCalibrationData.
                m_settingFilePath = Path.Combine(folderPath, "QL2Settings.txt");
                m_calibrationDataFilePath = Path.Combine(folderPath, "bririvia.cal");

                // Set only after every step above has succeeded; if any of them throws, the flag
                // stays false and Connect reports NotConnected without touching the device.
                m_initialized = true;
            }
            catch (Exception ex)
            {
                // Failures are only traced as warnings, so the caller gets no exception and must
                // rely on Connect's reported result.
                ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
            }
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~TM5Client()
        {
            // The finalizer path also runs Disconnect, which joins the frame thread and stops all
            // devices.
            this.Dispose(false);
        }

        /// <summary>
        /// Disposes any resources and handles.
        /// </summary>
        public void Dispose()
        {
            // Suppressing first keeps the finalizer from running Disconnect a second time after
            // this explicit dispose.
            GC.SuppressFinalize(this); // as we are disposing
            this.Dispose(true);
        }
        /// <summary>
        /// 破棄
        /// </summary>
        /// <param name="disposing">マネージリソースも解放する場合はtrue</param>
        void Dispose(bool disposing)
        {
            // Both the explicit and the finalizer path perform the same teardown here, whatever
            // the value of disposing.
            this.Disconnect();
        }

        /// <summary>
        /// TM5の名前
        /// </summary>
        public string Name { get { return "TM5"; } }

        /// <summary>
        /// TM5がインストールされているかどうか
        /// </summary>
        public bool IsInstalled { get; private set; }

        /// <summary>
        /// TM5がインストールされているかをチェック
        /// </summary>
        /// <returns>インストールされているならtrue</returns>
        public static bool CheckInstalled()
        {
            return true;
        }

        /// <summary>
        /// TM5のデバイスに接続
        /// </summary>
        public void Connect()
        {
            try
            {
                this.IsInstalled = CheckInstalled();

                // Failure is reported through the ReportConnectionResult event rather than thrown;
                // Connect itself returns nothing.
                if (!this.IsInstalled || !m_initialized)
                {
                    this.OnReportConnectionResult(ConnectionStates.NotConnected);
                    return;
                }

                // The capacity of 100 is passed by ref; after the call the code reads it back as
                // the number of devices found.
                int deviceArrayCount = 100;
                var deviceArray = new int[deviceArrayCount];
                var error = QLDevice_Enumerate(ref deviceArrayCount, deviceArray);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLDevice_Enumerate[" + error.ToString() + "]");
                    this.OnReportConnectionResult(ConnectionStates.NotConnected);
                    return;
                }
                // Zero devices found is reported as NotConnected, the same as an enumeration
                // error.
                if (deviceArrayCount <= 0)
                {
                    this.OnReportConnectionResult(ConnectionStates.NotConnected);
                    return;
                }
                // Only the first enumerated device is used; any other devices are left alone.
                m_deviceID = deviceArray[0];

                // Loads the device's previously saved settings before the overrides below are
                // applied on top; its result is not checked.
                QLDevice_ImportLastSettings(m_deviceID);

                int settingID = 0;
                // Creates a new settings container for the overrides; its ID is kept so the
                // calibration window can be given the same settings.
                QLSettings_Create(0, ref settingID);
                m_settingID = settingID;

                // Each override is written only when the device reports the setting as supported,
                // so unsupported keys are skipped without any trace.
                if (QLDevice_IsSettingSupported(m_deviceID, "DeviceDownsampleScaleFactor") == QLError.QL_ERROR_OK)
                {
                    QLSettings_SetValueInt32(settingID, "DeviceDownsampleScaleFactor", 3);
                }

                if (QLDevice_IsSettingSupported(m_deviceID, "DeviceCalibrateEnabled") == QLError.QL_ERROR_OK)
                {
                    QLSettings_SetValueBool(settingID, "DeviceCalibrateEnabled", true);
                }

                if (QLDevice_IsSettingSupported(m_deviceID, "DeviceGazePointFilterMode") == QLError.QL_ERROR_OK)
                {
                    QLSettings_SetValueInt32(settingID, "DeviceGazePointFilterMode", 0);
                }

                if (QLDevice_IsSettingSupported(m_deviceID, "DeviceImageProcessingEyesToUse") == QLError.QL_ERROR_OK)
                {
                    // The eye selection comes from the application settings and is passed to the
                    // device as its integer value.
                    QLSettings_SetValueInt32(settingID, "DeviceImageProcessingEyesToUse", (int) TM5Settings.Current.TM5UseEye);
                }

                // Failures of both settings imports are only traced; the connection goes on with
                // whatever settings the device already has.
                error = QLDevice_ImportSettings(m_deviceID, settingID);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLDevice_ImportSettings[" + error.ToString() + "]");
                }

                // The same settings container is imported at the API level as well as on the
                // device.
                error = QLAPI_ImportSettings(settingID);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLAPI_ImportSettings[" + error.ToString() + "]");
                }

                // Unlike the settings imports, a failure here aborts the connection with
                // NotConnected.
                error = QLDevice_SetPassword(m_deviceID, string.Empty);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLDevice_SetPassword[" + error.ToString() + "]");
                    this.OnReportConnectionResult(ConnectionStates.NotConnected);
                    return;
                }

                // Tries the calibration file first; when the file is absent, or loading or
                // applying it fails, falls back to the device's last calibration. The fallback's
                // result is overwritten by the Start call below without being checked.
                if (LoadAndApplyCalibrationData() != QLError.QL_ERROR_OK)
                {
                    error = QLDevice_ApplyLastCalibration(m_deviceID);
                }

                // Among the steps after the password, only a failed Start aborts the connection.
                error = QLDevice_Start(m_deviceID);
                if (error!=QLError.QL_ERROR_OK)
                {
                    this.OnReportConnectionResult(ConnectionStates.NotConnected);
                    return;
                }

                // Connect does not start the frame thread; Activate must be called separately
                // before any eye data is raised.
                this.OnReportConnectionResult(ConnectionStates.Connected);
            }
            catch (Exception ex)
            {
                // Any exception is logged at error level and still reported as NotConnected, so
                // listeners always receive a result.
                ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, ex.ToString());

                this.OnReportConnectionResult(ConnectionStates.NotConnected);
            }
        }

        /// <summary>
        /// TM5のデバイスから切断
        /// </summary>
        public void Disconnect()
        {
            // Joins the frame thread before stopping the devices, so the thread has exited before
            // its device is stopped.
            this.Deactivate();

            QLDevice_Stop_All();

            // Resetting the ID to 0 makes CheckDeviceConnected return false until the next
            // successful Connect.
            m_deviceID = 0;
        }

        /// <summary>
        /// TM5のデバイスが接続しているかどうか
        /// </summary>
        /// <returns>接続しているならTrue</returns>
        public bool CheckDeviceConnected()
        {
            var connecting = false;
            try
            {
                // A device ID of 0 is treated as "not connected", so no enumeration is done before
                // Connect has picked a device.
                if (m_deviceID != 0)
                {
                    int deviceArrayCount = 100;
                    var deviceArray = new int[deviceArrayCount];
                    // Same enumeration as in Connect, with the same capacity of 100; an error or
                    // an empty result counts as disconnected.
                    var error = QLDevice_Enumerate(ref deviceArrayCount, deviceArray);
                    if (error != QLError.QL_ERROR_OK)
                    {
                        ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                            "QLDevice_Enumerate[" + error.ToString() + "]");
                        return connecting;
                    }
                    if (deviceArrayCount <= 0)
                    {
                        return connecting;
                    }

                    // Searches all 100 slots rather than only the first deviceArrayCount entries;
                    // slots start at zero from allocation, and m_deviceID is nonzero at this
                    // point.
                    connecting = deviceArray.Contains(m_deviceID);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are traced and the method returns false instead of throwing.
                ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, ex.ToString());
            }

            return connecting;
        }

        /// <summary>
        /// アクティブ化
        /// </summary>
        public void Activate()
        {
            // Only one frame thread runs at a time; calling Activate while it is running does
            // nothing.
            if (m_getGazeFrameThread == null)
            {
                // Clears the stop flag first, because a previous Deactivate left it set to 1 and
                // the new thread would otherwise exit at once.
                Thread.VolatileWrite(ref m_stopGetGazeFrameThread, 0);
                m_getGazeFrameThread = new Thread(this.GetGazeFrameThreadProc);
                // The device ID is passed as the start argument, so the thread keeps polling the
                // ID captured now even if m_deviceID changes later.
                m_getGazeFrameThread.Start(m_deviceID);
            }
        }

        /// <summary>
        /// 非アクティブ化
        /// </summary>
        public void Deactivate()
        {
            if (m_getGazeFrameThread != null)
            {
                // Requests stop and blocks until the thread sees the flag; every wait inside the
                // thread is bounded, either by the GetFrame timeout argument or by 200 ms
                // dispatcher waits that recheck the flag, so Join also returns when called from
                // the UI thread.
                Thread.VolatileWrite(ref m_stopGetGazeFrameThread, 1);
                m_getGazeFrameThread.Join();
                // Clearing the field lets Activate start a new thread and makes CanCalibrate and
                // CanOnePointCalibrate return false.
                m_getGazeFrameThread = null;
            }
        }

        /// <summary>
        /// フレーム取得スレッドのスレッドプロック
        /// </summary>
        /// <param name="obj">スレッド開始引数</param>
        private void GetGazeFrameThreadProc(object obj)
        {
            // Unboxes the device ID that Activate passed to Thread.Start.
            var device = (int)obj;

            System.Windows.Threading.DispatcherOperation operation;
            // Each dispatcher wait lasts at most this long; the stop flag is rechecked between
            // waits.
            TimeSpan timeout = TimeSpan.FromMilliseconds(200);

            // ディスパッチャに画面サイズの取得を依頼
            operation = m_dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                    // 画面サイズを取得
                    System.Windows.Size screenSize = MiscHelper.GetScreenSize();
                // The screen size is read on the dispatcher thread and published with volatile
                // writes for the frame loop to read.
                Thread.VolatileWrite(ref m_screenWidth, screenSize.Width);
                Thread.VolatileWrite(ref m_screenHeight, screenSize.Height);
            }));


            // Waits in 200 ms steps until the screen-size read has run or a stop is requested;
            // when stop arrives first, the main loop below does not run either.
            DispatcherOperationStatus status = operation.Wait(timeout);

            while (status == DispatcherOperationStatus.Executing
                || status == DispatcherOperationStatus.Pending)
            {
                if (Thread.VolatileRead(ref m_stopGetGazeFrameThread) != 0)
                {
                    break;
                }
                status = operation.Wait(timeout);
            }

            // Main polling loop; it runs until Deactivate sets the stop flag.
            while (Thread.VolatileRead(ref m_stopGetGazeFrameThread) == 0)
            {
                // フレームを取得する
                if (Thread.VolatileRead(ref m_calibrating) == 0)
                {
                    var frameData = new QLFrameData();
                    // Passes 500 as the GetFrame timeout argument; a non-OK result drops the frame
                    // and the loop polls again with no delay.
                    var result = QLDevice_GetFrame(device, 500, ref frameData);
                    if (result == QLError.QL_ERROR_OK)
                    {
                        // With no calibration window showing, frames become eye data; while one is
                        // showing, frames go to the window and no eye data is raised.
                        if (Thread.VolatileRead(ref m_positionChecking) == 0)
                        {
                            // Stays null when the weighted gaze point is invalid, so listeners
                            // still receive the eye-found flags without a position.
                            Point? convertedPoint = null;
                            if (frameData.WeightedGazePoint.Valid)
                            {
                                // Gaze x and y are scaled as percentages of the screen: for
                                // example x = 25 and y = 50 on a 1920 by 1080 screen give (480,
                                // 540).
                                convertedPoint = new Point(
                                    frameData.WeightedGazePoint.x / 100.0 *
                                    Thread.VolatileRead(ref m_screenWidth),
                                    frameData.WeightedGazePoint.y / 100.0 *
                                    Thread.VolatileRead(ref m_screenHeight));
                            }

                            // The last flag is true when either eye was found in this frame.
                            EyeData eyeData = new EyeData(
                                    convertedPoint,
                                    frameData.LeftEye.Found,
                                    frameData.RightEye.Found,
                                    frameData.LeftEye.Found | frameData.RightEye.Found);

                            // Raised on the frame thread, so handlers that touch UI objects must
                            // marshal to their own dispatcher.
                            this.OnReportEyeData(new ReportEyeDataEventArgs(eyeData));
                        }
                        else
                        {
                            // Posts the frame to the dispatcher thread; the window field is
                            // checked there because CalibrationWindow_Closed may have cleared it
                            // after the post.
                            operation = m_dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Normal,
                                new Action<QLFrameData>((data) =>
                                {
                                    // 位置補正ウィンドウに描画
                                    if (m_calibrationWindow != null)
                                    {
                                        m_calibrationWindow.UpdateFrame(frameData);
                                    }

                                }),frameData);


                            // The next frame is not fetched until the window has handled this one
                            // or a stop is requested, so polling follows the UI thread's pace
                            // during calibration.
                            status = operation.Wait(timeout);

                            while (status == DispatcherOperationStatus.Executing
                                || status == DispatcherOperationStatus.Pending)
                            {
                                if (Thread.VolatileRead(ref m_stopGetGazeFrameThread) != 0)
                                {
                                    break;
                                }
                                status = operation.Wait(timeout);
                            }
                        }
                    }
                }
                else
                {
                    // While the calibrating flag is set, no frames are fetched and the loop only
                    // rechecks the flags every 100 ms.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// キャリブレーションデータを読み込んで適用する
        /// </summary>
        internal QLError LoadAndApplyCalibrationData()
        {
            // The default result is NOT_FOUND when no file exists, and Connect treats any non-OK
            // result as the cue to fall back.
            var error = QLError.QL_ERROR_NOT_FOUND;
            if (File.Exists(m_calibrationDataFilePath))
            {
                // Reuses the stored calibration ID when there is one, else 0; it is passed by ref,
                // so the load call may return a different ID.
                var calibrationID = (m_calibrationID != null) ? m_calibrationID.Value : 0;
                error = QLCalibration_Load(m_calibrationDataFilePath, ref calibrationID);
                if (error == QLError.QL_ERROR_OK)
                {
                    error = QLDevice_ApplyCalibration(m_deviceID, calibrationID);
                    if (error == QLError.QL_ERROR_OK)
                    {
                        // The ID is kept only when both load and apply succeed, which is also what
                        // lets CanOnePointCalibrate return true.
                        m_calibrationID = calibrationID;
                    }
                    else
                    {
                        ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                            "QLDevice_ApplyCalibration[" + error.ToString() + "]");
                    }
                }
                else
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLCalibration_Load[" + error.ToString() + "]");
                }
            }
            return error;
        }

        /// <summary>
        /// キャリブレーションデータを保存する
        /// </summary>
        /// <param name="calibrationID">キャリブレーションデータID</param>
        internal void SaveCalibrationData(int calibrationID)
        {
            // A save failure is only traced; the method does not stop there.
            var error = QLCalibration_Save(m_calibrationDataFilePath, calibrationID);
            if (error != QLError.QL_ERROR_OK)
            {
                ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                    "QLCalibration_Save[" + error.ToString() + "]");
            }
            // The ID is recorded even when the save failed, so one-point calibration becomes
            // available either way.
            m_calibrationID = calibrationID;
        }

        /// <summary>
        /// キャリブレーションできる状態かどうか
        /// </summary>
        /// <returns>キャリブレーションできる状態ならtrue</returns>
        public bool CanCalibrate
        {
            get
            {
                // Calibration needs a running frame thread and no window already open; for
                // example, after Deactivate this returns false.
                if ((this.m_calibrationWindow != null) ||
                    (this.m_getGazeFrameThread == null))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// キャリブレーションを実行する
        /// </summary>
        public void Calibrate()
        {
            // Guards against a second window; a call while one is open does nothing.
            if (this.m_calibrationWindow == null)
            {
                // 補正ウィンドウインスタンス生成
                this.m_calibrationWindow = new TM5CalibrationWindow(
                    m_deviceID, m_settingID, this, false);
                // The Closed handler clears this field and the flags, which lets a later Calibrate
                // open a new window.
                m_calibrationWindow.Closed += this.CalibrationWindow_Closed;

                // ウィンドウ表示
                this.m_calibrationWindow.Show();

                // 補正ウィンドウを表示中は補正画面への描画要求
                Thread.VolatileWrite(ref m_positionChecking, 1);
            }
        }

        /// <summary>
        /// 視点補正終了時イベント
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベントパラメータ</param>
        void CalibrationWindow_Closed(object sender, EventArgs e)
        {
            // Unsubscribes and drops the window so that CanCalibrate can become true again and
            // Calibrate can open a new one.
            if (this.m_calibrationWindow != null)
            {
                this.m_calibrationWindow.Closed -= CalibrationWindow_Closed;
                this.m_calibrationWindow = null;
            }

            // 画面サイズを取得し、更新
            Size screenSize = MiscHelper.GetScreenSize();
            // Refreshes the scale the frame loop uses for later gaze points, here on the thread
            // that raised Closed.
            Thread.VolatileWrite(ref m_screenWidth, screenSize.Width);
            Thread.VolatileWrite(ref m_screenHeight, screenSize.Height);

            // Returns the frame loop to normal eye-data reporting and resumes polling if the
            // calibrating flag had been set.
            Thread.VolatileWrite(ref m_positionChecking, 0);
            Thread.VolatileWrite(ref m_calibrating, 0);
        }

        /// <summary>
        /// 一点キャリブレーションできる状態かどうか
        /// </summary>
        /// <returns>一点キャリブレーションできる状態ならtrue</returns>
        public bool CanOnePointCalibrate
        {
            get
            {
                // Needs a running frame thread and a stored calibration ID; an open window blocks
                // only when it reports that one-point calibration is not possible. If a window is
                // open and reports true, this returns true, yet CalibrateWithOnePoint does nothing
                // because a window already exists.
                if ((((this.m_calibrationWindow != null) &&
                    !this.m_calibrationWindow.CanOnePointCalibration) ||
                    (this.m_getGazeFrameThread == null)) ||
                    !this.m_calibrationID.HasValue)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// 一点キャリブレーションを実行する
        /// </summary>
        public void CalibrateWithOnePoint()
        {
            // Same guard as Calibrate; the last constructor argument true selects the one-point
            // mode of the window.
            if (this.m_calibrationWindow == null)
            {
                // 補正ウィンドウインスタンス生成
                this.m_calibrationWindow = new TM5CalibrationWindow(
                m_deviceID, m_settingID, this, true);
                m_calibrationWindow.Closed += this.CalibrationWindow_Closed;

                // ウィンドウ表示
                this.m_calibrationWindow.Show();

                // 補正ウィンドウを表示中は補正画面への描画要求
                Thread.VolatileWrite(ref m_positionChecking, 1);
            }
        }

        /// <summary>
        /// 一点キャリブレーションのバイアスを設定する
        /// </summary>
        /// <param name="leftX">左目X</param>
        /// <param name="leftY">左目Y</param>
        /// <param name="rightX">右目X</param>
        /// <param name="rightY">右目Y</param>
        internal void SetOnePointCalibrationBias(double leftX, double leftY, double rightX, double rightY)
        {
            // Without a stored calibration ID the call does nothing, so the biases are dropped.
            if (m_calibrationID != null)
            {
                // Adds the left bias and then the right bias to the stored calibration, narrowing
                // each value to float; each failure is traced and the later steps still run.
                var error = QLCalibration_AddBias(m_calibrationID.Value, QLEyeType.QL_EYE_TYPE_LEFT,
                    (float)leftX, (float)leftY);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLCalibration_AddBias[" + error.ToString() + "]");
                }

                error = QLCalibration_AddBias(m_calibrationID.Value, QLEyeType.QL_EYE_TYPE_RIGHT,
                    (float)rightX, (float)rightY);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLCalibration_AddBias[" + error.ToString() + "]");
                }

                // Applies the modified calibration again so the new biases take effect on the
                // device.
                error = QLDevice_ApplyCalibration(m_deviceID, m_calibrationID.Value);
                if (error != QLError.QL_ERROR_OK)
                {
                    ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0,
                        "QLDevice_ApplyCalibration[" + error.ToString() + "]");
                }
            }
        }

        /// <summary>
        /// Connect raises this on each of its exit paths, with Connected or NotConnected, on the
        /// thread that called Connect.
        /// </summary>
        public event EventHandler<ReportConnectionResultEventArgs> ReportConnectionResult;
        private void OnReportConnectionResult(ConnectionStates connectionState)
        {
            ReportConnectionResult?.Invoke(this, new ReportConnectionResultEventArgs(connectionState));
        }

        /// <summary>
        /// Raised from the frame thread for each successfully fetched frame while no calibration
        /// window is showing.
        /// </summary>
        public event EventHandler<ReportEyeDataEventArgs> ReportEyeData;
        private void OnReportEyeData(ReportEyeDataEventArgs e)
        {
            ReportEyeData?.Invoke(this,e);
        }
    }
}
