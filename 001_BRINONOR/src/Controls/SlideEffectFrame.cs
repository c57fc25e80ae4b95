/*
 * On each navigation the frame shifts its content presenter by its own width and animates it back
 * to zero over Duration with quartic easing. New and forward navigation slide in from the right
 * and back navigation from the left. Other modes start at zero, so no slide shows. Nothing runs
 * when the animation completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Navigation;

namespace BRINONOR.Controls
{
	/// <summary>
	/// Frame with slide out animation
	/// </summary>
	class SlideEffectFrame : NavigationEffectFrame
	{
		/// <summary>
		/// The property is registered on NavigationEffectFrame with a 300 ms default.
		/// </summary>
		public static readonly DependencyProperty durationProperty =
			DependencyProperty.Register("Duration", typeof(Duration), typeof(NavigationEffectFrame),
				new FrameworkPropertyMetadata(new Duration(TimeSpan.FromMilliseconds(300))));

		/// <summary>
		/// Длительность анимации
		/// </summary>
		public Duration Duration {
			get { return (Duration) this.GetValue(durationProperty); }
			set { this.SetValue(durationProperty, value); }
		}

		/// <see cref="BRINONOR.Controls.NavigationEffectFrame.AnimationOut"/>
		protected override void AnimationOut(NavigatingCancelEventArgs e) {
			double startX = 0;
			EasingMode easingMode = EasingMode.EaseInOut;
			switch(e.NavigationMode) {
				case NavigationMode.New:
				case NavigationMode.Forward:
					startX = ActualWidth;
					easingMode = EasingMode.EaseOut;
					break;
				case NavigationMode.Back:
					startX = -ActualWidth;
					easingMode = EasingMode.EaseOut;
					break;
			}
			// A new transform replaces the previous one on each navigation, and Compose lets the
			// new animation take over from any running value.
			TranslateTransform translate = new TranslateTransform(startX, 0);
			ContentPresenter.RenderTransform = translate;
			DoubleAnimation xAnimation = new DoubleAnimation(0.0, Duration);
			// Set the easing function
			QuarticEase easeOut = new QuarticEase();
			easeOut.EasingMode = easingMode;
			xAnimation.EasingFunction = easeOut;
			translate.BeginAnimation(TranslateTransform.XProperty,
				xAnimation, HandoffBehavior.Compose);
		}

		/// <see cref="BRINONOR.Controls.NavigationEffectFrame.AnimationOutComplete"/>
		protected override void AnimationOutComplete(NavigatingCancelEventArgs e) {
		}
	}
}
