/*
 * Frame that fades the old page out before each page change and fades the new one in. Its
 * template is a single ContentPresenter named PART_FrameCP, so no navigation bar is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace BRINONOR.Controls
{
	/// <summary>
	/// Frame with fade out and fade in animation
	/// </summary>
	class FadeEffectFrame : NavigationEffectFrame
	{
		public static readonly DependencyProperty durationProperty =
			DependencyProperty.Register("Duration", typeof(Duration), typeof(FadeEffectFrame),
				new FrameworkPropertyMetadata(new Duration(TimeSpan.FromMilliseconds(200))));

		public FadeEffectFrame()
		{
			ControlTemplate template = new ControlTemplate(typeof(Frame));
			template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter), "PART_FrameCP");
			Template = template;
		}

		/// <summary>
		/// Duration of each fade
		/// </summary>
		public Duration Duration {
			get { return (Duration) this.GetValue(durationProperty); }
			set { this.SetValue(durationProperty, value); }
		}

		/// <see cref="BRINONOR.Controls.NavigationEffectFrame.AnimationOut"/>
		protected override void AnimationOut(NavigatingCancelEventArgs e) {
			DoubleAnimation fadeOut = new DoubleAnimation(0.0, Duration);
			// The cancelled navigation is taken up again once the old page has faded out.
			fadeOut.Completed += (sender, args) => AnimationOutComplete();
			ContentPresenter.BeginAnimation(UIElement.OpacityProperty, fadeOut);
		}

		/// <see cref="BRINONOR.Controls.NavigationEffectFrame.AnimationOutComplete"/>
		protected override void AnimationOutComplete(NavigatingCancelEventArgs e) {
			if (e.Uri != null)
				Navigate(e.Uri);
			else
				Navigate(e.Content);
			ContentPresenter.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, Duration));
		}
	}
}
