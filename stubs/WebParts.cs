// Stand-in for the ASP.NET web part framework as SharePoint's pages provide it, which Mono's System.Web lacks or
// leaves unimplemented. Compiled into the web part's assembly, its types replace System.Web's of the same name.
// WebPartManager and EditorZone also do the host's part: display mode from ?DisplayMode=Edit|Design,
// personalization kept in memory per page and part ID, and the tool pane.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Web.UI.WebControls.WebParts {
	public class WebPart : Panel {
		internal bool personalizationDirty;

		[Personalizable, WebBrowsable(true), WebDisplayName("Title")]
		public virtual string Title { get; set; } = "";

		protected void SetPersonalizationDirty() { personalizationDirty = true; }

		public virtual EditorPartCollection CreateEditorParts() => new EditorPartCollection(new object[0]);

		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			WebPartManager.GetCurrentWebPartManager(Page)?.Restore(this);
		}

		protected override void OnUnload(EventArgs e) {
			if (personalizationDirty) WebPartManager.GetCurrentWebPartManager(Page)?.Save(this);
			base.OnUnload(e);
		}
	}

	public abstract class EditorPart : Panel {
		public WebPart WebPartToEdit { get; set; }
		public abstract bool ApplyChanges();
		public abstract void SyncChanges();
	}

	public class EditorPartCollection : ReadOnlyCollectionBase {
		public EditorPartCollection(ICollection editorParts) { InnerList.AddRange(editorParts); }
	}

	public class WebPartDisplayMode { }

	public class WebPartManager : Control {
		public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode();
		public static readonly WebPartDisplayMode DesignDisplayMode = new WebPartDisplayMode();
		public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();
		static readonly Dictionary<string, Dictionary<string, object>> store = new Dictionary<string, Dictionary<string, object>>();
		internal WebPart webPart;

		public static WebPartManager GetCurrentWebPartManager(Page page) => page.Items[typeof(WebPartManager)] as WebPartManager;

		public WebPartDisplayMode DisplayMode {
			get {
				string mode = Page.Request.QueryString["DisplayMode"];
				return mode == "Edit" ? EditDisplayMode : mode == "Design" ? DesignDisplayMode : BrowseDisplayMode;
			}
		}

		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			Page.Items[typeof(WebPartManager)] = this;
		}

		static IEnumerable<PropertyInfo> Personalizable(WebPart part) =>
			part.GetType().GetProperties().Where(property => property.IsDefined(typeof(PersonalizableAttribute), true));

		string Key(WebPart part) => Page.Request.Path + "|" + part.ID;

		internal void Restore(WebPart part) {
			webPart = part;
			lock (store)
				if (store.TryGetValue(Key(part), out var values))
					foreach (PropertyInfo property in Personalizable(part)) property.SetValue(part, values[property.Name]);
		}

		internal void Save(WebPart part) {
			lock (store) store[Key(part)] = Personalizable(part).ToDictionary(property => property.Name, property => property.GetValue(part));
		}
	}

	// The tool pane: in edit mode, the editor parts of the page's web part, a field for each browsable property
	// and an Apply button, which writes the fields back, applies the editor parts and saves the part.
	public class EditorZone : Panel {
		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
			WebPart part = manager?.webPart;
			if (part == null || manager.DisplayMode != WebPartManager.EditDisplayMode) return;
			var editorParts = part.CreateEditorParts().Cast<EditorPart>().ToList();
			foreach (EditorPart editorPart in editorParts) {
				editorPart.WebPartToEdit = part;
				Controls.Add(editorPart);
				editorPart.SyncChanges();
			}
			var fields = new Dictionary<PropertyInfo, Control>();
			foreach (PropertyInfo property in part.GetType().GetProperties()) {
				if (property.GetCustomAttribute<WebBrowsableAttribute>()?.Browsable != true) continue;
				Control field = property.PropertyType == typeof(bool) ? new CheckBox() : (Control)new TextBox();
				field.ID = property.Name;
				Controls.Add(new LiteralControl("<br>" + property.GetCustomAttribute<WebDisplayNameAttribute>()?.DisplayName + " "));
				Controls.Add(field);
				fields[property] = field;
			}
			var apply = new Button { ID = "Apply", Text = "Apply" };
			Controls.Add(apply);
			Action showPart = delegate {
				foreach (var field in fields)
					if (field.Value is CheckBox box) box.Checked = (bool)field.Key.GetValue(part);
					else ((TextBox)field.Value).Text = Convert.ToString(field.Key.GetValue(part));
			};
			showPart();
			apply.Click += delegate {
				foreach (var field in fields)
					field.Key.SetValue(part, field.Value is CheckBox box ? box.Checked : Convert.ChangeType(((TextBox)field.Value).Text, field.Key.PropertyType));
				foreach (EditorPart editorPart in editorParts) editorPart.ApplyChanges();
				manager.Save(part);
				showPart();
			};
		}
	}
}
