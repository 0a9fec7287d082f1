namespace CheckedComboBox
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    /// <summary>
    /// Defines a callback mechanism to notify when the drop down is closed
    /// </summary>
    internal interface ICheckedComboBoxViewModel
    {
        /// <summary>
        /// Called when [drop down closed].
        /// </summary>
        void DropDownClosed();
    }
}
