using System.Collections.Generic;
using System.Windows.Controls;

namespace Adobe.WelteTia.XPathEvaluator
{
    // the expression box: a TextBox whose AutoCompleteManager suggests what is valid at the caret
    public class AutoCompleteTextBox : TextBox
    {
        public AutoCompleteManager _acm;

        public AutoCompleteTextBox()
        {
            _acm = new AutoCompleteManager(this);
            // the manager replaces it with the list for the current context
            _acm.DataProvider = new SimpleStaticDataProvider(new List<itemAndImage>());
        }

        public AutoCompleteManager AutoCompleteManager
        {
            get { return _acm; }
        }
    }
}
