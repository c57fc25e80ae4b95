/*
 * Slides a label back and forth inside a canvas when its text is wider than the control, and
 * leaves it still when it fits. Changes to the Text dependency property and resizes of the
 * control or of its label all lead to SetupAnimation. That method reads the current rendered
 * widths of the label and canvas, so its result depends on layout having run. OnPropertyChanged
 * copies inherited font size changes onto the label.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRINONOR.Controls
{
    /// <summary>
    /// Interaction logic for Marque.xaml
    /// </summary>
    public partial class Marque : UserControl
    {

        public Marque()
        {
            InitializeComponent();
            tbmarquee.SizeChanged += UserControl_SizeChanged;
        }

        /// <summary>
        /// Registered under the name Text. Its change callback writes the new string into the label
        /// and rebuilds the animation, which also covers values set by binding or SetValue that
        /// never pass through the CLR setter.
        /// </summary>
        static readonly DependencyProperty textProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(Marque),
            new PropertyMetadata(Marque.TextChanged));

        /// <summary>
        /// Gap in pixels kept between the label's edge and the canvas edge at each end of the
        /// scroll.
        /// </summary>
        private const int EDGE_GAP = 25;
        /// <summary>
        /// Length of one pass in either direction; with auto-reverse, a full cycle takes twice
        /// this.
        /// </summary>
        private const double _marqueeTimeInSeconds = 5.0;

        private static void TextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Marque marque = o as Marque;
            marque.tbmarquee.Content = e.NewValue as string;
            marque.SetupAnimation();
        }

        private static void FontSizeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Marque marque = o as Marque;
            marque.tbmarquee.FontSize = (double)e.NewValue;
            marque.SetupAnimation();
        }

        public string Text
        {
            get
            {
                return (string)GetValue(textProperty);
            }
            set
            {
                tbmarquee.Content = value;
                SetValue(textProperty, value);
            }
        }

        protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == Marque.FontSizeProperty)
            {
                tbmarquee.FontSize = (double)e.NewValue;
            }
        }

        private void SetupAnimation()
        {
            // Text that fits needs no scrolling. Passing null removes any running animation on
            // Canvas.Right, so the label falls back to its base position.
            if (tbmarquee.ActualWidth < canMain.ActualWidth)
            {
                tbmarquee.BeginAnimation(Canvas.RightProperty, null);
                return;
            }

            // Worked example with a 300 px label in a 200 px canvas: From is -300 + 200 - 25 =
            // -125, which puts the label's left edge 25 px inside the canvas with its tail hidden
            // on the right. To is 25, which puts the right edge 25 px inside with the head hidden
            // on the left.
            double from = -tbmarquee.ActualWidth + canMain.ActualWidth - EDGE_GAP;

            //Center content
            double h = this.canMain.ActualHeight - this.tbmarquee.ActualHeight;
            // A top margin of half the spare height centres the label vertically; it is set only
            // on this scrolling path.
            this.tbmarquee.Margin = new Thickness(0, h / 2, 0, 0);
            System.Windows.Media.Animation.DoubleAnimation doubleAnimation = new System.Windows.Media.Animation.DoubleAnimation();
            doubleAnimation.From = from;
            doubleAnimation.To = EDGE_GAP;
            // The animation runs forever and auto-reverses, so the text slides one way in five
            // seconds and back in the next five.
            doubleAnimation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            doubleAnimation.AutoReverse = true;
            doubleAnimation.Duration = new System.Windows.Duration(System.TimeSpan.FromSeconds(_marqueeTimeInSeconds));
            tbmarquee.BeginAnimation(Canvas.RightProperty, doubleAnimation);
        }

        private System.Windows.Media.FormattedText GetFormattedText()
        {
            return new System.Windows.Media.FormattedText(Content.ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(tbmarquee.FontFamily, tbmarquee.FontStyle, tbmarquee.FontWeight, tbmarquee.FontStretch, tbmarquee.FontFamily),
            tbmarquee.FontSize, tbmarquee.Foreground);

        }

        /// <summary>
        /// A resize changes the canvas width, or the label width once layout has measured new text,
        /// so the fit test and the scroll range are recomputed.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetupAnimation();
        }
    }
}
