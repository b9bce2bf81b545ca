using System.Windows.Controls;
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows;

namespace NavigateProInstallerExe.Controls
{
    /// <summary>
    /// Interaction logic for CircularProgressBar.xaml
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        /// <summary>
        /// Kept as the default brush assigned to ProgressColor in the constructor; ProgressColor
        /// can be replaced afterwards without touching this field.
        /// </summary>
        private Brush m_progressColor;
        public double AngleOfProgress { get; set; }
        private long m_durationInterval;
        private int direction;
        // The Rendering handler of the running chain, so that it can be detached.
        private EventHandler m_onRendering;

        /// <summary>
        /// Divisor for elapsed milliseconds in Start, so one full turn takes this many
        /// milliseconds; XAML sets 10, giving 360 degrees after 10 ms.
        /// </summary>
        public double DurationEachInterval { get; set; }

        public Brush ProgressColor { get; set; }

        public int Direction
        {
            get { return direction; }
            set
            {
                direction = value;
            }
        }

        public CircularProgressBar()
        {
            InitializeComponent();
            m_progressColor = new SolidColorBrush(Colors.LightBlue);
            DurationEachInterval = 15;

            ProgressColor = m_progressColor;

            // Any visibility flip resets the angle and the counter. The chain stops when the
            // control is no longer seen, and a new one begins when it is seen again.
            IsVisibleChanged += (_h, _e) =>
            {
                m_durationInterval = 0;
                AngleOfProgress = 0;
                updateWhenBecomeVisibleChanged();
            };
            direction = 4;
        }

        /// <summary>
        /// Each call detaches the running chain's Rendering handler and attaches a fresh one; on
        /// reaching 360 it detaches itself and calls Start again, so a single chain loops until
        /// the control is no longer seen.
        /// </summary>
        public void Start()
        {
            // Define the target angle.
            double targetAngle = 360;

            // Create a stopwatch to measure elapsed time.
            var sw = new Stopwatch();

            // Define a function to handle rendering events.
            void onRendering(object _, EventArgs _e)
            {
                // Calculate the increment in angle based on elapsed time.
                var inc = targetAngle * sw.ElapsedMilliseconds / DurationEachInterval;

                // If the increment is greater than or equal to the target angle, complete the rendering.
                if (inc >= targetAngle)
                {
                    // Detach before restarting, otherwise every lap would leave one more handler
                    // on Rendering and the spin would speed up.
                    CompositionTarget.Rendering -= onRendering;
                    sw.Stop();

                    // Increment the duration if elapsed time is greater than 0.
                    if (sw.ElapsedMilliseconds > 0)
                        m_durationInterval++;

                    // Start the progress bar animation again.
                    Start();

                    // Return here so AngleOfProgress is never set to a value of 360 or more; the
                    // next lap starts again from zero.
                    return;
                }
                // Update the progress bar angle with the incremented angle.
                AngleOfProgress = inc;
            }
            // Attach the onRendering function to the rendering event, in place of the one before.
            CompositionTarget.Rendering -= m_onRendering;
            m_onRendering = onRendering;
            CompositionTarget.Rendering += m_onRendering;
            // Start the stopwatch to measure elapsed time.
            sw.Start();
        }

        private void updateWhenBecomeVisibleChanged()
        {
            if (!IsVisible)
            {
                CompositionTarget.Rendering -= m_onRendering;
                return;
            }
            Start();
        }
    }
}
