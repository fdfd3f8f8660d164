/*
 * Renders a SharePoint tag cloud: it queries items from generic lists and document libraries
 * within the chosen web scope, splits a text column on a separator, and groups item links under
 * each distinct tag. CreateChildControls runs BuildWebPart, which fills the shared Tags dictionary
 * through AddTags, GetTags, GetTag and SaveTag. It then draws one LinkButton per tag, sized by
 * that tag's link count. A click either redirects to a search page with the tag or, when no target
 * URL is set, appends that tag's item links below the cloud. Any exception during the build
 * replaces the whole output with a stack-trace label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

namespace TagCloud.TagCloud
{
    /// <summary>
    /// Holds the scope values offered in the tool pane; SearchScopes names are written verbatim
    /// into the Webs Scope attribute of the query through Enum.GetName, so renaming a member
    /// changes the CAML sent to SharePoint.
    /// </summary>
    public class Enumerations
    {
        public enum SearchScopes
        {
            SiteCollection,
            Recursive,
            Web
        }
    }

    /// <summary>
    /// Its working state is the Tags dictionary, filled during CreateChildControls and read by the
    /// click handler in the same request; the tool-pane properties below use shared
    /// personalization, so one setting applies to every user of the page.
    /// </summary>
    [Guid("5e6a5492-4886-4a9f-98f5-dba858b4f34a")]
    public class Cloud : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Maps trimmed tag text to its Tag using the default case-sensitive comparer, so "News"
        /// and "news" become two separate cloud entries; a new control instance per request means
        /// it is rebuilt from the query each time.
        /// </summary>
        readonly Dictionary<string, Tag> Tags = new Dictionary<string, Tag>();
        /// <summary>
        /// Seeded from the current millisecond, so colors differ between page loads; only
        /// GetRandomColor draws from it.
        /// </summary>
        private readonly Random rnd = new Random(DateTime.Now.Millisecond);
        /// <summary>
        /// Base types are kept as the integer text of SPBaseType because they are inserted directly
        /// into the Lists BaseType attribute of the query.
        /// </summary>
        private string documentLibraryType = ((int)SPBaseType.DocumentLibrary).ToString();
        private string listType = ((int)SPBaseType.GenericList).ToString();
        private bool openItemsInNewWindows;
        private Enumerations.SearchScopes scope = Enumerations.SearchScopes.SiteCollection;
        private char separator = ',';
        private string tagField = "Tags";
        private string targetUrl = "/_layouts/OSSSearchResults.aspx?k=";
        private bool isActivatedCache = true;

        /// <summary>
        /// Internal name of the column holding the tags; it goes into every FieldRef and the
        /// IsNotNull filter, and its value is read back by position as column 3 in GetTags.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Parametri")]
        [WebBrowsable(true)]
        [FriendlyName("Nome colonne Tag da ricercare")]
        [Description("Imposta il nome delle colonne Tag su cui effettuare la ricerca")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string TagField
        {
            get { return tagField; }
            set { tagField = value; }
        }

        /// <summary>
        /// Not marked personalizable or browsable, so it is not edited from the tool pane;
        /// BuildWebPart queries this base type first, then DocumentLibraryType.
        /// </summary>
        public string ListType
        {
            get { return listType; }
            set { listType = value; }
        }

        public string DocumentLibraryType
        {
            get { return documentLibraryType; }
            set { documentLibraryType = value; }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [Category("Parametri")]
        [WebBrowsable(true)]
        [FriendlyName("Ambito di ricerca")]
        [Description("Imposta l'ambito di ricerca per i Tag: solo il sito corrente oppure l'intera site collection")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public Enumerations.SearchScopes Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [Category("Parametri")]
        [WebBrowsable(true)]
        [FriendlyName("Apri i link in una nuova finestra")]
        [Description("Se selezionata permette di aprire tutti i link di un Tag in nuove finestre")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public bool OpenItemsInNewWindows
        {
            get { return openItemsInNewWindows; }
            set { openItemsInNewWindows = value; }
        }

        /// <summary>
        /// Splits the tag column text; each piece is trimmed and empty pieces are skipped, so with
        /// ',' the value "a, b,,c" yields a, b and c.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Parametri")]
        [WebBrowsable(true)]
        [FriendlyName("Carattere separatore per i Tag")]
        [Description("Imposta il valore del carattere separatore per i Tag")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public char Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        /// <summary>
        /// The URL-encoded tag is appended directly, so the value should end where the query value
        /// begins, as the default ?k= does; an empty value makes clicks show the inline link list
        /// from AddLinks instead.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Parametri")]
        [WebBrowsable(true)]
        [FriendlyName("Url della pagina di ricerca per i Tag")]
        [Description("Imposta l'Url della pagina di ricerca per i Tag")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public string TargetUrl
        {
            get { return targetUrl; }
            set { targetUrl = value; }
        }

        /// <summary>
        /// True routes GetResults through CrossListQueryCache with an IsNotNull filter on the tag
        /// column; false runs a direct SPSiteDataQuery on the current web.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [Category("Parametri")]
        [WebBrowsable(true)]
        [FriendlyName("Attiva Cache")]
        [Description("Flag per l'attivazione della cache")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public bool IsActivatedCache {
            get { return isActivatedCache; }
            set { isActivatedCache = value; }
        }

        /// <summary>
        /// Building here on every request, postbacks included, recreates the LinkButtons with their
        /// Click handlers, so ASP.NET can raise Tag_Click for the one that posted back.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            BuildWebPart();
        }

        #region Overrides

        private void BuildWebPart()
        {
            try
            {
                // Both calls add to the same Tags dictionary, so a tag used in a list and in a
                // library gets one entry whose links come from both.
                AddTags(ListType, Scope);
                AddTags(DocumentLibraryType, Scope);

                var table = new Table { Width = new Unit(100, UnitType.Percentage) };
                var row = new TableRow();
                table.Rows.Add(row);
                var cell = new TableCell { HorizontalAlign = HorizontalAlign.Center };
                row.Cells.Add(cell);

                Controls.Add(table);

                foreach (KeyValuePair<string, Tag> tag in Tags)
                {
                    // The text is HTML-encoded for display while CommandArgument keeps the raw
                    // key, which Tag_Click uses for the lookup or the search URL.
                    var lnkTag = new LinkButton
                    {
                        Text = System.Web.HttpUtility.HtmlEncode(tag.Value.Title)
                    };

                    int counter = tag.Value.Links.Count;
                    lnkTag.ToolTip = string.Format("{0} occorrenze", counter);
                    // The size grows with the number of links, which counts repeated uses of a tag
                    // on one item as well; see GetFontSize.
                    lnkTag.Font.Size = new FontUnit(GetFontSize(counter), UnitType.Point);
                    lnkTag.ForeColor = GetRandomColor();
                    lnkTag.CommandArgument = tag.Key;
                    lnkTag.Click += Tag_Click;

                    cell.Controls.Add(lnkTag);
                    // A literal space between buttons lets the centred cell wrap the tags onto
                    // several lines.
                    var separator = new Literal { Text = " " };
                    cell.Controls.Add(separator);
                }
            }
            catch (Exception ex)
            {
                // SetErrorMessage clears every control added so far, so a failure in either query
                // or while drawing leaves only the error label.
                SetErrorMessage(ex);
            }
        }

        #endregion

        #region Private Methods

        private Color GetRandomColor()
        {
            Color color = Color.Black;
            try
            {
                // The upper bound of Next is exclusive, so each channel falls in 0 to 254; the
                // catch leaves the color black if anything fails.
                int red = rnd.Next(0, 255);
                int green = rnd.Next(0, 255);
                int blue = rnd.Next(0, 255);
                color = Color.FromArgb(red, green, blue);
            }
            catch
            {
            }
            return color;
        }

        /// <summary>
        /// Lists every item link of one tag under a dashed separator, added after the cloud table;
        /// the key must be present in Tags as rebuilt in this request, or the indexer throws.
        /// </summary>
        private void AddLinks(string key)
        {
            Tag tag = Tags[key];

            AddSeparator();

            var table = new Table { Width = new Unit(100, UnitType.Percentage) };

            foreach (TagLink link in tag.Links)
            {
                var row = new TableRow();
                table.Rows.Add(row);
                var cell = new TableCell();
                row.Cells.Add(cell);
                // An empty Target keeps the link in the same window.
                var hlLink = new HyperLink
                {
                    Text = System.Web.HttpUtility.HtmlEncode(link.Title),
                    NavigateUrl = link.ItemUrl,
                    Target = OpenItemsInNewWindows ? "_blank" : string.Empty
                };
                cell.Controls.Add(hlLink);
            }

            Controls.Add(table);
        }

        private void AddSeparator()
        {
            var table = new Table { Width = new Unit(100, UnitType.Percentage) };
            var row = new TableRow();
            table.Rows.Add(row);
            var cell = new TableCell { HorizontalAlign = HorizontalAlign.Center };
            row.Cells.Add(cell);
            var separator = new Label { Text = "----------------" };
            cell.Controls.Add(separator);
            Controls.Add(table);
        }

        private void AddTags(string listType, Enumerations.SearchScopes searchScope)
        {
            DataTable results = GetResults(listType, searchScope);
            GetTags(results);
        }

        private DataTable GetResults(string listType, Enumerations.SearchScopes searchScope)
        {
            // MaxListLimit='0' removes the default cap on how many lists the query may span.
            var queryLists = string.Format("<Lists BaseType=\"{0}\" MaxListLimit='0'/>", listType);

            // The indices read later assume this order: after the leading list and web ID columns
            // come ID at 2, the tag column at 3, FileRef at 4 and Title at 5.
            string queryViewFields = string.Format("<FieldRef Name=\"ID\" /><FieldRef Name=\"{0}\" /><FieldRef Name=\"FileRef\" /><FieldRef Name=\"Title\" />", TagField);

            var queryWebs = "<Webs Scope=\"" + Enum.GetName(typeof(Enumerations.SearchScopes), searchScope) + "\" />";

            DataTable results;
            // This branch has no Where clause, so items with an empty tag column come back too;
            // GetTags simply finds no pieces in them.
            if (!isActivatedCache)
            {
                var spSiteDataQuery = new SPSiteDataQuery
                {
                    Lists = queryLists,
                    ViewFields = queryViewFields,
                    Webs = queryWebs
                };
                results = SPContext.Current.Web.GetSiteData(spSiteDataQuery);
            }
            else
            {
                // The cached branch queries from the site collection root URL and drops items
                // whose tag column is null.
                var info = new CrossListQueryInfo
                {
                    WebUrl = SPContext.Current.Site.ServerRelativeUrl,
                    Lists = queryLists,
                    Webs = queryWebs,
                    Query = string.Format("<Where><IsNotNull><FieldRef Name=\"{0}\" /></IsNotNull></Where>", TagField),
                    ViewFields = queryViewFields
                };
                var cache = new CrossListQueryCache(info);
                results = cache.GetSiteData(SPContext.Current.Site);
            }
            return results;
        }

        /// <summary>
        /// Runs on postback after CreateChildControls has rebuilt Tags, so AddLinks reads the data
        /// as of this request rather than what was shown when the button was drawn.
        /// </summary>
        private void Tag_Click(object sender, EventArgs e)
        {
            var link = sender as LinkButton;
            if (link != null)
            {
                if (string.IsNullOrEmpty(TargetUrl))
                    AddLinks(link.CommandArgument);
                else
                    Page.Response.Redirect(TargetUrl + System.Web.HttpUtility.UrlEncode(link.CommandArgument));
            }
        }

        /// <summary>
        /// Maps a link count to a point size: 0 or 1 gives 8, 2 to 9 give 2 × count + 6 (so 5 gives
        /// 16), and 10 or more gives 26.
        /// </summary>
        private static double GetFontSize(int count)
        {
            double fontSize = 8;
            switch (count)
            {
                case 2:
                    fontSize = 10;
                    break;
                case 3:
                    fontSize = 12;
                    break;
                case 4:
                    fontSize = 14;
                    break;
                case 5:
                    fontSize = 16;
                    break;
                case 6:
                    fontSize = 18;
                    break;
                case 7:
                    fontSize = 20;
                    break;
                case 8:
                    fontSize = 22;
                    break;
                case 9:
                    fontSize = 24;
                    break;
            }
            if (count >= 10)
                fontSize = 26;
            return fontSize;
        }

        /// <summary>
        /// Every non-empty trimmed piece adds one link, so an item tagged "a, a" contributes two
        /// links to tag a.
        /// </summary>
        private void GetTags(DataTable results)
        {
            foreach (DataRow row in results.Rows)
            {
                // A DBNull cell becomes an empty string and so yields no tags.
                string tags = row[3].ToString();
                string[] tagsArray = tags.Split(Separator);
                foreach (string localTag in tagsArray)
                {
                    if (localTag.Trim().Length > 0)
                        GetTag(row, localTag.Trim());
                }
            }
        }

        /// <summary>
        /// An existing tag gets another link; a new one is created and stored under the trimmed
        /// text.
        /// </summary>
        private void GetTag(DataRow row, string tag)
        {
            if (Tags.ContainsKey(tag))
                UpdateTag(row, tag);
            else
                AddTag(row, tag);
        }

        private void UpdateTag(DataRow row, string localTag)
        {
            Tag tag = Tags[localTag];
            SaveTag(tag, row);
        }

        private void AddTag(DataRow row, string localTag)
        {
            var newTag = new Tag {Title = localTag};
            SaveTag(newTag, row);
            Tags.Add(localTag, newTag);
        }

        /// <summary>
        /// Reads the list and web IDs from columns 0 and 1; a value that is not a GUID throws
        /// FormatException, which reaches the catch in BuildWebPart.
        /// </summary>
        private static void SaveTag(Tag tag, DataRow row)
        {
            var newLink = new TagLink
            {
                ListID = new Guid(row[0].ToString()),
                WebID = new Guid(row[1].ToString()),
                ItemUrl = GetItemUrl(row[4].ToString()),
                Title = row[5].ToString()
            };
            tag.Links.Add(newLink);
        }

        /// <summary>
        /// Builds a display-form link from a FileRef of the form id;#path: for
        /// "7;#sites/a/Lists/Tasks/7_.000" the path becomes sites/a/Lists/Tasks and the id 7,
        /// giving the site's scheme and host plus /sites/a/Lists/Tasks/DispForm.aspx?ID=7.
        /// </summary>
        private static string GetItemUrl(string fileRef)
        {
            // Stays empty if any parsing step throws, for example on a value without '#', because
            // the catch swallows the error.
            string itemUrl = string.Empty;
            try
            {
                string fileUrl = fileRef.Split('#')[1];
                string path = fileUrl.Remove(fileUrl.LastIndexOf('/'));
                string id = fileRef.Remove(fileRef.IndexOf(';'));
                itemUrl = new Uri(SPContext.Current.Web.Site.Url).GetLeftPart(UriPartial.Authority) + "/" + path + "/DispForm.aspx?ID=" + id;
            }
            catch (Exception)
            {
            }
            return itemUrl;
        }

        private void SetErrorMessage(Exception ex)
        {
            // Clearing first keeps the partly built cloud from showing next to the message;
            // ms-formvalidation is the SharePoint style class applied to it.
            Controls.Clear();
            var label = new Label
                            {
                                Text = GetErrorMessage(ex),
                                CssClass = "ms-formvalidation"
                            };
            Controls.Add(label);
        }

        /// <summary>
        /// Uses only the stack trace and its frames, not the exception message; file, line and
        /// column come back empty or zero when no debug symbols are available, and a failure while
        /// formatting returns whatever was gathered so far.
        /// </summary>
        private static string GetErrorMessage(Exception ex)
        {
            var buffer = new StringBuilder();
            try
            {
                var trace = new StackTrace(ex, true);
                buffer.AppendLine(string.Format(" Stack trace for current level: {0}", trace));
                StackFrame[] frames = trace.GetFrames();
                if (frames != null)
                {
                    foreach (StackFrame frame in frames)
                    {
                        buffer.AppendLine(string.Format(" File: {0}", frame.GetFileName()));
                        buffer.AppendLine(string.Format(" Method: {0}", frame.GetMethod().Name));
                        buffer.AppendLine(string.Format(" Line Number: {0}", frame.GetFileLineNumber()));
                        buffer.AppendLine(string.Format(" Column Number: {0}", frame.GetFileColumnNumber()));
                    }
                }
            }
            catch
            {
            }
            return buffer.ToString();
        }

        #endregion
    }

    #region Helper Classes

    /// <summary>
    /// One cloud entry: Title is the trimmed tag text and Links holds one entry per occurrence,
    /// whose count drives the font size.
    /// </summary>
    internal class Tag
    {
        private List<TagLink> links = new List<TagLink>();
        private string title;

        public List<TagLink> Links
        {
            get { return links; }
            set { links = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }
    }

    /// <summary>
    /// One occurrence of a tag on an item, holding the display-form URL built by GetItemUrl, the
    /// item title, and the IDs of its list and web.
    /// </summary>
    internal class TagLink
    {
        private string itemUrl;
        private Guid listID;
        private string title;
        private Guid webID;

        public string ItemUrl
        {
            get { return itemUrl; }
            set { itemUrl = value; }
        }

        public Guid ListID
        {
            get { return listID; }
            set { listID = value; }
        }

        public Guid WebID
        {
            get { return webID; }
            set { webID = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }
    }

    #endregion
}
