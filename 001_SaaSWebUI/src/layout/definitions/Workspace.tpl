// A role workspace: the search bar and the record list above the record's form.
{
	"layout": "border",
	"items": [
		{ "region": "north", "itemId": "search", "height": 32 },
		{ "region": "center", "itemId": "list", "xtype": "grid" },
		/* the form of the selected record */
		{ "region": "south", "itemId": "form", "split": true, "height": 300 }
	]
}
