/*
 * Runs a full-screen calibration window for an eye-tracking device through the TM5Imports native
 * API. A position-check view shows the camera image with the detected pupils and glints.
 * Calibration starts from a key, a button, or the configured eye or eyes being found long enough.
 * A settings view edits the calibration type, point count, eye, auto-start delay, target colour
 * (through hue, saturation and brightness bars), target speed and a screen margin grid, and saves
 * them to TM5Settings.Current. Calibration runs on a worker thread that posts each UI change to
 * the dispatcher and waits for it; the UI thread signals cancellation through a volatile byte flag
 * and animation completion through an AutoResetEvent. A one-point mode instead averages up to 20
 * gaze samples per eye at the screen centre and passes the offset to TM5Client, while keys reach
 * ProcessKeyCore through a native hook callback.
 */
namespace Bririvia.TM5 {
	using Bririvia.Design;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Media.Imaging;
	using System.Windows.Shapes;
	using System.Windows.Threading;

	/// <summary>
	/// Interaction logic for TM5CalibrationWindow.xaml
	/// </summary>
	public partial class TM5CalibrationWindow : Window {
		/// <summary>
		/// Native entry point that installs the key hook; the delegate passed in is called with a
		/// virtual-key code, and its int result goes back to the native side: 1 when ProcessKeyCore
		/// handled the key, otherwise 0.
		/// </summary>
		[DllImport("hook.dll", CallingConvention = CallingConvention.StdCall)]
		static extern bool SetAllKeyHook([MarshalAs(UnmanagedType.FunctionPtr)] KeyHookCallback keyCallback);

		/// <summary>
		/// Removes the hook installed by SetAllKeyHook; OnClosing calls it only on a close that is
		/// not cancelled, that is, when no calibration thread is running.
		/// </summary>
		[DllImport("hook.dll", CallingConvention = CallingConvention.StdCall)]
		static extern bool ReleaseAllKeyHook();

		/// <summary>
		/// Callback signature for the hook: takes a Win32 virtual-key code and returns an int flag
		/// to the native caller.
		/// </summary>
		delegate int KeyHookCallback(int vk);

		/// <summary>
		/// Win32 extended window style that keeps the window from becoming the foreground window
		/// when clicked; OnSourceInitialized ORs it into GWL_EXSTYLE.
		/// </summary>
		const int WS_EX_NOACTIVATE = 0x08000000;

		/// <summary>
		/// Working copy of the calibration margin, in percent of the screen per side; it is edited
		/// in the settings and margin views and written to TM5Settings only when the settings are
		/// accepted.
		/// </summary>
		Thickness m_settingMargin;

		/// <summary>
		/// Edge or corner Rectangle grabbed at mouse-down in margin mode; CalibrationArea_MouseMove
		/// compares it with the eight frame rectangles to decide which edges follow the mouse.
		/// </summary>
		Rectangle m_targetFrame = null;
		/// <summary>
		/// Pixel coordinates of the 101 grid lines, 0 % to 100 % of the primary screen width, that
		/// margin edges snap to; built only on the non-one-point path of OnSourceInitialized.
		/// </summary>
		int[] m_horizontalPositions = null;
		/// <summary>
		/// Same grid for the screen height, used for the top and bottom edges.
		/// </summary>
		int[] m_verticalPositions = null;
		/// <summary>
		/// Grid index of the frame's left edge, so it equals the left margin in percent.
		/// </summary>
		int m_leftMarginIndex = 0;
		/// <summary>
		/// Grid index of the right edge, not a margin width: a right margin of 5 % is held here as
		/// 95, and the two convert as 100 minus the value.
		/// </summary>
		int m_rightMarginIndex = 0;
		/// <summary>
		/// Grid index of the top edge, equal to the top margin in percent.
		/// </summary>
		int m_topMarginIndex = 0;
		/// <summary>
		/// Grid index of the bottom edge, held like the right one as 100 minus the bottom margin.
		/// </summary>
		int m_bottomMarginIndex = 0;
		/// <summary>
		/// Smallest and largest grid indices the left edge may reach during a whole-frame drag;
		/// computed at mouse-down from the current frame width.
		/// </summary>
		int m_moveLimitLeftXIndex = 0;
		int m_moveLimitRightXIndex = 0;
		/// <summary>
		/// Same drag limits for the top edge, computed from the frame height.
		/// </summary>
		int m_moveLimitTopYIndex = 0;
		int m_moveLimitBottomYIndex = 0;
		/// <summary>
		/// Mouse position in window coordinates at the start of a whole-frame drag; each move adds
		/// the offset from this point to the starting pixel origin in m_moveStartX and
		/// m_moveStartY.
		/// </summary>
		Point m_moveStartPoint = new Point();
		int m_moveStartX = 0;
		int m_moveStartY = 0;

		/// <summary>
		/// Current colour in HSB: hue in degrees from 0 to 360, saturation and brightness from 0 to
		/// 1; the bar gradients and the selected colour are rebuilt from these three values.
		/// </summary>
		double m_hue = 0;
		double m_saturation = 0;
		double m_brightness = 0;
		/// <summary>
		/// Alpha taken from the stored target colour and reused unchanged for every colour built
		/// from the bars.
		/// </summary>
		double m_alpha = 0;
		/// <summary>
		/// Colour shown in ColorRectangle; its string form is saved as the target colour when the
		/// settings are accepted.
		/// </summary>
		Color m_selectedColor = Color.FromArgb(255, 0, 174, 255);

		/// <summary>
		/// Timestamp at which the current qualifying detection of each eye began; auto-start fires
		/// once a frame's timestamp is far enough past it, and null means the count has not
		/// started.
		/// </summary>
		double? m_eyeDetectStartTimeL = null;
		double? m_eyeDetectStartTimeR = null;
		/// <summary>
		/// Timestamp of the first frame in the current unbroken run of found frames, used to
		/// discard runs of 200 or less once the eye is lost.
		/// </summary>
		double? m_eyeLastDetectStartTimeL = null;
		double? m_eyeLastDetectStartTimeR = null;
		/// <summary>
		/// Timestamp of the first frame in the current run of missed frames; cleared on every frame
		/// where the eye is found.
		/// </summary>
		double? m_eyeLostStartTimeL = null;
		double? m_eyeLostStartTimeR = null;

		/// <summary>
		/// Device and settings handles passed to the native calls; the settings ID is the container
		/// the margin and eye values are written into before they are imported.
		/// </summary>
		int m_deviceID = 0;
		int m_settingID = 0;
		TM5Client m_tm5Client = null;
		/// <summary>
		/// True in one-point mode, set either by the constructor or when one-point calibration
		/// starts; UpdateFrame then collects gaze samples instead of driving the position check.
		/// </summary>
		bool m_isOnePointCalibration = false;
		/// <summary>
		/// Set by the animation-completed handler, so one-point sampling begins only after the
		/// target has shrunk; cleared when the bias is computed.
		/// </summary>
		bool m_isCalculatingOnePointCalibrationBias = false;
		/// <summary>
		/// Sliding windows of at most 20 recent gaze points per eye, created fresh by
		/// StartOnePointCalibration.
		/// </summary>
		List<TM5Imports.QLXYPairFloat> m_onePointCalibrationLeftEyeDataList = null;
		List<TM5Imports.QLXYPairFloat> m_onePointCalibrationRightEyeDataList = null;

		/// <summary>
		/// Set at the first close request, so the Exit button and Escape do not call Close again
		/// while a close waits for the worker to stop.
		/// </summary>
		bool m_closing = false;
		/// <summary>
		/// Worker running CalibrationProc or CalibrationUserDrivenProc; non-null means a
		/// calibration is in progress, and only the worker's final dispatcher callback resets it to
		/// null, on the UI thread.
		/// </summary>
		Thread m_calibrationThread = null;
		/// <summary>
		/// Cancel flag shared with the worker: the UI thread writes it and the worker polls it
		/// through Thread.VolatileWrite and VolatileRead; 1 means stop.
		/// </summary>
		byte m_cancelCalibration = 0;
		/// <summary>
		/// Storyboard currently animating the target, kept so its Completed handler can be removed
		/// once it fires.
		/// </summary>
		Storyboard m_calibrationEllipseStoryboard = null;
		/// <summary>
		/// Set by each storyboard completion; CalibrationProc waits on it before calibrating each
		/// point, and because it auto-resets, each Set releases one wait.
		/// </summary>
		AutoResetEvent m_animationCompletedEvent = null;
		/// <summary>
		/// Grayscale palette of 256 entries mapping byte value n to RGB (n, n, n), used to show the
		/// 8-bit camera frames.
		/// </summary>
		BitmapPalette m_grayScalePalette = null;
		/// <summary>
		/// Closes the window 3 seconds after a score or error screen is shown.
		/// </summary>
		DispatcherTimer m_autoCloseTimer = null;
		/// <summary>
		/// Holds the hook delegate for the window's lifetime. The native side keeps only a function
		/// pointer, so without this reference the delegate could be garbage-collected while the
		/// hook still calls it.
		/// </summary>
		KeyHookCallback m_keyCallback = null;
		/// <summary>
		/// Takes the device and settings handles, the client used for calibration data and bias,
		/// and whether to go straight to one-point mode once the window is initialised.
		/// </summary>
		internal TM5CalibrationWindow(int deviceID, int settingID, TM5Client tm5Client, bool isOnePointCalibration) {
			InitializeComponent();

			m_deviceID = deviceID;
			m_settingID = settingID;
			m_tm5Client = tm5Client;
			m_isOnePointCalibration = isOnePointCalibration;

			// エッジ部分が隠れる場合があるため、WorkArea ではなくディスプレイサイズを使うことにする
			this.Left = 0;
			this.Top = 0;
			this.Width = SystemParameters.PrimaryScreenWidth;
			this.Height = SystemParameters.PrimaryScreenHeight;

			List<Color> grayColorList = new List<Color>();
			for(var i = 0; i < 256; i++) {
				grayColorList.Add(Color.FromRgb((byte)i, (byte)i, (byte)i));
			}
			m_grayScalePalette = new BitmapPalette(grayColorList);

			m_animationCompletedEvent = new AutoResetEvent(false);
			m_autoCloseTimer = new DispatcherTimer();
			m_autoCloseTimer.Interval = TimeSpan.FromSeconds(3);
			m_autoCloseTimer.Tick += AutoCloseTimer_Tick;

			// The radio button arrays are ordered to match the stored setting indices, so a
			// setting value indexes its button directly; they are assigned after
			// InitializeComponent, which is why the Checked handlers test them for null.
			m_calibrationTypeSettingRadioButtons = new RadioButton[] { CalibrationType1RadioButton, CalibrationType2RadioButton };
			m_calibrationPointsSettingRadioButtons = new RadioButton[] { CalibrationPoint5RadioButton, CalibrationPoint9RadioButton, CalibrationPoint16RadioButton };
			m_trackEyeSettingRadioButtons = new RadioButton[] { TrackLeftEyeRadioButton, TrackRightEyeRadioButton, TrackBothEyeRadioButton };
			// Auto-start buttons run 3 s, 5 s, 10 s, 20 s, Off; this is not the order of the
			// stored start-mode values, and EnterSettingMode and ExitSettingMode translate between
			// the two.
			m_autoStartSettingRadioButtons = new RadioButton[] { AutoStart3SecRadioButton, AutoStart5SecRadioButton, AutoStart10SecRadioButton, AutoStart20SecRadioButton, AutoStartOffRadioButton };

			// The one-point button is enabled only when the client reports one-point support; the
			// D1 key checks the same flag.
			this.StartOnePointButton.IsEnabled = m_tm5Client.CanOnePointCalibrate;

			// Starts with all detection timestamps cleared, so the auto-start delay counts from
			// the first frame in which an eye is found.
			ResetAutoStartTime();
		}

		/// <summary>
		/// Runs once the native window handle exists, which both the extended-style change and the
		/// hook setup need.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e) {
			var interopHelper = new System.Windows.Interop.WindowInteropHelper(this);
			var currentStyle = Win32Imports.GetWindowLong(interopHelper.Handle, Win32Imports.GWL_EXSTYLE);
			// Adds WS_EX_NOACTIVATE to the existing extended style instead of replacing it.
			Win32Imports.SetWindowLong(interopHelper.Handle, Win32Imports.GWL_EXSTYLE, currentStyle | WS_EX_NOACTIVATE);

			//// キーボードフック初期化
			m_keyCallback = OnKeyHooked;
			// The hook stays installed for the window's whole life and is released in OnClosing.
			SetAllKeyHook(m_keyCallback);

			if(!m_isOnePointCalibration) {
				// 位置調整用の格子位置座標を計算
				double screenWidth = SystemParameters.PrimaryScreenWidth;
				double screenHeight = SystemParameters.PrimaryScreenHeight;
				// There are 101 entries so both 0 % and 100 % are included; each value is
				// truncated to an int, so on a 1920-pixel-wide screen index 33 becomes 633, from
				// 633.6.
				m_horizontalPositions = new int[101];
				m_verticalPositions = new int[101];
				for(int i = 0; i <= 100; i++) {
					m_horizontalPositions[i] = (int)(i * screenWidth / 100);
					m_verticalPositions[i] = (int)(i * screenHeight / 100);
				}

				// The hue bar depends on no other state, so it is built once here; the saturation
				// and brightness bars are rebuilt whenever the colour changes.
				SetHueColorBarBrush();
			} else {
				// One-point start is queued at Input priority, which is below Loaded and Render,
				// so it runs after layout has given CalibratePanel the ActualWidth and
				// ActualHeight used to centre the target.
				this.Dispatcher.BeginInvoke(
					new Action(() => { this.StartOnePointCalibration(); }),
					System.Windows.Threading.DispatcherPriority.Input,
					null);
			}

			base.OnSourceInitialized(e);
		}

		/// <summary>
		/// A close requested while a calibration thread exists is cancelled and becomes a cancel
		/// request. The worker's final callback closes the window if it saw the cancel, and with
		/// the thread reset to null that close goes through and releases the hook and the timer.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e) {
			m_closing = true;

			if(m_calibrationThread != null) {
				Thread.VolatileWrite(ref m_cancelCalibration, 1);
				e.Cancel = true;
			} else {
				// キーボードフック解放
				ReleaseAllKeyHook();

				m_autoCloseTimer.Tick -= AutoCloseTimer_Tick;
				m_autoCloseTimer.Stop();
			}

			base.OnClosing(e);
		}

		/// <summary>
		/// Stops the timer before closing so the close happens only once.
		/// </summary>
		void AutoCloseTimer_Tick(object sender, EventArgs e) {
			if(m_autoCloseTimer.IsEnabled) {
				m_autoCloseTimer.Stop();
				this.Close();
			}
		}

		/// <summary>
		/// キーフック処理
		/// </summary>
		/// <param name="vk">仮想キーコード</param>
		/// <returns>キー処理を中断するかどうか</returns>
		int OnKeyHooked(int vk) {
			var key = KeyInterop.KeyFromVirtualKey(vk);
			return ProcessKeyCore(key);
		}

		/// <summary>
		/// [1点校正] ボタンクリック
		/// </summary>
		void StartOnePointButton_Click(object sender, RoutedEventArgs e) {
			// One-point mode is set before starting so that UpdateFrame switches to gaze sampling.
			m_isOnePointCalibration = true;
			StartOnePointCalibration();
			e.Handled = true;
		}

		/// <summary>
		/// [校正開始] ボタンクリック
		/// </summary>
		void StartButton_Click(object sender, RoutedEventArgs e) {
			// 位置調整表示終了
			this.PositionCheckPanel.Visibility = Visibility.Hidden;

			// 校正開始
			StartCalibration();
			e.Handled = true;
		}

		/// <summary>
		/// [終了] ボタンクリック
		/// </summary>
		void ExitButton_Click(object sender, RoutedEventArgs e) {
			// m_closing is set on the first close request, so a second press during a pending
			// cancel does not call Close again.
			if(!m_closing) {
				this.Close();
			}
			e.Handled = true;
		}

		/// <summary>
		/// [設定] ボタンクリック
		/// </summary>
		void SettingButton_Click(object sender, RoutedEventArgs e) {
			EnterSettingMode();
		}

		/// <summary>
		/// [決定] ボタンクリック
		/// </summary>
		void SettingAcceptButton_Click(object sender, RoutedEventArgs e) {
			ExitSettingMode(true);
		}

		/// <summary>
		/// [取消] ボタンクリック
		/// </summary>
		void SettingCancelButton_Click(object sender, RoutedEventArgs e) {
			ExitSettingMode(false);
		}

		/// <summary>
		/// 設定モード開始
		/// </summary>
		void EnterSettingMode() {
			// Loads every setting from TM5Settings.Current into the controls and working fields;
			// the stored indices are used directly as array indices, so they must lie within the
			// radio button arrays.
			this.PositionCheckPanel.Visibility = Visibility.Hidden;
			this.SettingPanel.Visibility = Visibility.Visible;

			// PositionCheck画面を止めるため
			ResetAutoStartTime();

			// 校正方法
			m_calibrationTypeSettingIndex = TM5Settings.Current.TM5CalibrationType;
			// Setting IsChecked raises the Checked handler, which also records the index and, for
			// the user-driven type, forces 9 points and disables 5 and 16.
			m_calibrationTypeSettingRadioButtons[m_calibrationTypeSettingIndex].IsChecked = true;

			// 校正ポイント数
			m_calibrationPointsSettingIndex = TM5Settings.Current.TM5CalibrationPoints;
			m_calibrationPointsSettingRadioButtons[m_calibrationPointsSettingIndex].IsChecked = true;

			// 校正対象の目
			m_trackEyeSettingIndex = TM5Settings.Current.TM5UseEye;
			m_trackEyeSettingRadioButtons[m_trackEyeSettingIndex].IsChecked = true;

			// 校正開始
			m_autoStartSettingIndex = TM5Settings.Current.TM5CalibrationStartMode;
			// Maps the stored start mode to a button index: 0 (3 s) and 1 (5 s) stay the same, 2
			// (Off) becomes 4, and 3 (10 s) and 4 (20 s) move down one to 2 and 3.
			switch(TM5Settings.Current.TM5CalibrationStartMode) {
			case 0:
			case 1:
				break;
			case 2:
				m_autoStartSettingIndex = 4;
				break;
			case 3:
			case 4:
				m_autoStartSettingIndex -= 1;
				break;
			}
			m_autoStartSettingRadioButtons[m_autoStartSettingIndex].IsChecked = true;

			// カーソル移動速度
			this.PointMoveSpeedSlider.Value = TM5Settings.Current.TM5CalibrationPointMoveSpeed;

			// 表示位置
			var calibrationMargin = TM5Settings.Current.TM5CalibrationMargin;
			// m_settingMargin is edited apart from the stored margin; the stored value changes
			// only when the settings are accepted.
			m_settingMargin = new Thickness(calibrationMargin.Left, calibrationMargin.Top, calibrationMargin.Right, calibrationMargin.Bottom);

			// 目標の色
			var calibrationPointColor = (Color)ColorConverter.ConvertFromString(TM5Settings.Current.TM5CalibrationPointColor);
			// ColorConverter parses the stored colour string, and SetColor records the result and
			// fills the preview.
			SetColor(calibrationPointColor);

			var hsbColor = HSBColor.From(calibrationPointColor);

			// 色相スライダー
			SetHue(hsbColor.Hue);

			// 彩度スライダー
			SetSaturation(hsbColor.Saturation);

			// 明度スライダー
			SetBrightness(hsbColor.Brightness);
			// Alpha comes from the stored colour and is kept as is, because the bars change only
			// hue, saturation and brightness.
			m_alpha = hsbColor.Alpha;
			// Both bars are rebuilt after all three components are set, because each gradient uses
			// the other two current values.
			SetSaturationColorBarBrush();
			SetBrightnessColorBarBrush();
		}

		/// <summary>
		/// 設定モード終了
		/// </summary>
		/// <param name="saveSettings">設定を保存する場合 true</param>
		void ExitSettingMode(bool saveSettings) {
			// On accept, a changed eye choice is first pushed to the device if the device supports
			// that setting. Any native failure shows its message inside the settings panel and
			// returns, so the panel stays open and nothing is saved.
			if(saveSettings) {
				if(m_trackEyeSettingIndex != TM5Settings.Current.TM5UseEye) {
					// If the device does not support the setting, the device update is skipped,
					// but the eye choice is still saved below.
					if(TM5Imports.QLDevice_IsSettingSupported(m_deviceID, "DeviceImageProcessingEyesToUse") == TM5Imports.QLError.QL_ERROR_OK) {
						var error = TM5Imports.QLSettings_SetValueInt32(m_settingID, "DeviceImageProcessingEyesToUse", m_trackEyeSettingIndex);
						if(error != TM5Imports.QLError.QL_ERROR_OK) {
							string errorMessage = $"QLSettings_SetValueInt32[{error.ToString()}]";
							ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
							this.SettingSaveErrorMessageText.Text = errorMessage;
							this.SettingSaveErrorMessage.Visibility = Visibility.Visible;
							return;
						}

						// After the value is written into the settings container, it is imported
						// into the device and then into the API; both imports must succeed.
						error = TM5Imports.QLDevice_ImportSettings(m_deviceID, m_settingID);
						if(error != TM5Imports.QLError.QL_ERROR_OK) {
							string errorMessage = $"QLDevice_ImportSettings[{error.ToString()}]";
							ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
							this.SettingSaveErrorMessageText.Text = errorMessage;
							this.SettingSaveErrorMessage.Visibility = Visibility.Visible;
							return;
						}

						error = TM5Imports.QLAPI_ImportSettings(m_settingID);
						if(error != TM5Imports.QLError.QL_ERROR_OK) {
							string errorMessage = $"QLAPI_ImportSettings[{error.ToString()}]";
							ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
							this.SettingSaveErrorMessageText.Text = errorMessage;
							this.SettingSaveErrorMessage.Visibility = Visibility.Visible;
							return;
						}
					}
				}

				// 校正方法
				TM5Settings.Current.TM5CalibrationType = m_calibrationTypeSettingIndex;

				// 校正ポイント数
				TM5Settings.Current.TM5CalibrationPoints = m_calibrationPointsSettingIndex;

				// 校正対象の目
				TM5Settings.Current.TM5UseEye = m_trackEyeSettingIndex;

				// 校正開始
				switch(m_autoStartSettingIndex) {
				case 0:
				case 1:
					TM5Settings.Current.TM5CalibrationStartMode = (byte)m_autoStartSettingIndex;
					break;
				case 2:
				case 3:
					TM5Settings.Current.TM5CalibrationStartMode = (byte)(m_autoStartSettingIndex + 1);
					break;
				case 4:
					TM5Settings.Current.TM5CalibrationStartMode = 2;
					break;
				}

				// 目標の色
				TM5Settings.Current.TM5CalibrationPointColor = m_selectedColor.ToString();

				// 表示位置
				TM5Settings.Current.TM5CalibrationMargin = new Thickness(m_settingMargin.Left, m_settingMargin.Top, m_settingMargin.Right, m_settingMargin.Bottom);

				// カーソル移動速度
				TM5Settings.Current.TM5CalibrationPointMoveSpeed = this.PointMoveSpeedSlider.Value;

				// 設定を保存
				TM5Settings.Current.Save();
			}

			// 設定モードを終了し、位置調整表示
			this.SettingSaveErrorMessage.Visibility = Visibility.Hidden;
			// Whether saved or cancelled, the view returns to the position check with the error
			// message hidden and detection timing reset.
			this.SettingPanel.Visibility = Visibility.Hidden;
			this.PositionCheckPanel.Visibility = Visibility.Visible;

			// PositionCheck画面を再開するため
			ResetAutoStartTime();
		}

		/// <summary>
		/// [表示位置] ボタンクリック
		/// </summary>
		void MarginSettingButton_Click(object sender, RoutedEventArgs e) {
			EnterMarginSettingMode();
			e.Handled = true;
		}

		/// <summary>
		/// [表示位置] 設定モード開始
		/// </summary>
		void EnterMarginSettingMode() {
			// Depends on the grid arrays built in OnSourceInitialized. Right and bottom margins
			// count from the far edge, so the right edge sits at index Length − Right − 1, which
			// is 100 − Right. On a 1920-wide screen with Left 10 and Right 5, positions[95] is
			// 1824 and positions[10] is 192, so the area is 1632 wide and starts at 192.
			this.SettingPanel.Visibility = Visibility.Hidden;
			this.MarginSettingPanel.Visibility = Visibility.Visible;

			// 調整画面位置とサイズを変更
			this.CalibrationArea.Width = m_horizontalPositions[m_horizontalPositions.Length - (int)m_settingMargin.Right - 1] - m_horizontalPositions[(int)m_settingMargin.Left];
			this.CalibrationArea.Height = m_verticalPositions[m_verticalPositions.Length - (int)m_settingMargin.Bottom - 1] - m_verticalPositions[(int)m_settingMargin.Top];
			Canvas.SetLeft(this.CalibrationArea, m_horizontalPositions[(int)m_settingMargin.Left]);
			Canvas.SetTop(this.CalibrationArea, m_verticalPositions[(int)m_settingMargin.Top]);
			// The edge indices start from the working margin; right and bottom are held as edge
			// indices, not widths.
			m_leftMarginIndex = (int)m_settingMargin.Left;
			m_topMarginIndex = (int)m_settingMargin.Top;
			m_rightMarginIndex = 100 - (int)m_settingMargin.Right;
			m_bottomMarginIndex = 100 - (int)m_settingMargin.Bottom;
		}

		/// <summary>
		/// [表示位置] 調整画枠チェック位置クリック時処理
		/// </summary>
		void CalibrationArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// 調整画面枠上の場合
			this.m_targetFrame = e.OriginalSource as Rectangle;
			// Only a press on a Rectangle, such as a frame edge or corner, starts a resize; the
			// captured area then receives the following moves and the button release.
			if(this.m_targetFrame != null) {
				// フォーカスを取るとその他のイベントが発生しないのでキャプチャだけ取得
				this.CalibrationArea.CaptureMouse();
			}
		}

		/// <summary>
		/// [表示位置] 調整画枠チェック位置クリック [解除] 時処理
		/// </summary>
		void CalibrationArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// マウスキャプチャ中
			if(this.CalibrationArea.IsMouseCaptured) {
				this.CalibrationArea.ReleaseMouseCapture();
			}
			this.m_targetFrame = null;
		}

		/// <summary>
		/// [表示位置] 調整画枠チェック位置ドラッグ時処理
		/// </summary>
		void CalibrationArea_MouseMove(object sender, MouseEventArgs e) {
			// マウスキャプチャしていない場合は変更しない
			if(!this.CalibrationArea.IsMouseCaptured) {
				return;
			}

			// 位置調整枠によって左方向や上方向に移動させない場合調整
			int fixedX = 0;
			int fixedY = 0;

			// 上枠
			if(this.m_targetFrame == this.TopFrame) {
				fixedY = 2;
			} else
			  // 下枠
			  if(this.m_targetFrame == this.BottomFrame) {
				fixedY = 1;
			} else
			  // 左枠
			  if(this.m_targetFrame == this.LeftFrame) {
				fixedX = 2;
			} else
			  // 右枠
			  if(this.m_targetFrame == this.RightFrame) {
				fixedX = 1;
			}
			// 左上枠
			else if(this.m_targetFrame == this.TopLeftFrame) {
				fixedX = 2;
				fixedY = 2;
			}
			// 右上枠
			else if(this.m_targetFrame == this.TopRightFrame) {
				fixedX = 1;
				fixedY = 2;
			}
			// 左下枠
			else if(this.m_targetFrame == this.BottomLeftFrame) {
				fixedX = 2;
				fixedY = 1;
			}
			// 右下枠
			else if(this.m_targetFrame == this.BottomRightFrame) {
				fixedX = 1;
				fixedY = 1;
			}

			// マウスの位置
			var mousePosition = e.GetPosition(this);

			// X位置調整
			if(fixedX == 2) {
				for(int i = 0; i <= 49; i++) {
					// 変更後の位置を超えたら対象とする
					if(mousePosition.X <= m_horizontalPositions[i]) {
						//	ひとつ手前の位置が、マウス位置に近いか調べて対象とする
						if((i > 0) && mousePosition.X < m_horizontalPositions[i - 1] + (m_horizontalPositions[i] - m_horizontalPositions[i - 1]) / 2) {
							i = i - 1;
						}
						// キャンバスのサイズ変更(右側の位置を固定)し左位置を変更
						double rightMarginX = this.CalibrationArea.Width + Canvas.GetLeft(this.CalibrationArea);
						Canvas.SetLeft(this.CalibrationArea, m_horizontalPositions[i]);
						this.CalibrationArea.Width = rightMarginX - m_horizontalPositions[i];
						m_leftMarginIndex = i;
						break;
					}
				}
			} else if(fixedX == 1) {
				for(int i = 51; i < m_horizontalPositions.Length; i++) {
					// 変更後の位置を超えたら対象とする
					if(mousePosition.X <= m_horizontalPositions[i]) {
						//	ひとつ手前の位置が、マウス位置に近いか調べて対象とする
						if((i > 51) && mousePosition.X < m_horizontalPositions[i - 1] + (m_horizontalPositions[i] - m_horizontalPositions[i - 1]) / 2) {
							i = i - 1;
						}
						// キャンバスのサイズ変更(左側の位置を固定)
						this.CalibrationArea.Width = m_horizontalPositions[i] - Canvas.GetLeft(this.CalibrationArea);
						m_rightMarginIndex = i;
						break;
					}
				}
			}

			// Y位置調整
			if(fixedY == 2) {
				// Same snapping as for the left edge, applied to the top edge with the bottom edge
				// fixed.
				for(int i = 0; i <= 49; i++) {
					// 変更後の位置を超えたら対象とする
					if(mousePosition.Y <= m_verticalPositions[i]) {
						//	ひとつ手前の位置が、マウス位置に近いか調べて対象とする
						if((i > 0) && mousePosition.Y < m_verticalPositions[i - 1] + (m_verticalPositions[i] - m_verticalPositions[i - 1]) / 2) {
							i = i - 1;
						}
						// キャンバスのサイズ変更(下側の位置を固定)し上位置を変更
						double bottomMarginY = this.CalibrationArea.Height + Canvas.GetTop(this.CalibrationArea);
						Canvas.SetTop(this.CalibrationArea, m_verticalPositions[i]);
						this.CalibrationArea.Height = bottomMarginY - m_verticalPositions[i];
						m_topMarginIndex = i;
						break;
					}
				}
			} else if(fixedY == 1) {
				for(int i = 51; i < m_verticalPositions.Length; i++) {
					// 変更後の位置を超えたら対象とする
					if(mousePosition.Y <= m_verticalPositions[i]) {
						//	ひとつ手前の位置が、マウス位置に近いか調べて対象とする
						if((i > 51) && mousePosition.Y < m_verticalPositions[i - 1] + (m_verticalPositions[i] - m_verticalPositions[i - 1]) / 2) {
							i = i - 1;
						}
						// キャンバスのサイズ変更(上側の位置を固定)
						this.CalibrationArea.Height = m_verticalPositions[i] - Canvas.GetTop(this.CalibrationArea);
						m_bottomMarginIndex = i;
						break;
					}
				}
			}
		}

		/// <summary>
		/// [表示位置] 調整画枠移動エリアクリック時処理 
		/// </summary>
		void MoveArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// フォーカスを取るとその他のイベントが発生しないのでキャプチャだけ取得
			this.MoveArea.CaptureMouse();

			// 開始位置を親の座標系で取得
			this.m_moveStartPoint = e.GetPosition(this);

			// ディスプレイサイズ取得
			double screenWidth = SystemParameters.PrimaryScreenWidth;
			double screenHeight = SystemParameters.PrimaryScreenHeight;

			for(int i = 0; i <= 49; i++) {
				// 左側の移動可能限界位置をチェック
				if(m_horizontalPositions[49 - i] >= m_horizontalPositions[51] - this.CalibrationArea.Width) {
					this.m_moveLimitLeftXIndex = 49 - i;
				}
				// 右側の移動可能限界位置をチェック
				if(m_horizontalPositions[i] + this.CalibrationArea.Width <= screenWidth) {
					this.m_moveLimitRightXIndex = i;
				}

				// 上側の移動可能限界位置をチェック
				if(m_verticalPositions[49 - i] >= m_verticalPositions[51] - this.CalibrationArea.Height) {
					this.m_moveLimitTopYIndex = 49 - i;
				}
				// 下側の移動可能限界位置をチェック
				if(m_verticalPositions[i] + this.CalibrationArea.Height <= screenHeight) {
					this.m_moveLimitBottomYIndex = i;
				}
			}

			// 開始位置を保存
			this.m_moveStartX = m_horizontalPositions[m_leftMarginIndex];
			this.m_moveStartY = m_verticalPositions[m_topMarginIndex];

			e.Handled = true;
		}

		/// <summary>
		/// [表示位置] 調整画枠移動エリア [解除] 時処理
		/// </summary>
		void MoveArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// マウスキャプチャ中
			if(this.MoveArea.IsMouseCaptured) {
				this.MoveArea.ReleaseMouseCapture();
			}
			e.Handled = true;
		}

		/// <summary>
		/// [表示位置] 調整画枠移動エリアドラッグ時処理
		/// </summary>
		void MoveArea_MouseMove(object sender, MouseEventArgs e) {
			// マウスキャプチャしていない場合は変更しない
			if(!this.MoveArea.IsMouseCaptured) {
				return;
			}

			// マウスの位置
			var mousePosition = e.GetPosition(this);

			// マウスの移動位置より位置調整を行う
			double moveX = mousePosition.X - m_moveStartPoint.X;
			double moveY = mousePosition.Y - m_moveStartPoint.Y;

			// マウスの移動後の見込み位置を求める
			double x = this.m_moveStartX + moveX;
			double y = this.m_moveStartY + moveY;

			// ひとつ手前の調整位置を求める
			for(int i = m_moveLimitLeftXIndex; i <= m_moveLimitRightXIndex; i++) {
				// 見込み座標を超えたら対象とする
				if(x <= m_horizontalPositions[i]) {
					//	ひとつ手前の位置が、見込み座標に近いか調べて対象とする
					if((i > m_moveLimitLeftXIndex) && x < m_horizontalPositions[i - 1] + (m_horizontalPositions[i] - m_horizontalPositions[i - 1]) / 2) {
						i = i - 1;
					}

					// キャンバスの位置を移動
					Canvas.SetLeft(this.CalibrationArea, m_horizontalPositions[i]);

					// 左右のマージンを調整
					int marginSize = m_rightMarginIndex - m_leftMarginIndex;
					m_leftMarginIndex = i;
					m_rightMarginIndex = m_leftMarginIndex + marginSize;
					break;
				}
			}

			// The vertical move uses the same rules, with the top and bottom limits.
			for(int i = m_moveLimitTopYIndex; i <= m_moveLimitBottomYIndex; i++) {
				// 見込み座標を超えたら対象とする
				if(y <= m_verticalPositions[i]) {
					//	ひとつ手前の位置が、見込み座標に近いか調べて対象とする
					if((i > m_moveLimitTopYIndex) && y < m_verticalPositions[i - 1] + (m_verticalPositions[i] - m_verticalPositions[i - 1]) / 2) {
						i = i - 1;
					}
					// キャンバスの位置を移動
					Canvas.SetTop(this.CalibrationArea, m_verticalPositions[i]);

					// 上下のマージンを調整
					int marginSize = m_bottomMarginIndex - m_topMarginIndex;
					m_topMarginIndex = i;
					m_bottomMarginIndex = m_topMarginIndex + marginSize;
					break;
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// 調整用格子キャンバスサイズ変更処理
		/// </summary>
		void GridCanvas_SizeChanged(object sender, SizeChangedEventArgs e) {
			// 格子を更新
			var lineH = new Line[] { this.LineH10, this.LineH20, this.LineH30, this.LineH40, this.LineH50, this.LineH60, this.LineH70, this.LineH80, this.LineH90 };
			var lineV = new Line[] { this.LineV10, this.LineV20, this.LineV30, this.LineV40, this.LineV50, this.LineV60, this.LineV70, this.LineV80, this.LineV90 };
			for(int index = 0; index < lineH.Length; index += 1) {
				// 横軸
				Canvas.SetLeft(lineH[index], 0);
				Canvas.SetTop(lineH[index], this.GridCanvas.ActualHeight * (index + 1) / 10);
				lineH[index].Width = this.GridCanvas.ActualWidth;

				// 縦軸
				Canvas.SetLeft(lineV[index], this.GridCanvas.ActualWidth * (index + 1) / 10);
				Canvas.SetTop(lineV[index], 0);
				lineV[index].Height = this.GridCanvas.ActualHeight;
			}
			e.Handled = true;
		}

		void SetColor(Color color) {
			// Records the selected colour and refreshes the preview; every bar interaction ends
			// here.
			m_selectedColor = color;
			this.ColorRectangle.Fill = new SolidColorBrush(color);
		}

		#region 色相

		/// <summary>
		/// Hue gradient with 360 stops, one per degree at offset degree/360, at full saturation and
		/// brightness, so the bar runs from 0 to 359 degrees.
		/// </summary>
		void SetHueColorBarBrush() {
			var brush = new LinearGradientBrush();
			brush.StartPoint = new Point(0, 0.5);
			brush.EndPoint = new Point(1, 0.5);

			for(int i = 0; i < 360; i += 1) {
				brush.GradientStops.Add(new GradientStop(HSBColor.From(255, i, 1, 1).ToColor(), (double)i / 360));
			}

			this.HueValueRect.Fill = brush;
		}

		void SetHue(double value) {
			// Clamps to 0–360 and places the marker in proportion to the bar's Width: hue 90 on a
			// bar 200 wide puts it at 50.
			m_hue = Math.Min(Math.Max(0, value), 360);
			Canvas.SetLeft(this.HuePosition, m_hue * this.HueValueRect.Width / 360);
		}

		void HueGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// フォーカスを取るとその他のイベントが発生しないのでキャプチャだけ取得
			this.HueValueRect.CaptureMouse();

			ChangeHueToMousePosition(e);
		}

		void HueGrid_MouseMove(object sender, MouseEventArgs e) {
			// マウスキャプチャしていない場合は変更しない
			if(!this.HueValueRect.IsMouseCaptured) {
				return;
			}

			ChangeHueToMousePosition(e);
		}

		void ChangeHueToMousePosition(MouseEventArgs e) {
			var mousePosition = e.GetPosition(this.HueValueRect);
			// Mouse X is clamped to the bar and scaled to degrees: on a bar 200 wide, X = 50 gives
			// 90 and X = −20 gives 0. Both other bars are rebuilt because their gradients use the
			// hue.
			var hue = 360 * (Math.Min(Math.Max(0, mousePosition.X), this.HueValueRect.ActualWidth) / this.HueValueRect.ActualWidth);
			SetHue(hue);
			SetSaturationColorBarBrush();
			SetBrightnessColorBarBrush();

			SetColor(HSBColor.From(m_alpha, hue, m_saturation, m_brightness).ToColor());
		}

		void HueGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// マウスキャプチャ中
			if(this.HueValueRect.IsMouseCaptured) {
				this.HueValueRect.ReleaseMouseCapture();
			}
		}
		
		#endregion

		#region 彩度

		/// <summary>
		/// 100 stops covering saturation 0 to 0.99 at the current hue and brightness; rebuilt when
		/// the hue or brightness changes.
		/// </summary>
		void SetSaturationColorBarBrush() {
			var brush = new LinearGradientBrush();
			brush.StartPoint = new Point(0, 0.5);
			brush.EndPoint = new Point(1, 0.5);

			for(int i = 0; i < 100; i += 1) {
				brush.GradientStops.Add(new GradientStop(HSBColor.From(255, m_hue, (double)i / 100, m_brightness).ToColor(), (double)i / 100));
			}

			this.SaturationValueRect.Fill = brush;
		}

		void SetSaturation(double value) {
			// Clamped to 0–1; the marker's offset is the value times the bar's Width.
			m_saturation = Math.Min(Math.Max(0, value), 1);
			Canvas.SetLeft(this.SaturationPosition, m_saturation * this.SaturationValueRect.Width);
		}

		void SaturationGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// フォーカスを取るとその他のイベントが発生しないのでキャプチャだけ取得
			this.SaturationValueRect.CaptureMouse();

			ChangeSaturationToMousePosition(e);
		}

		void SaturationGrid_MouseMove(object sender, MouseEventArgs e) {
			// マウスキャプチャしていない場合は変更しない
			if(!this.SaturationValueRect.IsMouseCaptured) {
				return;
			}

			ChangeSaturationToMousePosition(e);
		}

		void ChangeSaturationToMousePosition(MouseEventArgs e) {
			var mousePosition = e.GetPosition(this.SaturationValueRect);
			// X divided by the bar's ActualWidth gives saturation from 0 to 1; only the brightness
			// bar uses saturation, so only that bar is rebuilt.
			var saturation = Math.Min(Math.Max(0, mousePosition.X), this.SaturationValueRect.ActualWidth) / this.SaturationValueRect.ActualWidth;
			SetSaturation(saturation);
			SetBrightnessColorBarBrush();

			SetColor(HSBColor.From(m_alpha, m_hue, saturation, m_brightness).ToColor());
		}

		void SaturationGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// マウスキャプチャ中
			if(this.SaturationValueRect.IsMouseCaptured) {
				this.SaturationValueRect.ReleaseMouseCapture();
			}
		}

		#endregion

		#region 明度

		/// <summary>
		/// Same layout as the saturation bar, varying brightness at the current hue and saturation.
		/// </summary>
		void SetBrightnessColorBarBrush() {
			var brush = new LinearGradientBrush();
			brush.StartPoint = new Point(0, 0.5);
			brush.EndPoint = new Point(1, 0.5);

			for(int i = 0; i < 100; i += 1) {
				brush.GradientStops.Add(new GradientStop(HSBColor.From(255, m_hue, m_saturation, (double)i / 100).ToColor(), (double)i / 100));
			}

			this.BrightnessValueRect.Fill = brush;
		}

		void SetBrightness(double value) {
			m_brightness = Math.Min(Math.Max(0, value), 1);
			Canvas.SetLeft(this.BrightnessPosition, m_brightness * this.BrightnessValueRect.Width);
		}

		void BrightnessGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// フォーカスを取るとその他のイベントが発生しないのでキャプチャだけ取得
			this.BrightnessValueRect.CaptureMouse();

			ChangeBrightnessToMousePosition(e);
		}

		void BrightnessGrid_MouseMove(object sender, MouseEventArgs e) {
			// マウスキャプチャしていない場合は変更しない
			if(!this.BrightnessValueRect.IsMouseCaptured) {
				return;
			}

			ChangeBrightnessToMousePosition(e);
		}

		void ChangeBrightnessToMousePosition(MouseEventArgs e) {
			var mousePosition = e.GetPosition(this.BrightnessValueRect);
			// A brightness change rebuilds the saturation bar, whose gradient uses the current
			// brightness.
			var brightness = Math.Min(Math.Max(0, mousePosition.X), this.BrightnessValueRect.ActualWidth) / this.BrightnessValueRect.ActualWidth;
			SetBrightness(brightness);
			SetSaturationColorBarBrush();

			SetColor(HSBColor.From(m_alpha, m_hue, m_saturation, brightness).ToColor());
		}

		void BrightnessGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// マウスキャプチャ中
			if(this.BrightnessValueRect.IsMouseCaptured) {
				this.BrightnessValueRect.ReleaseMouseCapture();
			}
		}

		#endregion

		/// <summary>
		/// 1点校正ができるかどうか
		/// </summary>
		internal bool CanOnePointCalibration {
			get {
				// True only while the position-check view is showing, the same state in which the
				// D1 key starts one-point calibration.
				if(this.PositionCheckPanel.Visibility == Visibility.Visible) {
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Acts on a key according to the visible view and returns 1 when a view took it; every key
		/// counts in the position-check, settings and margin views, even unmapped ones. In other
		/// views, such as during calibration, only Escape returns 1.
		/// </summary>
		int ProcessKeyCore(Key key) {
			int handled = 0;

			// Escape backs out one level: the settings view is discarded; margin mode returns to
			// settings without copying the dragged edges into the working margin; otherwise the
			// window closes, which becomes a cancel if a calibration is running.
			if(key == Key.Escape) {
				if(this.SettingPanel.Visibility == Visibility.Visible) {
					// 設定モード
					ExitSettingMode(false);
				} else if(this.MarginSettingPanel.Visibility == Visibility.Visible) {
					// 表示位置設定モード
					this.MarginSettingPanel.Visibility = Visibility.Hidden;
					this.SettingPanel.Visibility = Visibility.Visible;
				} else {
					if(!m_closing) {
						this.Close();
					}
				}
				handled = 1;
			} else if(this.PositionCheckPanel.Visibility == Visibility.Visible) {
				// 位置調整表示モード
				if(key == Key.F1) {
					// 設定モード開始
					EnterSettingMode();
				} else if(key == Key.D1) {
					// 1点校正
					if(m_tm5Client.CanOnePointCalibrate) {
						// Reached only when the client supports one-point calibration, so
						// otherwise D1 does nothing; any key other than Escape, F1 and D1 starts
						// the regular calibration.
						m_isOnePointCalibration = true;
						this.StartOnePointCalibration();
					}
				} else {
					// 位置調整表示終了
					this.PositionCheckPanel.Visibility = Visibility.Hidden;

					// 校正開始
					StartCalibration();
				}
				handled = 1;
			} else if(this.SettingPanel.Visibility == Visibility.Visible) {
				// 設定モード
				if(key == Key.F1) {
					// 校正方法
					m_calibrationTypeSettingIndex += 1;
					// F1 cycles the calibration type and wraps to 0; setting IsChecked runs the
					// Checked handler, which updates the point-count buttons.
					if(m_calibrationTypeSettingIndex >= m_calibrationTypeSettingRadioButtons.Length) {
						m_calibrationTypeSettingIndex = 0;
					}
					m_calibrationTypeSettingRadioButtons[m_calibrationTypeSettingIndex].IsChecked = true;
				} else if(key == Key.F2) {
					// 校正ポイント数
					byte calibrationPointsSettingIndex = m_calibrationPointsSettingIndex;
					do {
						m_calibrationPointsSettingIndex += 1;
						if(m_calibrationPointsSettingIndex >= m_calibrationPointsSettingRadioButtons.Length) {
							m_calibrationPointsSettingIndex = 0;
						}
						if(m_calibrationPointsSettingRadioButtons[m_calibrationPointsSettingIndex].IsEnabled) {
							m_calibrationPointsSettingRadioButtons[m_calibrationPointsSettingIndex].IsChecked = true;
							break;
						}
					} while(calibrationPointsSettingIndex != m_calibrationPointsSettingIndex);
				} else if(key == Key.F3) {
					// 校正対象の目
					m_trackEyeSettingIndex += 1;
					// F3 cycles the eye choice and F4 the auto-start button, each wrapping at the
					// end of its array.
					if(m_trackEyeSettingIndex >= m_trackEyeSettingRadioButtons.Length) {
						m_trackEyeSettingIndex = 0;
					}
					m_trackEyeSettingRadioButtons[m_trackEyeSettingIndex].IsChecked = true;
				} else if(key == Key.F4) {
					// 校正開始
					m_autoStartSettingIndex += 1;
					if(m_autoStartSettingIndex >= m_autoStartSettingRadioButtons.Length) {
						m_autoStartSettingIndex = 0;
					}
					m_autoStartSettingRadioButtons[m_autoStartSettingIndex].IsChecked = true;
				} else if(key == Key.F5) {
					// 表示位置
					EnterMarginSettingMode();
				} else if(key == Key.Enter) {
					// 設定を決定
					ExitSettingMode(true);
				}
				handled = 1;
			} else if(this.MarginSettingPanel.Visibility == Visibility.Visible) {
				// 表示位置設定モード
				if(key == Key.F1) {
					// 格子表示・非表示
					this.GridCanvas.Visibility = this.GridCanvas.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
				} else if(key == Key.Enter) {
					// 表示位置設定終了
					this.MarginSettingPanel.Visibility = Visibility.Hidden;
					this.SettingPanel.Visibility = Visibility.Visible;
					// Enter commits the dragged frame into the working margin, turning edge
					// indices back into widths, so a right index of 95 becomes a right margin of
					// 5; it reaches TM5Settings only when the settings view is accepted.
					m_settingMargin = new Thickness(m_leftMarginIndex, m_topMarginIndex, 100 - m_rightMarginIndex, 100 - m_bottomMarginIndex);
				}
				handled = 1;
			}
			return handled;
		}

		byte m_calibrationTypeSettingIndex = 0;
		RadioButton[] m_calibrationTypeSettingRadioButtons = null;
		void CalibrationTypeRadioButton_Checked(object sender, RoutedEventArgs e) {
			// If Checked fires during InitializeComponent, before the constructor assigns the
			// arrays, this check ignores it.
			if(m_calibrationTypeSettingRadioButtons != null) {
				for(byte i = 0; i < m_calibrationTypeSettingRadioButtons.Length; i++) {
					if(m_calibrationTypeSettingRadioButtons[i] == e.OriginalSource) {
						// The index is found by matching the checked button's reference in the
						// array.
						m_calibrationTypeSettingIndex = i;
					}
				}
				// Index 1 is the user-driven type, which uses 9 points only, so 9 is selected and
				// the other counts are disabled; any other type enables them again.
				if(m_calibrationTypeSettingIndex == 1) {
					// [ユーザー主導] のときは校正ポイント数 9 で校正する
					this.CalibrationPoint9RadioButton.IsChecked = true;
					this.CalibrationPoint5RadioButton.IsEnabled = false;
					this.CalibrationPoint16RadioButton.IsEnabled = false;
				} else {
					this.CalibrationPoint5RadioButton.IsEnabled = true;
					this.CalibrationPoint16RadioButton.IsEnabled = true;
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Selected point-count index: 0 is 5 points, 1 is 9 and 2 is 16, matching the type mapping
		/// in StartCalibration.
		/// </summary>
		byte m_calibrationPointsSettingIndex = 0;
		RadioButton[] m_calibrationPointsSettingRadioButtons = null;
		void CalibrationPointRadioButton_Checked(object sender, RoutedEventArgs e) {
			if(m_calibrationPointsSettingRadioButtons != null) {
				for(byte i = 0; i < m_calibrationPointsSettingRadioButtons.Length; i++) {
					if(m_calibrationPointsSettingRadioButtons[i] == e.OriginalSource) {
						m_calibrationPointsSettingIndex = i;
					}
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Selected eye index: 0 left, 1 right, 2 both, the same values that UpdateFrame and
		/// ShowCalibrationScore read from TM5UseEye.
		/// </summary>
		byte m_trackEyeSettingIndex = 0;
		RadioButton[] m_trackEyeSettingRadioButtons = null;
		void TrackEyeRadioButton_Checked(object sender, RoutedEventArgs e) {
			if(m_trackEyeSettingRadioButtons != null) {
				for(byte i = 0; i < m_trackEyeSettingRadioButtons.Length; i++) {
					if(m_trackEyeSettingRadioButtons[i] == e.OriginalSource) {
						m_trackEyeSettingIndex = i;
					}
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// Selected auto-start button index in button order (3 s, 5 s, 10 s, 20 s, Off), not the
		/// stored mode value.
		/// </summary>
		byte m_autoStartSettingIndex = 0;
		RadioButton[] m_autoStartSettingRadioButtons = null;
		void AutoStartRadioButton_Checked(object sender, RoutedEventArgs e) {
			if(m_autoStartSettingRadioButtons != null) {
				for(byte i = 0; i < m_autoStartSettingRadioButtons.Length; i++) {
					if(m_autoStartSettingRadioButtons[i] == e.OriginalSource) {
						m_autoStartSettingIndex = i;
					}
				}
			}
			e.Handled = true;
		}

		internal void UpdateFrame(TM5Imports.QLFrameData frameData) {
			// Handles one camera frame; because it updates WPF elements it must run on the
			// window's dispatcher thread. In the position-check view it draws the image, distance
			// marker, pupils and glints, tracks how long each eye has been found and may start
			// calibration. In one-point mode it collects gaze samples once sampling is on. Frames
			// are ignored otherwise.
			if(!m_isOnePointCalibration) {
				if(this.PositionCheckPanel.Visibility != Visibility.Visible) {
					return;
				}

				// 角膜反射画像を更新
				var bitmap = BitmapSource.Create(
					frameData.ImageData.Width, frameData.ImageData.Height, 96, 96,
					PixelFormats.Indexed8,
					m_grayScalePalette,
					frameData.ImageData.PixelData,
					frameData.ImageData.Width * frameData.ImageData.Height,
					frameData.ImageData.Width);
				// The frame is read as 8-bit indexed pixels with the gray palette, one byte per
				// pixel, so the stride is the width and the buffer size is width × height.
				this.Image.Source = bitmap;

				// 倍率
				double ratio = this.Image.ActualHeight > 0 ? this.Image.ActualHeight / bitmap.PixelHeight : 0;

				// 基準となる角膜反射の距離を変更
				if(this.DistanceCanvas.ActualHeight > 0 && frameData.Distance > 0) {
					// The marker's top is (distance − 40) × height / 40, clamped to the canvas, so
					// 40 puts it at the top, 80 at the bottom and 60 on a canvas 200 high at 100.
					// A distance of 0 or a canvas with no height hides it.
					Canvas.SetTop(this.PositionRectangle, Math.Max(0, Math.Min((frameData.Distance - 40.0) * this.DistanceCanvas.ActualHeight / 40.0, this.DistanceCanvas.ActualHeight)));
					this.PositionRectangle.Visibility = Visibility.Visible;
				} else {
					this.PositionRectangle.Visibility = Visibility.Hidden;
				}

				// 左目が検出できているかどうか
				if(frameData.LeftEye.Found && ratio > 0) {
					// 左目の角膜反射中心位置を移動
					Canvas.SetLeft(this.LeftEyeCross, frameData.LeftEye.Pupil.x * ratio);
					// Image coordinates are scaled by the ratio of the displayed image height to
					// the bitmap's pixel height; a ratio of 0, before the image is laid out, makes
					// the eye count as not found.
					Canvas.SetTop(this.LeftEyeCross, frameData.LeftEye.Pupil.y * ratio);
					this.LeftEyeCross.Visibility = Visibility.Visible;

					// 左目の反射点1
					Canvas.SetLeft(this.LeftGlint0, frameData.LeftEye.Glint0.x * ratio);
					Canvas.SetTop(this.LeftGlint0, frameData.LeftEye.Glint0.y * ratio);
					this.LeftGlint0.Visibility = Visibility.Visible;

					// 左目の反射点2
					Canvas.SetLeft(this.LeftGlint1, frameData.LeftEye.Glint1.x * ratio);
					Canvas.SetTop(this.LeftGlint1, frameData.LeftEye.Glint1.y * ratio);
					this.LeftGlint1.Visibility = Visibility.Visible;

					// 検出開始時刻
					if(!m_eyeDetectStartTimeL.HasValue) {
						// The detection start is set once and survives short losses; the run start
						// marks the beginning of the current unbroken detection.
						m_eyeDetectStartTimeL = frameData.ImageData.Timestamp;
					}

					if(!m_eyeLastDetectStartTimeL.HasValue) {
						m_eyeLastDetectStartTimeL = frameData.ImageData.Timestamp;
					}

					// Any found frame ends the current lost run.
					m_eyeLostStartTimeL = null;
				} else {
					// 左目が未検出
					this.LeftEyeCross.Visibility = Visibility.Hidden;
					this.LeftGlint0.Visibility = Visibility.Hidden;
					this.LeftGlint1.Visibility = Visibility.Hidden;

					if(!m_eyeLostStartTimeL.HasValue) {
						// The lost run begins at the first missed frame.
						m_eyeLostStartTimeL = frameData.ImageData.Timestamp;
					}

					// 未検出状態が500ms続いた場合は、未検出とみなす
					if(frameData.ImageData.Timestamp - m_eyeLostStartTimeL.Value >= 500) {
						m_eyeDetectStartTimeL = null;
					}

					// A found run that ends within 200 of its start also restarts the count: found
					// at 1000 and lost at 1150 clears the start, so the next found frame begins a
					// new count. The run start is cleared either way, so the next found frame
					// opens a new run.
					if(m_eyeLastDetectStartTimeL.HasValue) {
						if(frameData.ImageData.Timestamp - m_eyeLastDetectStartTimeL.Value <= 200) {
							// 検出状態が 200 ms続いていない場合は、未検出とみなす
							m_eyeDetectStartTimeL = null;
						}

						m_eyeLastDetectStartTimeL = null;
					}
				}

				// 右目が検出できているかどうか
				if(frameData.RightEye.Found && ratio > 0) {
					// 右目の角膜反射中心位置を移動
					Canvas.SetLeft(this.RightEyeCross, frameData.RightEye.Pupil.x * ratio);
					// The right eye is tracked the same way with its own timestamps.
					Canvas.SetTop(this.RightEyeCross, frameData.RightEye.Pupil.y * ratio);
					this.RightEyeCross.Visibility = Visibility.Visible;

					// 右目の反射点1
					Canvas.SetLeft(this.RightGlint0, frameData.RightEye.Glint0.x * ratio);
					Canvas.SetTop(this.RightGlint0, frameData.RightEye.Glint0.y * ratio);
					this.RightGlint0.Visibility = Visibility.Visible;

					// 右目の反射点2
					Canvas.SetLeft(this.RightGlint1, frameData.RightEye.Glint1.x * ratio);
					Canvas.SetTop(this.RightGlint1, frameData.RightEye.Glint1.y * ratio);
					this.RightGlint1.Visibility = Visibility.Visible;

					// 検出開始時刻
					if(!m_eyeDetectStartTimeR.HasValue) {
						m_eyeDetectStartTimeR = frameData.ImageData.Timestamp;
					}

					if(!m_eyeLastDetectStartTimeR.HasValue) {
						m_eyeLastDetectStartTimeR = frameData.ImageData.Timestamp;
					}

					m_eyeLostStartTimeR = null;
				} else {
					// 右目が未検出
					this.RightEyeCross.Visibility = Visibility.Hidden;
					this.RightGlint0.Visibility = Visibility.Hidden;
					this.RightGlint1.Visibility = Visibility.Hidden;

					if(!m_eyeLostStartTimeR.HasValue) {
						m_eyeLostStartTimeR = frameData.ImageData.Timestamp;
					}

					// 未検出状態が500ms続いた場合は、未検出とみなす
					if(frameData.ImageData.Timestamp - m_eyeLostStartTimeR.Value >= 500) {
						m_eyeDetectStartTimeR = null;
					}

					if(m_eyeLastDetectStartTimeR.HasValue) {
						if(frameData.ImageData.Timestamp - m_eyeLastDetectStartTimeR.Value <= 200) {
							// 検出状態が 200 ms続いていない場合は、未検出とみなす
							m_eyeDetectStartTimeR = null;
						}

						m_eyeLastDetectStartTimeR = null;
					}
				}

				// 校正開始を検出している場合は校正開始
				if(TM5Settings.Current.TM5CalibrationStartMode != 2) {
					// Stored start mode to delay: 0 gives 3000, 1 gives 5000, 3 gives 10000 and 4
					// gives 20000, while mode 2 (Off) never starts on its own. With mode 1 and the
					// left eye, a detection that started at 1000 triggers on the first frame at
					// 6000 or later.
					double startTimeToCalibrate = 3000;
					switch(TM5Settings.Current.TM5CalibrationStartMode) {
					case 1:
						startTimeToCalibrate = 5000;
						break;
					case 3:
						startTimeToCalibrate = 10000;
						break;
					case 4:
						startTimeToCalibrate = 20000;
						break;
					}

					// Which eyes must be held past the delay: setting 0 needs the left, 1 the
					// right, 2 both.
					bool shouldStartCalibration = false;
					switch(TM5Settings.Current.TM5UseEye) {
						// 左目で検出の場合
						case 0:
							if(m_eyeDetectStartTimeL.HasValue && frameData.ImageData.Timestamp - m_eyeDetectStartTimeL.Value >= startTimeToCalibrate) {
								shouldStartCalibration = true;
							}
							break;

						// 右目で検出の場合
						case 1:
							if(m_eyeDetectStartTimeR.HasValue && frameData.ImageData.Timestamp - m_eyeDetectStartTimeR.Value >= startTimeToCalibrate) {
								shouldStartCalibration = true;
							}
							break;

						// 両目で検出の場合
						case 2:
							if(m_eyeDetectStartTimeL.HasValue && frameData.ImageData.Timestamp - m_eyeDetectStartTimeL.Value >= startTimeToCalibrate
								&& m_eyeDetectStartTimeR.HasValue && frameData.ImageData.Timestamp - m_eyeDetectStartTimeR.Value >= startTimeToCalibrate) {

								shouldStartCalibration = true;
							}
							break;
					}

					// Hiding the position-check panel before StartCalibration also stops later
					// frames from triggering again, because UpdateFrame returns early while that
					// panel is hidden.
					if(shouldStartCalibration) {
						// 位置調整表示終了
						this.PositionCheckPanel.Visibility = Visibility.Hidden;

						// 校正を開始
						StartCalibration();
					}
				}
			} else {
				// Sampling starts only once the one-point target's shrink animation has completed.
				if(m_isCalculatingOnePointCalibrationBias) {
					byte trackEyeSetting = TM5Settings.Current.TM5UseEye;
					if(frameData.LeftEye.Found) {
						m_onePointCalibrationLeftEyeDataList.Add(frameData.LeftEye.GazePoint);
						// Each list keeps only the 20 newest gaze points, dropping the oldest
						// first.
						if(m_onePointCalibrationLeftEyeDataList.Count > 20) {
							m_onePointCalibrationLeftEyeDataList.RemoveAt(0);
						}
					}
					if(frameData.RightEye.Found) {
						m_onePointCalibrationRightEyeDataList.Add(frameData.RightEye.GazePoint);
						if(m_onePointCalibrationRightEyeDataList.Count > 20) {
							m_onePointCalibrationRightEyeDataList.RemoveAt(0);
						}
					}
					bool leftDone = false;
					bool rightDone = false;
					// An eye the setting does not track counts as done at once: setting 1 skips
					// the left list, setting 0 skips the right, and setting 2 waits for 20 samples
					// from both.
					if(m_onePointCalibrationLeftEyeDataList.Count >= 20 || trackEyeSetting == 1) {
						leftDone = true;
					}
					if(m_onePointCalibrationRightEyeDataList.Count >= 20 || trackEyeSetting == 0) {
						rightDone = true;
					}
					if(leftDone) {
						if(rightDone) {
							// Cleared first so that later frames do not compute the bias again
							// while the window closes.
							m_isCalculatingOnePointCalibrationBias = false;

							// The bias is the mean offset from the centre target at 50, 50 in
							// percent coordinates: gaze x values averaging 47 give +3. An eye with
							// no samples keeps a bias of 0.
							double leftX = 0;
							double leftY = 0;
							if(m_onePointCalibrationLeftEyeDataList.Count > 0) {
								foreach(TM5Imports.QLXYPairFloat data in m_onePointCalibrationLeftEyeDataList) {
									leftX += 50 - data.x;
									leftY += 50 - data.y;
								}
								leftX /= m_onePointCalibrationLeftEyeDataList.Count;
								leftY /= m_onePointCalibrationLeftEyeDataList.Count;
							}
							double rightX = 0;
							double rightY = 0;
							if(m_onePointCalibrationRightEyeDataList.Count > 0) {
								foreach(TM5Imports.QLXYPairFloat data in m_onePointCalibrationRightEyeDataList) {
									rightX += 50 - data.x;
									rightY += 50 - data.y;
								}
								rightX /= m_onePointCalibrationRightEyeDataList.Count;
								rightY /= m_onePointCalibrationRightEyeDataList.Count;
							}
							// The client receives the bias and the window closes; one-point mode
							// shows no score screen.
							m_tm5Client.SetOnePointCalibrationBias(leftX, leftY, rightX, rightY);
							this.Close();
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears all six detection timestamps for both eyes, so the auto-start delay counts again
		/// from the next found frame; called when the window opens and when the settings view is
		/// entered or left.
		/// </summary>
		void ResetAutoStartTime() {
			m_eyeDetectStartTimeL = null;
			m_eyeLastDetectStartTimeL = null;
			m_eyeLostStartTimeL = null;

			m_eyeDetectStartTimeR = null;
			m_eyeLastDetectStartTimeR = null;
			m_eyeLostStartTimeR = null;
		}

		/// <summary>
		/// Applies the saved calibration first; a failure shows the error screen, which closes
		/// after 3 seconds. Then it shows the target at the panel centre and plays the shrink
		/// animation, whose completion turns on sampling in UpdateFrame.
		/// </summary>
		void StartOnePointCalibration() {
			// 位置調整表示終了
			this.PositionCheckPanel.Visibility = Visibility.Hidden;

			TM5Imports.QLError error = m_tm5Client.LoadAndApplyCalibrationData();
			if(error != TM5Imports.QLError.QL_ERROR_OK) {
				ShowCalibrationError($"キャリブレーションデータを読み込めません。[{error.ToString()}]");
				return;
			}

			// Fresh lists for each start, so samples from an earlier attempt are not mixed in.
			m_onePointCalibrationLeftEyeDataList = new List<TM5Imports.QLXYPairFloat>();
			m_onePointCalibrationRightEyeDataList = new List<TM5Imports.QLXYPairFloat>();

			// マウスカーソルを非表示
			Cursor = Cursors.None;

			// 校正中表示開始
			this.CalibratePanel.Visibility = Visibility.Visible;
			this.CalibrationEllipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TM5Settings.Current.TM5CalibrationPointColor));		// 目標色
			// The target is centred at half the panel size, matching the 50, 50 point the bias is
			// measured from.
			Canvas.SetLeft(this.CalibrationTarget, 0.5 * this.CalibratePanel.ActualWidth);
			Canvas.SetTop(this.CalibrationTarget, 0.5 * this.CalibratePanel.ActualHeight);

			// アニメーション生成
			var ellipseStoryboard = new Storyboard();
			// FillBehavior.Stop returns the animated scale to its base value when the storyboard
			// ends.
			ellipseStoryboard.FillBehavior = FillBehavior.Stop;

			// アニメーションオブジェクト生成  目標ターゲットを少し縮小表示
			var ellipseScaleXAnimation = new DoubleAnimationUsingKeyFrames();
			// Scale keyframes: 1.0 until 0.5 s, then a shrink to 0.25 by 0.8 s; the Y animation
			// below is identical.
			ellipseScaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
			ellipseScaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.8))));
			ellipseStoryboard.Children.Add(ellipseScaleXAnimation);

			// 拡大縮小アニメーションの X に適用
			Storyboard.SetTarget(ellipseScaleXAnimation, this.CalibrationEllipse);
			Storyboard.SetTargetProperty(ellipseScaleXAnimation, new PropertyPath("RenderTransform.ScaleX"));

			// アニメーションオブジェクト生成  目標ターゲットを少し縮小表示
			var ellipseScaleYAnimation = new DoubleAnimationUsingKeyFrames();
			ellipseScaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
			ellipseScaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.8))));
			ellipseStoryboard.Children.Add(ellipseScaleYAnimation);

			// 拡大縮小アニメーションの Y に適用
			Storyboard.SetTarget(ellipseScaleYAnimation, this.CalibrationEllipse);
			Storyboard.SetTargetProperty(ellipseScaleYAnimation, new PropertyPath("RenderTransform.ScaleY"));

			// The completion handler removes itself, signals the animation event and turns on
			// sampling.
			ellipseStoryboard.Completed += new EventHandler(this.CalibrationEllipse_AnimationCompleted);
			m_calibrationEllipseStoryboard = ellipseStoryboard;
			m_calibrationEllipseStoryboard.Begin(this, true);
		}

		/// <summary>
		/// Pushes the saved margins to the device, initialises a native calibration of the chosen
		/// type, gets its targets and starts a worker thread. Each native failure is logged, shows
		/// the error screen and returns before any thread exists. Does nothing while a calibration
		/// thread already exists.
		/// </summary>
		void StartCalibration() {
			// マウスカーソルを非表示
			this.Cursor = Cursors.None;

			if(m_calibrationThread == null) {
				TM5Imports.QLError error = TM5Imports.QLError.QL_ERROR_OK;

				// 校正領域
				var calibrationMargin = TM5Settings.Current.TM5CalibrationMargin;
				System.Diagnostics.Trace.WriteLine($"Margin[{calibrationMargin.ToString()}]");
				// Margins are written as whole percents into the settings container, then imported
				// into the device and the API in that order, so they apply to the calibration
				// initialised below.
				error = TM5Imports.QLSettings_SetValueInt32(m_settingID, "SystemCalibrationMarginLeft", (int)calibrationMargin.Left);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLSettings_SetValueInt32[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}
				error = TM5Imports.QLSettings_SetValueInt32(m_settingID, "SystemCalibrationMarginRight", (int)calibrationMargin.Right);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLSettings_SetValueInt32[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}
				error = TM5Imports.QLSettings_SetValueInt32(m_settingID, "SystemCalibrationMarginTop", (int)calibrationMargin.Top);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLSettings_SetValueInt32[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}
				error = TM5Imports.QLSettings_SetValueInt32(m_settingID, "SystemCalibrationMarginBottom", (int)calibrationMargin.Bottom);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLSettings_SetValueInt32[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}

				error = TM5Imports.QLDevice_ImportSettings(m_deviceID, m_settingID);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLDevice_ImportSettings[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}

				error = TM5Imports.QLAPI_ImportSettings(m_settingID);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLAPI_ImportSettings[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}

				// 校正タイプ
				TM5Imports.QLCalibrationType calibrationType = TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_5;
				// Point-count index 0 gives 5, 1 gives 9 and 2 gives 16; the 9-point type becomes
				// its user-driven form when the user-driven calibration type is selected.
				switch(TM5Settings.Current.TM5CalibrationPoints) {
				case 1:
					calibrationType = TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_9;
					break;
				case 2:
					calibrationType = TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_16;
					break;
				}
				if(TM5Settings.Current.TM5CalibrationType == 1 && calibrationType == TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_9) {
					// ユーザー主導
					calibrationType = TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_USERDRIVEN_9;
				}

				// Calibration ID 0 is tried first; if the API reports it invalid, a new
				// calibration is created and initialisation is retried with the returned ID.
				int calibrationID = 0;
				error = TM5Imports.QLCalibration_Initialize(m_deviceID, calibrationID, calibrationType);
				if(error == TM5Imports.QLError.QL_ERROR_INVALID_CALIBRATION_ID) {
					TM5Imports.QLCalibration_Create(0, ref calibrationID);
					error = TM5Imports.QLCalibration_Initialize(m_deviceID, calibrationID, calibrationType);
				}
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLCalibration_Initialize[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}

				// The target array is sized from the type: 5, 9 (regular or user-driven) or 16;
				// GetTargets receives the count by reference.
				int calibrationTargetCount = 5;
				if(calibrationType == TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_9 || calibrationType == TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_USERDRIVEN_9) {
					calibrationTargetCount = 9;
				} else if(calibrationType == TM5Imports.QLCalibrationType.QL_CALIBRATION_TYPE_16) {
					calibrationTargetCount = 16;
				}
				// 目標座標取得
				var targets = new TM5Imports.QLCalibrationTarget[calibrationTargetCount];
				error = TM5Imports.QLCalibration_GetTargets(calibrationID, ref calibrationTargetCount, targets);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					string errorMessage = $"QLCalibration_GetTargets[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorMessage);
					ShowCalibrationError(errorMessage);
					return;
				}

				// The cancel flag is cleared before the worker starts, so an earlier cancel does
				// not stop the new run.
				Thread.VolatileWrite(ref m_cancelCalibration, 0);

				// The user-driven type shows several candidate targets at once and runs
				// CalibrationUserDrivenProc; otherwise a single moving target runs
				// CalibrationProc. Both receive the calibration ID, the targets and the eye
				// setting as one tuple.
				if(TM5Settings.Current.TM5CalibrationType == 1) {
					// ユーザ主導
					this.CalibrationUserDrivenPanel.Visibility = Visibility.Visible;

					m_calibrationThread = new Thread(new ParameterizedThreadStart(CalibrationUserDrivenProc));
					m_calibrationThread.Start(new Tuple<int, TM5Imports.QLCalibrationTarget[], byte>(calibrationID, targets, TM5Settings.Current.TM5UseEye));
				} else {
					// 固定
					// 校正中表示開始
					this.CalibratePanel.Visibility = Visibility.Visible;
					this.CalibrationEllipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TM5Settings.Current.TM5CalibrationPointColor));     // 目標色
					// The target starts at the panel centre, so the first move animates from there
					// to the first point.
					Canvas.SetLeft(this.CalibrationTarget, 0.5 * this.CalibratePanel.ActualWidth);
					Canvas.SetTop(this.CalibrationTarget, 0.5 * this.CalibratePanel.ActualHeight);

					m_calibrationThread = new Thread(new ParameterizedThreadStart(CalibrationProc));
					m_calibrationThread.Start(new Tuple<int, TM5Imports.QLCalibrationTarget[], byte>(calibrationID, targets, TM5Settings.Current.TM5UseEye));
				}
			}
		}

		/// <summary>
		/// Worker for user-driven calibration. The first target is shown alone and calibrated until
		/// it succeeds; the rest are shown in groups of up to four, and a target is calibrated when
		/// the API detects the user looking at it, until every target in the group succeeds. Then
		/// it collects scores, finalises and applies the calibration, and the outcome is reported
		/// to the UI thread in every case.
		/// </summary>
		void CalibrationUserDrivenProc(object state) {
			var arguments = (Tuple<int, TM5Imports.QLCalibrationTarget[], byte>)state;
			var calibrationID = arguments.Item1;
			var calibrationTargets = arguments.Item2;
			TM5Imports.QLError error = TM5Imports.QLError.QL_ERROR_OK;
			string errorDescription = "";
			var status = TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_OK;
			List<Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>> scoreList = null;
			bool completed = false;
			bool canceled = false;
			DispatcherOperation operation = null;
			// Dispatcher waits run in 200 ms slices, so a cancel is noticed within about that
			// time.
			var waitTime = TimeSpan.FromMilliseconds(200);
			int calibratingTargetIndex = 0;

			// 画面更新が終わるのを待つ (キャンセルされた場合は false)
			bool WaitForDispatcher(DispatcherOperation dispatcherOperation) {
				// Waits for a posted UI update, checking the cancel flag between slices; an
				// aborted operation counts as finished, and a cancel sets canceled and returns
				// false.
				var operationStatus = dispatcherOperation.Wait(waitTime);
				while(operationStatus != DispatcherOperationStatus.Completed && operationStatus != DispatcherOperationStatus.Aborted) {
					if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
						canceled = true;
						return false;
					}
					operationStatus = dispatcherOperation.Wait(waitTime);
				}
				return true;
			}

			void RunCalibration() {
				// 最初の1つを表示
				operation = this.Dispatcher.BeginInvoke(new Action<TM5Imports.QLCalibrationTarget>((TM5Imports.QLCalibrationTarget target) => {
					this.CalibrationUserDrivenPanel.Children.Clear();
					var calibrationTarget = CreateUserDrivenTarget();
					var scaleTransform = (ScaleTransform)calibrationTarget.Children[0].RenderTransform;
					scaleTransform.ScaleX = 0.25;
					scaleTransform.ScaleY = 0.25;
					this.CalibrationUserDrivenPanel.Children.Add(calibrationTarget);
					// Target coordinates are percent of the panel, so x = 25 on a panel 1920 wide
					// gives 480.
					double x = target.x / 100.0 * this.CalibrationUserDrivenPanel.ActualWidth;
					double y = target.y / 100.0 * this.CalibrationUserDrivenPanel.ActualHeight;
					Canvas.SetLeft(calibrationTarget, x);
					Canvas.SetTop(calibrationTarget, y);
				}), System.Windows.Threading.DispatcherPriority.Normal, calibrationTargets[calibratingTargetIndex]);
				if(!WaitForDispatcher(operation)) {
					return;
				}

				// 最初の1つはサンプルが取れるまで校正する
				status = TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_OK;
				// Repeats Calibrate and polls GetStatus while it reports calibrating, until the
				// status is OK; a Calibrate error ends the run, and a cancel during polling sets
				// canceled.
				do {
					error = TM5Imports.QLCalibration_Calibrate(calibrationID, calibrationTargets[calibratingTargetIndex].targetId, 1000, false);
					if(error != TM5Imports.QLError.QL_ERROR_OK) {
						errorDescription = $"QLCalibration_Calibrate[{error.ToString()}]";
						ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorDescription);
						return;
					}
					while(TM5Imports.QLCalibration_GetStatus(calibrationID, calibrationTargets[calibratingTargetIndex].targetId, ref status) == TM5Imports.QLError.QL_ERROR_OK
						&& status == TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_CALIBRATING) {
						if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
							canceled = true;
							return;
						}
					}
				} while(status != TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_OK);
				calibratingTargetIndex++;

				// The remaining targets are taken in groups of up to four: with 9 targets the
				// first is done alone and then two groups of four follow.
				while(calibratingTargetIndex < calibrationTargets.Length) {
					// 注視点の候補を設定
					var userDrivenTargets = new TM5Imports.QLCalibrationTarget[Math.Min(4, calibrationTargets.Length - calibratingTargetIndex)];
					var userDrivenTargetIdList = new List<int>();
					for(int i = 0; i < userDrivenTargets.Length; i++) {
						userDrivenTargets[i] = calibrationTargets[calibratingTargetIndex++];
						userDrivenTargetIdList.Add(userDrivenTargets[i].targetId);
					}
					int[] userDrivenTargetIdArray = userDrivenTargetIdList.ToArray();
					// Each target is tagged with its target ID so that later UI updates can find
					// it from the focused ID.
					operation = this.Dispatcher.BeginInvoke(new Action(() => {
						this.CalibrationUserDrivenPanel.Children.Clear();
						foreach(var target in userDrivenTargets) {
							var calibrationTarget = CreateUserDrivenTarget();
							calibrationTarget.Tag = target.targetId;
							this.CalibrationUserDrivenPanel.Children.Add(calibrationTarget);
							double x = target.x / 100.0 * this.CalibrationUserDrivenPanel.ActualWidth;
							double y = target.y / 100.0 * this.CalibrationUserDrivenPanel.ActualHeight;
							Canvas.SetLeft(calibrationTarget, x);
							Canvas.SetTop(calibrationTarget, y);
						}
					}), System.Windows.Threading.DispatcherPriority.Normal, null);
					if(!WaitForDispatcher(operation)) {
						return;
					}

					// ユーザ主導
					while(true) {
						// 入力を待つ
						Thread.Sleep(200);

						// Focus detection looks only at the remaining candidate IDs;
						// focusedTargetID stays −1 when no target is detected.
						int focusedTargetID = -1;
						error = TM5Imports.QLCalibration_DetectFocusedTarget(calibrationID, userDrivenTargetIdArray, userDrivenTargetIdArray.Length, 200, ref focusedTargetID);
						// An internal error from focus detection is not treated as fatal: the ID
						// stays -1 and the loop simply polls again after the next sleep.
						if(error != TM5Imports.QLError.QL_ERROR_OK && error != TM5Imports.QLError.QL_ERROR_INTERNAL_ERROR) {
							errorDescription = $"QLCalibration_DetectFocusedTarget[{error.ToString()}]";
							ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorDescription);
							return;
						}

						// The cancel flag is checked once per polling round.
						if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
							canceled = true;
							return;
						}

						if(focusedTargetID != -1) {
							// 視認できたターゲットを縮小表示
							operation = this.Dispatcher.BeginInvoke(new Action(() => {
								foreach(var child in this.CalibrationUserDrivenPanel.Children) {
									var targetGrid = child as Grid;
									if(targetGrid != null && targetGrid.Tag is int && (int)targetGrid.Tag == focusedTargetID) {
										var scaleTransform = (ScaleTransform)targetGrid.Children[0].RenderTransform;
										scaleTransform.ScaleX = 0.25;
										scaleTransform.ScaleY = 0.25;
										break;
									}
								}
							}), System.Windows.Threading.DispatcherPriority.Normal, null);
							if(!WaitForDispatcher(operation)) {
								return;
							}

							// 視認できた注視点を校正する
							error = TM5Imports.QLCalibration_Calibrate(calibrationID, focusedTargetID, 1000, false);
							if(error != TM5Imports.QLError.QL_ERROR_OK) {
								errorDescription = $"QLCalibration_Calibrate[{focusedTargetID.ToString()}][{error.ToString()}]";
								ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorDescription);
								return;
							}
							while(TM5Imports.QLCalibration_GetStatus(calibrationID, focusedTargetID, ref status) == TM5Imports.QLError.QL_ERROR_OK
								&& status == TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_CALIBRATING) {
								if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
									canceled = true;
									return;
								}
							}
							// The status is read once more after polling ends, so a failed
							// GetStatus is reported as an error instead of being taken as a
							// result.
							error = TM5Imports.QLCalibration_GetStatus(calibrationID, focusedTargetID, ref status);
							if(error != TM5Imports.QLError.QL_ERROR_OK) {
								errorDescription = $"QLCalibration_Calibrate[{error.ToString()}]";
								ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorDescription);
								return;
							}
							if(status == TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_OK) {
								// 校正できた注視点は候補から消す
								userDrivenTargetIdList.Remove(focusedTargetID);
								userDrivenTargetIdArray = userDrivenTargetIdList.ToArray();
							}
							// 校正できた注視点は非表示、できなかった注視点は元の大きさに戻す
							operation = this.Dispatcher.BeginInvoke(new Action(() => {
								foreach(var child in this.CalibrationUserDrivenPanel.Children) {
									var targetGrid = child as Grid;
									if(targetGrid != null && targetGrid.Tag is int && (int)targetGrid.Tag == focusedTargetID) {
										if(status == TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_OK) {
											targetGrid.Visibility = Visibility.Hidden;
										} else {
											var scaleTransform = (ScaleTransform)targetGrid.Children[0].RenderTransform;
											scaleTransform.ScaleX = 1.0;
											scaleTransform.ScaleY = 1.0;
										}
										break;
									}
								}
							}), System.Windows.Threading.DispatcherPriority.Normal, null);
							if(!WaitForDispatcher(operation)) {
								return;
							}
						}

						// 注視点が終了したら抜ける
						if(userDrivenTargetIdList.Count == 0) {
							break;
						}
					}
				}

				// スコア取得
				scoreList = new List<Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>>();
				// Left and right scores are gathered for every target, including the first one.
				foreach(var target in calibrationTargets) {
					TM5Imports.QLCalibrationScore leftScore = new TM5Imports.QLCalibrationScore();
					TM5Imports.QLCalibrationScore rightScore = new TM5Imports.QLCalibrationScore();
					TM5Imports.QLCalibration_GetScoring(calibrationID, target.targetId, TM5Imports.QLEyeType.QL_EYE_TYPE_LEFT, ref leftScore);
					TM5Imports.QLCalibration_GetScoring(calibrationID, target.targetId, TM5Imports.QLEyeType.QL_EYE_TYPE_RIGHT, ref rightScore);
					scoreList.Add(new Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>(target, leftScore, rightScore));
				}

				// 校正を終了
				error = TM5Imports.QLCalibration_Finalize(calibrationID);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					errorDescription = $"QLCalibration_Finalize[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorDescription);
					return;
				}

				error = TM5Imports.QLDevice_ApplyCalibration(m_deviceID, calibrationID);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					errorDescription = $"QLDevice_ApplyCalibration[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorDescription);
					return;
				}
				completed = true;
			}

			RunCalibration();

			// Runs on the UI thread and clears the thread reference, which lets a pending close go
			// through. On success it saves the data, shows the scores and starts the 3-second
			// auto-close. Otherwise it cancels the native calibration and either closes the window
			// after a cancel or shows the error.
			this.Dispatcher.BeginInvoke(new Action(() => {
				m_calibrationThread = null;

				if(completed) {
					// 校正データを保存
					m_tm5Client.SaveCalibrationData(calibrationID);

					ShowCalibrationScore(scoreList);
					m_autoCloseTimer.Start();
				} else {
					TM5Imports.QLCalibration_Cancel(calibrationID);
					if(canceled) {
						this.Close();
					} else {
						ShowCalibrationError(errorDescription);
					}
				}
			}), System.Windows.Threading.DispatcherPriority.Normal);
		}

		/// <summary>
		/// Builds one target: a coloured ellipse with a ScaleTransform as child 0 and a centre dot
		/// as child 1. Other code casts Children[0].RenderTransform to ScaleTransform, so the
		/// ellipse must stay first.
		/// </summary>
		Grid CreateUserDrivenTarget() {
			var target = new Grid();
			target.Style = this.Resources["UserDrivenTargetStyle"] as Style;

			var ellipse = new Ellipse();
			ellipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TM5Settings.Current.TM5CalibrationPointColor));     // 目標色
			ellipse.RenderTransform = new ScaleTransform(1.0, 1.0);
			ellipse.Style = this.Resources["UserDrivenTargetEllipseStyle"] as Style;
			target.Children.Add(ellipse);

			var center = new Ellipse();
			center.Style = this.Resources["UserDrivenTargetCenterStyle"] as Style;
			target.Children.Add(center);

			return target;
		}

		/// <summary>
		/// Worker for fixed-order calibration. For each target it posts a move-and-shrink
		/// animation, waits for it, then calibrates that point with up to five attempts. Afterwards
		/// it scores, finalises and applies the calibration, and reports back to the UI thread in
		/// the same way as the user-driven worker.
		/// </summary>
		void CalibrationProc(object state) {
			var arguments = (Tuple<int, TM5Imports.QLCalibrationTarget[], byte>)state;
			var calibrationID = arguments.Item1;
			var calibrationTargets = arguments.Item2;
			// The eye byte from the settings is cast to the API's eyes-to-use enum, which decides
			// which statuses count as success.
			TM5Imports.QLDeviceEyesToUse eyeTarget = (TM5Imports.QLDeviceEyesToUse)arguments.Item3;
			const int retryCount = 5;
			TM5Imports.QLError error = TM5Imports.QLError.QL_ERROR_OK;
			string errorDescription = "";
			var status = TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_CALIBRATING;
			List<Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>> scoreList = null;
			bool completed = false;
			bool canceled = false;

			void RunCalibration() {
				for(int i = 0; i < calibrationTargets.Length; i += 1) {
					// 校正ポイント表示
					var updateProc = new Action<TM5Imports.QLCalibrationTarget>((TM5Imports.QLCalibrationTarget target) => {
						// 校正目標の座標計算
						double oldLeft = Canvas.GetLeft(this.CalibrationTarget);
						double oldTop = Canvas.GetTop(this.CalibrationTarget);
						// The final position is set at once, and the move is played on the second
						// child of the target's RenderTransform, animated from the old-minus-new
						// offset to 0, so the target appears to slide from its old place.
						double x = target.x / 100.0 * this.CalibratePanel.ActualWidth;
						double y = target.y / 100.0 * this.CalibratePanel.ActualHeight;
						Canvas.SetLeft(this.CalibrationTarget, x);
						Canvas.SetTop(this.CalibrationTarget, y);

						// アニメーションタイミング計算
						double animeTime = Math.Sqrt(Math.Pow(x - oldLeft, 2) + Math.Pow(y - oldTop, 2)) / (this.CalibratePanel.ActualWidth * TM5Settings.Current.TM5CalibrationPointMoveSpeed);

						// アニメーション生成
						var ellipseStoryboard = new Storyboard();
						// Travel time is distance divided by panel width times the speed setting,
						// so the speed is a fraction of the panel width per second: 960 pixels on
						// a panel 1920 wide at speed 0.5 take 1 s.
						ellipseStoryboard.FillBehavior = FillBehavior.Stop;

						// アニメーションオブジェクト生成  目標ターゲットを少し縮小表示
						var ellipseScaleXAnimation = new DoubleAnimationUsingKeyFrames();
						// Timeline: hold full size at the old place for 0.3 s, slide for the
						// travel time, then shrink to 0.25 over 0.3 s; a 1 s move ends the
						// storyboard at 1.6 s.
						ellipseScaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
						ellipseScaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime))));
						ellipseScaleXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime + 0.3))));
						ellipseStoryboard.Children.Add(ellipseScaleXAnimation);

						// 拡大縮小アニメーションの X に適用
						Storyboard.SetTarget(ellipseScaleXAnimation, this.CalibrationEllipse);
						Storyboard.SetTargetProperty(ellipseScaleXAnimation, new PropertyPath("RenderTransform.ScaleX"));

						// アニメーションオブジェクト生成  目標ターゲットを少し縮小表示
						var ellipseScaleYAnimation = new DoubleAnimationUsingKeyFrames();
						ellipseScaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
						ellipseScaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime))));
						ellipseScaleYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime + 0.3))));
						ellipseStoryboard.Children.Add(ellipseScaleYAnimation);

						// 拡大縮小アニメーションの Y に適用
						Storyboard.SetTarget(ellipseScaleYAnimation, this.CalibrationEllipse);
						Storyboard.SetTargetProperty(ellipseScaleYAnimation, new PropertyPath("RenderTransform.ScaleY"));

						// 校正ポイント移動アニメーション生成
						var targetXAnimation = new DoubleAnimationUsingKeyFrames();
						targetXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame((oldLeft - x), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.0))));
						targetXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame((oldLeft - x), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
						targetXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime))));
						targetXAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime + 0.3))));
						ellipseStoryboard.Children.Add(targetXAnimation);
						Storyboard.SetTarget(targetXAnimation, this.CalibrationTarget);
						Storyboard.SetTargetProperty(targetXAnimation, new PropertyPath("RenderTransform.Children[1].X"));

						var targetYAnimation = new DoubleAnimationUsingKeyFrames();
						targetYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame((oldTop - y), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.0))));
						targetYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame((oldTop - y), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3))));
						targetYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime))));
						targetYAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3 + animeTime + 0.3))));
						ellipseStoryboard.Children.Add(targetYAnimation);
						Storyboard.SetTarget(targetYAnimation, this.CalibrationTarget);
						Storyboard.SetTargetProperty(targetYAnimation, new PropertyPath("RenderTransform.Children[1].Y"));

						ellipseStoryboard.Completed += new EventHandler(this.CalibrationEllipse_AnimationCompleted);
						m_calibrationEllipseStoryboard = ellipseStoryboard;
						m_calibrationEllipseStoryboard.Begin(this, true);
					});
					// The animation is posted without waiting on the operation; the worker waits
					// on the completion event instead and checks the cancel flag every 100 ms.
					this.Dispatcher.BeginInvoke(updateProc, System.Windows.Threading.DispatcherPriority.Normal, calibrationTargets[i]);

					// アニメーションが終わるのを待つ
					while(!m_animationCompletedEvent.WaitOne(100)) {
						if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
							canceled = true;
							return;
						}
					}
					if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
						canceled = true;
						return;
					}
					int j;
					// Up to five attempts per point; each sends Calibrate and polls GetStatus
					// until it stops reporting calibrating, and any native error ends the run at
					// once.
					for(j = 0; j < retryCount; j++) {
						// 校正情報を送信
						error = TM5Imports.QLCalibration_Calibrate(calibrationID, calibrationTargets[i].targetId, 1500, false);
						if(error != TM5Imports.QLError.QL_ERROR_OK) {
							errorDescription = $"QLCalibration_Calibrate[{error.ToString()}]";
							ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorDescription);
							return;
						}

						// 校正結果を取得
						status = TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_CALIBRATING;
						while(status == TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_CALIBRATING) {
							error = TM5Imports.QLCalibration_GetStatus(calibrationID, calibrationTargets[i].targetId, ref status);
							if(error != TM5Imports.QLError.QL_ERROR_OK) {
								errorDescription = $"QLCalibration_GetStatus[{error.ToString()}]";
								ApplicationTraceSource.TraceEvent(TraceEventType.Error, 0, errorDescription);
								return;
							}
						}
						// Success depends on the eye setting: left-or-right accepts any status
						// except no data, left also rejects no left data, and right also rejects
						// no right data. If no branch matches, the next attempt runs.
						if((eyeTarget == TM5Imports.QLDeviceEyesToUse.QL_DEVICE_EYES_TO_USE_LEFT_OR_RIGHT && status != TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_NO_DATA) ||
							(eyeTarget == TM5Imports.QLDeviceEyesToUse.QL_DEVICE_EYES_TO_USE_LEFT && (status != TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_NO_DATA && status != TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_NO_LEFT_DATA)) ||
							(eyeTarget == TM5Imports.QLDeviceEyesToUse.QL_DEVICE_EYES_TO_USE_RIGHT && (status != TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_NO_DATA && status != TM5Imports.QLCalibrationStatus.QL_CALIBRATION_STATUS_NO_RIGHT_DATA))) {
							// 成功
							break;
						}
					}
					// When all attempts are used up, the point's coordinates and the last status
					// are reported and the run stops without finalising.
					if(j == retryCount) {
						// 失敗
						errorDescription = $"Calibration point[{calibrationTargets[i].x.ToString()}, {calibrationTargets[i].y.ToString()} ] failed status[{status.ToString()}]";
						ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorDescription);
						return;
					}
					if(Thread.VolatileRead(ref m_cancelCalibration) != 0) {
						canceled = true;
						return;
					}
				}

				// 校正が正常に終了した場合は、校正点のスコアを求める
				scoreList = new List<Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>>();
				foreach(TM5Imports.QLCalibrationTarget target in calibrationTargets) {
					TM5Imports.QLCalibrationScore leftScore = new TM5Imports.QLCalibrationScore();
					TM5Imports.QLCalibrationScore rightScore = new TM5Imports.QLCalibrationScore();
					TM5Imports.QLCalibration_GetScoring(calibrationID, target.targetId, TM5Imports.QLEyeType.QL_EYE_TYPE_LEFT, ref leftScore);
					TM5Imports.QLCalibration_GetScoring(calibrationID, target.targetId, TM5Imports.QLEyeType.QL_EYE_TYPE_RIGHT, ref rightScore);
					scoreList.Add(new Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>(target, leftScore, rightScore));
				}

				error = TM5Imports.QLCalibration_Finalize(calibrationID);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					errorDescription = $"QLCalibration_Finalize[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorDescription);
					return;
				}

				error = TM5Imports.QLDevice_ApplyCalibration(m_deviceID, calibrationID);
				if(error != TM5Imports.QLError.QL_ERROR_OK) {
					errorDescription = $"QLDevice_ApplyCalibration[{error.ToString()}]";
					ApplicationTraceSource.TraceEvent(TraceEventType.Warning, 0, errorDescription);
					return;
				}
				completed = true;
			}

			RunCalibration();

			this.Dispatcher.BeginInvoke(new Action(() => {
				m_calibrationThread = null;

				if(completed) {
					// 校正データを保存
					m_tm5Client.SaveCalibrationData(calibrationID);

					ShowCalibrationScore(scoreList);
					m_autoCloseTimer.Start();
				} else {
					TM5Imports.QLCalibration_Cancel(calibrationID);
					if(canceled) {
						this.Close();
					} else {
						ShowCalibrationError(errorDescription);
					}
				}
			}), System.Windows.Threading.DispatcherPriority.Normal);
		}

		/// <summary>
		/// Runs on the UI thread when a storyboard finishes. It removes the handler from the
		/// current storyboard, releases the worker waiting on the event, and sets the one-point
		/// sampling flag, which only UpdateFrame in one-point mode reads.
		/// </summary>
		void CalibrationEllipse_AnimationCompleted(object sender, EventArgs e) {
			if(m_calibrationEllipseStoryboard != null) {
				m_calibrationEllipseStoryboard.Completed -= this.CalibrationEllipse_AnimationCompleted;
			}
			m_animationCompletedEvent.Set();
			m_isCalculatingOnePointCalibrationBias = true;
		}

		/// <summary>
		/// Replaces the calibration views with the score view. For each target it draws a dot
		/// coloured by its score and one cross per tracked eye, placed at the target plus that
		/// eye's score x and y, all in percent of the panel.
		/// </summary>
		void ShowCalibrationScore(List<Tuple<TM5Imports.QLCalibrationTarget, TM5Imports.QLCalibrationScore, TM5Imports.QLCalibrationScore>> scoreList) {
			// 校正中表示を終了
			this.CalibratePanel.Visibility = Visibility.Hidden;
			this.CalibrationUserDrivenPanel.Visibility = Visibility.Hidden;
			this.CalibrationScorePanel.Visibility = Visibility.Visible;

			foreach(var score in scoreList) {
				var target = score.Item1;
				var leftScore = score.Item2;
				var rightScore = score.Item3;

				// The score shown uses the tracked eye, or the larger of the two scores when both
				// eyes are tracked.
				float s = 0f;
				switch(TM5Settings.Current.TM5UseEye) {
				case 0:
					s = leftScore.score;
					break;
				case 1:
					s = rightScore.score;
					break;
				default:
					s = Math.Max(leftScore.score, rightScore.score);
					break;
				}

				// 目標ポイント
				var targetPoint = new Ellipse();
				targetPoint.Style = this.Resources["ScoreEllipseStyle"] as Style;
				targetPoint.Fill = GetScoreBrush(s);
				Canvas.SetLeft(targetPoint, target.x / 100.0 * this.CalibrationScorePanel.ActualWidth);
				Canvas.SetTop(targetPoint, target.y / 100.0 * this.CalibrationScorePanel.ActualHeight);
				this.CalibrationScorePanel.Children.Add(targetPoint);

				// The left cross is drawn for eye settings 0 and 2, the right cross for 1 and 2.
				if(TM5Settings.Current.TM5UseEye != 1) {
					// 左目
					var leftPoint = new Control();
					leftPoint.Style = this.Resources["GazePointCrossStyleL"] as Style;
					// A target at x = 50 with a left offset of −2 on a panel 1920 wide puts the
					// cross at 48 %, which is 921.6.
					Canvas.SetLeft(leftPoint, (target.x + leftScore.x) / 100.0 * this.CalibrationScorePanel.ActualWidth);
					Canvas.SetTop(leftPoint, (target.y + leftScore.y) / 100.0 * this.CalibrationScorePanel.ActualHeight);
					this.CalibrationScorePanel.Children.Add(leftPoint);
				}
				if(TM5Settings.Current.TM5UseEye > 0) {
					// 右目
					var rightPoint = new Control();
					rightPoint.Style = this.Resources["GazePointCrossStyleR"] as Style;
					Canvas.SetLeft(rightPoint, (target.x + rightScore.x) / 100.0 * this.CalibrationScorePanel.ActualWidth);
					Canvas.SetTop(rightPoint, (target.y + rightScore.y) / 100.0 * this.CalibrationScorePanel.ActualHeight);
					this.CalibrationScorePanel.Children.Add(rightPoint);
				}
			}
		}

		/// <summary>
		/// Score bands: below 10 cyan, below 20 lime, below 30 yellow, otherwise red; 15 gives lime
		/// and exactly 30 gives red.
		/// </summary>
		Brush GetScoreBrush(float score) {
			if(score < 10) {
				return new SolidColorBrush(Colors.Cyan);
			} else if(score < 20) {
				return new SolidColorBrush(Colors.Lime);
			} else if(score < 30) {
				return new SolidColorBrush(Colors.Yellow);
			} else {
				return new SolidColorBrush(Colors.Red);
			}
		}

		/// <summary>
		/// Hides both calibration views, shows the message and starts the 3-second auto-close; used
		/// for native failures before or after a calibration run and for a failed one-point load.
		/// </summary>
		void ShowCalibrationError(string message) {
			this.CalibratePanel.Visibility = Visibility.Hidden;
			this.CalibrationUserDrivenPanel.Visibility = Visibility.Hidden;
			this.CalibrationErrorMessagePanel.Visibility = Visibility.Visible;
			this.ErrorMessageLabel.Text = message;
			m_autoCloseTimer.Start();
		}
	}
}
