/*
 * Code-behind for a WPF combo box view that turns text search on only while the dropdown is open
 * and blocks wheel scrolling while it is closed. On close it notifies the DataContext if that is
 * an ICheckedComboBoxViewModel.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace CheckedComboBox
{
    public partial class CheckedComboBoxView
    {
         public CheckedComboBoxView()
         {
             InitializeComponent();
         }

         private void ComboBox_OnDropDownClosed(object sender, System.EventArgs e)
         {
             var comboBox = sender as ComboBox;
             if (comboBox == null)
                 return;

             // Turning text search off while closed keeps typing on the closed box from changing
             // the selection.
             comboBox.IsTextSearchEnabled = false;
             var model = DataContext as ICheckedComboBoxViewModel;
             if (model != null)
                 model.DropDownClosed();
         }
         
         private void OnComboboxMouseWheel(object sender, MouseWheelEventArgs e)
         {
             var comboBox = sender as ComboBox;
             if (comboBox == null)
                 return;
             
             // Handling the event stops the wheel from changing the selected item while the list
             // is closed.
             if (!comboBox.IsDropDownOpen)
                 e.Handled = true;
         }
         
         private void ComboBox_OnDropDownOpened(object sender, System.EventArgs e)
         {
             var comboBox = sender as ComboBox;
             if (comboBox == null)
                 return;

             comboBox.IsTextSearchEnabled = true;
         }
    }
}
