/*
 * Tells about the program and leads to its website, the tutorial and the third party licenses.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class AboutPage : Page
    {
        /// <summary>
        /// Placeholder address; the product's own site is not known here.
        /// </summary>
        private const String PRODUCT_URL = "http://www.example/";

        public AboutPage()
        {
            InitializeComponent();
        }

        private void buttonWebsite_Click(object sender, RoutedEventArgs e)
        {
            Utils.OpenWebPage(PRODUCT_URL);
        }

        private void buttonTutorial_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new TutorialPage());
        }

        private void buttonThirdParty_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new ThirdPartyPage());
        }
    }
}
