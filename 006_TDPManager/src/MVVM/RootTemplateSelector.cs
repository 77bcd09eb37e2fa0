/*
 * Chooses the WPF data template used to display an item, from two templates that can be set on the
 * selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace TDPManager.MVVM
{
    public class RootTemplateSelector : DataTemplateSelector
    {
        public DataTemplate MultipleTemplate { get; set; }

        public DataTemplate SingleTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Neither the item nor the container is inspected, so every item, null included, gets
            // MultipleTemplate.
            return MultipleTemplate;
        }
    }
}
