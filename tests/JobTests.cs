/*
 * Drives the example site over HTTP as a browser would, through one ExampleSite fixture that xUnit
 * shares among all tests of the class. Each test reads the rendered counter with Hits and asserts
 * on page text. Counters persist across tests, so most checks compare with a count read first.
 * Tests that change tool-pane settings through Apply keep what it returns and put it back in
 * finally, so later tests see the site as it started.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

// One test per job of the web part, each through the example site as a browser would drive it.
public class JobTests : IClassFixture<ExampleSite> {
	readonly ExampleSite site;
	/// <summary>
	/// Numbers and dates in the assertions are in US form, with thousands commas and
	/// month/day/year.
	/// </summary>
	static readonly CultureInfo us = CultureInfo.GetCultureInfo("en-US");

	public JobTests(ExampleSite site) { this.site = site; }

	/// <summary>
	/// Takes the digits and commas after "Page Hits: ", so "Page Hits: 1,204" gives 1204. A page
	/// without the counter gives an empty group, and int.Parse then throws.
	/// </summary>
	static int Hits(string page) => int.Parse(Regex.Match(page, @"Page Hits: ([\d,]+)").Groups[1].Value, NumberStyles.AllowThousands, us);

	[Fact]
	public void StandardPageCountsEachViewAndResetsOnRequest() {
		int hits = Hits(site.Get("/Default.aspx"));
		Assert.Equal(hits + 1, Hits(site.Get("/Default.aspx")));
		// The reset view itself shows 0, and the next plain view counts from there to 1.
		Assert.Equal(0, Hits(site.Get("/Default.aspx?aereset=1")));
		Assert.Equal(1, Hits(site.Get("/Default.aspx")));
	}

	[Fact]
	public void PublishingPageCountsInPageHitsFillsItsFieldsAndAuditsOnce() {
		string first = site.Get("/Pages/Home.aspx"), page = site.Get("/Pages/Home.aspx");
		Assert.Equal(Hits(first) + 1, Hits(page));
		// The seeded page was created 70 days before today, so the expected line is built from
		// today's date.
		string created = DateTime.Today.AddDays(-70).ToString("yyyy-MM-dd");
		Assert.Contains("<h2>Home &amp; FAQ</h2>", page); // field values are text, not markup
		Assert.Contains($"Category: News.\n Created {created} (70 days ago) by Ann Lee, modified 3 days ago by Bob Ray.", page);
		Assert.Contains("Author: <a title='send mail..' style='color:inherit' href='mailto:ann@contoso.example'>Ann Lee</a>", page);
		Assert.Contains("Editor: <a title='send mail..' style='color:inherit' href='mailto:bob@contoso.example'>Bob Ray</a>", page);
		Assert.Contains("src='/_layouts/15/userphoto.aspx?accountname=contoso\\ann'>", page);
		Assert.Contains("Notes: {Notes}", page); // a hidden column is not a token
		// The audit text lies between "Audit: " and " Notes". It must be the same after the second
		// view, so a repeat view by the same user adds no entry.
		string audit = Regex.Match(page, "Audit: (.*) Notes").Groups[1].Value;
		Assert.Contains("ann,", audit);
		Assert.Equal(Regex.Match(first, "Audit: (.*) Notes").Groups[1].Value, audit);
		// The item exists, but its list has no PageHits field, so the part shows how to add one.
		Assert.Contains("please add a 'PageHits' column to the <b>Documents</b> page library", site.Get("/Default.aspx?listurl=/Documents/Note.aspx"));
		Assert.DoesNotContain("Board minutes", site.Get("/Default.aspx?listurl=/Pages/Board.aspx&template={Title}")); // Ann may not view it
	}

	[Fact]
	public void TodaysHitsStartAgainOnTheFirstViewOfTheDay() {
		// This relies on the page's seeded state, so it holds only on the first views of
		// Today.aspx in a run of the site.
		Assert.Equal(1, Hits(site.Get("/Today.aspx")));
		Assert.Equal(2, Hits(site.Get("/Today.aspx")));
	}

	[Fact]
	public void InactivePartShowsOnlyInThePaneUntilActivated() {
		Assert.DoesNotContain("Page Hits", site.Get("/New.aspx"));
		Assert.Contains("Page Hits", site.Get("/New.aspx?wp=1"));
		// Unchecked boxes are left out of the form, so before is normally (IsActive, null), and
		// applying it again leaves the box out, which unchecks it.
		var before = site.Apply("/New.aspx", ("ctl00$IsActive", "on"));
		try {
			Assert.Contains("Page Hits", site.Get("/New.aspx"));
			Assert.Contains("Page Hits", site.Get("/New.aspx"));
		} finally {
			site.Apply("/New.aspx", before);
		}
		Assert.DoesNotContain("Page Hits", site.Get("/New.aspx"));
	}

	[Fact]
	public void DisabledPartNeitherCountsNorShows() {
		int hits = Hits(site.Get("/Default.aspx"));
		Assert.DoesNotContain("Page Hits", site.Get("/Default.aspx?AEdisabled=1"));
		var before = site.Apply("/Default.aspx", ("ctl00$Title", "Hits/disabled"));
		try {
			Assert.DoesNotContain("Page Hits", site.Get("/Default.aspx"));
		} finally {
			site.Apply("/Default.aspx", before);
		}
		// The AEdisabled view, the edit-mode views made by Apply and the view with the disabled
		// title all leave the count unchanged, so only this last view adds one.
		Assert.Equal(hits + 1, Hits(site.Get("/Default.aspx")));
	}

	[Fact]
	public void EditAndDesignModeDontCountAndTheEditorResetsTheCounter() {
		int hits = Hits(site.Get("/Pages/Home.aspx"));
		Assert.Equal(0, Hits(site.Get("/Pages/Home.aspx?DisplayMode=Design")));
		string edit = site.Get("/Pages/Home.aspx?DisplayMode=Edit");
		Assert.Contains("Reset Counter", edit);
		Assert.Equal(hits + 1, Hits(site.Get("/Pages/Home.aspx")));
		var form = ExampleSite.Form(edit);
		// Setting __EVENTTARGET posts back as the Reset Counter link would. The Apply postback
		// then saves the part, and only the since date is put back afterwards.
		string reset = site.PostBack("/Pages/Home.aspx?DisplayMode=Edit", form, ("__EVENTTARGET", "ctl00$AEResetHitCounter"));
		site.PostBack("/Pages/Home.aspx?DisplayMode=Edit", ExampleSite.Form(reset), ("ctl00$Apply", "Apply"));
		try {
			Assert.Contains($"Page Hits: 1 since {DateTime.Today.ToString("d", us)},", site.Get("/Pages/Home.aspx"));
		} finally {
			site.Apply("/Pages/Home.aspx", ("ctl00$SinceDate", form["ctl00$SinceDate"]));
		}
	}

	[Fact]
	public void OptionsSetDaysPerWeekCssDomainAndTrace() {
		var before = site.Apply("/Pages/Home.aspx", ("ctl00$Options", "daysperweek=5|css=.hits{color:red}|stripdomain=0|trace=1"));
		try {
			string page = site.Get("/Pages/Home.aspx");
			var numbers = Regex.Match(page, @"Page Hits: ([\d,]+) since [\d/]+, (\d+) days old, ([\d.,]+) a day").Groups;
			// Per-day hits count only five days of each week, so 140 hits over 70 days gives 70 ×
			// 5 / 7 = 50 days and 2.8 a day. The tolerance allows for the shown value being
			// rounded.
			double perDay = int.Parse(numbers[1].Value, NumberStyles.AllowThousands, us) / (int.Parse(numbers[2].Value) * 5 / 7.0);
			Assert.InRange(double.Parse(numbers[3].Value, us), perDay - 0.006, perDay + 0.006);
			Assert.Contains("margin-left:2px} .hits{color:red}", page); // after the part's own style
			Assert.Contains("<br>Account=i:0#.w|contoso\\ann", page);
			Assert.Contains("<li>Audit=r&amp;d,", page);
		} finally {
			site.Apply("/Pages/Home.aspx", before);
		}
		Assert.DoesNotContain("<br>Account=", site.Get("/Pages/Home.aspx"));
	}

	[Fact]
	public void QueryChoosesTemplateAndTrace() {
		// Without a since date, the date shown is DateTime's minimum.
		Assert.Matches(@"Seen \d+ times since 1/1/0001", site.Get("/Default.aspx?template=Seen {hits} times since {since}"));
		Assert.Matches(@"&lt;b&gt;\d+&lt;/b&gt;", site.Get("/Default.aspx?template=<b>{hits}</b>"));
		Assert.Contains("<li>Key=AEPageHits/Default.aspx", site.Get("/Default.aspx?aetrace=1"));
	}

	[Fact]
	public void FrameModeHasItsOwnCountAndSizesAndTrimsTheParentPage() {
		// Frame mode keeps its own count per ifr value, so this test's first view is 1 and its
		// second is 2.
		string url = "/Default.aspx?ifr=7&since=2026-02-03&style=background:navy&template={hits} since {since}";
		Assert.Contains("1 since 2/3/2026", site.Get(url));
		string page = site.Get(url + "&hidetitle=1&hidemobile=1&hidecogwheel=1&hidewaffle=1");
		Assert.Contains("2 since 2/3/2026", page);
		Assert.Contains("<style>#MyWebpart {padding:8px;color:white;background:navy}</style>", page);
		Assert.Contains("getElementById('AEIF_7').height=document.getElementById('ctl00_Main_Hits').scrollHeight", page);
		foreach (string hidden in new[] { "[class^=pageTitle]", "[class^=feedback]", "'O365_MainLink_Settings'", "'o365cs-nav-topItem'" })
			Assert.Contains(hidden, page);
		page = site.Get("/Default.aspx?ifr=news'1&style=</style>&aetrace=1");
		Assert.Contains("getElementById('AEIF_news\\u00271')", page);
		Assert.Contains("<li>Key=AEPageHitsnews&#39;1", page);
		Assert.Contains("<style>#MyWebpart {padding:8px;\\3c /style>}</style>", page);
	}

	[Fact]
	public void LikesLinkCarriesThePageAndUserAndLoadsItsScripts() {
		string page = site.Get("/Pages/Home.aspx");
		// The GUID is matched only by its shape, because stub lists get a new ID each run.
		Assert.Matches($"onclick='AELikePage\\(1,\"{site.Client.BaseAddress!.GetLeftPart(UriPartial.Authority)}\",\"[0-9a-f-]{{36}}\",1,1\\)' ID='LikeButton1'", page);
		Assert.Contains("<span ID='LikeCount1' class='likecount'></span>", page);
		Assert.Contains("<script language='javascript' src='/_layouts/15/images/AEPageHitsWebpart/AELikes.js'></script>", page);
		Assert.Contains("SP.SOD.registerSod('reputation.js', '/_layouts/15/reputation.js');", page);
		// The script file itself must also be served at the path that the page loads.
		Assert.Contains("function AELikePage(", site.Get("/_layouts/15/images/AEPageHitsWebpart/AELikes.js"));
	}
}
