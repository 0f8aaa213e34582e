using System;
using System.Collections.Generic;

namespace Adobe.WelteTia.XPathEvaluator
{
    public interface IAutoCompleteDataProvider
    {
        IEnumerable<itemAndImage> GetItems(string textPattern, bool appendAxes);
    }

    public class SimpleStaticDataProvider : IAutoCompleteDataProvider
    {
        private IEnumerable<itemAndImage> _source;

        public SimpleStaticDataProvider(IEnumerable<itemAndImage> items)
        {
            _source = items;
        }

        // the items whose name starts with the pattern, ignoring case; the axes only when appendAxes is true
        public IEnumerable<itemAndImage> GetItems(string textPattern, bool appendAxes)
        {
            List<itemAndImage> items = new List<itemAndImage>();
            foreach (itemAndImage item in _source)
            {
                if (!appendAxes && item.itemName.EndsWith("::"))
                    continue;
                if (string.IsNullOrEmpty(textPattern) || item.itemName.StartsWith(textPattern, StringComparison.OrdinalIgnoreCase))
                    items.Add(item);
            }
            return items;
        }
    }

    // an entry of the suggestion list: its text and its icon
    public class itemAndImage
    {
        public itemAndImage(string itemName, string imagePath)
        {
            this.itemName = itemName;
            // the icons are resources of this assembly
            this.imagePath = "pack://application:,,,/XPathEvaluator;component/" + imagePath.Replace('\\', '/');
        }

        public string itemName { get; private set; }
        public string imagePath { get; private set; }
    }
}
