/*
 * Tests two things about XPathHistoryViewModel. First, AddQuery keeps queries newest first, moves
 * a repeated query to the front instead of adding it again, and drops the oldest once the capacity
 * passed to the constructor is reached. Second, SerializeHistory and DeserializeHistory carry the
 * list to a new instance, and a settings folder with nothing saved loads empty.
 */
using System;
using System.IO;
using Adobe.WelteTia.XPathEvaluator;
using Xunit;

namespace XPathEvaluator.Tests
{
    public class XPathHistoryViewModelTests
    {
        [Fact]
        public void NewestFirstWithoutRepeatsUpToCapacity()
        {
            // With capacity 3, "//a", "//b" and "//c" fill the list as c, b, a, and the second
            // "//b" moves to the front, giving b, c, a without a duplicate.
            XPathHistoryViewModel history = new XPathHistoryViewModel(3);
            foreach (string query in new[] { "//a", "//b", "//c", "//b" })
                history.AddQuery(new XPathHistoryNode { Query = query });
            Assert.Equal(new[] { "//b", "//c", "//a" }, history.GetList());

            // The list is full, so the new "//d" goes first and the oldest entry, "//a", is
            // dropped.
            history.AddQuery(new XPathHistoryNode { Query = "//d" });
            Assert.Equal(new[] { "//d", "//b", "//c" }, history.GetList());
        }

        [Fact]
        public void SavedHistoryLoadsInANewInstanceAndMissingFileLoadsEmpty()
        {
            // ApplicationData on Linux
            string settings = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(settings);
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME now points at a fresh temporary folder, so the test neither reads
            // nor overwrites a real saved history.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
            try
            {
                XPathHistoryViewModel missing = new XPathHistoryViewModel(15);
                missing.DeserializeHistory();
                Assert.Empty(missing);

                XPathHistoryViewModel history = new XPathHistoryViewModel(15);
                // This query holds a '<', to check that such text comes back unchanged from the
                // file.
                history.AddQuery(new XPathHistoryNode { Query = "//p[@a < 2]" });
                history.AddQuery(new XPathHistoryNode { Query = "count(//p)" });
                history.SerializeHistory();

                // A new instance has nothing in memory, so its list can only come from the file,
                // still newest first.
                XPathHistoryViewModel loaded = new XPathHistoryViewModel(15);
                loaded.DeserializeHistory();
                Assert.Equal(new[] { "count(//p)", "//p[@a < 2]" }, loaded.GetList());
            }
            finally
            {
                // This runs even when an assert fails; a null saved value removes the variable
                // again.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
                Directory.Delete(settings, true);
            }
        }
    }
}
