// Stand-in for SharePoint's server object model (SharePoint itself can't run here): only the members that
// AEPageHits and MyEditor call, working on an in-memory content store that the example site fills when it starts,
// and the server side of the client-script stand-in's likes (SPLikesHandler).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint.Administration {
	public class SPFarm {
		public static SPFarm Local { get; } = new SPFarm();
		/// <summary>
		/// Null unless the host sets it, unlike SharePoint, which reports the farm's build.
		/// </summary>
		public Version BuildVersion { get; set; }
	}
}

namespace Microsoft.SharePoint.Utilities {
	public static class SPUtility {
		public static DateTime GetServerNow(SPWeb web) => DateTime.UtcNow;

		public static string TimeDeltaAsString(DateTime from, DateTime to) {
			if (from == DateTime.MinValue) return "No Date";
			TimeSpan delta = to - from;
			if (delta.TotalDays >= 1) return (int)delta.TotalDays + " days ago";
			if (delta.TotalHours >= 1) return (int)delta.TotalHours + " hours ago";
			return (int)delta.TotalMinutes + " minutes ago";
		}
	}
}

namespace Microsoft.SharePoint {
	public class SPContext {
		/// <summary>
		/// Each read gives a new context, and with it a new SPWeb that copies the stored
		/// properties, unlike SharePoint, which keeps one context per request.
		/// </summary>
		public static SPContext Current => new SPContext();
		public SPSite Site => new SPSite(Web.Url);
		public SPWeb Web { get; } = new SPWeb();
		public SPListItem ListItem => Web.GetListItem(HttpContext.Current.Request.Path);
		public string ListItemServerRelativeUrl => ListItem == null ? null : HttpContext.Current.Request.Path;
	}

	public static class SPSecurity {
		public delegate void CodeToRunElevated();
		/// <summary>
		/// Runs the code as the signed-in user, unlike SharePoint, which runs it as the system
		/// account with full rights.
		/// </summary>
		public static void RunWithElevatedPrivileges(CodeToRunElevated code) => code();
	}

	public class SPSite : IDisposable {
		public SPSite(string url) { Url = url; }
		public string Url { get; }
		public SPWeb RootWeb => new SPWeb();
		public SPWeb OpenWeb() => new SPWeb();
		public void Dispose() { }
	}

	public class SPWeb : IDisposable {
		// the site's stored state, filled by the host
		public static readonly Hashtable Properties = new Hashtable();
		public static readonly List<SPList> Lists = new List<SPList>();
		public static readonly SPUserCollection Users = new SPUserCollection();
		public static SPUser SignedInUser;
		public static readonly SPRegionalSettings Regional = new SPRegionalSettings();

		public SPWeb() { lock (Properties) AllProperties = new Hashtable(Properties); }
		public string Url => HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
		public SPUser CurrentUser => SignedInUser;
		public bool AllowUnsafeUpdates { get; set; }
		public Hashtable AllProperties { get; }
		public SPUserCollection SiteUsers => Users;
		public SPRegionalSettings RegionalSettings => Regional;

		public void Update() {
			lock (Properties) foreach (DictionaryEntry entry in AllProperties) Properties[entry.Key] = entry.Value;
		}

		public SPListItem GetListItem(string serverRelativeUrl) {
			foreach (SPList list in Lists)
				if (list.Items.TryGetValue(serverRelativeUrl, out Hashtable row)) return new SPListItem(list, row);
			return null;
		}

		public void Dispose() { }
	}

	public class SPRegionalSettings {
		public SPTimeZone TimeZone { get; } = new SPTimeZone();
	}

	public class SPTimeZone {
		public TimeZoneInfo Info { get; set; } = TimeZoneInfo.Local;
		public DateTime UTCToLocalTime(DateTime date) => TimeZoneInfo.ConvertTimeFromUtc(date, Info);
	}

	public class SPUser {
		public SPUser(int id, string loginName, string name, string email) { ID = id; LoginName = loginName; Name = name; Email = email; }
		public int ID { get; }
		public string LoginName { get; }
		public string Name { get; }
		public string Email { get; }
	}

	public class SPUserCollection : List<SPUser> {
		public SPUser GetByID(int id) => this.First(user => user.ID == id);
	}

	public enum SPFieldType { Text, Number, DateTime, User, Lookup }

	public enum SPBasePermissions { ViewListItems = 1 }

	public class SPField {
		public SPField(string internalName, string title, SPFieldType type, bool hidden = false) { InternalName = internalName; Title = title; Type = type; Hidden = hidden; }
		public string InternalName { get; }
		public string Title { get; }
		public SPFieldType Type { get; }
		public bool Hidden { get; }
		public Type FieldValueType => Type == SPFieldType.DateTime ? typeof(DateTime) : Type == SPFieldType.Number ? typeof(double) : typeof(string);
	}

	public class SPFieldCollection : List<SPField> {
		public bool ContainsField(string name) => this.Any(field => field.InternalName == name || field.Title == name);
	}

	public class SPList {
		public SPList(string title, params SPField[] fields) { Title = title; Fields.AddRange(fields); }
		public string Title { get; }
		public Guid ID { get; } = Guid.NewGuid();
		public SPFieldCollection Fields { get; } = new SPFieldCollection();
		// stored items by server-relative URL, each a row of values by internal name
		public Dictionary<string, Hashtable> Items { get; } = new Dictionary<string, Hashtable>(StringComparer.OrdinalIgnoreCase);
	}

	public class SPListItem {
		readonly Hashtable stored, values;

		internal SPListItem(SPList list, Hashtable row) {
			ParentList = list;
			stored = row;
			lock (row) values = new Hashtable(row);
		}

		public SPList ParentList { get; }
		public int ID => (int)values["ID"];

		public object this[string name] {
			get => values[InternalName(name)];
			set => values[InternalName(name)] = value;
		}

		string InternalName(string name) => ParentList.Fields.FirstOrDefault(field => field.Title == name)?.InternalName ?? name;

		// an item with unique permissions holds the IDs of the users who may view it under "Viewers", outside its fields
		public bool DoesUserHavePermissions(SPBasePermissions permissionMask) =>
			!(values["Viewers"] is int[] viewers) || viewers.Contains(SPWeb.SignedInUser.ID);

		/// <summary>
		/// The argument is ignored: the values are copied to the stored row the same way whether or
		/// not a version increment is asked for.
		/// </summary>
		public void SystemUpdate(bool incrementListItemVersion) {
			lock (stored) foreach (DictionaryEntry entry in values) stored[entry.Key] = entry.Value;
		}
	}

	// The likes of a list item for the client-script stand-in: ?list=ID&item=ID reads LikesCount and the user ids of
	// LikedBy as JSON; with &like=true or &like=false it first stores the signed-in user's like or unlike.
	public class SPLikesHandler : IHttpHandler {
		public bool IsReusable => true;

		public void ProcessRequest(HttpContext context) {
			var query = context.Request.QueryString;
			SPWeb web = SPContext.Current.Web;
			SPList list = SPWeb.Lists.First(l => l.ID == new Guid(query["list"]));
			var item = new SPListItem(list, list.Items.Values.First(row => row["ID"].ToString() == query["item"]));
			string[] likedBy = ((string)item["LikedBy"] ?? "").Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
			var ids = likedBy.Where((part, i) => i % 2 == 0).Select(int.Parse).ToList();
			if (query["like"] != null) {
				ids.Remove(web.CurrentUser.ID);
				if (query["like"] == "true") ids.Add(web.CurrentUser.ID);
				item["LikesCount"] = ids.Count;
				item["LikedBy"] = string.Join(";#", ids.Select(id => id + ";#" + web.SiteUsers.GetByID(id).Name));
				item.SystemUpdate(false);
			}
			context.Response.ContentType = "application/json";
			context.Response.Write("{\"LikesCount\":" + (item["LikesCount"] ?? 0) + ",\"LikedBy\":[" + string.Join(",", ids) + "]}");
		}
	}
}
