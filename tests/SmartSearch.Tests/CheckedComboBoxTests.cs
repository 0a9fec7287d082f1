/*
 * Checks that closing the drop down announces one change of SelectedItems. Afterwards,
 * SelectedItems holds exactly the items checked in place, in their ItemsSource order.
 */
using System.Collections.Generic;
using System.Linq;
using CheckedComboBox;
using Xunit;

namespace SmartSearch.Tests
{
    public class CheckedComboBoxTests
    {
        [Fact]
        public void ClosingTheDropDownReportsExactlyTheCheckedItems()
        {
            var model = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = new List<SimpleItem> { new() { Name = "Black" }, new() { Name = "Blue" }, new() { Name = "Red" } }
            };
            var changed = new List<string>();
            model.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // SimpleItem raises no change event, so these assignments leave changed empty and its
            // single entry comes from DropDownClosed.
            model.ItemsSource[0].IsChecked = true;
            model.ItemsSource[2].IsChecked = true;

            model.DropDownClosed();

            Assert.Equal(new[] { nameof(model.SelectedItems) }, changed);
            Assert.Equal(new[] { "Black", "Red" }, model.SelectedItems.Select(item => item.Name));
        }
    }
}
