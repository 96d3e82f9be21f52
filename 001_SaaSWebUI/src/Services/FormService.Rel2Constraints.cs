/*
 * Joins a rel2 relationship's link data to its constraint table, keeping only the link names that
 * are valid for the parent table's side of the group, sorted by name.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
   public partial class FormService
   {
      private const string Rel2ConstraintsJoinKey = "Rel2Constraints";

      private static void JoinRel2LinkConstraints(ObjectQuery query, ObjectTable linkDataTable, ITableMetaData parentTable, IRel2MetaData rel2, ITableMetaData constraintTable)
      {
         // The name column is the link data table's display field unless the link table sets a
         // name field for this direction: LinkDataDownNameField when the master is here,
         // LinkDataUpNameField otherwise.
         string nameField = linkDataTable.Table.DisplayFieldRef;
         if (rel2.MasterHere && !string.IsNullOrEmpty(rel2.LinkTable.LinkDataDownNameField))
            nameField = rel2.LinkTable.LinkDataDownNameField;
         if (!rel2.MasterHere && !string.IsNullOrEmpty(rel2.LinkTable.LinkDataUpNameField))
            nameField = rel2.LinkTable.LinkDataUpNameField;

         string hereNameField = rel2.MasterHere ? "MasterGroupName" : "ChildGroupName";
         string linkDataKey = linkDataTable.TableKey;
         string memberName = parentTable.TableRef;

         // This is an inner join, so link rows with no matching LinkName_Valid constraint row drop
         // out.
         var constraints = query.AddJoin(Rel2ConstraintsJoinKey, constraintTable.TableRef, linkDataTable, QueryJoinKind.Inner,
            r => r.of[linkDataKey, nameField] == r.of[Rel2ConstraintsJoinKey, "LinkName_Valid"]);
         // Compares the constraint's group column for this side (master or child) with the parent
         // table's TableRef.
         query.AddWhere(r => r.of[constraints, hereNameField] == memberName, false);
         query.AddOrderBy(r => r.of[linkDataKey, nameField], OrderByDirection.Ascending, true);
      }
   }
}
