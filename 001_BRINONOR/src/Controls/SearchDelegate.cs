/*
 * Declares the callback signature that receives the entered search text.
 */
namespace BRINONOR.Controls
{
    public delegate void SearchDelegate(string searchText);
}
