using ActiproSoftware.Text.Languages.Xml.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;

namespace Adobe.RES.XmlEditor
{
    // FrameMaker's XML code view: a SyntaxEditor whose document uses the XML language
    public class XmlEditor : SyntaxEditor
    {
        public XmlEditor()
        {
            Document.Language = new XmlSyntaxLanguage();
        }
    }
}
