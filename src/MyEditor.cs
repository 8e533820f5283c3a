using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;

namespace AEPageHitsWebpart
{
    public class MyEditor : EditorPart
    {
        // Keep track of reset button state in view state, from the click's postback to Apply or OK
        private bool wasReset
        {
            get { return ViewState["wasReset"] is bool reset && reset; }
            set { ViewState["wasReset"] = value; }
        }

        // Resets the current page's hit counter to zero
        void resetSubmit_Click(object sender, EventArgs e)
        {
            Microsoft.SharePoint.SPListItem oItem = Microsoft.SharePoint.SPContext.Current.ListItem;
            // Only an item that already has a PageHits value is zeroed; a page with no list item
            // or no stored count is left unchanged, yet the reset is still recorded below.
            if (oItem != null && oItem["PageHits"] != null)
            {
                oItem["PageHits"] = 0;
                // SystemUpdate(false) writes the field without bumping Modified or adding a
                // version, so a reset does not look like a content edit.
                oItem.SystemUpdate(false); // false = don't want to change 'modified' time
            }

            // Set even when nothing was written, so ApplyChanges later stamps SinceDate whenever
            // the link was clicked.
            this.wasReset = true;
        }

        protected override void CreateChildControls()
        {
            LinkButton LinkBtn = new LinkButton();
            // the ID field needs to be the same as defined inside the webpart class
            LinkBtn.ID = "AEResetHitCounter";
            // set internal web part properties
            LinkBtn.Text = "&nbsp;&nbsp;Reset Counter";
            // register our reset button event handler
            LinkBtn.Click += new EventHandler(resetSubmit_Click);

            // add the control to the web part!
            Controls.Add(LinkBtn);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("ALTEVEL Page Hits Web Part");
            writer.Write("<br>&copy; 2023 <a href='http://www.vendor.example/sharepoint' title='Vendor Sharepoint Homepage'>VENDOR SOFTWARE LTD</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.20</span>&nbsp;");
            writer.Write(@"<a href='http://www.vendor.example/apps/page.asp?Q=5844' target=_blank>(Details..)</a>");
            writer.Write("<br>");
            this.EnsureChildControls(); // ensure ChildControls() is called before rendering
            this.RenderChildren(writer); // now add controls to our writer stream
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();
        }

        public override bool ApplyChanges()
        {
            // The flag is only raised by the click handler, so child controls must exist before it
            // is read.
            this.EnsureChildControls();

            // if RESET button was clicked, save the date of when the counter began counting (for informational purposes)
            if (this.wasReset == true)
            {
                // reset the "since date":
                ((AEPageHits)WebPartToEdit).SinceDate = DateTime.Now;
                this.wasReset = false;
            }

            // Always reports success; nothing here can fail validation.
            return true;
        }
    }
}
