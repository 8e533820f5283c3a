// AEPageHits likes: each like link (LikeButton1, ...) shows "Like" or "Unlike" for the signed-in user and its
// count span (LikeCount1, ...) the page's number of likes; a click likes or unlikes the page.
// Works through SharePoint's client script: SP.ClientContext and the Reputation of 'reputation.js'.
var AELikeShowOnly = false;

function AELikeShow(n, count, liked) {
	document.getElementById('LikeCount' + n).innerHTML = count + ' ';
	document.getElementById('LikeButton' + n).innerHTML = liked ? 'Unlike' : 'Like';
}

function AELikePage(n, webUrl, listId, itemId, userId) {
	var toggle = !AELikeShowOnly;
	SP.SOD.executeFunc('sp.js', 'SP.ClientContext', function () {
		var context = new SP.ClientContext(webUrl);
		var item = context.get_web().get_lists().getById(listId).getItemById(itemId);
		context.load(item, 'LikesCount', 'LikedBy');
		context.executeQueryAsync(function () {
			var count = item.get_item('LikesCount') || 0;
			var liked = (item.get_item('LikedBy') || []).some(function (user) { return user.get_lookupId() == userId; });
			if (!toggle) return AELikeShow(n, count, liked);
			SP.SOD.executeFunc('reputation.js', 'Microsoft.Office.Server.ReputationModel.Reputation', function () {
				Microsoft.Office.Server.ReputationModel.Reputation.setLike(context, listId, itemId, !liked);
				context.executeQueryAsync(function () { AELikeShow(n, count + (liked ? -1 : 1), !liked); });
			});
		});
	});
	return false;
}

window.addEventListener('load', function () {
	var links = document.querySelectorAll('a.LikeButton');
	AELikeShowOnly = true;
	for (var i = 0; i < links.length; i++) links[i].onclick();
	AELikeShowOnly = false;
});
