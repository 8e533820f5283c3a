<%@ Page MasterPageFile="~/Site.master" %>
<script runat="server">
// Markup can't set a DateTime property under Mono: ResetDate is set as the part starts, before its personalization.
void LastReset(object sender, EventArgs e) { Hits.ResetDate = new DateTime(2020, 1, 1); }
</script>
<asp:Content ContentPlaceHolderID="Main" runat="server"><ae:AEPageHits ID="Hits" IsActive="true" HitsToday="true" OnInit="LastReset" runat="server" /></asp:Content>
