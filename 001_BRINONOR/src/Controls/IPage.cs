/*
 * Declares the contract a page offers for being opened and navigating back.
 */
using System.Windows.Controls;

namespace BRINONOR.Controls
{
    internal interface IPage
    {
        void Opened();
        // Return false if handled.
        bool NavigateBack();
    }
}
