using System.Xml;

namespace UnityEditor.PSM
{
    /// <summary>
    /// The application manifest (app.xml): an "application" element whose project_name attribute
    /// names the project, with groups of elements that carry their value in a "value" attribute.
    /// </summary>
    internal class AppXml : XmlDocument
    {
        readonly string m_Path;

        public AppXml(string path)
        {
            m_Path = path;
            Load(path);
        }

        public void Save()
        {
            Save(m_Path);
        }

        public string SaveAs(string target)
        {
            Save(target);
            return target;
        }

        public XmlElement ApplicationElement
        {
            get { return (XmlElement)GetElementsByTagName("application")[0]; }
        }

        public string GetProjectName()
        {
            return ApplicationElement.GetAttribute("project_name");
        }

        public void SetProjectName(string projectName)
        {
            ApplicationElement.SetAttribute("project_name", projectName);
        }

        // Adds <name value="value"/> to the group element under parent, making the group if it is
        // missing.
        public XmlElement AppendElement(XmlElement parent, string group, string name, string value)
        {
            var groupElement = parent[group] ?? (XmlElement)parent.AppendChild(CreateElement(group));
            var element = (XmlElement)groupElement.AppendChild(CreateElement(name));
            element.SetAttribute("value", value);
            return element;
        }
    }
}
