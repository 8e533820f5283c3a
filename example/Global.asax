<%@ Application Language="C#" %>
<%@ Import Namespace="System.Collections" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
// The example site's content, in memory for the life of the server: what SharePoint would hold.
void Application_Start() {
	Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion = new Version(16, 0, 10337, 12109);
	SPWeb.Users.Add(new SPUser(1, "i:0#.w|contoso\\ann", "Ann Lee", "ann@contoso.example"));
	SPWeb.Users.Add(new SPUser(2, "i:0#.w|contoso\\bob", "Bob Ray", "bob@contoso.example"));
	SPWeb.SignedInUser = SPWeb.Users[0];
	SPWeb.Properties["AEPageHits/Today.aspx"] = 41;

	var pages = new SPList("Pages",
		new SPField("Title", "Title", SPFieldType.Text), new SPField("PageHits", "Page Hits", SPFieldType.Number),
		new SPField("Audit", "Audit", SPFieldType.Text), new SPField("Category", "Category", SPFieldType.Lookup),
		new SPField("Author", "Created By", SPFieldType.User), new SPField("Editor", "Modified By", SPFieldType.User),
		new SPField("Created", "Created", SPFieldType.DateTime), new SPField("Modified", "Modified", SPFieldType.DateTime),
		new SPField("Notes", "Notes", SPFieldType.Text, true),
		new SPField("LikesCount", "Number of Likes", SPFieldType.Number), new SPField("LikedBy", "Liked By", SPFieldType.User));
	pages.Items["/Pages/Home.aspx"] = new Hashtable {
		{ "ID", 1 }, { "Title", "Home & FAQ" }, { "PageHits", 12 }, { "Audit", "r&d," }, { "Category", "3;#News" }, { "Author", "1;#Ann Lee" }, { "Editor", "2;#Bob Ray" },
		{ "Created", DateTime.Today.AddDays(-70) }, { "Modified", DateTime.Today.AddDays(-3) }, { "Notes", "hidden" },
		{ "LikesCount", 1 }, { "LikedBy", "2;#Bob Ray" } };
	pages.Items["/Pages/Board.aspx"] = new Hashtable { { "ID", 2 }, { "Title", "Board minutes" }, { "PageHits", 5 },
		{ "Created", DateTime.Today.AddDays(-7) }, { "Modified", DateTime.Today.AddDays(-7) }, { "Viewers", new[] { 2 } } };
	SPWeb.Lists.Add(pages);

	var documents = new SPList("Documents", new SPField("Title", "Title", SPFieldType.Text));
	documents.Items["/Documents/Note.aspx"] = new Hashtable { { "ID", 1 }, { "Title", "Note" } };
	SPWeb.Lists.Add(documents);
}
</script>
