<%@ Page MasterPageFile="~/Site.master" %>
<asp:Content ContentPlaceHolderID="Main" runat="server"><ae:AEPageHits ID="Hits" runat="server" /></asp:Content>
