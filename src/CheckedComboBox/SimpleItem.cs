namespace CheckedComboBox
{
    /// <summary>
    /// One entry of a CheckedComboBoxView: the name it shows and whether its box is checked.
    /// </summary>
    public class SimpleItem
    {
        public string Name { get; set; }

        public bool IsChecked { get; set; }
    }
}
