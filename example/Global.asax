<%@ Application Language="C#" %>
<script runat="server">
    // The host's content: the site of site.xml, at the address that example/run serves.
    void Application_Start(object sender, EventArgs e)
    {
        Microsoft.SharePoint.SPSiteLoader.Load(Server.MapPath("~/site.xml"), "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080"));
    }
</script>
