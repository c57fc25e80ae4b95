/*
 * A label that scrolls its text sideways when the text is wider than the label. Each change of
 * Content measures the text with the label's current font settings and starts or stops a
 * half-second timer. Each tick applies the current horizontal offset and then advances it by 5, or
 * resets it to 0 once the remaining text fits. The width check runs only when Content changes, not
 * when the label is resized.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Globalization;

namespace BRINONOR.Controls
{
    public class RollingLabel : Label
    {
        /// <summary>
        /// Registers a separate string "Content" property on RollingLabel, which hides Label's own
        /// Content property.
        /// </summary>
        private static readonly DependencyProperty contentProperty =
            DependencyProperty.Register("Content", typeof(String), typeof(RollingLabel), new PropertyMetadata());

        public RollingLabel()
        {
            this.Style = this.FindResource("WhiteLabel") as Style;
        }

        public string Content
        {
            get { return (string)this.GetValue(contentProperty); }
            set { this.SetValue(contentProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The width is measured from a FormattedText built with the label's own font family,
            // style, weight, stretch, size and brush, then compared with ActualWidth.
            if (e.Property.Name.Equals("Content"))
            {
                FormattedText formattedText = new FormattedText(this.Content ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(this.FontFamily, this.FontStyle,
                    this.FontWeight,
                    this.FontStretch, this.FontFamily), this.FontSize, this.Foreground);

                textWidth = formattedText.Width;

                if (textWidth > this.ActualWidth)
                {
                    StartTimer();
                }
                else
                {
                    StopTimer();
                }
            }
        }


        private static readonly TimeSpan INTERVAL = new TimeSpan(0, 0, 0, 0, 500);
        private double xShift;
        private double xIncr = 5;
        private double textWidth;
        private DispatcherTimer rollingTimer;

        private void StartTimer()
        {
            if (rollingTimer != null)
            {
                return;
            }

            rollingTimer = new DispatcherTimer();
            rollingTimer.Interval = INTERVAL;
            rollingTimer.Tick += new EventHandler(rollingTimer_Tick);

            rollingTimer.Start();
        }

        private void StopTimer()
        {
            if (rollingTimer == null)
            {
                return;
            }

            rollingTimer.Stop();
            rollingTimer = null;
            xShift = 0;
            this.RenderTransform = Transform.Identity;
        }

        /// <summary>
        /// The offset is applied first and advanced afterwards. For example, with text width 300
        /// and label width 200, the ticks apply 0, 5, ... 95, then 100; at that point 300 - 100
        /// &lt;= 200 resets the offset, so the next tick applies 0 again.
        /// </summary>
        private void rollingTimer_Tick(object sender, EventArgs e)
        {
            this.RenderTransform = new TranslateTransform(-xShift, 0);

            if (textWidth - xShift <= this.ActualWidth)
            {
                xShift = 0;
            }
            else
            {
                xShift += xIncr;
            }
        }
    }
}
