// Stand-in for SharePoint Server's object model, which can't be had here: a site of webs, lists, items
// and fields held in memory, answering the site data queries that the parts make.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPBaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }

    public enum SPAddFieldOptions
    {
        Default = 0
    }

    public class SPContext
    {
        public static SPContext Current { get; set; }

        public SPSite Site { get; set; }

        public SPWeb Web { get; set; }

        public SPListItem ListItem { get; set; }
    }

    public class SPSite
    {
        public string Url { get; set; }

        public string ServerRelativeUrl
        {
            get { return RootWeb.ServerRelativeUrl; }
        }

        public SPWeb RootWeb { get; set; }
    }

    public class SPWeb
    {
        private static readonly string[] ListFields = { "ID", "Title", "FileRef" };

        public Guid ID { get; } = Guid.NewGuid();

        public SPSite Site { get; set; }

        public string ServerRelativeUrl { get; set; }

        public string Url
        {
            get { return new Uri(new Uri(Site.Url), ServerRelativeUrl).AbsoluteUri.TrimEnd('/'); }
        }

        public List<SPWeb> Webs { get; } = new List<SPWeb>();

        public List<SPList> Lists { get; } = new List<SPList>();

        public IEnumerable<SPWeb> WebsBelow()
        {
            return new[] { this }.Concat(Webs.SelectMany(web => web.WebsBelow()));
        }

        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            return GetSiteData(query.Lists, query.ViewFields, query.Webs, null);
        }

        /// <summary>
        /// Rows of ListId, WebId and the view fields in their order, from the lists of the base type
        /// that hold every view field, in the webs of the scope; where names the field that must not be empty.
        /// </summary>
        internal DataTable GetSiteData(string lists, string viewFields, string webs, string where)
        {
            // Only the BaseType of the Lists element is read; SharePoint also honours
            // ServerTemplate, Hidden, MaxListLimit and listed List IDs.
            var baseType = (SPBaseType)(int)XElement.Parse(lists).Attribute("BaseType");
            string[] fields = XElement.Parse("<ViewFields>" + viewFields + "</ViewFields>").Elements()
                .Select(field => (string)field.Attribute("Name")).ToArray();
            string scope = (string)XElement.Parse(webs).Attribute("Scope");
            string notNull = where == null ? null : (string)XElement.Parse(where).Element("IsNotNull").Element("FieldRef").Attribute("Name");

            var table = new DataTable();
            foreach (string column in new[] { "ListId", "WebId" }.Concat(fields))
                table.Columns.Add(column);
            IEnumerable<SPWeb> scoped = scope == "SiteCollection" ? Site.RootWeb.WebsBelow() : scope == "Recursive" ? WebsBelow() : new[] { this };
            foreach (SPWeb web in scoped)
                foreach (SPList list in web.Lists.Where(l => l.BaseType == baseType && fields.All(f => ListFields.Contains(f) || l.Fields[f] != null)))
                    foreach (SPListItem item in list.Items.Where(i => notNull == null || !string.IsNullOrEmpty(Convert.ToString(i[notNull]))))
                    {
                        IEnumerable<string> values = fields.Select(f => f == "FileRef" ? item.ID + ";#" + item[f] : Convert.ToString(item[f]));
                        table.Rows.Add(new[] { list.ID.ToString(), web.ID.ToString() }.Concat(values).ToArray<object>());
                    }
            return table;
        }
    }

    public class SPList
    {
        public Guid ID { get; } = Guid.NewGuid();

        public SPWeb ParentWeb { get; set; }

        public string Url { get; set; }

        public string ServerRelativeUrl
        {
            get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        }

        public SPBaseType BaseType { get; set; }

        public SPFieldCollection Fields { get; } = new SPFieldCollection();

        public List<SPListItem> Items { get; } = new List<SPListItem>();
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public SPList ParentList { get; set; }

        public int ID { get; set; }

        /// <summary>
        /// A column's value; ID, and FileRef, the item's path without its leading slash.
        /// </summary>
        public object this[string fieldName]
        {
            get
            {
                if (fieldName == "ID")
                    return ID;
                if (fieldName == "FileRef")
                    return ParentList.ServerRelativeUrl.Substring(1) + "/" + (ParentList.BaseType == SPBaseType.DocumentLibrary ? this["FileLeafRef"] : ID + "_.000");
                object value;
                // An unknown column gives null here, whereas SharePoint's item indexer throws
                // ArgumentException.
                return values.TryGetValue(fieldName, out value) ? value : null;
            }
            set { values[fieldName] = value; }
        }
    }

    public class SPFieldCollection
    {
        private readonly List<SPField> fields = new List<SPField>();

        public SPField this[string internalName]
        {
            // An unknown name gives null here, whereas SharePoint's collection throws
            // ArgumentException; the list filter in GetSiteData relies on that null.
            get { return fields.Find(field => field.InternalName == internalName); }
        }

        public string Add(SPField field)
        {
            fields.Add(field);
            field.OnAdded(SPAddFieldOptions.Default);
            return field.InternalName;
        }
    }

    public class SPField
    {
        private readonly Dictionary<string, object> customProperties = new Dictionary<string, object>();

        public SPField(SPFieldCollection fields, string fieldName)
            : this(fields, "Text", fieldName)
        {
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            // The collection argument is ignored, and the display name is used unchanged as the
            // internal name.
            InternalName = displayName;
            SchemaXml = new XElement("Field", new XAttribute("Type", typeName), new XAttribute("Name", InternalName),
                new XAttribute("DisplayName", displayName)).ToString();
        }

        public string InternalName { get; private set; }

        public string SchemaXml { get; set; }

        public virtual BaseFieldControl FieldRenderingControl
        {
            get { return new TextField { FieldName = InternalName }; }
        }

        public object GetCustomProperty(string propertyName)
        {
            object value;
            return customProperties.TryGetValue(propertyName, out value) ? value : null;
        }

        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            customProperties[propertyName] = propertyValue;
        }

        public void Update()
        {
            // Only calls OnUpdated; SharePoint also saves the column's schema and custom
            // properties to the content database.
            OnUpdated();
        }

        public virtual void OnAdded(SPAddFieldOptions op)
        {
        }

        public virtual void OnUpdated()
        {
        }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public SPFieldText(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }
    }

    public class SPSiteDataQuery
    {
        public string Lists { get; set; }

        public string ViewFields { get; set; }

        public string Webs { get; set; }
    }
}
