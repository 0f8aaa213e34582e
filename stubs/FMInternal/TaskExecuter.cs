// Stands in for FrameMaker's bridge to its pods (FMInternal.TaskExecuter). FrameMaker can't be had here: the host
// program registers its open documents here, says which one is active, and shows the documents that the pod opens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Adobe.RES.XmlEditor;
using Adobe.WelteTia.XPathEvaluator;

namespace FMInternal
{
    public static class TaskExecuter
    {
        // the open documents by path
        private static Dictionary<string, XmlEditor> mDocuments;
        private static string mActiveDocPath;

        // raised when the pod asks for a document to be opened, for the host to show it
        public static event Action<string, XmlEditor> ShowDocument;

        public static void AddDocument(string path, XmlEditor editor)
        {
            if (mDocuments == null)
                mDocuments = new Dictionary<string, XmlEditor>();
            mDocuments[path] = editor;
        }

        public static void SetActiveDocument(string path)
        {
            mActiveDocPath = path;
        }

        // FrameMaker's Log pod
        public static void LogString(string str)
        {
            Console.WriteLine(str);
        }

        public static XmlEditor GetEditor(string path, bool open)
        {
            XmlEditor editor = null;
            if (mDocuments != null && mDocuments.ContainsKey(path))
                editor = mDocuments[path];
            else if (open && File.Exists(path))
            {
                editor = new XmlEditor();
                editor.Text = File.ReadAllText(path);
                AddDocument(path, editor);
            }

            if (open && editor != null && ShowDocument != null)
                ShowDocument(path, editor);
            return editor;
        }

        public static string GetActiveDocStringProp(string prop)
        {
            if (mActiveDocPath == null)
                return null;
            switch (prop)
            {
                case "Name":
                    return mActiveDocPath;
                case "Label":
                    return Path.GetFileName(mActiveDocPath);
            }
            return null;
        }

        public static string GetActiveDocPath()
        {
            return mActiveDocPath;
        }

        public static int GetActiveSessionIntProp(string prop)
        {
            // The value is the major version of the entry assembly, the program that runs the pod,
            // where FrameMaker's session property gives FrameMaker's own major version. Every
            // other property gives 0 in this stub.
            if (prop == "VersionMajor")
            {
                Assembly host = Assembly.GetEntryAssembly();
                return (host != null) ? host.GetName().Version.Major : 0;
            }
            return 0;
        }

        public static bool IsAutoSuggestValid()
        {
            return mActiveDocPath != null;
        }

        // what FrameMaker does on Run
        public static void RunXPath()
        {
            XPathEvaluator pod = XPathEvaluator.GetInstance();
            List<XmlEditor> editors = new List<XmlEditor>();
            List<string> paths = new List<string>();
            switch (pod.GetRunScope())
            {
                case XPathRunScope.CurrentDocument:
                    if (mActiveDocPath != null)
                    {
                        editors.Add(mDocuments[mActiveDocPath]);
                        paths.Add(mActiveDocPath);
                    }
                    break;
                case XPathRunScope.AllOpenDocuments:
                    if (mDocuments != null)
                    {
                        editors.AddRange(mDocuments.Values);
                        paths.AddRange(mDocuments.Keys);
                    }
                    break;
                case XPathRunScope.DitamapOrBook:
                    if (mActiveDocPath != null)
                        paths.AddRange(findMapFiles(mActiveDocPath, mDocuments[mActiveDocPath].Text));
                    break;
            }
            pod.EvaluateXPathForMultipleFiles(editors, paths, pod.GetXPathExpression());
        }

        // the files that the map's href attributes name, relative to the map
        private static List<string> findMapFiles(string mapPath, string mapText)
        {
            List<string> files = new List<string>();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(mapText), settings))
                {
                    while (reader.Read())
                    {
                        string href = reader.GetAttribute("href");
                        if (string.IsNullOrEmpty(href))
                            continue;
                        string file = href.Split('#')[0];
                        if (file.Length == 0)
                            continue;
                        file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(mapPath), file));
                        if (!files.Contains(file))
                            files.Add(file);
                    }
                }
            }
            catch (XmlException e)
            {
                LogString("\r\n" + mapPath + ": " + e.Message);
            }
            return files;
        }

        public static string GetXPathResultsSavePath()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "XML files (*.xml)|*.xml";
            return (dialog.ShowDialog() == true) ? dialog.FileName : null;
        }
    }
}
