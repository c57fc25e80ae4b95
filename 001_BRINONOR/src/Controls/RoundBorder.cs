/*
 * Draws the border as one rounded rectangle filled with Background, swapping the fill when the
 * border is pressed or hovered while ColorEffects is on. Mouse enter and leave and changes to
 * Pressed each call InvalidateVisual so OnRender runs again with the new state. The default hover
 * and pressed brushes come from resources and are shared by all instances.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace BRINONOR.Controls
{
	/// <summary>
	/// Draws a rounded border. Pressing the button overrides the background color.
	/// The ColorEffects property disables effects.
	/// </summary>
	public class RoundBorder : Border
	{
		/// <summary>
		/// Only Pressed has a change callback; changing the other properties does not trigger a
		/// redraw by itself.
		/// </summary>
		private static readonly DependencyProperty pressedProperty =
			DependencyProperty.Register("Pressed", typeof(bool), typeof(RoundBorder),
				new PropertyMetadata(new PropertyChangedCallback(PressedChanged)));

		private static readonly DependencyProperty colorEffectsProperty =
			DependencyProperty.Register("ColorEffects", typeof(bool), typeof(RoundBorder));

		private static readonly DependencyProperty overBackgroundProperty =
			DependencyProperty.Register("OverBackground", typeof(Brush), typeof(RoundBorder));

		private static readonly DependencyProperty pressedBackgroundProperty =
			DependencyProperty.Register("PressedBackground", typeof(Brush), typeof(RoundBorder));

		private double rad = 12;
		private static Brush defaultOverBackground = null;
		private static Brush defaultPressedBackground = null;

		public RoundBorder() {
			// The static defaults are looked up on the first construction and then reused by later
			// instances; FindResource throws if a key cannot be found.
			if(defaultOverBackground == null) {
				defaultOverBackground = FindResource("DefaultOverBackground") as Brush;
			}
			if(defaultPressedBackground == null) {
				defaultPressedBackground = FindResource("DefaultPressedBackground") as Brush;
			}
			this.Style = null;
			this.ColorEffects = true;
			this.MouseEnter += new MouseEventHandler(RoundBorder_MouseEnter);
			this.MouseLeave += new MouseEventHandler(RoundBorder_MouseLeave);
		}

		private static void PressedChanged(System.Windows.DependencyObject o, System.Windows.DependencyPropertyChangedEventArgs e) {
			RoundBorder b = o as RoundBorder;
			b.InvalidateVisual();
		}

		public bool Pressed {
			get { return (bool)GetValue(pressedProperty); }
			set { SetValue(pressedProperty, value); }
		}

		public bool ColorEffects {
			get { return (bool)GetValue(colorEffectsProperty); }
			set { SetValue(colorEffectsProperty, value); }
		}

		public Brush OverBackground {
			get {
				return (Brush)GetValue(overBackgroundProperty);
			}
			set {
				SetValue(overBackgroundProperty, value);
			}
		}

		public Brush PressedBackground {
			get {
				return (Brush)GetValue(pressedBackgroundProperty);
			}
			set {
				SetValue(pressedBackgroundProperty, value);
			}
		}

		private void RoundBorder_MouseLeave(object sender, MouseEventArgs e) {
			this.InvalidateVisual();
		}

		private void RoundBorder_MouseEnter(object sender, MouseEventArgs e) {
			this.InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext) {
			Rect r = new Rect(this.RenderSize);
			Brush bg = this.Background;
			// With a null Background nothing is drawn, including the border line.
			if(bg == null) {
				return;
			}
			bool brushChanged = false;
			if(ColorEffects) {
				// Pressed takes precedence over hover; each case uses the explicit brush, then the
				// resource default for a fully transparent background, then a brightened solid
				// colour, and leaves gradient or other brushes unchanged.
				if(Pressed) {
					if(PressedBackground != null) {
						bg = PressedBackground;
						brushChanged = true;
					} else if(IsTransparentBackground(bg)) {
						bg = defaultPressedBackground;
						brushChanged = true;
					} else {
						// brighter color
						SolidColorBrush b = bg as SolidColorBrush;
						if(b != null) {
							bg = new SolidColorBrush(Brighter(Brighter(b.Color)));
							brushChanged = true;
						}
					}
				} else if(this.IsMouseOver) {
					if(OverBackground != null) {
						bg = OverBackground;
						brushChanged = true;
					} else if(IsTransparentBackground(bg)) {
						bg = defaultOverBackground;
						brushChanged = true;
					} else {
						// brighter color
						SolidColorBrush b = bg as SolidColorBrush;
						if(b != null) {
							bg = new SolidColorBrush(Brighter(b.Color));
							brushChanged = true;
						}
					}
				}
			}
			// An unchanged transparent background is drawn with no fill, so only the border line
			// shows.
			if(IsTransparentBackground(this.Background) && !brushChanged) {
				bg = null;
			}

			// Border
			Pen p = null;
			// Only the left thickness is used as the pen width for every side; zero means no
			// outline.
			if(BorderThickness.Left != 0) {
				p = new Pen(BorderBrush, BorderThickness.Left);
			}
			// The top-left radius is used for every corner, as both the x and y radius.
			drawingContext.DrawRoundedRectangle(bg, p, r, CornerRadius.TopLeft, CornerRadius.TopLeft);
		}

		private static bool IsTransparentBackground(Brush bg) {
			SolidColorBrush sbg = bg as SolidColorBrush;
			if(sbg == null) {
				return false;
			}
			return sbg.Color.A == 0;
		}

		/// <summary>
		/// Adds the same amount to each channel and returns an opaque colour; e.g. (100,150,200)
		/// becomes (125,175,225), and pressing brightens twice to (150,200,250).
		/// </summary>
		private static Color Brighter(Color color) {
			int r = color.R;
			int g = color.G;
			int b = color.B;

			int increment = MaxIncr(r, g, b, 25);
			r += increment;
			g += increment;
			b += increment;

			// If any channel is within 25 of 255, e.g. (100,150,240) with a headroom of 15, the
			// result is a flat grey (191,191,191).
			if(increment < 25) {
				r = 191;
				g = 191;
				b = 191;
			}
			return Color.FromRgb((byte)r, (byte)g, (byte)b);
		}

		private static int MaxIncr(int r, int g, int b, int i) {
			int res1 = MaxIncr(r, i);
			int res2 = MaxIncr(g, i);
			int res3 = MaxIncr(b, i);
			return Math.Min(res1, Math.Min(res2, res3));
		}

		private static int MaxIncr(int c, int i) {
			// Returns the full step when it fits in a byte, otherwise the channel's remaining
			// headroom up to 255.
			int sum = c + i;
			if(sum > 255) {
				return 255 - c;
			}
			return i;
		}
	}
}
