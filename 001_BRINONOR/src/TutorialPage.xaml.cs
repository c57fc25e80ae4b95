/*
 * Hosts the tutorial and, on construction, loads the first tutorial page into the content frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BRINONOR
{
	/// <summary>
	/// Interaction logic for TutorialPage.xaml
	/// </summary>
	public partial class TutorialPage : Page
	{
		public TutorialPage()
		{
			this.InitializeComponent();
			frameContent.Content = new Tutorial.TutorialPage1();
		}
	}
}
