/*
 * Shows a page and turns literal backslash-n sequences in its description text into real line
 * breaks once the XAML has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for ThirdPartyPage.xaml
    /// </summary>
    public partial class ThirdPartyPage : Page
    {
        public ThirdPartyPage()
        {
            InitializeComponent();

            // Patch workaround for not working "\n"
            // in XAML resources.
            textBlockDescription.Text = textBlockDescription.Text.Replace("\\n", "\n");
        }
    }
}
