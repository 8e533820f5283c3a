// Stand-in for SharePoint's reputation.js: Reputation.setLike queues a like or unlike on the client context.
var Microsoft = { Office: { Server: { ReputationModel: { Reputation: {
	setLike: function (context, listId, itemId, like) { context.queries.push({ list: listId, id: itemId, like: like }); }
} } } } };
