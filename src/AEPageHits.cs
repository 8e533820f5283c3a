/*
 * A SharePoint web part that counts views of the page it sits on and renders a text template with
 * the count and page details filled in. CreateChildControls and OnPreRender run before
 * RenderContents and leave state in fields that RenderContents reads: the working template, the
 * likes flag, the edit and design mode flags, and whether the daily reset date has passed. Hits
 * are kept in one of two places. On a page outside a list, they go in the web's property bag under
 * a key built from the page path or the ifr query value. On a list page, they go in a PageHits
 * column of the page item. Both are written inside an elevated-privileges block. Visible output
 * and error messages collect in lit, while trace text collects in dmp and is written only when
 * tracing is on.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace AEPageHitsWebpart {
	/// <summary>
	/// Personalizable properties persist per web part instance, and the protected fields behind
	/// them are read directly during rendering.
	/// </summary>
	public class AEPageHits : System.Web.UI.WebControls.WebParts.WebPart {
		// define a default Template
		protected string _Template = "Page Hits: {hits}";
		// Web Part Options
		protected DateTime _SinceDate = DateTime.MinValue;
		/// <summary>
		/// Pipe-separated name=value pairs, parsed in RenderContents; the recognized names are
		/// daysperweek, stripdomain, css and trace, matched case-insensitively.
		/// </summary>
		protected string _Options = "";
		/// <summary>
		/// Starts false, so nothing renders until the part is activated, unless the request carries
		/// a wp query value.
		/// </summary>
		protected bool _IsActive = false;
		/// <summary>
		/// When true, the count restarts each day and {since} shows today instead of SinceDate.
		/// </summary>
		protected bool _HitsToday = false;
		/// <summary>
		/// MinValue means no reset day has been stored yet; OnPreRender replaces it with today.
		/// </summary>
		protected DateTime _ResetDate = DateTime.MinValue;
		/// <summary>
		/// Set in OnPreRender; while either this or pageDesignMode is true, RenderContents skips
		/// counting and renders the template with a zero count.
		/// </summary>
		bool        wpEditing = false;
		bool        pageDesignMode = false;
		/// <summary>
		/// Turned on in RenderContents by aetrace=1 or by the trace option; it decides whether dmp
		/// is written under the output.
		/// </summary>
		bool        trace = false;
		bool        wpManager = false;
		bool        isDisabled = false;
		/// <summary>
		/// Raised in OnPreRender when the stored ResetDate is before today, so the first render of
		/// a new day restarts the daily count.
		/// </summary>
		bool		resetting = false;
		/// <summary>
		/// Major farm build number; likes support needs 15 or higher.
		/// </summary>
		int			SPVersion = 0;
		bool		showLikes = false;

		// define literal strings
		private String dmp = "";
		/// <summary>
		/// Accumulates error messages first and then the filled template, so errors appear above
		/// the output.
		/// </summary>
		private String lit = "";
		/// <summary>
		/// Working copy of the template that RenderContents rewrites token by token; it starts from
		/// _Template or the template query value.
		/// </summary>
		private String template = "";
		
		/// <summary>
		/// Tokens in braces are replaced during rendering, for example {hits}, {pageage},
		/// {hitsperday}, {since}, {author}, {likes}, and on list pages {Field Title} or
		/// {$InternalName}, optionally followed by /format.
		/// </summary>
		[
			Personalizable(),
			WebBrowsable(true),
			WebDisplayName("Template"),
			WebDescription("Enter the template to be used for output")
		]
		public String Template {
			get {
				return _Template;
			}
			set {
				_Template = value;
			}
		}

		/// <summary>
		/// Left at MinValue, it is set in OnPreRender to the Created date of the current list item,
		/// when there is one.
		/// </summary>
		[
			WebDescription("optionally enter the 'since' date (default is page creation date)"),
			WebDisplayName("Since Date"),
			Personalizable(),
			WebBrowsable(true)
		]
		public DateTime SinceDate {
			get {
				return _SinceDate;
			}
			set {
				_SinceDate = value;
			}
		}

		[
			WebDisplayName("Active"),
			Personalizable(),
			WebDescription("enable or disable the Page Hit counter"),
			WebBrowsable(true)
		]
		public Boolean IsActive {
			get {
				return _IsActive;
			}
			set {
				_IsActive = value;
			}
		}

		[
			WebDescription("either show the number of hits since the 'Since Date' or only today's hits"),
			WebBrowsable(true),
			Personalizable(),
			WebDisplayName("Show Today's Hits")
		]
		public Boolean HitsToday {
			get {
				return _HitsToday;
			}
			set {
				_HitsToday = value;
			}
		}

		[
			WebDescription("Enter additional web part options as needed"),
			WebBrowsable(true),
			WebDisplayName("Options"),
			Personalizable()
		]
		public String Options {
			get {
				return _Options;
			}
			set {
				_Options = value;
			}
		}

		/// <summary>
		/// Hidden from the tool pane but still personalized, so the last reset day survives between
		/// requests.
		/// </summary>
		[
			WebBrowsable(false),
			WebDisplayName("Reset Date"),
			Personalizable()
		]
		public DateTime ResetDate {
			get {
				return _ResetDate;
			}
			set {
				_ResetDate = value;
			}
		}

		/// <summary>
		/// Returns a single MyEditor part whose ID is derived from this part's ID, which keeps it
		/// unique when several instances share a page.
		/// </summary>
		public override EditorPartCollection CreateEditorParts() {
			ArrayList editorParts = new ArrayList();
			MyEditor edtWP1 = new MyEditor();

			edtWP1.ID = this.ID + "_editorPart1";
			editorParts.Add(edtWP1);

			return new EditorPartCollection(editorParts);
		}

		protected override void CreateChildControls() {
			// Disabling works per request through AEdisabled=1, or permanently through a title
			// ending in /disabled; RenderContents relies on the flag set here and in OnPreRender.
			isDisabled = Page.Request.QueryString["AEdisabled"] == "1" || Title.EndsWith("/disabled");
			if (isDisabled) return;

			dmp += "<li><b>CreateChildControls</b>";
			base.CreateChildControls();

			// Stored in a field because RenderContents also checks it before emitting the
			// reputation script.
			SPVersion = SPFarm.Local.BuildVersion.Major;
			int spBuild = SPFarm.Local.BuildVersion.Build;
			dmp += "<li>SP Version=" + SPVersion + "|Build=" + spBuild;
			// A template query value replaces the configured one and is HTML-encoded, so markup in
			// it renders as text; brace tokens are not affected by the encoding and still match.
			template = _Template;
			if (HttpContext.Current.Request.QueryString["template"] != null)
				template = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["template"]);
			// Likes need version 15 or higher and a {likes} token; the script is registered once
			// per page because the key is the script path, even with several instances on the
			// page.
			if (SPVersion >= 15 && template.Contains("{likes}")) {
showLikes = true;
				string Key = "/_layouts/15/images/AEPageHitsWebpart/AELikes.js";
				if (!Page.ClientScript.IsClientScriptBlockRegistered(Key)) {
					String Script = string.Format("<script language='javascript' src='{0}'></script>", Key);
					Page.ClientScript.RegisterClientScriptBlock(GetType(), Key, Script);
				}
			}
		}

		protected override void OnPreRender(EventArgs e) {
			// Repeated here so the flag is current even if this phase runs without
			// CreateChildControls having set it.
			isDisabled = Page.Request.QueryString["AEdisabled"] == "1" || Title.EndsWith("/disabled");
			if (isDisabled) return;
			
			try {
				// GetCurrentWebPartManager returns null on pages without a manager, which skips
				// the mode checks and all date initialisation.
				var wpMgr = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
				wpManager = wpMgr != null;
				if (wpManager) {
					if (wpMgr.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.EditDisplayMode) {
						wpEditing = true;
					}
					if (wpMgr.DisplayMode == System.Web.UI.WebControls.WebParts.WebPartManager.DesignDisplayMode) {
						pageDesignMode = true;
					}
					// SPContext.Current.ListItem is null on pages that are not list items, which
					// leaves SinceDate at MinValue; SetPersonalizationDirty makes the new value
					// persist.
					if (SinceDate == DateTime.MinValue) {
						SPListItem item = SPContext.Current.ListItem;
						if (item != null) {
							DateTime piCreated = (DateTime)item["Created"];
							if (SinceDate == DateTime.MinValue) {
								dmp += "<li>Init SinceDate:" + piCreated.ToShortDateString();
								SinceDate = piCreated;
								SetPersonalizationDirty();
							}
						}
					}
					// On the first request ResetDate becomes today. Afterwards, a stored day
					// earlier than today raises resetting and moves the date forward. For example,
					// if ResetDate holds Monday, a Tuesday request resets once, and later Tuesday
					// requests see Tuesday and leave the count alone.
					if (ResetDate == DateTime.MinValue) {
						ResetDate = DateTime.Today;
						SetPersonalizationDirty();
					} else {
						if (_ResetDate < DateTime.Today) {
							if (trace) dmp += "<li>resetting..";
							resetting = true;
							ResetDate = DateTime.Today;
							SetPersonalizationDirty();
						}
					}
				}
			} catch (Exception ex) {
				// Any failure in the mode or date checks is shown as text in the output rather
				// than stopping the page.
				lit += "<br>Web Part Manager:" + ex.Message;
			}
			dmp += "<li>WP Editing=" + wpEditing;
			dmp += "<li>DesignMode=" + pageDesignMode;
		}

		protected override void RenderContents(HtmlTextWriter writer) {
			if (isDisabled) return;

			// The trace option, parsed further down, can override this value in either direction.
			if (HttpContext.Current.Request.QueryString["aetrace"] == "1") trace = true;
			bool aeReset = HttpContext.Current.Request.QueryString["aereset"] != null;	// used to clear page hits
			bool wpPane = HttpContext.Current.Request.QueryString["wp"] != null;		// used to check once page hits in Flex Pane
			bool isSPFx = HttpContext.Current.Request.QueryString["ifr"] != null;

			bool pageIsActive = _IsActive;
			// The wp query value forces rendering even when IsActive is false.
			if (wpPane) pageIsActive = true;	// ignore inactive in opened Dialog window
			if (!pageIsActive) return;

			// Used only for {hitsperday}, where page age is scaled to count working days.
			int daysPerWeek = 7;
			bool stripDomain = true;
			// process web part options
			string css = "";
			// For example, "daysperweek=5|css=.x{color:red}" gives daysPerWeek 5 and that css. An
			// entry without "=" becomes a name with an empty value. int.Parse throws if
			// daysperweek is not a whole number.
			String[] options = _Options.Split(new Char[] { '|' });
			foreach (string Option in options) {
				string opt = Option;
				string value = "";
				int x = opt.IndexOf("=");
				if (x > 0) {
					value = opt.Substring(x+1);
					opt = opt.Substring(0 ,x);
				}
				switch (opt.ToLower()) {
					case "daysperweek":	daysPerWeek = int.Parse(value); break;
					case "stripdomain":	stripDomain = (value == "1"); break;
					case "css":			css = value; break;
					case "trace":		trace = value == "1";  break;
				}
				dmp += "<li>Option " + opt + "=" + value;
			}

			// If nothing is read from storage, created and edited stay at the current time and
			// hitCount stays 0.
			int hitCount = 0;
			int pageDays = 0;
			DateTime created = DateTime.Now;
			DateTime edited = DateTime.Now;

			string author = "";
			string editor = "";
			string authorAccount = "";
			string editorAccount = "";

				// In edit or design mode no hit is counted or stored.
				if (!wpEditing && !pageDesignMode) {
					try {
						string siteUrl = SPContext.Current.Site.Url;
						string webUrl = SPContext.Current.Web.Url;
						// Empty for pages outside a list, and that choice selects the property-bag
						// path below.
						string listItemUrl = SPContext.Current.ListItemServerRelativeUrl;
						// A listurl query value redirects counting to another item. The permission
						// check uses the current user's rights before elevation, and its exception
						// lands in the outer catch as "Error:".
						if (HttpContext.Current.Request.QueryString["listurl"] != null) {
							listItemUrl = HttpContext.Current.Request.QueryString["listurl"];
							SPListItem listItem = SPContext.Current.Web.GetListItem(listItemUrl);
							if (listItem != null && !listItem.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
								throw new UnauthorizedAccessException();
						}
						string pageUrl = HttpContext.Current.Request.Url.AbsolutePath;
						int currentUser = 0;
						// The user ID is read only when needed for the like link.
						if (showLikes) {
							currentUser = SPContext.Current.Web.CurrentUser.ID;
							dmp += "<li>CurrentUser=" + SPContext.Current.Web.CurrentUser.LoginName + "|ID=" + currentUser;
						}

						if (trace) {
							dmp += "<li>Site URL=" + siteUrl;
							dmp += "<li>Web URL=" + webUrl;
							dmp += "<li>ListItem URL=" + listItemUrl;
							dmp += "<li>Page URL=" + pageUrl;
						}

						// The site and web are reopened by URL inside the elevated delegate so
						// that reads and writes use elevated rights, and the using blocks dispose
						// them. AllowUnsafeUpdates lets the update run during a GET request.
						SPSecurity.RunWithElevatedPrivileges(delegate () {
							using (SPSite site = new SPSite(webUrl)) {
								using (SPWeb web = site.OpenWeb()) {
									web.AllowUnsafeUpdates = true;
									if (trace) dmp += "<li>User=" + web.CurrentUser.LoginName;
									try {
										if (String.IsNullOrEmpty(listItemUrl)) {
											// use this code if the web part is on a standard Sharepoint page
											// ******************************************************************
											var key = "AEPageHits" + pageUrl;
											if (isSPFx) key = "AEPageHits" + HttpContext.Current.Request.QueryString["ifr"];
											if (trace) dmp += "<li>Key=" + HttpUtility.HtmlEncode(key);
											// A missing key leaves hitCount at 0, so the first
											// view stores 1.
											if (web.AllProperties.ContainsKey(key)) {
												string strHits = web.AllProperties[key].ToString();
												if (trace) dmp += "<li>Hits=" + strHits;
												hitCount = int.Parse(strHits);
											}
											hitCount++;             // increment hits
											// In daily mode the count restarts at 1 when
											// OnPreRender flagged a new day or the stored day is
											// older than today.
											if (_HitsToday) {
												if (trace) dmp += "<li>ResetDate=" + _ResetDate.ToString();
												if (resetting || _ResetDate < DateTime.Today) {
													hitCount = 1;
													ResetDate = DateTime.Today;
													SetPersonalizationDirty();
												}
											}
											try {
												// The aereset query value stores and shows 0 for
												// this request.
												if (aeReset) hitCount = 0;
												web.AllProperties[key] = hitCount;
												web.Update();
											} catch (Exception autex) {
												lit += "Page Counter Update Error: " + autex.Message;
											}
											// use the 'since' data
											if (_HitsToday) {
												created = DateTime.Today;
											} else if (isSPFx) {
												string since = HttpContext.Current.Request.QueryString["since"];
												if (!String.IsNullOrEmpty(since))
													created = DateTime.Parse(since);
											} else {
												created = _SinceDate;
											}
											if (trace) dmp += " updated";

											// calc Page Age
											SPTimeZone timeZone = SPContext.Current.Site.RootWeb.RegionalSettings.TimeZone;
											DateTime now = DateTime.Now.ToUniversalTime();
											DateTime twNow = timeZone.UTCToLocalTime(now);
											TimeSpan pageAge = twNow - created;
											pageDays = pageAge.Days;
											if (trace) dmp += "<li>Page age (days)=" + pageDays;
										} else {
											// use below code if used on a Publishing page
											// ********************************************
											SPListItem item = web.GetListItem(listItemUrl);
											if (trace) dmp += "<li>Page item accessed..";
											if (item != null) {
												if (trace) dmp += "<li>Item ID=" + item.ID.ToString() + "/Page Library=" + item.ParentList.Title;
												// A missing PageHits column is reported only when
												// the template uses a hits token; otherwise
												// processing continues.
												if (!item.ParentList.Fields.ContainsField("PageHits") && template.Contains("{hits")) {
													lit += "<br>Error: please add a 'PageHits' column to the <b>" + item.ParentList.Title + "</b> page library!" + "<br>";
												} else {
													// If PageHits is empty, hitCount stays 0 and created
													// and edited keep the current time. In daily mode a
													// new day sets the count to 0 before the increment,
													// giving 1.
													if (item["PageHits"] != null) {
														string strHits = item["PageHits"].ToString();
														if (trace) dmp += "<li>Hits=" + strHits;
														hitCount = int.Parse(strHits);
														if (_HitsToday) {
															created = DateTime.Today;
															if (trace) dmp += "<li>ResetDate=" + _ResetDate.ToString();
															if (resetting) hitCount = 0;
														} else if (SinceDate == DateTime.MinValue) {
															created = (DateTime)item["Created"];
														} else {
															created = _SinceDate;
														}
														edited = (DateTime)item["Modified"];
														if (trace) dmp += "<li>Page Created=" + created.ToShortDateString() + "<li>Last edited=" + edited.ToShortDateString();

														// calc Page Age
														SPTimeZone timeZone = SPContext.Current.Site.RootWeb.RegionalSettings.TimeZone;
														DateTime timeUtc = DateTime.Now.ToUniversalTime();
														DateTime twNow = timeZone.UTCToLocalTime(timeUtc);
														TimeSpan pageAge = twNow - created;
														pageDays = pageAge.Days;
														if (trace) dmp += "<li>Page age (days)=" + pageDays;


													}
													hitCount++;             // increment hits
													// Audit feature
													if (item.ParentList.Fields.ContainsField("Audit")) {
														string audit = "";
														if (item["Audit"] != null) {
															audit = item["Audit"].ToString();
														}
														if (trace) dmp += "<li>Audit=" + HttpUtility.HtmlEncode(audit);
														SPUser user = SPContext.Current.Web.CurrentUser;
														string userName = user.LoginName;
														if (trace) dmp += "<br>Login Name=" + userName;
														if (stripDomain) {
															int x = userName.IndexOf("\\");
															if (x > 0)
																userName = userName.Substring(x + 1);
														}
														if (trace) dmp += "<br>Account=" + userName;
														if (!audit.Contains(userName + ",")) {
															if (trace) dmp += "<br>adding account..";
															audit += userName + ",";
															item["Audit"] = audit;
														}
													}

													// apply Template
													if (trace) dmp += "<li>Template=" + template.Replace("<", "[").Replace(">", "]");
													// Each visible field's tokens are replaced in four
													// forms: {Title}, {Title/fmt}, {$InternalName} and
													// {$InternalName/fmt}. The inner loop repeats so
													// that the same field can appear with different
													// formats, and it stops after six passes.
													foreach (SPField fld in item.ParentList.Fields) {
														if (!fld.Hidden) {
															try {
																string fieldName = fld.Title;
																string fieldInternalName = fld.InternalName;
																if (trace) dmp += "<li><b>" + fieldInternalName + "</b>|" + fieldName + "|" + fld.Type + "|" + fld.FieldValueType + "=";
																int tokenLoop = 0;
																while (template.Contains("{" + fieldName + "}") ||
																	   template.Contains("{" + fieldName + "/") || 
																	   template.Contains("{$" + fieldInternalName + "}") ||
																	   template.Contains("{$" + fieldInternalName + "/")) {
																	string fieldOption = "";
																	bool useInternalName = template.Contains("{$" + fieldInternalName + "/");
																	if (template.Contains("{" + fieldName + "/") || 
																		useInternalName)
																	{
																		if (trace) dmp += "<br>FormatOption=";
																		var p = -1;
																		if (useInternalName) {
																			p = template.IndexOf("{$" + fieldInternalName + "/");
																		} else {
																			p = template.IndexOf("{" + fieldName + "/");
																		}
																		// This finds the slash after the token start and
																		// then the closing brace; for example,
																		// "{Modified/d}" gives fieldOption "d".
																		p = template.IndexOf("/", p + 1);
																		var z = template.IndexOf("}", p);
																		if (z >= 0) {
																			fieldOption = template.Substring(p + 1, z - p - 1);
																			if (trace) dmp += fieldOption;
																		}
																	}
																	// search in fields using provided style
																	if (template.Contains("{$" + fieldInternalName + "}") ||
																		template.Contains("{$" + fieldInternalName + "/")) {
																		// Tokens in the $ form read the item by internal
																		// name rather than by title.
																		fieldName = fieldInternalName;
																	}
																	string value = "";
																	if (item[fieldName] != null) {
																		value = item[fieldName].ToString();
																		// A user value such as "12;#Display Name" loses
																		// everything up to the '#', leaving the display
																		// name.
																		if (fld.Type == SPFieldType.User) {
																			value = value.Remove(0, value.IndexOf("#") + 1);
																		} else if (fld.Type == SPFieldType.DateTime) {
																			// Dates default to the "g" format. The verbose
																			// option uses SPUtility.TimeDeltaAsString and falls
																			// back to the short date when it returns "No Date".
																			// The days option compares the date with today, so a
																			// date 3 days earlier gives "3 days ago".
																			string opt = "g";
																			if (!String.IsNullOrEmpty(fieldOption)) opt = fieldOption;
																			if (opt == "verbose") {
																				DateTime piCreated = (DateTime)item[fieldName];
																				DateTime utcnow = SPUtility.GetServerNow(web);
																				DateTime now = web.RegionalSettings.TimeZone.UTCToLocalTime(utcnow);
																				value = SPUtility.TimeDeltaAsString(piCreated, now);
																				if (value == "No Date")
																					value = piCreated.ToShortDateString();
																			} else if (opt == "days") {
																				DateTime dt = (DateTime)item[fieldName];
																				TimeSpan age = dt - DateTime.Today;
																				if (age.Days < 0) {
																					value = (-age.Days).ToString()+" days ago";
																				} else {
																					value = "in "+age.Days.ToString()+" days";
																				}
																			} else {
																				// Any other option is used as a .NET format string,
																				// so "{Created/yyyy}" shows only the year.
																				value = string.Format("{0:"+opt+"}", item[fieldName]);
																			}
																		} else if (fld.Type == SPFieldType.Lookup) {
																			// A lookup value such as "5;#Text" keeps only the
																			// text after ";#".
																			int n = value.IndexOf(";#");
																			value = value.Substring(n + 2);
																		}
																		// Field values are HTML-encoded before they go into
																		// the template.
																		value = HttpUtility.HtmlEncode(value);
																		if (trace) dmp += "<font color=lime >" + value + "</font>";
																	}
																	// The replacement uses the same token form that was
																	// parsed, and Replace swaps every occurrence of that
																	// exact token.
																	if (!String.IsNullOrEmpty(fieldOption)) {
																		if (template.Contains("{$" + fieldInternalName + "/" + fieldOption + "}")) {
																			template = template.Replace("{$" + fieldInternalName + "/" + fieldOption + "}", value);
																		} else {
																			template = template.Replace("{" + fieldName + "/" + fieldOption + "}", value);
																		}
																	} else if (template.Contains("{$" + fieldInternalName + "}")) {
																		template = template.Replace("{$" + fieldInternalName + "}", value);
																	} else {
																		template = template.Replace("{" + fieldName + "}", value);
																	}
																	tokenLoop++;
																	if (tokenLoop > 5) break;
																}
															} catch (Exception fie) {
																lit += "<br>Template Field error '"+fld.Title+"': " + fie.Message;
																if (trace) dmp += "<li>" + fie.StackTrace;
															}
														}
													}

													if (item.ParentList.Fields.ContainsField("PageHits")) {
														try {
															// SystemUpdate(false) saves the count without
															// changing Modified or Editor and without creating a
															// new version.
															item["PageHits"] = hitCount;
															item.SystemUpdate(false);
														} catch (Exception autex) {
															lit += "Page Update Error: " + autex.Message;
														}
														if (trace) dmp += " ..updated";
													}
													// translate likes
													if (showLikes) {
														template = template.Replace("{likes}",
															  "<span ID='LikeCount1' class='likecount'></span><span onclick='event.stopPropagation();'><a title='like/unlike' href='#' style='color:inherit' onclick='AELikePage(1,\"" 
															+ web.Url + "\",\"" 
															+ item.ParentList.ID.ToString() + "\"," 
															+ item.ID + "," 
															+ currentUser + ")' ID='LikeButton1' class='LikeButton'></a></span>");
													}
												}

												// Author holds "ID;#Name". The ID looks up the user
												// for an email address and a login; for claims
												// logins, the text after the last "w|" is kept for
												// the photo URL, and Substring(p + 2) skips ";#".
												if (template.Contains("{author}")) {
													author = item["Author"].ToString();
													if (trace) dmp += "<li>Author=" + author;
													var p = author.IndexOf(";");
													if (p > 0) {
														int authorid = int.Parse(author.Substring(0,p));
														SPUser user = web.SiteUsers.GetByID(authorid);
														authorAccount = user.LoginName;
														if (authorAccount.Contains("w|")) {
															int a = authorAccount.LastIndexOf("w|");
															authorAccount = authorAccount.Substring(a + 2);
														}
														author = author.Substring(p + 2);
														author = "<a title='send mail..' style='color:inherit' href='mailto:" + user.Email + "'>" + author + "</a>";
													}
													if (trace) dmp += "<li>Author=" + author;
												}
												// Same parsing as the author block, applied to the
												// Editor field.
												if (template.Contains("{editor}")) {
													editor = item["Editor"].ToString();
													int p = editor.IndexOf(";");
													if (p > 0) {
														int editorid = int.Parse(editor.Substring(0, p));
														SPUser user = web.SiteUsers.GetByID(editorid);
														editorAccount = user.LoginName;
														if (editorAccount.Contains("w|")) {
															int a = editorAccount.LastIndexOf("w|");
															editorAccount = editorAccount.Substring(a + 2);
														}
														editor = editor.Substring(p + 2);
														editor = "<a title='send mail..' style='color:inherit' href='mailto:" + user.Email + "'>" + editor + "</a>";
													}
													if (trace) dmp += "<li>Editor=" + editor;
												}
											}
										}

									} catch (Exception ex) {
										lit += "<br>Update Error: " + ex.Message;
										if (trace) dmp += "<li>" + ex.StackTrace;
									}
								}
							}
						});

					} catch (Exception ex) {
						lit += "Error: " + ex.Message;
					}
				} // not design mode

				// Hit counts use thousands separators, so 12345 renders as 12,345 in a culture
				// that uses commas.
				lit += template.Replace("{hits}", string.Format("{0:N0}", hitCount));
				// For example, 50 hits over 10 days with daysperweek=5 gives 10*5/7, about 7.14
				// days, and so 7.00 per day. When the age is 0, the raw count is shown and
				// {pageage} stays unreplaced.
				if (pageDays != 0) {
					lit = lit.Replace("{pageage}", pageDays.ToString());
					float days = pageDays;
					if (daysPerWeek != 7) days = (days * daysPerWeek)/7f;
					lit = lit.Replace("{hitsperday}", string.Format("{0:N2}",hitCount/days));
				} else {
					lit = lit.Replace("{hitsperday}", hitCount.ToString());
				}
				// {since} and {created} both show the date chosen earlier, which may be the since
				// date, today or the item's Created date.
				lit = lit.Replace("{since}", created.ToShortDateString());
				lit = lit.Replace("{created}", created.ToShortDateString());
				lit = lit.Replace("{modified}", edited.ToShortDateString());
				lit = lit.Replace("{author}", author);
				lit = lit.Replace("{editor}", editor);
				// The photo tokens differ from {author} and {editor}, so the earlier replacements
				// leave them intact.
				lit = lit.Replace("{author/photo}", 
					"<img title='Page author' class=AEPHphoto src='/_layouts/15/userphoto.aspx?accountname=" + authorAccount + "'>" + 
					" <span class=AEPHuser>"+author+"</span>"
					);
				lit = lit.Replace("{editor/photo}", 
					"<img title='Page editor' class=AEPHphoto src='/_layouts/15/userphoto.aspx?accountname=" + editorAccount + "'>" + 
					" <span class=AEPHuser>" + editor + "</span>"
					);
				// Registers reputation.js for on-demand loading, which the likes link needs.
				if (SPVersion >= 15 && showLikes) {
					lit += "<script type=\"text/javascript\">\n";
					lit += "SP.SOD.registerSod('reputation.js', '/_layouts/15/reputation.js');";
					lit += "</script>\n";
				}
			
				// In SPFx iframe mode, the style query value is written inside a style block, with
				// "<" turned into a CSS escape so it cannot close the element. The script sizes
				// the parent iframe AEIF_ plus ifr to the content height plus 10 pixels and can
				// hide elements of the parent page.
				if (isSPFx) {
					if (HttpContext.Current.Request.QueryString["style"] != null) {
						string style = HttpContext.Current.Request.QueryString["style"];
						if (style.Contains("background")) style = "color:white;" + style;
						style = style.Replace("<", "\\3c ");	// CSS escape: the value stays inside the style element
						writer.Write("<style>#MyWebpart " + "{padding:8px;" + style + "}" + "</style>");
					}
					var ifid = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
					string script1 = "<script type=\"text/javascript\">\n";
					script1 += "window.onload=function() " + "{" + "window.parent.document.getElementById('AEIF_" + ifid + "').height=document.getElementById('" + this.ClientID + "').scrollHeight + 10" + "};\n";
					if (HttpContext.Current.Request.QueryString["hidetitle"] == "1") {
						script1 += " var items = parent.document.querySelectorAll('[class^=pageTitle]');\n";
						script1 += " for (let item of items) item.remove();\n";
					}
					if (HttpContext.Current.Request.QueryString["hidemobile"] == "1") {
						script1 += " var feedbacks = parent.document.querySelectorAll('[class^=feedback]');\n";
						script1 += " for (let item of feedbacks) item.remove();\n";
					}
					if (HttpContext.Current.Request.QueryString["hidecogwheel"] == "1") {
						script1 += "  var cogwheel = window.parent.document.getElementById('O365_MainLink_Settings');\n";
						script1 += "  cogwheel.style.visibility = 'hidden';\n";
					}
					if (HttpContext.Current.Request.QueryString["hidewaffle"] == "1") {
						script1 += "  var waffle = window.parent.document.getElementsByClassName('o365cs-nav-topItem');\n";
						script1 += "  waffle[0].style.display = 'none';\n";
					}
					script1 += "</script>\n";
					writer.Write(script1);
				}
				// The built-in rules come before the css option, so option rules win at equal
				// specificity.
				css = ".AEPHphoto {width:32px;height:32px;border-radius:50%;margin-top:5px;vertical-align:middle} .AEPHuser {display:inline-block;vertical-align:middle;margin-left:2px} " + css;
				if (showLikes) {
					css += " .likecount IMG {vertical-align:sub}";
				}
				if (!String.IsNullOrEmpty(css)) writer.Write("<style>" + css + "</style>");

				// The filled template is written first, then the trace list when tracing is on.
				writer.Write(lit);
				if (trace) writer.Write("<ul style='text-align:left;font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
		}

	}
}
