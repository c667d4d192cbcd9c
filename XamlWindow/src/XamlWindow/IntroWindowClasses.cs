/*
 * Plays a timed two-step fade-in and then closes the window after a final pause. The constructor
 * calls StartSequence, which stores the timings, builds two opacity animations and chains them
 * through their Completed handlers: da1 fades in Img2, its completion starts da2 on OverlapCanvas,
 * and da2's completion pauses, sets Finished and closes. TryClosing, when attached to the window's
 * Closing event, refuses every close until then.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Threading;

namespace XamlWindow
{
    #region : IntroWindow :

    public partial class IntroWindow : Window
    {
        //Fields
        private bool Finished = false;
        /// <summary>
        /// Millisecond timings set by StartSequence; after it runs, only ThirdDelay_ms is read
        /// again.
        /// </summary>
        private double FirstDelay_ms;
        private double FirstToSecond_ms;
        private double SecondDelay_ms;
        private double SecondToThird_ms;
        private double ThirdDelay_ms;
        private DoubleAnimation da1;
        private DoubleAnimation da2;

        //Methods
        public IntroWindow()
        {
            this.InitializeComponent();
            // With these values, Img2 waits 500 ms and fades over 500 ms. OverlapCanvas then waits
            // 600 ms and fades over 1200 ms, and an 800 ms pause follows, about 3600 ms in all.
            this.StartSequence(500, 500, 600, 1200, 800);
        }

        public void TryClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.Finished == false)
            {
                // Cancelling keeps the window open until DA2_Complete sets Finished.
                e.Cancel = true;
            }
        }

        public void StartSequence(double FirstDelay_ms, double FirstToSecond_ms, double SecondDelay_ms, double SecondToThird_ms, double ThirdDelay_ms)
        {
            this.FirstDelay_ms = FirstDelay_ms;
            this.FirstToSecond_ms = FirstToSecond_ms;
            this.SecondDelay_ms = SecondDelay_ms;
            this.SecondToThird_ms = SecondToThird_ms;
            this.ThirdDelay_ms = ThirdDelay_ms;

            da1 = new DoubleAnimation
            {
                BeginTime = TimeSpan.FromMilliseconds(this.FirstDelay_ms),
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(this.FirstToSecond_ms),
                FillBehavior = FillBehavior.HoldEnd
            };
            da1.Completed += new System.EventHandler(this.DA1_Complete);

            da2 = new DoubleAnimation
            {
                BeginTime = TimeSpan.FromMilliseconds(this.SecondDelay_ms),
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(this.SecondToThird_ms),
                FillBehavior = FillBehavior.HoldEnd
            };
            da2.Completed += new System.EventHandler(this.DA2_Complete);

            this.DA1_Start();
        }
        private void DA1_Start()
        {
            this.Img2.BeginAnimation(OpacityProperty, this.da1);
        }
        private void DA1_Complete(object sender, EventArgs e)
        {
            this.DA2_Start();
        }
        private void DA2_Start()
        {
            this.OverlapCanvas.BeginAnimation(OpacityProperty, this.da2);
        }
        private void DA2_Complete(object sender, EventArgs e)
        {
            Thread.Sleep((int)this.ThirdDelay_ms);
            // Set before Close, or TryClosing would cancel this close too.
            this.Finished = true;
            this.Close();
        }
    }

    #endregion
}
