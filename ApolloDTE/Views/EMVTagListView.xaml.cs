/*
 * Code-behind for the tag list view. Typing in the search box replaces the filter on the list's
 * default collection view, so a row shows only when the text appears in its tag, value or
 * description.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ApolloDTE.Views
{
    /// <summary>
    /// Interaction logic for EMVTagListView.xaml
    /// </summary>
    public partial class EMVTagListView : UserControl
    {
        public EMVTagListView()
        {
            InitializeComponent();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string filter = (sender as TextBox).Text;

               // Case-insensitive substring match. An empty filter keeps every row, because
               // IndexOf of an empty string returns 0. Errors while setting the filter are
               // swallowed, and the previous filter stays.
               CollectionViewSource.GetDefaultView(TagList.ItemsSource).Filter = x =>
               {
                    var tagItem = x as ViewModels.EMVTagListViewModel.TagItem;
                    if (tagItem.Tag.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    tagItem.Value.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    tagItem.Description.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
               };

                
            }
            catch { }
        }
    }
}
