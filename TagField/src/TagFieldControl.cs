/*
 * Renders a tag field's stored text as a row of hyperlinks, one per tag. Separator and Target come
 * from the field's custom properties; RenderLink splits the value, AddTag writes a separator label
 * before every tag after the first, and GetDestinationUrl points each link at the site search page
 * or at Target.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace TagField
{
    [System.Runtime.InteropServices.GuidAttribute("da5b659c-1962-4b5b-81cb-45a63f11b997")]
    [System.CLSCompliant(false)]
    public class TagFieldControl : TextField
    {
        /// <summary>
        /// Empty when the property is unset, which makes RenderLink treat the whole value as a
        /// single tag.
        /// </summary>
        public string Separator
        {
            get
            {
                object value = this.Field.GetCustomProperty("Separator");
                return (this.Field != null && value != null) ? value.ToString() : string.Empty;
            }
        }

        public string Target
        {
            get
            {
                object value = this.Field.GetCustomProperty("Target");
                return (this.Field != null && value != null) ? value.ToString() : string.Empty;
            }
        }

        public TagFieldControl()
            : base()
        {
        }

         #region Rendering

        protected override void RenderFieldForDisplay(HtmlTextWriter output)
        {
            this.RenderLink(output);
        }

        private void RenderLink(HtmlTextWriter output)
        {
            if (this.ListItemFieldValue == null)
                return;
            string tags = this.ListItemFieldValue.ToString();
            // Only the first character of Separator splits, and pieces are not trimmed: with ","
            // the value "a, b" yields "a" and " b", and "a,,b" renders an empty link.
            string[] tagsArray = string.IsNullOrEmpty(this.Separator) ? new[] { tags } : tags.Split(this.Separator[0]);
            for (int i = 0; i < tagsArray.Length; i++)
            {
                string tag = tagsArray[i];
                if (i == 0)
                    AddTag(output, tag, true);
                else
                    AddTag(output, tag, false);
            }
        }

        private void AddTag(HtmlTextWriter output, string tag, bool isFirst)
        {
            //add the separator
            if (!isFirst)
            {
                Label lblSeparator = new Label();
                // The added space makes "a,b" display as "a, b".
                lblSeparator.Text = this.Separator + " ";
                lblSeparator.RenderControl(output);
            }
            //add the link
            HyperLink linkHyper = new HyperLink();
            linkHyper.Text = System.Web.HttpUtility.HtmlEncode(tag);
            linkHyper.NavigateUrl = this.GetDestinationUrl(tag);
            linkHyper.RenderControl(output);
        }

        private string GetDestinationUrl(string tag)
        {
            // With Target set, the escaped tag is appended directly, so tag "c#" adds "c%23" to
            // Target.
            if (string.IsNullOrEmpty(this.Target))
                return string.Format("{0}/_layouts/OSSSearchResults.aspx?k={1}", Microsoft.SharePoint.SPContext.Current.Web.Url, Uri.EscapeDataString(tag));
            else
                return this.Target + Uri.EscapeDataString(tag);
        }

        #endregion
    }
}
