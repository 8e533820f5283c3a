<%@ Page MasterPageFile="~/Site.master" %>
<asp:Content ContentPlaceHolderID="Main" runat="server"><ae:AEPageHits ID="Hits" IsActive="true" runat="server" /></asp:Content>
