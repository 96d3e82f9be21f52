// The application shell (Main.Master): a header with the role's branding, the workspace tabs and a status bar.
{
	"xtype": "viewport",
	"layout": "border",
	"items": [
		{ "region": "north", "itemId": "header", "height": 48, "cls": "app-header" },
		{ "region": "center", "itemId": "workspaces", "xtype": "tabpanel" },
		{ "region": "south", "itemId": "status", "height": 24 }
	]
}
