using System;
using System.Windows;
using System.Windows.Controls;

namespace Bririvia.TM5.Example
{
    /// <summary>
    /// TM5Client を使うホストプログラムの例
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// TM5クライアント
        /// </summary>
        TM5Client m_client;

        /// <summary>
        /// 接続状態の表示
        /// </summary>
        TextBlock m_connectionText = new TextBlock();

        /// <summary>
        /// 視線データの表示
        /// </summary>
        TextBlock m_eyeDataText = new TextBlock();

        /// <summary>
        /// エントリポイント
        /// </summary>
        [STAThread]
        static void Main()
        {
            new Application().Run(new MainWindow());
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            this.Title = "Bririvia.TM5 Example";
            this.Width = 420;
            this.Height = 180;

            var calibrateButton = new Button { Content = "キャリブレーション", Margin = new Thickness(5), Padding = new Thickness(10, 2, 10, 2) };
            calibrateButton.Click += this.CalibrateButton_Click;
            var onePointButton = new Button { Content = "1点キャリブレーション", Margin = new Thickness(5), Padding = new Thickness(10, 2, 10, 2) };
            onePointButton.Click += this.OnePointButton_Click;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(calibrateButton);
            buttons.Children.Add(onePointButton);

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(m_connectionText);
            panel.Children.Add(m_eyeDataText);
            panel.Children.Add(buttons);
            this.Content = panel;

            // TM5Client はこのスレッド (UIスレッド) のディスパッチャを使う
            m_client = new TM5Client();
            m_client.Initialize();
            m_client.ReportConnectionResult += this.Client_ReportConnectionResult;
            m_client.ReportEyeData += this.Client_ReportEyeData;
            m_client.Connect();

            this.Closed += (sender, e) => m_client.Dispose();
        }

        /// <summary>
        /// 接続結果 (Connect を呼んだスレッドで通知される)
        /// </summary>
        void Client_ReportConnectionResult(object sender, ReportConnectionResultEventArgs e)
        {
            m_connectionText.Text = $"接続: {e.ConnectionState}  CheckDeviceConnected: {m_client.CheckDeviceConnected()}";
            if (e.ConnectionState == ConnectionStates.Connected)
            {
                m_client.Activate();
            }
        }

        /// <summary>
        /// 視線データ (フレーム取得スレッドで通知されるのでUIスレッドに渡す)
        /// </summary>
        void Client_ReportEyeData(object sender, ReportEyeDataEventArgs e)
        {
            var eyeData = e.EyeData;
            string gazePoint = eyeData.GazePoint.HasValue
                ? $"({eyeData.GazePoint.Value.X:0}, {eyeData.GazePoint.Value.Y:0})"
                : "なし";
            string text = $"視点: {gazePoint}  左目: {eyeData.LeftEyeFound}  右目: {eyeData.RightEyeFound}  いずれか: {eyeData.EyeFound}";
            this.Dispatcher.BeginInvoke(new Action(() => m_eyeDataText.Text = text));
        }

        /// <summary>
        /// [キャリブレーション] ボタンクリック
        /// </summary>
        void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_client.CanCalibrate)
            {
                m_client.Calibrate();
            }
        }

        /// <summary>
        /// [1点キャリブレーション] ボタンクリック
        /// </summary>
        void OnePointButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_client.CanOnePointCalibrate)
            {
                m_client.CalibrateWithOnePoint();
            }
        }
    }
}
