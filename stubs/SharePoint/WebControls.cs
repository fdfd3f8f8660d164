// Stand-in for SharePoint Server's field controls: a control that shows one column of a list item.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class BaseFieldControl : Control
    {
        private SPContext itemContext;

        public string FieldName { get; set; }

        /// <summary>
        /// The item form's context, which holds the list item; SPContext.Current unless the form sets it.
        /// </summary>
        public SPContext ItemContext
        {
            get { return itemContext ?? SPContext.Current; }
            set { itemContext = value; }
        }

        public SPField Field
        {
            get { return ItemContext.ListItem.ParentList.Fields[FieldName]; }
        }

        public object ListItemFieldValue
        {
            get { return ItemContext.ListItem[FieldName]; }
        }

        protected override void Render(HtmlTextWriter output)
        {
            RenderFieldForDisplay(output);
        }

        protected virtual void RenderFieldForDisplay(HtmlTextWriter output)
        {
            output.WriteEncodedText(Convert.ToString(ListItemFieldValue));
        }
    }

    public class TextField : BaseFieldControl
    {
    }
}
