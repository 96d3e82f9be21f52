/*
 * Deletes, inserts and updates rows of the dynamic styles table, each on its own connection that
 * is disposed with the statement. Inserts and updates fill their columns through UpdateRecord and
 * stamp ModifiedBy with the current login.
 */
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class DynamicStyleController
    {
        private const string StylesTable = "Bradalin_def_styles";

        public static void DeleteDynamicStyle(ISessionContext context, string name)
        {
            using (var connection = new Connection(context))
            using (var delete = new Delete(StylesTable) { Connection = connection })
            {
                // Every row whose Name matches is deleted; a name with no matching row leaves the
                // table unchanged.
                delete.AddWhere(r => r.tf["Name"] == (DataValue)name);
                delete.Execute();
            }
        }

        public static void InsertDynamicStyle(ISessionContext context, DynamicStyleDefinition definition)
        {
            definition.GetCssSelector(); // the selector format must place the name
            using (var connection = new Connection(context))
            using (var insert = new Insert(StylesTable) { Connection = connection })
            {
                UpdateRecord(insert, definition);
                insert.SetValue("ModifiedBy", context.LoginID());
                insert.Execute();
            }
        }

        public static void UpdateDynamicStyle(ISessionContext context, string oldName, DynamicStyleDefinition definition)
        {
            // Called for the same check as on insert, before any connection is opened.
            definition.GetCssSelector();
            using (var connection = new Connection(context))
            using (var update = new Update(StylesTable) { Connection = connection })
            {
                UpdateRecord(update, definition);
                update.SetValue("ModifiedBy", context.LoginID());
                // The row is found by oldName, which may differ from the name the definition
                // carries.
                update.AddWhere(r => r.tf["Name"] == (DataValue)oldName);
                update.Execute();
            }
        }
    }
}
