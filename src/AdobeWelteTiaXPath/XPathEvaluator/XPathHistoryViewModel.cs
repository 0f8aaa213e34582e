/*
 * Keeps the recent queries as an observable collection, newest first and never more than the
 * capacity given at construction, and saves them as XML in the user's roaming application data.
 * AddQuery brings a repeated query to the front instead of adding it twice. SerializeHistory
 * writes the entries as a List<XPathHistoryNode>, and DeserializeHistory reads that list back in
 * place of the current entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Adobe.WelteTia.XPathEvaluator
{
    /// <summary>
    /// XmlSerializer writes each entry as an element holding its Query, which requires the public
    /// parameterless constructor and the read-write property.
    /// </summary>
    public class XPathHistoryNode
    {
        public string Query { get; set; }
    }

    // the queries that found hits, newest first
    public class XPathHistoryViewModel : ObservableCollection<XPathHistoryNode>
    {
        private int mCapacity;

        public XPathHistoryViewModel(int capacity)
        {
            mCapacity = capacity;
        }

        public string CurrXPath { get; set; }

        public void AddQuery(XPathHistoryNode node)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Query == node.Query)
                {
                    // The match is exact and case-sensitive: adding b to [a, b, c] gives [b, a,
                    // c], and the count stays the same.
                    Move(i, 0);
                    return;
                }
            }
            Insert(0, node);
            // With capacity 3, adding d to [a, b, c] gives [d, a, b, c] and then drops c; a
            // capacity of 0 or less empties the list.
            while (Count > mCapacity)
                RemoveAt(Count - 1);
        }

        public List<string> GetList()
        {
            List<string> list = new List<string>();
            foreach (XPathHistoryNode node in this)
                list.Add(node.Query);
            return list;
        }

        // kept beside AutoSuggest.xml
        private static string getHistoryPath()
        {
            // Major version 15 gives a path ending in 15\XPathHistory.xml, so each major version
            // keeps its own history.
            int majorVer = FMInternal.TaskExecuter.GetActiveSessionIntProp("VersionMajor");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "Adobe", "WelteTia", majorVer.ToString(), "XPathHistory.xml");
        }

        public void SerializeHistory()
        {
            string path = getHistoryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XmlSerializer serializer = new XmlSerializer(typeof(List<XPathHistoryNode>));
            // The writer overwrites the file, and write errors are not caught here.
            using (StreamWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, new List<XPathHistoryNode>(this));
            }
        }

        public void DeserializeHistory()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<XPathHistoryNode>));
                List<XPathHistoryNode> nodes;
                using (StreamReader reader = new StreamReader(getHistoryPath()))
                {
                    nodes = (List<XPathHistoryNode>)serializer.Deserialize(reader);
                }
                Clear();
                foreach (XPathHistoryNode node in nodes)
                {
                    // The file lists the newest entries first, so past the capacity it is the
                    // oldest entries that are dropped.
                    if (Count < mCapacity)
                        Add(node);
                }
            }
            catch (Exception)
            {
                // a missing or unreadable file leaves the history as it is
            }
        }
    }
}
