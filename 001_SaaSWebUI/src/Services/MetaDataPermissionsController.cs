/*
 * Reads, saves and enforces the permission settings that control which parts of a business
 * object's metadata may be created, edited or deleted. GetPermissions and UpdatePermissionsDef
 * serve a permissions designer: the designer gets the stored record with its LastModified stamp
 * and must send that stamp back, so a concurrent save is detected. UpdateIndividualPermissions
 * writes one Permissions value onto every member of the named component groups. The Validate*
 * entry points do nothing when the session has the FrsAdmin perk; otherwise they compare the
 * incoming metadata with what is stored and throw MetaDataPermissionsException on the first
 * violation. ValidatePermissions turns that exception into an error on a SyncResult, while
 * ValidateMetaPermissions and ValidateBOPermissions let it reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataLayer;
using DataLayer.DbMaintenance;
using DataLayer.Revisions.R1;

using JsonReadWrite;

using MetaDataDefinition.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using SaaS.BusinessRules;
using SaaS.ComponentConfigDefinition;

using SaaS.WebUI.Dashboard;

namespace SaaS.WebUI.Services
{
    internal static partial class MetaDataPermissionsController
    {
        /// <summary>
        /// Gives the designer the stored permission record, or a fresh PermissionMetaData when the
        /// business object has none yet, so the page always has something to edit. An unknown
        /// tableRef is an error rather than an empty result.
        /// </summary>
        internal static PermissionsDesignerData GetPermissions(string tableRef, ISessionContext sessionContext)
        {
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (tableMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Failed to obtain metadata permissions for business object: {0}.", tableRef));
            }

            // The lookup uses the TableRef held in the loaded table metadata, while the response
            // echoes the caller's tableRef unchanged.
            var permissionMeta = Meta.Readonly.Get<PermissionMetaData>(tableMeta.TableRef, sessionContext) ?? new PermissionMetaData(tableMeta.TableRef);
            
            // LastModified is returned alongside the record because UpdatePermissionsDef rejects a
            // save whose stamp no longer matches the stored one.
            return new PermissionsDesignerData { PermissionsMeta = permissionMeta, TableRef = tableRef, LastModified = permissionMeta.LastModified };
        }

        /// <summary>
        /// Saves a permission record posted as JSON. A first save is inserted without any stamp
        /// check. Later saves must carry the LastModified value read earlier; after the update, a
        /// change of the object-level Permissions value is pushed down to fields and relationships
        /// that have no value of their own. The record is then read back so the client receives the
        /// stamp it must send on its next save.
        /// </summary>
        internal static UpdateDefResponse UpdatePermissionsDef(string permissionsDef, ISessionContext sessionContext)
        {
            var permissionsMeta = JsonSerializer.Instance.Deserialize<PermissionMetaData>(permissionsDef);
            // A body that deserializes to null cannot be saved and is reported with a generic
            // message, since no TableRef is available to name.
            if (permissionsMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Failed to update metadata permissions for business object."));
            }

            // Read the original permission metadata for the table.
            var original = Meta.Readonly.Get<IPermissionMetaData>(permissionsMeta.TableRef, sessionContext);
            // The insert path skips both the stamp check and the inheritance step below.
            if (original == null)
            {
                // Create a new permission metadata if none exists.
                Meta.Writable.Insert(permissionsMeta, sessionContext);
            }
            else
            {
                // Ensure that the metadata is still up to date.
                if (!DateTime.Equals(permissionsMeta.LastModified, original.LastModified))
                {
                    // DateTime.Equals compares the exact tick value, so the client must return the
                    // stamp exactly as it received it; any other value, including a rounded one,
                    // is treated as a concurrent change.
                    throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} have been updated recently, please reload the page.", permissionsMeta.TableRef));
                }

                // Drop the last modified date from the client to force an update of the last modified date in the db.
                permissionsMeta.LastModified = DateTime.MinValue;
                Meta.Writable.Update(permissionsMeta, sessionContext);

                // Only the object-level Permissions value is compared here; changes that touch
                // only the group values such as Fields or Forms do not trigger inheritance.
                if (permissionsMeta.Permissions != original.Permissions)
                {
                    // This must run after the update above because it reads the permission record
                    // back from the store rather than using permissionsMeta.
                    InheritAllUndefinedIndividualPermissionsFromObjectPermissions(permissionsMeta.TableRef, sessionContext);
                }
            }

            // Read again to obtain the updated last modified date from the DB.
            original = Meta.Readonly.Get<IPermissionMetaData>(permissionsMeta.TableRef, sessionContext);

            return new UpdateDefResponse { ok = true, lastmodifieddate = original.LastModified };
        }

        /// <summary>
        /// Applies one Permissions value to every member of each named component group. Fields and
        /// Relationships are changed only in the in-memory tableMeta and are saved once at the end.
        /// Every other group is written immediately, record by record, by its own setter. An
        /// unknown group name throws part way through, after any earlier groups that save
        /// themselves are already stored, and before the Fields and Relationships save is reached.
        /// </summary>
        internal static void UpdateIndividualPermissions(string tableRef, IEnumerable<string> components, Permissions permissions, ISessionContext sessionContext)
        {
            var tableMeta = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
            if (tableMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Failed to update individual metadata permissions for business object: {0}.", tableRef));
            }

            foreach (var component in components)
            {
                SetComponentIndividualPermissions(tableMeta, component, permissions, sessionContext);
            }

            // The table record is written only when one of the two groups held inside it was
            // changed; the other groups were already saved inside the loop.
            if (components.Contains("Fields") || components.Contains("Relationships"))
            {
                Meta.Writable.Update(tableMeta, sessionContext);
            }
        }

        /// <summary>
        /// Checks a table metadata save against the stored permission record. BoMetaDataChange
        /// supplies the differences between the new and the stored table. Permission violations are
        /// added to result instead of being thrown, so the caller can collect them alongside other
        /// sync errors. Any other exception still propagates.
        /// </summary>
        internal static void ValidatePermissions(TableMetaData tableMeta, Op operation, DBMaintain.SyncResult result, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Do not enforce metadata permissions in FRS admin mode.
            if (HasFRSAdminRights(sessionContext))
            {
                return;
            }

            // The null check comes after the admin check, so an FrsAdmin session passes even with
            // no metadata.
            if (tableMeta == null)
            {
                throw new System.ArgumentNullException("newTableMeta", "Business object metadata required for validation of metadata permissions.");
            }

            try
            {
                // Determine the meta data as well and individual permissions changes.
                var boMetaChange = FindBoMetaDataChanges(tableMeta, sessionContext, outerConnection);

                // Operations other than Create, Update and Delete fall through the switch with no
                // checks, although the change set has already been computed.
                switch (operation)
                {
                    case Op.Create:
                        ValidatePermissionsOnCreate(boMetaChange);
                        break;
                    case Op.Update:
                        ValidatePermissionsOnUpdate(boMetaChange, operation, sessionContext, outerConnection);
                        break;
                    case Op.Delete:
                        ValidatePermissionsOnDelete(boMetaChange, operation, sessionContext, outerConnection);
                        break;
                }
            }
            catch (MetaDataPermissionsException ex)
            {
                result.AddError(ex.Message);
            }
        }

        /// <summary>
        /// Checks a save of one associated metadata object, such as a form or list, against its
        /// business object's permissions. A non-admin may never alter an explicit permission value,
        /// but may set one where the old object had none. A missing permission record is replaced
        /// by a default one for the checks. The registry parameter lets the caller choose where
        /// that record is read from, and the overload below passes Meta.Readonly.
        /// </summary>
        internal static void ValidateMetaPermissions<T>(T metaObj, T metaObjOld, string tableRef, Op operation, ISessionContext sessionContext, IConnection outerConnection, IMetaDataRegistry registry) where T : IPermission
        {
            // Do not enforce metadata permissions in FRS admin mode.
            if (HasFRSAdminRights(sessionContext))
            {
                return;
            }
            
            // Check if metadata permissions have been changed.
            if (HasPermissionsChanged(metaObj, metaObjOld))
            {
                // For example, an old object with Edit and a new one with Delete is rejected here,
                // before any operation-specific check runs.
                throw new MetaDataPermissionsException(S._E("Metadata permissions cannot be changed"));
            }

            // Read the permission metadata for the business object.
            var permissionMeta = registry.Get<PermissionMetaData>(tableRef, sessionContext, outerConnection)
                ?? new PermissionMetaData(tableRef);

            // As in ValidatePermissions, an operation other than the three listed passes
            // unchecked.
            switch (operation)
            {
                case Op.Create:
                    ValidateMetaCreatePermission<T>(permissionMeta);
                    break;
                case Op.Update:
                    ValidateMetaUpdatePermission(metaObj, permissionMeta);
                    break;
                case Op.Delete:
                    ValidateMetaDeletePermission(metaObj, permissionMeta);
                    break;
            }
        }

        /// <summary>
        /// Same as the overload above, using Meta.Readonly as the registry.
        /// </summary>
        internal static void ValidateMetaPermissions<T>(T metaObj, T metaObjOld, string tableRef, Op operation, ISessionContext sessionContext, IConnection outerConnection = null) where T : IPermission
        {
            ValidateMetaPermissions<T>(metaObj, metaObjOld, tableRef, operation, sessionContext, outerConnection, Meta.Readonly);
        }

        /// <summary>
        /// Checks only the business object's group permission for type T, without looking at an
        /// individual instance. The required flag follows the operation: Update needs Edit, Create
        /// needs Create, and every other value, not just Delete, needs Delete.
        /// </summary>
        internal static void ValidateBOPermissions<T>(string tableRef, Op operation, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Do not enforce metadata permissions in FRS admin mode.
            if (HasFRSAdminRights(sessionContext))
            {
                return;
            }

            // Read the permission metadata for the business object.
            var permissionMeta = Meta.Readonly.Get<PermissionMetaData>(tableRef, sessionContext, outerConnection)
                ?? new PermissionMetaData(tableRef);

            if (permissionMeta == null)
            {
                return;
            }

            // Example: operation Op.Update gives Permissions.Edit, so the save passes only when
            // T's group value has the Edit bit set.
            var requiredPermission = operation == Op.Update ? Permissions.Edit : (operation == Op.Create ? Permissions.Create : Permissions.Delete);

            if (!CheckBusinessObjectPermission<T>(permissionMeta, requiredPermission))
            {
                // The operation name is lower-cased into the message, so Op.Update reads as
                // "prevent update".
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} prevent {1}", permissionMeta.TableRef, operation.ToString().ToLower()));
            }
        }

        /// <summary>
        /// Dispatches a group name to the code that updates its members. Fields and Relationships
        /// are changed in place on tableMeta with no filter, so every entry, including ones with an
        /// explicit value, is overwritten; saving them is left to the caller. The other groups look
        /// up the records tied to this table and update each one directly. Triggered actions are
        /// fetched through BusinessRule rather than by id.
        /// </summary>
        private static void SetComponentIndividualPermissions(TableMetaData tableMeta, string componentType, Permissions permissions, ISessionContext context)
        {
            if (tableMeta == null)
            {
                throw new System.ArgumentNullException("tableMeta");
            }

            if (componentType == null)
            {
                throw new System.ArgumentNullException("componentType");
            }

            switch (componentType)
            {
                case "Fields":
                    SetPermissions(tableMeta.Fields, null, permissions);
                    break;
                case "Relationships":
                    SetPermissions(tableMeta.Relationships, null, permissions);
                    break;
                case "Forms":
                    SetAssociatedFormPermissons(GetAssociatedIds<FormMetaData>(tableMeta.TableRef, context, "TableRef"), permissions, context);
                    break;
                case "Layouts":
                    SetAssociatedLayoutPermissons(GetAssociatedIds<LayoutMetaData>(tableMeta.TableRef, context, "TableRef"), permissions, context);
                    break;
                case "Lists":
                    SetAssociatedGridPermissons(GetAssociatedIds<GridMetaData>(tableMeta.TableRef, context, "TableRef"), permissions, context);
                    break;
                case "TriggeredActions":
                    SetAssociatedTriggeredActionPermissions(tableMeta.TableRef, permissions, context);
                    break;
                case "QuickActions":
                    SetAssociatedQuickActionPermissons(GetAssociatedIds<QuickActionMetaData>(tableMeta.TableRef, context, "TableRef"), permissions, context);
                    break;
                case "Searches":
                    SetAssociatedSearchPermissons(GetAssociatedIds<SearchMetaData>(tableMeta.TableRef, context, "ObjectId"), permissions, context);
                    break;
                case "ValidationLists":
                    SetAssociatedValidationListPermissons(GetAssociatedIds<ValidationListDefinition>(tableMeta.TableRef, context, "TableRef"), permissions, context);
                    break;
                default:
                    throw new MetaDataPermissionsException(S._E("Failed to change individual metadata permissions for components: {0}.", componentType));
            }
        }

        /// <summary>
        /// Reports a change only when the old object existed and carried an explicit value that
        /// differs from the new one. Example: old null or old without a value gives false; old Edit
        /// with new Edit gives false; old Edit with new unset gives true, because a value compared
        /// with null is unequal.
        /// </summary>
        private static bool HasPermissionsChanged<T>(T metaObj, T metaObjOld) where T : IPermission
        {
            return metaObjOld != null && metaObjOld.Permissions != null && metaObjOld.Permissions != metaObj.Permissions;
        }

        /// <summary>
        /// Each of these setters shares one Connection across the whole batch and writes only the
        /// records whose value actually differs, so records that already match are not rewritten.
        /// </summary>
        private static void SetAssociatedFormPermissons(IEnumerable<string> ids, Permissions permissions, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                foreach (var id in ids)
                {
                    var form = Meta.Writable.Get<FormMetaData>(id, context,  connection);
                    if (form.Permissions != permissions)
                    {
                        form.Permissions = permissions;
                        Meta.Writable.Update(form, context, connection);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the form setter, applied to layouts.
        /// </summary>
        private static void SetAssociatedLayoutPermissons(IEnumerable<string> ids, Permissions permissions, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                foreach (var id in ids)
                {
                    var layout = Meta.Writable.Get<LayoutMetaData>(id, context,  connection);
                    if (layout.Permissions != permissions)
                    {
                        layout.Permissions = permissions;
                        Meta.Writable.Update(layout, context, connection);
                    }
                }
            }
        }

        /// <summary>
        /// The rules are loaded before the connection is opened. Updates go through
        /// BusinessRule.UpdateUserBusinessRule with the shared connection instead of the metadata
        /// writer.
        /// </summary>
        private static void SetAssociatedTriggeredActionPermissions(string tableRef, Permissions permissions, ISessionContext context)
        {
            var records = BusinessRule.GetUserBusinessRules(context, tableRef);

            using (var connection = new Connection(context))
            {
                foreach (var boRule in records)
                {
                    if (boRule.Permissions != permissions)
                    {
                        boRule.Permissions = permissions;
                        BusinessRule.UpdateUserBusinessRule(context, boRule, connection);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, applied to list (grid) definitions.
        /// </summary>
        private static void SetAssociatedGridPermissons(IEnumerable<string> ids, Permissions permissions, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                foreach (var id in ids)
                {
                    var gridMeta = Meta.Writable.Get<GridMetaData>(id, context, connection);
                    if (gridMeta.Permissions != permissions)
                    {
                        gridMeta.Permissions = permissions;
                        Meta.Writable.Update(gridMeta, context, connection);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, applied to quick actions.
        /// </summary>
        private static void SetAssociatedQuickActionPermissons(IEnumerable<string> ids, Permissions permissions, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                foreach (var id in ids)
                {
                    var qaMeta = Meta.Writable.Get<QuickActionMetaData>(id, context, connection);
                    if (qaMeta.Permissions != permissions)
                    {
                        qaMeta.Permissions = permissions;
                        Meta.Writable.Update(qaMeta, context, connection);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, applied to searches; their ids were looked up by ObjectId rather than
        /// TableRef.
        /// </summary>
        private static void SetAssociatedSearchPermissons(IEnumerable<string> ids, Permissions permissions, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                foreach (var id in ids)
                {
                    var searchMeta = Meta.Writable.Get<SearchMetaData>(id, context, connection);
                    if (searchMeta.Permissions != permissions)
                    {
                        searchMeta.Permissions = permissions;
                        Meta.Writable.Update(searchMeta, context, connection);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, applied to validation lists.
        /// </summary>
        private static void SetAssociatedValidationListPermissons(IEnumerable<string> ids, Permissions permissions, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                foreach (var id in ids)
                {
                    var validationListMeta = Meta.Writable.Get<ValidationListDefinition>(id, context, connection);
                    if (validationListMeta.Permissions != permissions)
                    {
                        validationListMeta.Permissions = permissions;
                        Meta.Writable.Update(validationListMeta, context, connection);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the stored object-level Permissions value onto fields and relationships that have
        /// no value of their own. Entries with an explicit value are left alone. Example: field A
        /// holds Edit and field B holds none; with an object value of Create|Edit, only B becomes
        /// Create|Edit. Once B holds a value, later object-level changes no longer reach it. Both
        /// lookups must succeed, otherwise the method throws.
        /// </summary>
        private static void InheritAllUndefinedIndividualPermissionsFromObjectPermissions(string tableRef, ISessionContext sessionContext)
        {
            var tableMeta = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
            if (tableMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Failed to update individual metadata permissions for business object: {0}.", tableRef));
            }

            var permissionMeta = Meta.Readonly.Get<PermissionMetaData>(tableMeta.TableRef, sessionContext);
            if (permissionMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} does not exist.", tableMeta.TableRef));
            }

            // A Func over IPermission can be passed where SetPermissions expects a Func over
            // FieldMetaData or RelationshipMetaData, because Func is contravariant in its
            // argument.
            SetAllIndividualPermissions(tableMeta, permissionMeta.Permissions, p => !p.Permissions.HasValue, sessionContext);
        }

        /// <summary>
        /// Updates both dictionaries in memory, then writes the table record once, so fields and
        /// relationships are saved together.
        /// </summary>
        private static void SetAllIndividualPermissions(TableMetaData tableMeta, Permissions permissions, System.Func<IPermission, bool> predicate, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            if (tableMeta == null)
            {
                throw new System.ArgumentNullException("tableMeta");
            }
            
            SetPermissions(tableMeta.Fields, predicate, permissions);
            SetPermissions(tableMeta.Relationships, predicate, permissions);
                        
            Meta.Writable.Update(tableMeta, sessionContext, outerConnection);
        }

        /// <summary>
        /// Assigns the value to every dictionary entry the predicate accepts, or to every entry
        /// when the predicate is null. Because T is generic, the code tests its runtime type and
        /// casts the sequence to the concrete pair type, then assigns through that type. That cast
        /// holds only for the two supported types; any other T throws NotImplementedException.
        /// </summary>
        private static void SetPermissions<T>(Dictionary<string, T> metaDictionary, System.Func<T, bool> predicate, Permissions permissions) where T : IPermission
        {
            var metaEnumerable = (predicate != null) ? metaDictionary.Where(i => predicate(i.Value)) : metaDictionary;

            if (typeof(T) == typeof(FieldMetaData))
            {
                foreach (var pair in (IEnumerable<KeyValuePair<string, FieldMetaData>>)metaEnumerable)
                {
                    pair.Value.Permissions = permissions;
                }
            }
            else if (typeof(T) == typeof(RelationshipMetaData))
            {
                foreach (var pair in (IEnumerable<KeyValuePair<string, RelationshipMetaData>>)metaEnumerable)
                {
                    pair.Value.Permissions = permissions;
                }
            }
            else
            {
                throw new System.NotImplementedException(S._S("Cannot set metadata permissions for type {0}.", typeof(T)));
            }
        }

        /// <summary>
        /// Requires every bit of the FrsAdmin flag to be present in the session's perks, not just
        /// any overlap.
        /// </summary>
        private static bool HasFRSAdminRights(ISessionContext sessionContext)
        {
            return (sessionContext.SessionPerks() & SaaS.Perks.FrsAdmin) == SaaS.Perks.FrsAdmin;
        }

        /// <summary>
        /// Pairs the incoming table metadata with the stored version, which may be null for a table
        /// not saved before, and computes the differences. FindChanges must run before the change
        /// sets and flags are read by the validators below.
        /// </summary>
        private static BoMetaDataChange FindBoMetaDataChanges(TableMetaData newTableMeta, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var oldTableMeta = Meta.Readonly.Get<TableMetaData>(newTableMeta.TableRef, sessionContext, outerConnection);
            var boChange = new BoMetaDataChange(newTableMeta, oldTableMeta);

            boChange.FindChanges(sessionContext, outerConnection);

            return boChange;
        }

        /// <summary>
        /// A new table can only be checked for permission values that differ from the stored
        /// version. There is no stored permission record or older instance to check against.
        /// </summary>
        private static void ValidatePermissionsOnCreate(BoMetaDataChange boMetaChange)
        {
            ValidatePermisssionsChanges<FieldMetaData>(boMetaChange);
            ValidatePermisssionsChanges<RelationshipMetaData>(boMetaChange);
        }

        /// <summary>
        /// Object-level rules are checked first, then explicit permission changes, then adds,
        /// removals and edits of fields and relationships. The first failure throws, so later
        /// checks do not run.
        /// </summary>
        private static void ValidatePermissionsOnUpdate(BoMetaDataChange boMetaChange, Op operation, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            ValidateObjectIndividualPermissions(boMetaChange, operation, sessionContext, outerConnection);


            ValidatePermisssionsChanges<FieldMetaData>(boMetaChange);
            ValidatePermisssionsChanges<RelationshipMetaData>(boMetaChange);

            // Validate modifications to any individual attributes which cannot be altered due to restrictions.
            ValidateInstancePermissionsToCreate<FieldMetaData>(boMetaChange, sessionContext, outerConnection);
            ValidateInstancePermissionsToDelete<FieldMetaData>(boMetaChange, sessionContext, outerConnection);
            ValidateInstancePermissionsToUpdate<FieldMetaData>(boMetaChange, sessionContext, outerConnection);

            ValidateInstancePermissionsToCreate<RelationshipMetaData>(boMetaChange, sessionContext, outerConnection);
            ValidateInstancePermissionsToDelete<RelationshipMetaData>(boMetaChange, sessionContext, outerConnection);
            ValidateInstancePermissionsToUpdate<RelationshipMetaData>(boMetaChange, sessionContext, outerConnection);
        }

        private static void ValidatePermissionsOnDelete(BoMetaDataChange boMetaChange, Op operation, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            ValidateObjectIndividualPermissions(boMetaChange, operation, sessionContext, outerConnection);
        }

        /// <summary>
        /// Enforces the object-level permission. An update fails only when the object's own details
        /// changed and the value is not updatable; a delete is checked unconditionally. With no
        /// stored table there is nothing to protect, so it returns. A stored table without a
        /// permission record is an error here, unlike ValidateMetaPermissions, which falls back to
        /// a default.
        /// </summary>
        private static void ValidateObjectIndividualPermissions(BoMetaDataChange boMetaChange, Op operation, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            if(boMetaChange == null || boMetaChange.OldTableMeta == null)
            {
                return;
            }

            var permissionMeta = Meta.Readonly.Get<PermissionMetaData>(boMetaChange.OldTableMeta.TableRef, sessionContext, outerConnection);
            if (permissionMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} does not exist.", boMetaChange.OldTableMeta.TableRef));
            }

            switch(operation)
            {
                case Op.Update:
                    if (boMetaChange.ObjectDetailsChanged && !permissionMeta.Permissions.IsUpdatable())
                    {
                        throw new MetaDataPermissionsException(S._E("Business object {0} cannot be updated due to metadata permissions.", boMetaChange.NewTableMeta.TableRef));
                    }
                    break;
                case Op.Delete:
                    if (!permissionMeta.Permissions.IsDeletable())
                    {
                        throw new MetaDataPermissionsException(S._E("Business object {0} cannot be deleted due to metadata permissions.", boMetaChange.NewTableMeta.TableRef));
                    }
                    break;
            }
        }

        /// <summary>
        /// Short entity names used in error messages; any type not listed is shown by its CLR type
        /// name.
        /// </summary>
        private static readonly Dictionary<string, string> MetaDataEntityNameMap = new Dictionary<string, string>
        {
            {"FieldMetaData", "Field"},
            {"RelationshipMetaData", "Relationship"},
        };
        /// <summary>
        /// Any field or relationship whose explicit permission value differs from the stored one
        /// fails the save for a non-admin. Only the first name the set enumerates is shown, and
        /// HashSet order is not insertion order. For types other than the two handled, the set
        /// stays empty and the check passes.
        /// </summary>
        private static void ValidatePermisssionsChanges<T>(BoMetaDataChange boMetaChange) where T : MetaDataDefinition.Revisions.R1.ReadOnly.IPermission
        {
            var changesMade = new HashSet<string>();

            string entityName;
            MetaDataEntityNameMap.TryGetValue(typeof(T).Name, out entityName);
            entityName = entityName ?? typeof(T).Name;

            if (typeof(T) == typeof(FieldMetaData))
            {
                changesMade = boMetaChange.FieldsWithChangedPermissions;
            }
            else if (typeof(T) == typeof(RelationshipMetaData))
            {
                changesMade = boMetaChange.RelationshipsWithChangedPermissions;
            }
            if (changesMade.Any())
            {
                throw new MetaDataPermissionsException(S._E("Access Denied - System Mode is not enabled. Metadata permissions for {0} {1} cannot be changed.", entityName.ToLower(), changesMade.First()));
            }
        }

        /// <summary>
        /// Adding fields or relationships is judged against the stored group value for that kind,
        /// not against any per-instance value. Example: Fields holding Edit|Delete without Create
        /// rejects any field in FieldsToAdd.
        /// </summary>
        private static void ValidateInstancePermissionsToCreate<T>(BoMetaDataChange boMetaChange, ISessionContext sessionContext, IConnection outerConnection = null) where T : IPermission
        {
            if (boMetaChange == null || boMetaChange.OldTableMeta == null)
            {
                return;
            }

            var oldPermissionMeta = Meta.Readonly.Get<PermissionMetaData>(boMetaChange.OldTableMeta.TableRef, sessionContext, outerConnection);
            if (oldPermissionMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} does not exist.", boMetaChange.OldTableMeta.TableRef));
            }

            var toCreateNames = new HashSet<string>();
            var permissionsToCheck = Permissions.Create | Permissions.Edit | Permissions.Delete;
            if (typeof(T) == typeof(FieldMetaData))
            {
                toCreateNames = boMetaChange.FieldsToAdd;
                permissionsToCheck = oldPermissionMeta.Fields;
            }
            else if (typeof(T) == typeof(RelationshipMetaData))
            {
                toCreateNames = boMetaChange.RelationshipsToAdd;
                permissionsToCheck = oldPermissionMeta.Relationships;
            }
            else
            {
                throw new MetaDataPermissionsException(S._E("Validation of metadata permissions is not supported for type {0}.", typeof(T).Name));
            }

            // Nothing is checked when no entries are being added.
            if (toCreateNames.Any() && !permissionsToCheck.IsCreatable())
            {
                string entityName;
                MetaDataEntityNameMap.TryGetValue(typeof(T).Name, out entityName);
                entityName = entityName ?? typeof(T).Name;
                throw new MetaDataPermissionsException(S._E("{0} {1} cannot be created due to metadata permissions.", entityName, toCreateNames.First()));
            }
        }

        /// <summary>
        /// Removals are judged against the old table metadata, since the removed entries exist only
        /// there. The variable named tableRef holds the whole stored TableMetaData, not a reference
        /// string.
        /// </summary>
        private static void ValidateInstancePermissionsToDelete<T>(BoMetaDataChange boMetaChange, ISessionContext sessionContext, IConnection outerConnection = null) where T : IPermission
        {
            if (boMetaChange == null || boMetaChange.OldTableMeta == null)
            {
                return;
            }

            var tableRef = boMetaChange.OldTableMeta;
            var permissionMeta = Meta.Readonly.Get<PermissionMetaData>(tableRef.TableRef, sessionContext, outerConnection);
            if (permissionMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} does not exist.", tableRef.TableRef));
            }

            if (typeof(T) == typeof(FieldMetaData))
            {
                ValidateInstancePermissions(boMetaChange.FieldsToDelete, tableRef.Fields, permissionMeta.Fields, Permissions.Delete);
            }
            else if (typeof(T) == typeof(RelationshipMetaData))
            {
                ValidateInstancePermissions(boMetaChange.RelationshipsToDelete, tableRef.Relationships, permissionMeta.Relationships, Permissions.Delete);
            }
            else
            {
                throw new MetaDataPermissionsException(S._E("Validation of metadata permissions is not supported for type {0}.", typeof(T).Name));
            }
        }

        /// <summary>
        /// Same as the delete check but for entries in the update set, requiring Edit.
        /// </summary>
        private static void ValidateInstancePermissionsToUpdate<T>(BoMetaDataChange boMetaChange, ISessionContext sessionContext, IConnection outerConnection = null) where T : IPermission
        {
            if (boMetaChange == null || boMetaChange.OldTableMeta == null)
            {
                return;
            }

            var tableRef = boMetaChange.OldTableMeta;
            var permissionMeta = Meta.Readonly.Get<PermissionMetaData>(tableRef.TableRef, sessionContext, outerConnection);
            if (permissionMeta == null)
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} does not exist.", tableRef.TableRef));
            }

            if (typeof(T) == typeof(FieldMetaData))
            {
                ValidateInstancePermissions(boMetaChange.FieldsToUpdate, tableRef.Fields, permissionMeta.Fields, Permissions.Edit);
            }
            else if (typeof(T) == typeof(RelationshipMetaData))
            {
                ValidateInstancePermissions(boMetaChange.RelationshipsToUpdate, tableRef.Relationships, permissionMeta.Relationships, Permissions.Edit);
            }
            else
            {
                throw new MetaDataPermissionsException(S._E("Validation of metadata permissions is not supported for type {0}.", typeof(T).Name));
            }
        }

        /// <summary>
        /// Checks each name against its own explicit value, or against the group value
        /// topPermissions when the entry has none. All bits of permissionsToCheck must be present.
        /// Names absent from the dictionary are skipped. Example: an entry holding Create|Edit
        /// checked for Delete gives 0, so the save fails with "cannot be deleted". Edit maps to the
        /// verb "update", so that message reads "updated".
        /// </summary>
        private static void ValidateInstancePermissions<T>(IEnumerable<string> metaNames, Dictionary<string, T> metaDictionary, Permissions topPermissions, Permissions permissionsToCheck) where T : IPermission
        {
            foreach (var name in metaNames)
            {
                T metaObj;
                if (metaDictionary.TryGetValue(name, out metaObj))
                {
                    if (!metaObj.Permissions.HasValue)
                    {
                        if ((topPermissions & permissionsToCheck) != permissionsToCheck)
                        {
                            string entityName;
                            MetaDataEntityNameMap.TryGetValue(typeof(T).Name, out entityName);
                            entityName = entityName ?? typeof(T).Name;
                            throw new MetaDataPermissionsException(S._E("{0} {1} cannot be {2}d due to metadata permissions.", entityName, name, permissionsToCheck == Permissions.Edit ? "update" : permissionsToCheck.ToString().ToLower()));
                        }
                    }
                    else if ((metaObj.Permissions.Value & permissionsToCheck) != permissionsToCheck)
                    {
                        string entityName;
                        MetaDataEntityNameMap.TryGetValue(typeof(T).Name, out entityName);
                        entityName = entityName ?? typeof(T).Name;
                        throw new MetaDataPermissionsException(S._E("{0} {1} cannot be {2}d due to metadata permissions.", entityName, name, permissionsToCheck == Permissions.Edit ? "update" : permissionsToCheck.ToString().ToLower()));
                    }
                }
            }
        }

        /// <summary>
        /// A new object has no stored instance value, so only the group permission for T is
        /// consulted.
        /// </summary>
        private static void ValidateMetaCreatePermission<T>(PermissionMetaData permissionMeta) where T : IPermission
        {
            if (!CheckBusinessObjectPermission<T>(permissionMeta, Permissions.Create))
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} prevent create", permissionMeta.TableRef));
            }
        }

        /// <summary>
        /// Both the object's own value, when it has one, and the group Edit bit must allow the
        /// change; the instance check runs first. IsUpdatable is defined on Permissions outside
        /// this class.
        /// </summary>
        private static void ValidateMetaUpdatePermission<T>(T metaObj, PermissionMetaData permissionMeta) where T : IPermission
        {
            if (metaObj.Permissions.HasValue)
            {
                if(!metaObj.Permissions.Value.IsUpdatable())
                {
                    throw new MetaDataPermissionsException(S._E("Metadata permissions for object instance prevent update"));
                }
            }

            if (!CheckBusinessObjectPermission<T>(permissionMeta, Permissions.Edit))
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} prevent update", permissionMeta.TableRef));
            }
        }

        /// <summary>
        /// Mirrors the update check: instance value first, when present, then the group's Delete
        /// bit.
        /// </summary>
        private static void ValidateMetaDeletePermission<T>(T metaObj, PermissionMetaData permissionMeta) where T : IPermission
        {
            if (metaObj.Permissions.HasValue)
            {
                if (!metaObj.Permissions.Value.IsDeletable())
                {
                    throw new MetaDataPermissionsException(S._E("Metadata permissions for object instance prevent delete"));
                }
            }

            if (!CheckBusinessObjectPermission<T>(permissionMeta, Permissions.Delete))
            {
                throw new MetaDataPermissionsException(S._E("Metadata permissions for business object {0} prevent delete", permissionMeta.TableRef));
            }
        }

        /// <summary>
        /// Maps T to the matching group value on the permission record and requires every bit of p
        /// to be set there. Example: Forms holding Create|Edit with p Delete gives 0, so false. A
        /// type not listed here returns true, so it is never restricted by this check.
        /// </summary>
        private static bool CheckBusinessObjectPermission<T>(PermissionMetaData permissionMeta, Permissions p)
        {
            if (typeof(T) == typeof(FormMetaData))
            {
                return (permissionMeta.Forms & p) == p;
            }
            else if (typeof(T) == typeof(GridMetaData))
            {
                return (permissionMeta.Lists & p) == p;
            }
            else if (typeof(T) == typeof(LayoutMetaData))
            {
                return (permissionMeta.Layouts & p) == p;
            }
            else if (typeof(T) == typeof(BusinessRuleDef))
            {
                return (permissionMeta.TriggeredActions & p) == p;
            }
            else if (typeof(T) == typeof(ValidationListDefinition))
            {
                return (permissionMeta.ValidationLists & p) == p;
            }
            else if (typeof(T) == typeof(QuickActionMetaData))
            {
                return (permissionMeta.QuickActions & p) == p;
            }
            else if (typeof(T) == typeof(SearchMetaData))
            {
                return (permissionMeta.Searches & p) == p;
            }
            else if (typeof(T) == typeof(WorkflowType))
            {
                return (permissionMeta.Workflows & p) == p;
            }
            else if (typeof(T) == typeof(RuleMetaData))
            {
                return (permissionMeta.Rules & p) == p;
            }
            else if (typeof(T) == typeof(DashboardPart))
            {
                return (permissionMeta.DashboardParts & p) == p;
            }

            return true;
        }
    }
}
