<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
    // The item display form that the host serves at <list url>/DispForm.aspx?ID=n, mapped here by nginx as
    // DispForm.aspx?List=<list url>&ID=n: the item's title and its Tags column.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        SPSite site = SPContext.Current.Site;
        SPList list = site.RootWeb.WebsBelow().SelectMany(web => web.Lists).Single(l => l.ServerRelativeUrl == "/" + Request["List"]);
        SPListItem item = list.Items.Single(i => i.ID.ToString() == Request["ID"]);
        ItemTitle.Text = HttpUtility.HtmlEncode(item["Title"]);
        var control = list.Fields["Tags"].FieldRenderingControl;
        control.ItemContext = new SPContext { Site = site, Web = list.ParentWeb, ListItem = item };
        Tags.Controls.Add(control);
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Item</title></head>
<body>
    <h1><asp:Literal ID="ItemTitle" runat="server" /></h1>
    <p>Tags: <asp:PlaceHolder ID="Tags" runat="server" /></p>
</body>
</html>
