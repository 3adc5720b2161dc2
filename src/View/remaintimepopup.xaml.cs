using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    /// <summary>
    /// 남은 시간 팝업
    /// </summary>
    public partial class RemainTimePopup : BasePopup
    {
        /// <summary>
        /// 타이머
        /// </summary>
        private DispatcherTimer Timer { get; set; }

        /// <summary>
        /// 남은 초
        /// </summary>
        private int _remainingSeconds = 15;

        /// <summary>
        /// 기본 생성자
        /// </summary>
        public RemainTimePopup()
        {
            InitializeComponent();

            // 뷰 데이터와 UI 동기화 시키기
            this.DataContext = MainViewModel.Instance;
        }

        /// <summary>
        /// 페이지 로드 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Guarded so a repeated Loaded event does not attach a second timer, which would make
            // the countdown run twice as fast.
            if (Timer == null)
            {
                Timer = new DispatcherTimer(); Timer.Interval = System.TimeSpan.FromSeconds(1);
                Timer.Tick += Timer_Tick;

                // 타이머 시작
                Timer.Start();
            }
        }

        /// <summary>
        /// 페이지 언로드 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                // 타이머 중지
                Timer.Stop();
                // Detaching the handler stops the timer from keeping this popup alive after
                // unload.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        /// <summary>
        /// 그리드 클릭 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [LogAspect]
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 사운드 플레이
            Player.Play(SOUND_TYPES.CLICK);

            // 타이머 중지
            if (Timer != null) Timer.Stop();

            // 재시작을 사용자가 누름
            MainViewModel.Instance.RemainTime = 60;

            // DialogResult true tells the modal caller the user chose to continue.
            DialogResult = true; Close();
        }

        /// <summary>
        /// 타이머 틱 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [LogAspect]
        private void Timer_Tick(object sender, System.EventArgs e)
        {
            // Counts down from 15, so the first tick shows 14 and the popup closes on the
            // fifteenth tick, about 15 seconds after load.
            _remainingSeconds--;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            if (_remainingSeconds <= 0)
            {
                // Stopped before closing so no further tick runs against a closed window.
                if (Timer != null) Timer.Stop();
                DialogResult = false; Close();
            }
        }
    }
}
