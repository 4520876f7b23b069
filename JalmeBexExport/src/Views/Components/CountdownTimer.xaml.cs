/*
 * A text block that counts down once per second, publishing the remaining seconds as text through
 * the Time property and its change notification. The constructor starts a 50-second run at once.
 * When the count reaches zero, the timer stops and the TimerElapsed command runs. If no command is
 * bound at a tick, the timer stops without counting.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jalmebex.Views.Components
{
    /// <summary>
    /// Interaction logic for CountdownTimer.xaml
    /// </summary>
    public partial class CountdownTimer : TextBlock, INotifyPropertyChanged
    {
        private DispatcherTimer _timer = new DispatcherTimer(DispatcherPriority.Normal);
        private TimeSpan _timeSpan;
        /// <summary>
        /// Text shown before the first tick; the constructor's run replaces it with "50" one second
        /// after starting.
        /// </summary>
        private string _time = "51";

        /// <summary>
        /// Propety changed event handler
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occure event on property changed
        /// </summary>
        /// <param name="memberName"></param>
        public void OnNotifyPropertyChanged([CallerMemberName] string memberName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
        }

        public static readonly DependencyProperty TimerElapsedProperty =
        DependencyProperty.Register("TimerElapsed", typeof(ICommand), typeof(CountdownTimer), new UIPropertyMetadata(null));

        public ICommand TimerElapsed
        {
            get { return (ICommand)GetValue(TimerElapsedProperty); }
            set { SetValue(TimerElapsedProperty, value); }
        }

        /// <summary>
        /// Countdown time
        /// </summary>
        public string Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value;
                OnNotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Main constructor
        /// </summary>
        public CountdownTimer()
        {
            InitializeComponent();
            Start(50);
        }

        /// <summary>
        /// Start count down timer
        /// </summary>
        public void Start(int seconds)
        {
            _timeSpan = TimeSpan.FromSeconds(seconds);

            _timer.Interval = new TimeSpan(0, 0, 1);
            // Removing before adding keeps repeated Start calls from attaching DecreaseTimer
            // twice, which would fire two handlers per tick.
            _timer.Tick -= DecreaseTimer;
            _timer.Tick += DecreaseTimer;

            _timer.Start();
        }

        private void DecreaseTimer(object sender, EventArgs e)
        {
            // Stopping here holds until Start is called again, so the command must be set before
            // the first tick.
            if (TimerElapsed == null)
            {
                _timer.Stop();
                return;
            }

            // The value is shown before it is decremented, so Start(50) displays 50 down to 0 over
            // 51 ticks, and the command runs on the tick that shows 0.
            Time = _timeSpan.TotalSeconds.ToString();

            if (_timeSpan == TimeSpan.Zero)
            {
                _timer.Stop();
                TimerElapsed?.Execute(null);

                return;
            }

            _timeSpan = _timeSpan.Add(TimeSpan.FromSeconds(-1));
        }
    }
}
