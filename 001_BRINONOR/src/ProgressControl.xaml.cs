/*
 * Draws a ring of ten ellipses that works either as a spinner or as a progress gauge. In
 * indeterminate mode the ellipses get fading opacities and a DispatcherTimer turns the whole ring
 * by 36 degrees every 75 ms. Start and Stop keep the timer running only in that mode, and the
 * visibility and unload handlers start and stop it. In determinate mode the timer is stopped, the
 * rotation is reset, and Value against MaxValue decides how many ellipses are lit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for ProgressControl.xaml
    /// </summary>
    public partial class ProgressControl : UserControl
    {
        readonly DispatcherTimer animationTimer;

        Color color;
        bool indetermine;
        long maxValue;
        long value;

        /// <summary>
        /// Ordered C0 to C9; index order decides both an ellipse's place on the circle and which
        /// ellipses light first in determinate mode.
        /// </summary>
        List<Ellipse> ellipses;

        public ProgressControl()
        {
            InitializeComponent();
            indetermine = true;
            ellipses = new List<Ellipse>();
            ellipses.Add(C0);
            ellipses.Add(C1);
            ellipses.Add(C2);
            ellipses.Add(C3);
            ellipses.Add(C4);
            ellipses.Add(C5);
            ellipses.Add(C6);
            ellipses.Add(C7);
            ellipses.Add(C8);
            ellipses.Add(C9);

            // ContextIdle priority puts ticks behind layout, rendering and input work; the timer
            // is not started here, only by Start.
            animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, Dispatcher);
            animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
        }

        /// <summary>
        /// Set the progress color
        /// </summary>
        public Color Color
        {
            get { return color; }
            set
            {
                var brush = new SolidColorBrush(value);
                foreach (var e in ellipses)
                    e.Fill = brush;
                color = value;
            }
        }

        public bool Indetermine
        {
            get { return indetermine; }
            set
            {
                if (indetermine == value)
                    return;
                indetermine = value;
                if (indetermine)
                {
                    // The fading gradient is set before starting so the spinner has a visible
                    // tail; if the control is hidden, the timer starts later when visibility turns
                    // true.
                    SetEllipsesOpacity();
                    if (this.IsVisible)
                        Start();
                }
                if (!indetermine)
                {
                    Stop();
                    SpinnerRotate.Angle = 0;
                }
            }
        }

        public long Value
        {
            get { return value; }
            set
            {
                if (this.value == value)
                    return;
                this.value = value;

                UpdateProgress();
            }
        }

        public long MaxValue
        {
            get { return maxValue; }
            set
            {
                if (maxValue == value)
                    return;
                maxValue = value;

                UpdateProgress();
            }
        }

        private void SetEllipsesOpacity()
        {
            double opacity = 0.2;

            // Gradient example: C0 is fully transparent, C1 gets 0.2 and each next one 0.1 more,
            // so C9 reaches 1.0.
            ellipses[0].Opacity = 0;

            for (int i = 1; i < ellipses.Count; i++)
            {
                ellipses[i].Opacity = opacity;
                opacity += 0.1;
            }
        }

        private void UpdateProgress()
        {
            // A zero MaxValue would divide by zero below, so the lit ellipses stay as they were.
            if (MaxValue == 0)
                return;

            // Integer division: Value 45 of MaxValue 100 gives n = 10*45/100 = 4, so the loop
            // lights C9, C8, C7 and C6 at 0.95 and dims the rest to 0.1; progress fills from the
            // end of the list backwards.
            int n = (int)((ellipses.Count * Value) / MaxValue);
            for (int i = 0; i < ellipses.Count; i++)
                ellipses[ellipses.Count - i - 1].Opacity = i < n ? 0.95 : 0.1;
        }

        private void Start()
        {
            if (!Indetermine)
                return;
            // Checking IsEnabled keeps the Tick handler from being attached twice; Stop detaches
            // it again.
            if (animationTimer.IsEnabled)
                return;
            animationTimer.Tick += HandleAnimationTick;
            animationTimer.Start();
        }

        private void Stop()
        {
            if (!animationTimer.IsEnabled)
                return;
            animationTimer.Stop();
            animationTimer.Tick -= HandleAnimationTick;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 36) % 360;
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < ellipses.Count; i++)
            {
                // Each step is 0.4*PI/2 = 0.2*PI, or 36 degrees, matching the tick rotation; with
                // offset PI, ellipse i sits at angle PI + (i+1)*0.2*PI, so C9 lands at 3*PI and
                // gets Left 50, Top 0, the top of a radius-50 circle around (50, 50).
                SetEllipse(i, i + 1, Math.PI, 0.4 * Math.PI / 2.0);
            }
        }

        private void SetEllipse(int n, int nStep, double offset, double step)
        {
            ellipses[n].SetValue(Canvas.LeftProperty, 50.0 + Math.Sin(offset + (nStep * step)) * 50.0);
            ellipses[n].SetValue(Canvas.TopProperty, 50.0 + Math.Cos(offset + (nStep * step)) * 50.0);
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newValue = (bool)e.NewValue;
            if (newValue)
                Start();
            else
                Stop();
        }
    }
}
