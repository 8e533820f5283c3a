// Stand-in for SharePoint's client script (SP.SOD of init.js, SP.ClientContext of sp.js), served by the example
// site: only what AELikes.js and the web part call. A query goes to the SharePoint stand-in's likes handler.
var SP = {
	SOD: {
		urls: {},
		registerSod: function (key, url) { this.urls[key] = url; },
		// runs fn once typeName is defined, loading the script registered under key when it is not
		executeFunc: function (key, typeName, fn) {
			var defined = typeName.split('.').reduce(function (scope, name) { return scope && scope[name]; }, window);
			if (defined) return fn();
			var script = document.createElement('script');
			script.src = this.urls[key];
			script.onload = fn;
			document.head.appendChild(script);
		}
	},
	ClientContext: function (webUrl) { this.url = webUrl; this.queries = []; }
};

SP.ClientContext.prototype = {
	get_web: function () {
		return { get_lists: function () { return { getById: function (listId) { return {
			getItemById: function (itemId) { return { list: listId, id: itemId, values: {}, get_item: function (name) { return this.values[name]; } }; }
		}; } }; } };
	},
	load: function (item) { this.queries.push({ item: item, list: item.list, id: item.id }); },
	executeQueryAsync: function (succeeded, failed) {
		var context = this, queries = this.queries;
		this.queries = [];
		(function next() {
			var query = queries.shift();
			if (!query) return succeeded();
			var request = new XMLHttpRequest();
			request.open('POST', context.url + '/_vti_bin/likes.ashx?list=' + query.list + '&item=' + query.id + (query.like === undefined ? '' : '&like=' + query.like));
			request.onload = function () {
				if (request.status != 200) return failed && failed();
				var values = JSON.parse(request.responseText);
				values.LikedBy = values.LikedBy.map(function (id) { return { get_lookupId: function () { return id; } }; });
				if (query.item) query.item.values = values;
				next();
			};
			request.send();
		})();
	}
};
