// Part of the stand-in for SharePoint Server: fills a site from a small XML file of webs, lists, columns
// and items, as the host's content database would hold it, and makes it the current context.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public static class SPSiteLoader
    {
        /// <summary>
        /// Loads &lt;Web&gt; (Url, Webs and Lists below it), &lt;List Url BaseType&gt;, &lt;Field Name Type [custom properties]&gt;
        /// and &lt;Item [column values]&gt; into a site at url.
        /// </summary>
        public static SPSite Load(string path, string url)
        {
            var site = new SPSite { Url = url };
            site.RootWeb = LoadWeb(XElement.Load(path).Element("Web"), site, new Uri(url).AbsolutePath);
            SPContext.Current = new SPContext { Site = site, Web = site.RootWeb };
            return site;
        }

        private static SPWeb LoadWeb(XElement element, SPSite site, string serverRelativeUrl)
        {
            var web = new SPWeb { Site = site, ServerRelativeUrl = serverRelativeUrl };
            foreach (XElement listElement in element.Elements("List"))
            {
                var list = new SPList { ParentWeb = web, Url = (string)listElement.Attribute("Url"), BaseType = (SPBaseType)(int)listElement.Attribute("BaseType") };
                web.Lists.Add(list);
                foreach (XElement field in listElement.Elements("Field"))
                    list.Fields.Add(CreateField(list.Fields, field));
                foreach (XElement itemElement in listElement.Elements("Item"))
                {
                    var item = new SPListItem { ParentList = list, ID = list.Items.Count + 1 };
                    foreach (XAttribute value in itemElement.Attributes())
                        item[value.Name.LocalName] = value.Value;
                    list.Items.Add(item);
                }
            }
            foreach (XElement child in element.Elements("Web"))
                web.Webs.Add(LoadWeb(child, site, serverRelativeUrl.TrimEnd('/') + "/" + (string)child.Attribute("Url")));
            return web;
        }

        /// <summary>
        /// Makes a column of a custom type as the host does: the class from the type's fldtypes_&lt;Type&gt;.xml
        /// beside the application's assemblies, the custom properties from the content or the PropertySchema defaults.
        /// </summary>
        private static SPField CreateField(SPFieldCollection fields, XElement element)
        {
            string typeName = (string)element.Attribute("Type");
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? "");
            XElement fieldType = XElement.Load(Path.Combine(folder, "fldtypes_" + typeName + ".xml")).Element("FieldType");
            string typeClass = fieldType.Elements("Field").First(field => (string)field.Attribute("Name") == "FieldTypeClass").Value;
            var column = (SPField)Activator.CreateInstance(Type.GetType(typeClass, true), fields, typeName, (string)element.Attribute("Name"));
            foreach (XElement property in fieldType.Element("PropertySchema").Element("Fields").Elements("Field"))
            {
                string name = (string)property.Attribute("Name");
                column.SetCustomProperty(name, (string)element.Attribute(name) ?? (string)property.Element("Default"));
            }
            return column;
        }
    }
}
