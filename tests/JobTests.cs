/*
 * Tests load a site from site.xml through SPSiteLoader and drive the tag column's rendering
 * control and the Cloud control the way a page would. Build attaches a Cloud to a HostPage and
 * forces its child controls into existence. Find walks the resulting control tree, and Click posts
 * the page back with a link's UniqueID as __EVENTTARGET. Display renders the Tags field of one
 * list item to a string. Some tests set SPContext.Current or its Web before building a Cloud,
 * which changes what the Cloud reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Microsoft.SharePoint;
using TagCloud.TagCloud;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the two parts do for their users, driven as the host drives them, on the example's content (example/site.xml).
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The file is resolved against the run's base directory, so site.xml must be copied next
        /// to the test assembly.
        /// </summary>
        private static readonly string SitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml");

        /// <summary>
        /// xUnit creates a new JobTests for every test, so this load runs again before each one.
        /// </summary>
        private readonly SPSite site = SPSiteLoader.Load(SitePath, "http://localhost");

        private SPList Notes
        {
            // The tests depend on the notes list being the root web's first list in site.xml.
            get { return site.RootWeb.Lists[0]; }
        }

        [Fact]
        public void TagColumnConfigured()
        {
            SPField field = Notes.Fields["Tags"];
            // Target starts out empty and shows up as an attribute of SchemaXml; after
            // SetCustomProperty and Update the attribute carries the new value.
            Assert.Equal("", XElement.Parse(field.SchemaXml).Attribute("Target").Value);

            field.SetCustomProperty("Target", "/find?k=");
            field.Update();
            Assert.Equal("/find?k=", XElement.Parse(field.SchemaXml).Attribute("Target").Value);
        }

        [Fact]
        public void TagColumnDisplayed()
        {
            // An empty Target sends each comma-separated tag to the site's OSSSearchResults page,
            // and the space after the comma stays in the tag, encoded as %20.
            Assert.Equal("<a href=\"http://localhost/_layouts/OSSSearchResults.aspx?k=project\">project</a><span>, </span>"
                + "<a href=\"http://localhost/_layouts/OSSSearchResults.aspx?k=%20planning\"> planning</a>", Display(0));
            Notes.Fields["Tags"].SetCustomProperty("Target", "/find?k=");
            Assert.Equal("<a href=\"/find?k=project\">project</a><span>, </span><a href=\"/find?k=%20planning\"> planning</a>", Display(0));
            Assert.Equal("", Display(2));
            Notes.Items[2]["Tags"] = "<b>x</b>";
            // The link text is HTML-encoded while the query part of the href is URL-encoded.
            Assert.Equal("<a href=\"/find?k=%3Cb%3Ex%3C%2Fb%3E\">&lt;b&gt;x&lt;/b&gt;</a>", Display(2));
            Notes.Fields["Tags"].SetCustomProperty("Separator", null);
            // With no Separator the whole value is one tag.
            Assert.Equal("<a href=\"/find?k=project%2C%20planning\">project, planning</a>", Display(0));
        }

        [Fact]
        public void CloudShown()
        {
            Cloud cloud = Build(new Cloud());
            // The default scope also counts the /team list, which is where report comes from. Size
            // grows 2pt per occurrence from 8pt: 1→8, 2→10, 4→14.
            Assert.Equal(new[] { "project|2 occorrenze|10pt", "planning|4 occorrenze|14pt", "budget|1 occorrenze|8pt", "report|1 occorrenze|8pt" },
                Find<LinkButton>(cloud).Select(link => link.Text + "|" + link.ToolTip + "|" + link.Font.Size));
        }

        [Theory]
        [InlineData(Enumerations.SearchScopes.Web, true, "/", "project:2 planning:3 budget:1")]
        [InlineData(Enumerations.SearchScopes.Web, false, "/", "project:2 planning:3 budget:1")]
        [InlineData(Enumerations.SearchScopes.Recursive, false, "/team", "report:1 planning:1")]
        public void CloudTakesScopeAndQueryPath(Enumerations.SearchScopes scope, bool cache, string web, string tags)
        {
            // WebsBelow includes the root web itself, since "/" is found there.
            SPContext.Current.Web = site.RootWeb.WebsBelow().Single(w => w.ServerRelativeUrl == web);
            Cloud cloud = Build(new Cloud { Scope = scope, IsActivatedCache = cache });
            // The first word of the tooltip is the tag's count.
            Assert.Equal(tags, string.Join(" ", Find<LinkButton>(cloud).Select(link => link.Text + ":" + link.ToolTip.Split(' ')[0])));
        }

        [Fact]
        public void CloudSizesTagsByCount()
        {
            Notes.Items.Clear();
            for (int i = 1; i <= 11; i++)
            {
                var item = new SPListItem { ParentList = Notes, ID = i };
                // Item i carries t1..ti, so tk occurs in 12−k items: t1 eleven times, t11 once.
                item["Tags"] = string.Join(",", Enumerable.Range(1, i).Select(k => "t" + k));
                Notes.Items.Add(item);
            }
            Cloud cloud = Build(new Cloud { Scope = Enumerations.SearchScopes.Web });
            // Tracing 8+2·(count−1) gives t3 (9 times) 24pt and t11 8pt, while t1 and t2 (11 and
            // 10 times) both stop at 26pt.
            Assert.Equal(new[] { 26, 26, 24, 22, 20, 18, 16, 14, 12, 10, 8 },
                Find<LinkButton>(cloud).Where(link => link.Text.StartsWith("t")).Select(link => (int)link.Font.Size.Unit.Value));
        }

        [Theory]
        [InlineData(false, "", "http://localhost")]
        [InlineData(true, "_blank", "http://localhost/sites/team")]
        public void TagClicked(bool newWindows, string target, string siteUrl)
        {
            // The expected result links below begin with siteUrl, whichever site URL is loaded
            // here.
            SPSiteLoader.Load(SitePath, siteUrl);
            // An empty TargetUrl makes a click list the matching items in place, instead of
            // redirecting.
            Cloud cloud = Build(new Cloud { TargetUrl = "", OpenItemsInNewWindows = newWindows });
            Click(cloud, "planning");
            Assert.Contains(Find<Label>(cloud), label => label.Text == "----------------");
            Assert.Equal(new[]
                {
                    "Kickoff meeting " + siteUrl + "/Lists/Notes/DispForm.aspx?ID=1",
                    "Budget review " + siteUrl + "/Lists/Notes/DispForm.aspx?ID=2",
                    "Write the report " + siteUrl + "/team/Lists/Tasks/DispForm.aspx?ID=1",
                    "Project plan " + siteUrl + "/Shared Documents/DispForm.aspx?ID=1"
                },
                Find<HyperLink>(cloud).Select(link => link.Text + " " + link.NavigateUrl));
            Assert.All(Find<HyperLink>(cloud), link => Assert.Equal(target, link.Target));
        }

        [Fact]
        public void TagClickedRedirectsToTargetUrl()
        {
            // A non-empty TargetUrl turns the click into a 302 to TargetUrl followed by the tag.
            HttpResponse response = Click(Build(new Cloud { TargetUrl = "/find?k=" }), "planning");
            Assert.Equal(302, response.StatusCode);
            Assert.Equal("/find?k=planning", response.RedirectLocation);
        }

        [Fact]
        public void CloudFailing()
        {
            // With no context the Cloud ends up holding only an error label.
            SPContext.Current = null;
            Cloud cloud = Build(new Cloud());
            var label = (Label)Assert.Single(((Control)cloud).Controls.Cast<Control>());
            Assert.Equal("ms-formvalidation", label.CssClass);
            Assert.Contains("GetResults", label.Text);
        }

        private string Display(int index)
        {
            var writer = new StringWriter();
            var control = Notes.Fields["Tags"].FieldRenderingControl;
            control.ItemContext = new SPContext { ListItem = Notes.Items[index] };
            control.RenderControl(new HtmlTextWriter(writer));
            return writer.ToString();
        }

        private static Cloud Build(Cloud cloud)
        {
            // Event validation is off so the page accepts a postback whose __EVENTTARGET was
            // written by hand.
            new HostPage { EnableEventValidation = false }.Controls.Add(cloud);
            // FindControl calls EnsureChildControls, so the Cloud builds its links here before any
            // test looks for them.
            cloud.FindControl("any");
            return cloud;
        }

        /// <summary>
        /// Posts the page back with the tag's link as the event target.
        /// </summary>
        private static HttpResponse Click(Cloud cloud, string tag)
        {
            // Single throws if the tag is missing or appears more than once.
            string target = Find<LinkButton>(cloud).Single(link => link.Text == tag).UniqueID;
            var response = new HttpResponse(new StringWriter());
            ((IHttpHandler)cloud.Page).ProcessRequest(new HttpContext(new HttpRequest("", "http://localhost/Default.aspx", "__EVENTTARGET=" + target), response));
            return response;
        }

        private static IEnumerable<T> Find<T>(Control control)
        {
            // Parents are visited before their children, so results come back in tree order, which
            // the ordered assertions rely on.
            foreach (Control child in control.Controls)
            {
                // T has no constraint, so the cast has to go through object.
                if (child is T)
                    yield return (T)(object)child;
                foreach (T found in Find<T>(child))
                    yield return found;
            }
        }

        /// <summary>
        /// A page that runs its lifecycle, postbacks included, and leaves the rendering out.
        /// </summary>
        private class HostPage : Page
        {
            /// <summary>
            /// An empty Render lets ProcessRequest run the whole lifecycle without writing page
            /// markup into the response.
            /// </summary>
            protected override void Render(HtmlTextWriter writer)
            {
            }
        }
    }
}
