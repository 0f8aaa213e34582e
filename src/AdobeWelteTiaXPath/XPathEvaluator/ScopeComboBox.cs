using System.Windows.Controls;

namespace Adobe.WelteTia.XPathEvaluator
{
    // where an XPath runs, in the order of ScopeComboBox's entries
    public enum XPathRunScope
    {
        CurrentDocument,
        AllOpenDocuments,
        DitamapOrBook,
    }

    public class ScopeComboBox : ComboBox
    {
        public ScopeComboBox()
        {
            Items.Add(new ComboBoxItem { Content = "Current Document" });
            Items.Add(new ComboBoxItem { Content = "All Open Documents" });
            Items.Add(new ComboBoxItem { Content = "Ditamap or Book" });
            base.SelectedIndex = 0;
        }

        public new XPathRunScope SelectedIndex
        {
            get { return (XPathRunScope)base.SelectedIndex; }
        }

        // the active document is a map or a book: only that scope applies
        public void EnableOnlyDitamapOrBookScope(bool bEnable)
        {
            ((ComboBoxItem)Items[(int)XPathRunScope.CurrentDocument]).IsEnabled = !bEnable;
            ((ComboBoxItem)Items[(int)XPathRunScope.AllOpenDocuments]).IsEnabled = !bEnable;
            if (bEnable)
                base.SelectedIndex = (int)XPathRunScope.DitamapOrBook;
        }
    }
}
