<%@ Page Language="C#" %>
<%@ Register TagPrefix="tc" Namespace="TagCloud.TagCloud" Assembly="TagCloud" %>
<script runat="server">
    // Renders the part's contents as a web part zone does: Mono's WebPart can't render its own tag.
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        Zone.SetRenderMethodDelegate((writer, zone) =>
        {
            foreach (Control child in ((Control)Cloud).Controls)
                child.RenderControl(writer);
        });
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Tag Cloud</title></head>
<body>
    <form runat="server">
        <asp:PlaceHolder ID="Zone" runat="server">
            <tc:Cloud ID="Cloud" runat="server" TagField="Tags" Scope="SiteCollection" Separator="," TargetUrl=""
                IsActivatedCache="true" OpenItemsInNewWindows="false" />
        </asp:PlaceHolder>
    </form>
</body>
</html>
