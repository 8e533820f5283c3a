<%@ Page MasterPageFile="~/Site.master" %>
<asp:Content ContentPlaceHolderID="Main" runat="server"><ae:AEPageHits ID="Hits" IsActive="true" Options="daysperweek=5" runat="server"
 Template="<h2>{Title}</h2>Page Hits: {hits} since {since}, {pageage} days old, {hitsperday} a day. Category: {Category}.
 Created {Created/yyyy-MM-dd} ({Created/verbose}) by {Created By}, modified {$Modified/days} by {$Editor}.
 Author: {author}. Editor: {editor}. {author/photo} Audit: {$Audit} Notes: {Notes} {likes}" /></asp:Content>
