namespace CheckedComboBox
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// DataContext of a CheckedComboBoxView. The view checks the items in place, and closing the
    /// drop down tells subscribers that SelectedItems may have changed.
    /// </summary>
    public class CheckedComboBoxViewModel<T> : ICheckedComboBoxViewModel, INotifyPropertyChanged where T : SimpleItem
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public List<T> ItemsSource { get; set; } = new List<T>();

        public IEnumerable<T> SelectedItems => ItemsSource.Where(item => item.IsChecked);

        public void DropDownClosed()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItems)));
        }
    }
}
