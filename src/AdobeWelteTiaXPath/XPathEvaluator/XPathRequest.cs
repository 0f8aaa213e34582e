/*
 * Wraps the evaluation of one document for the threaded dispatcher used by
 * EvaluateXPathForMultipleFiles. Every request shares one static compiled expression, result list
 * and message log. Each request adds its hits to the shared list and appends its errors to the
 * log. Both reach the pane only when flushed on the thread that created the first request.
 */
using System.Collections.Generic;
using System.Threading;

namespace Adobe.WelteTia.XPathEvaluator
{
    public partial class XPathEvaluator
    {
        private class XPathRequest : Utils.Threading.IRequest
        {
            private string mText;
            private string mDocPath;
            /// <summary>
            /// Accumulated log text, plus the thread that built the first request; flushes act only
            /// on that thread.
            /// </summary>
            private static string mMsgLog = null;
            private static Thread mUIThread = null;
            private static object threadSync = new object();

            // static properties
            public static XPathWorker.XPathExecutable XPathExe { get; set; }

            /// <summary>
            /// Hits from every request of a batch; FlushResults moves them into the pane and
            /// empties the list.
            /// </summary>
            public static List<XPathResultNode> Results { get; private set; }

            public XPathRequest(string text, string docpath)
            {
                mText = text;
                mDocPath = docpath;
                lock (threadSync)
                {
                    // The result list and thread are set once under the lock, by whichever request
                    // is created first.
                    if (Results == null)
                        Results = new List<XPathResultNode>();
                    if (mUIThread == null)
                        mUIThread = Thread.CurrentThread;
                }
            }

            // Called on UI thread
            public static void FlushResults()
            {
                if (mUIThread == Thread.CurrentThread)
                {
                    lock (Results)
                    {
                        XPathEvaluator.GetInstance().addResults(Results);
                        Results.Clear();
                    }
                }
            }

            // Called on UI thread
            public static void FlushMsgLog()
            {
                if (mUIThread == Thread.CurrentThread)
                {
                    lock (threadSync)
                    {
                        XPathEvaluator.GetInstance().flushLog(mMsgLog);
                        mMsgLog = null;
                    }
                }
            }

            // Called on the UI thread never; the lock, which FlushMsgLog takes too, avoids races between the io threads
            // and with the UI thread
            public static void AppendToMsgLog(string str)
            {
                lock (threadSync)
                {
                    // Appending to null yields just str, so the first message needs no setup.
                    mMsgLog += str;
                }
                FlushMsgLog();
            }

            public static void FlushOutput()
            {
                FlushResults();
                FlushMsgLog();
            }

            public void ProcessRequest()
            {
                try
                {
                    XPathWorker.GetInstance().BuildDocAndExecute(mText, mDocPath, XPathExe, Results);
                }
                catch (System.Exception e)
                {
                    AppendToMsgLog(XPathEvaluator.GetInstance().makeLog(mDocPath, e.Message));
                }
                // On any thread other than the recorded one, this flush does nothing, and the
                // output waits for a FlushOutput call on that thread.
                FlushOutput();
            }
        }
    }
}
