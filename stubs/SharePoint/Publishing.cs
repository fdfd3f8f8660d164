// Stand-in for SharePoint Server's publishing cross-list query: answers from the site's content, uncached.
namespace Microsoft.SharePoint.Publishing
{
    public class CrossListQueryInfo
    {
        public string WebUrl { get; set; }

        public string Lists { get; set; }

        public string Webs { get; set; }

        public string Query { get; set; }

        public string ViewFields { get; set; }
    }

    public class CrossListQueryCache
    {
        private readonly CrossListQueryInfo info;

        public CrossListQueryCache(CrossListQueryInfo info)
        {
            this.info = info;
        }

        public System.Data.DataTable GetSiteData(SPSite site)
        {
            SPWeb web = System.Linq.Enumerable.First(site.RootWeb.WebsBelow(), w => w.ServerRelativeUrl == info.WebUrl);
            // Query is read only as a single IsNotNull condition, where SharePoint accepts any
            // CAML Where clause.
            return web.GetSiteData(info.Lists, info.ViewFields, info.Webs, info.Query);
        }
    }
}
