/*
 * Picks a data template by where an item is shown: the selected item presented inside the ComboBox
 * gets SelectionTemplate, and drop-down items get DropDownTemplate.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welralix.Cayra.Controls
{
    public class ParamTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The cast throws for any container that is not a ContentPresenter.
            ContentPresenter presenter = (ContentPresenter)container;

            if (presenter.TemplatedParent is ComboBox)
            {
                return (DataTemplate)presenter.FindResource("SelectionTemplate");
            }
            else return (DataTemplate)presenter.FindResource("DropDownTemplate");
        }
    }
}
