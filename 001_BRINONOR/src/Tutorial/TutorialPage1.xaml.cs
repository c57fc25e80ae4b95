/*
 * Code-behind for a tutorial page that only builds its controls from the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BRINONOR.Tutorial
{
	/// <summary>
	/// Interaction logic for TutorialPage1.xaml
	/// </summary>
	public partial class TutorialPage1 : Page
	{
		public TutorialPage1()
		{
			this.InitializeComponent();
		}
	}
}
