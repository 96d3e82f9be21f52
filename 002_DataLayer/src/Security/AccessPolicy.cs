/*
 * Holds one access policy definition and answers permission questions against it: rights on
 * business objects and their fields, module item rights, row filter conditions, and flags for
 * export, email and publishing. CombineWithParentPolicy folds a parent definition into the current
 * one by OR-ing right flags and adding entries only the parent has, then swaps in the merged
 * definition, so later queries see the combined policy. Queries read the one shared definition
 * field and fall back from specific entries to policy-wide defaults. With no definition set, most
 * return null, false or SecurityRight.None, but HasModuleRights still grants modules outside three
 * named ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static DataLayer.Security.Authorization;
using SaaS;

using DataLayer;

namespace DataLayer.Security
{
    using DefinitionR1 = MetaDataDefinition.Revisions.R1;
    using FusionSettings = global::SaaS.FusionSettings;

    #region class AccessPolicy

    /// <summary>
    /// Only members marked DataMember take part in data contract serialization, so the definition
    /// field is the whole serialized state of a policy.
    /// </summary>
    [DataContract]
    public class AccessPolicy
    {
        #region attributre _accessPolicyDefinition
        /// <summary>
        /// May be null when the policy was built with the internal constructor; every query method
        /// below checks for null, but CombineWithParentPolicy reads it without a check.
        /// </summary>
        [DataMember]
        DefinitionR1.AccessPolicyDefinition _accessPolicyDefinition;
        public DefinitionR1.AccessPolicyDefinition Definition
        {
            get
            {
                return _accessPolicyDefinition;
            }
            set
            {
                _accessPolicyDefinition = value;
            }
        }
        #endregion

        /// <summary>
        /// Leaves the definition null, so queries answer with their no-policy results until
        /// Definition is assigned.
        /// </summary>
        internal AccessPolicy()
        {
            _accessPolicyDefinition = null;
        }

        public AccessPolicy(DefinitionR1.AccessPolicyDefinition def)
        {
            _accessPolicyDefinition = def;
        }

        /// <summary>
        /// Forwards the parent's definition to the overload below; parentPolicy itself must not be
        /// null.
        /// </summary>
        public void CombineWithParentPolicy(AccessPolicy parentPolicy)
        {
            CombineWithParentPolicy(parentPolicy._accessPolicyDefinition);
        }

        /// <summary>
        /// Builds a fresh definition from the current one (the child) and parentDef, and both must
        /// be non-null. For each right the child value is OR-ed with the parent value, a missing
        /// child value takes the parent's, and an entry that only the parent has is added. Only
        /// default rights, business object rights, module rights and row conditions are filled in
        /// on the merged definition.
        /// </summary>
        public void CombineWithParentPolicy(DefinitionR1.AccessPolicyDefinition parentDef)
        {
            // A new object is built, not the current one edited in place; it replaces the current
            // definition only at the very end.
            DefinitionR1.AccessPolicyDefinition mergedDef = new DefinitionR1.AccessPolicyDefinition();

            // default rights
            mergedDef.DefaultBusinessObjectRights =
                CombineRights(_accessPolicyDefinition.DefaultBusinessObjectRights,
                              parentDef.DefaultBusinessObjectRights);
            mergedDef.DefaultBusinessObjectFieldRights =
                CombineRights(_accessPolicyDefinition.DefaultBusinessObjectFieldRights,
                              parentDef.DefaultBusinessObjectFieldRights);

            // business object rights
            // Merge winthin childen
            mergedDef.BusinessObjectRights = new Dictionary<string, DefinitionR1.BusinessObjectRightsMetaData>();
            // Each child entry is merged with the parent's entry for the same key, which may be
            // null when the parent has none.
            if (_accessPolicyDefinition.BusinessObjectRights != null)
            {
                foreach (var objRight in _accessPolicyDefinition.BusinessObjectRights)
                {
                    mergedDef.BusinessObjectRights.Add(objRight.Key, CombineBusinessObjectRights(objRight.Value, parentDef.GetBusinessObjectRights(objRight.Key)));
                }
            }

            // Add missed parents
            if (parentDef.BusinessObjectRights != null)
            {
                foreach (var objRight in parentDef.BusinessObjectRights)
                {
                    // The key check keeps Add from throwing on keys already merged from the child;
                    // only parent-only entries reach the Add below.
                    if (!mergedDef.BusinessObjectRights.ContainsKey(objRight.Key))
                    {
                        mergedDef.BusinessObjectRights.Add(
                            objRight.Key, CombineBusinessObjectRights(objRight.Value, mergedDef.GetBusinessObjectRights(objRight.Key)));
                    }
                }
            }


            // module rights
            mergedDef.ModuleRights = new Dictionary<string, DefinitionR1.ModuleRightsMetaData>();
            if (_accessPolicyDefinition.ModuleRights != null)
            {
                foreach (var moduleRight in _accessPolicyDefinition.ModuleRights)
                {
                    DefinitionR1.ModuleRightsMetaData parentRights = null;
                    // A null parent module dictionary leaves parentRights null, so the child entry
                    // is combined with nothing and keeps its own item rights.
                    if (parentDef.ModuleRights != null)
                    {
                        parentDef.ModuleRights.TryGetValue(moduleRight.Key, out parentRights);
                    }
                    mergedDef.ModuleRights.Add(moduleRight.Key, CombineModuleRights(moduleRight.Value, parentRights));
                }
            }

            if (parentDef.ModuleRights != null)
            {
                foreach (var moduleRight in parentDef.ModuleRights)
                {
                    if (!mergedDef.ModuleRights.ContainsKey(moduleRight.Key))
                    {
                        // Passing null as the parent gives a new item rights dictionary holding
                        // the same values as the parent's.
                        mergedDef.ModuleRights.Add(moduleRight.Key, CombineModuleRights(moduleRight.Value, null));
                    }
                }
            }

            // row conditions
            mergedDef.BusinessObjectRowConditions = new Dictionary<string, DefinitionR1.RowConditionDefinition>();
            if (_accessPolicyDefinition.BusinessObjectRowConditions != null)
            {
                foreach (var rowCond in _accessPolicyDefinition.BusinessObjectRowConditions)
                {
                    // Child row conditions go in by reference; the condition objects are shared
                    // with the child definition, not cloned.
                    mergedDef.BusinessObjectRowConditions.Add(rowCond.Key, rowCond.Value);
                }
            }

            if (parentDef.BusinessObjectRowConditions != null)
            {
                foreach (var rowCond in parentDef.BusinessObjectRowConditions)
                {
                    if (mergedDef.BusinessObjectRowConditions.ContainsKey(rowCond.Key))
                    {
                        // A table with a condition on both sides gets an OR group of the child
                        // condition followed by the parent condition, so a row passes if either of
                        // them allows it.
                        DefinitionR1.GroupRowCondition newRowCond = new DefinitionR1.GroupRowCondition()
                        {
                            Kind = DefinitionR1.RowConditionKind.Group,
                            Operator = DefinitionR1.RowConditionOperator.Disjunction,
                            Conditions =
                                new List<DefinitionR1.RowConditionDefinition>(2)
                                {
                                    mergedDef.BusinessObjectRowConditions[rowCond.Key],
                                    rowCond.Value
                                }
                        };
                        mergedDef.BusinessObjectRowConditions[rowCond.Key] = newRowCond;
                    }
                }
            }

            // From here on every query reads the merged definition.
            _accessPolicyDefinition = mergedDef;
        }

        /// <summary>
        /// Returns a new rights object for one business object. Rights and DefaultFieldRights are
        /// OR-ed with the parent's; per-field rights are merged by CombineFieldRights when the
        /// child has any, otherwise copied from the parent.
        /// </summary>
        private DefinitionR1.BusinessObjectRightsMetaData CombineBusinessObjectRights(DefinitionR1.BusinessObjectRightsMetaData rights, DefinitionR1.BusinessObjectRightsMetaData parentRights)
        {
            DefinitionR1.BusinessObjectRightsMetaData mergedRights = new DefinitionR1.BusinessObjectRightsMetaData();

            mergedRights.Rights = CombineRights(rights.Rights, parentRights == null ? null : parentRights.Rights);
            mergedRights.DefaultFieldRights = CombineRights(rights.DefaultFieldRights, parentRights == null ? null : parentRights.DefaultFieldRights);

            // field rights
            if (rights.FieldRights == null)
            {
                if (parentRights == null || parentRights.FieldRights == null)
                {
                    rights.FieldRights = null;
                }
                else
                {
                    // With no child field rights the parent's dictionary is copied into a new one,
                    // so the merged object never shares that dictionary with the parent.
                    mergedRights.FieldRights = CombineDictionaryRights(parentRights.FieldRights, null);
                }
            }
            else
            {
                mergedRights.FieldRights = CombineFieldRights(rights, parentRights);
            }

            return mergedRights;
        }

        /// <summary>
        /// Only ItemRights are merged; rights.ItemRights must be non-null, because
        /// CombineDictionaryRights iterates over it.
        /// </summary>
        private DefinitionR1.ModuleRightsMetaData CombineModuleRights(DefinitionR1.ModuleRightsMetaData rights, DefinitionR1.ModuleRightsMetaData parentRights)
        {
            DefinitionR1.ModuleRightsMetaData mergedRights = new DefinitionR1.ModuleRightsMetaData();

            mergedRights.ItemRights = CombineDictionaryRights(rights.ItemRights, parentRights == null ? null : parentRights.ItemRights);

            return mergedRights;
        }

        /// <summary>
        /// Requires rights.FieldRights to be non-null; the caller only takes this path in that
        /// case. Child fields come first, then fields that only the parent defines.
        /// </summary>
        private Dictionary<string, SecurityRight> CombineFieldRights(DefinitionR1.BusinessObjectRightsMetaData rights, DefinitionR1.BusinessObjectRightsMetaData parentRights)
        {
            Dictionary<string, SecurityRight> mergedFieldRights = new Dictionary<string, SecurityRight>();

            foreach (var fieldRight in rights.FieldRights)
            {
                if (parentRights != null)
                {
                    // The child value is never null here, so the combined result always has a
                    // value and reading Value cannot throw.
                    mergedFieldRights.Add(fieldRight.Key, CombineRights(fieldRight.Value, parentRights.GetFieldRights(fieldRight.Key)).Value);
                }
                else
                {
                    mergedFieldRights.Add(fieldRight.Key, fieldRight.Value);
                }
            }

            if (parentRights != null && parentRights.FieldRights != null)
            {
                foreach (var fieldRight in parentRights.FieldRights)
                {
                    if (!mergedFieldRights.ContainsKey(fieldRight.Key))
                    {
                        // Parent-only fields are combined with whatever the child's GetFieldRights
                        // reports for that name.
                        mergedFieldRights.Add(fieldRight.Key, CombineRights(fieldRight.Value, rights.GetFieldRights(fieldRight.Key)).Value);
                    }
                }
            }

            return mergedFieldRights;
        }

        /// <summary>
        /// Merges two name-to-right dictionaries into a new one; rights must be non-null, while
        /// parentRights may be null. Shared keys get the OR of both values and parent-only keys are
        /// copied unchanged.
        /// </summary>
        private Dictionary<string, SecurityRight> CombineDictionaryRights(Dictionary<string, SecurityRight> rights, Dictionary<string, SecurityRight> parentRights)
        {
            Dictionary<string, SecurityRight> mergedDictionary = new Dictionary<string, SecurityRight>();

            foreach (var dictionaryRight in rights)
            {
                SecurityRight? parentRight = null;
                SecurityRight parentRightValue;
                if (parentRights != null && parentRights.TryGetValue(dictionaryRight.Key, out parentRightValue))
                {
                    parentRight = parentRightValue;
                }
                // The child value is non-null, so CombineRights keeps a value and Value is safe.
                mergedDictionary.Add(dictionaryRight.Key, CombineRights(dictionaryRight.Value, parentRight).Value);
            }

            if (parentRights != null)
            {
                foreach (KeyValuePair<string, SecurityRight> fieldRight in parentRights)
                {
                    if (!mergedDictionary.ContainsKey(fieldRight.Key))
                    {
                        mergedDictionary.Add(fieldRight.Key, fieldRight.Value);
                    }
                }
            }

            return mergedDictionary;
        }

        /// <summary>
        /// Null-aware OR of two flag values: both present gives their bitwise OR, a missing child
        /// value takes the parent's, and both missing stays null. For example a child with one flag
        /// and a parent with another yields both flags.
        /// </summary>
        static internal SecurityRight? CombineRights(SecurityRight? right, SecurityRight? parentRight)
        {
            if (right.HasValue)
            {
                if (parentRight.HasValue)
                {
                    right = right.Value | parentRight.Value;
                }
            }
            else
            {
                right = parentRight;
            }
            return right;
        }

        /// <summary>
        /// Returns the definition's own dictionary, so changes made by a caller change this policy.
        /// </summary>
        public Dictionary<string, DefinitionR1.RowConditionDefinition> GetBusinessObjectRowConditions()
        {
            if (_accessPolicyDefinition == null)
            {
                return null;
            }

            return _accessPolicyDefinition.BusinessObjectRowConditions;
        }

        /// <summary>
        /// Looks up the module's item rights by the name from GetModuleRightsName; returns null
        /// when no definition, no module dictionary or no entry exists.
        /// </summary>
        private DefinitionR1.ModuleRightsMetaData GetModuleRights(SystemModule module)
        {
            if (_accessPolicyDefinition == null)
            {
                return null;
            }

            // The name is resolved before the null check on ModuleRights, so a module outside the
            // name map throws even when no module rights are defined.
            string sModuleRightsName = GetModuleRightsName(module);

            DefinitionR1.ModuleRightsMetaData moduleRights;

            if (_accessPolicyDefinition.ModuleRights == null)
            {
                return null;
            }

            _accessPolicyDefinition.ModuleRights.TryGetValue(sModuleRightsName, out moduleRights);

            return moduleRights;
        }

        /// <summary>
        /// True only when the System module has a RunAdmin item carrying the Execute flag; any
        /// missing level gives false.
        /// </summary>
        public bool CanRunAdminTool()
        {
            var adminModuleRights = GetModuleRights(SystemModule.System);
            if (adminModuleRights == null)
            {
                return false;
            }
            SecurityRight runAdminRight;
            // ItemRights is read without a null check, so a System entry must carry a dictionary.
            if (!adminModuleRights.ItemRights.TryGetValue("RunAdmin", out runAdminRight))
            {
                return false;
            }

            // Every bit of Execute must be set; a partial overlap is not enough.
            return (runAdminRight & SecurityRight.Execute) == SecurityRight.Execute;
        }

        /// <summary>
        /// return the item rights of the system module, or an empty set if none are defined
        /// </summary>
        public Dictionary<string, SecurityRight> GetCurrentUserSystemRights()
        {
            var adminModuleRights = GetModuleRights(SystemModule.System);
            if (adminModuleRights == null)
            {
                return new Dictionary<string, SecurityRight>();
            }
            // Returns the policy's own dictionary, not a copy, so callers must not change it
            // unless they mean to change the policy.
            return adminModuleRights.ItemRights;
        }

        /// <summary>
        /// Maps four modules to their module rights keys; the dictionary indexer throws
        /// KeyNotFoundException for any other module. The map is rebuilt on each call.
        /// </summary>
        private static string GetModuleRightsName(SystemModule module)
        {
            Dictionary<SystemModule, string> moduleNameMap = new Dictionary<SystemModule, string> 
                    { {SystemModule.System, "Fusion.Security.System"},
                      {SystemModule.Dashboards, "Orion.Security.Dashboards"},
                      {SystemModule.AutoTasks, "Fusion.Security.AutoTasks"},
                      {SystemModule.SearchGroups, "Fusion.Security.SearchGroups"}
                    };

            return moduleNameMap[module];
        }

        /// <summary>
        /// Uses the full-rights fallback when the scope has no entry of its own.
        /// </summary>
        public bool HasModuleRights(SystemModule module, FusionSettings.Scope scope, SecurityRight requiredRights)
        {
            return HasModuleRights(module, scope, requiredRights, true);
        }

        /// <summary>
        /// Decides module access in three steps: module entry missing, scope entry missing, scope
        /// entry present. The checks here pass when any requested bit matches, unlike
        /// HasFieldRight, which needs all of them.
        /// </summary>
        public bool HasModuleRights(SystemModule module, FusionSettings.Scope scope, SecurityRight requiredRights, bool useDefaultsIfScopeNotExist)
        {
            SecurityRight allRight = SecurityRight.All;

            var moduleRights = GetModuleRights(module);
            if (moduleRights == null)
            {
                // With no module entry, the Dashboards, SearchGroups and AutoTasks modules are
                // denied; any other module falls through to the full-rights default below.
                switch (module)
                {
                    case SystemModule.Dashboards:
                    case SystemModule.SearchGroups:
                    case SystemModule.AutoTasks:
                        return false;
                }
            }

            if (moduleRights == null)
            {
                // have full rights by default for all not configured modules                
                return true;
            }

            SecurityRight rights;

            // The item key is the scope's enum name as produced by ToString.
            if (!moduleRights.ItemRights.TryGetValue(scope.ToString(), out rights))
            {
                // A missing scope is judged against SecurityRight.All, only when
                // useDefaultsIfScopeNotExist is true.
                return useDefaultsIfScopeNotExist && (allRight & requiredRights) != 0;
            }

            // Any overlap passes: asking for two flags while holding only one of them still
            // returns true.
            return (rights & requiredRights) != 0;
        }

        /// <summary>
        /// Returns the requested bits that the policy grants on the table: the table's own Rights,
        /// otherwise the policy's default object rights, otherwise None.
        /// </summary>
        public SecurityRight GetObjectRights(string tableRef, SecurityRight rights)
        {
            SecurityRight? rigthsInBits = null;

            if (_accessPolicyDefinition != null)
            {
                DefinitionR1.BusinessObjectRightsMetaData tableRights;
                if (_accessPolicyDefinition.BusinessObjectRights != null && _accessPolicyDefinition.BusinessObjectRights.TryGetValue(tableRef, out tableRights))
                {
                    rigthsInBits = tableRights.Rights;
                }
                // This fallback also applies when the table has an entry whose Rights value is
                // null.
                if (!rigthsInBits.HasValue)
                {
                    rigthsInBits = _accessPolicyDefinition.DefaultBusinessObjectRights;
                }
            }

            if (!rigthsInBits.HasValue)
            {
                rigthsInBits = SecurityRight.None;
            }

            // Masking with the requested bits means asking for two flags while holding only one
            // returns just that one; a missing definition always yields None.
            return rigthsInBits.Value & rights;
        }

        /// <summary>
        /// Returns the definition's own list, or null when there is no definition.
        /// </summary>
        public List<string> GetGrantAllowRoles()
        {
            if (_accessPolicyDefinition != null)
            {
                return _accessPolicyDefinition.GrantAllowRoles;
            }
            return null;
        }

        /// <summary>
        /// Asks for the same right on the field and on the table.
        /// </summary>
        public bool HasFieldRight(string tableRef, string fieldName, SecurityRight right)
        {
            return HasFieldRight(tableRef, fieldName, right, right);
        }

        // return true if have <right> on field <fieldName> and <right> or better on table <tableRef>
        public bool HasFieldRight(string tableRef, string fieldName, SecurityRight fieldRight, SecurityRight tableRight)
        {
            // Field right is resolved from the table's field entry, then the table's
            // DefaultFieldRights, then the policy's default field rights; the table right from the
            // table's Rights, then the policy's default object rights.
            SecurityRight? tableRightInBits = null;
            SecurityRight? fieldRightInBits = null;

            if (_accessPolicyDefinition != null)
            {
                DefinitionR1.BusinessObjectRightsMetaData tableRights;
                if (_accessPolicyDefinition.BusinessObjectRights != null &&
                    _accessPolicyDefinition.BusinessObjectRights.TryGetValue(tableRef, out tableRights))
                {
                    tableRightInBits = tableRights.Rights;

                    SecurityRight fieldRightValue;

                    if (tableRights.FieldRights != null && tableRights.FieldRights.TryGetValue(fieldName, out fieldRightValue))
                    {
                        fieldRightInBits = fieldRightValue;
                    }

                    if (!fieldRightInBits.HasValue)
                    {
                        // Reached both when the field has no entry and when the table has no field
                        // dictionary.
                        fieldRightInBits = tableRights.DefaultFieldRights;
                    }
                }

                if (!tableRightInBits.HasValue)
                {
                    tableRightInBits = _accessPolicyDefinition.DefaultBusinessObjectRights;
                }

                if (!fieldRightInBits.HasValue)
                {
                    fieldRightInBits = _accessPolicyDefinition.DefaultBusinessObjectFieldRights;
                }
            }
            bool result = false;

            // If either right stays unresolved, for example with no definition, access is denied.
            if (tableRightInBits.HasValue && fieldRightInBits.HasValue)
            {
                // Every requested bit must be present on both the table and the field; one missing
                // bit on either side gives false.
                result = (tableRightInBits & tableRight) == tableRight &&
                            (fieldRightInBits & fieldRight) == fieldRight;
            }

            return result;
        }

        /// <summary>
        /// Returns the table's row condition, or null. When ApplyMspSecurity is set, a fixed filter
        /// is always built; it stands alone if the table has no condition and is otherwise AND-ed
        /// with it.
        /// </summary>
        public DefinitionR1.RowConditionDefinition GetBusinessObjectRowCondition(string tableRef)
        {
            DefinitionR1.RowConditionDefinition result = null;

            if (_accessPolicyDefinition != null && _accessPolicyDefinition.BusinessObjectRowConditions != null)
            {
                _accessPolicyDefinition.BusinessObjectRowConditions.TryGetValue(tableRef, out result);
            }

            // The fixed filter is the AND of two OR groups: a row passes only if both groups allow
            // it. A new tree is built on each call.
            if (_accessPolicyDefinition != null && _accessPolicyDefinition.ApplyMspSecurity)
            {
                // Disable inherit rights for any domains while mssp org unit case  
                DefinitionR1.GroupRowCondition disableInheritRightFromParentChildenDomainsCondition = new DefinitionR1.GroupRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.Group,
                    Operator = DefinitionR1.RowConditionOperator.Conjunction,
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                // First group: the current user is in the row's associated list, or that list
                // field is an empty string, or it is null.
                DefinitionR1.GroupRowCondition usersListOrCondition = new DefinitionR1.GroupRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.Group,
                    Operator = DefinitionR1.RowConditionOperator.Disjunction,
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                DefinitionR1.UserAssociatedListRowCondition userInUsersListCondition = new DefinitionR1.UserAssociatedListRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.UserAssociatedList,
                    AssociatedRelKey = String.Format("[{0}]", "BRADALIN_Client#.Owner"),
                    AssociatedFieldName = "RecId",
                    RowFieldRef = "BRADALIN_Client_Valid",
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                DefinitionR1.ExpressionRowCondition emptyUsersListCondition = new DefinitionR1.ExpressionRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.Expression,
                    ExpressionString = string.Format("$({0}_Valid == \"\")", "BRADALIN_Client"),
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                DefinitionR1.ExpressionRowCondition nilUsersListCondition = new DefinitionR1.ExpressionRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.Expression,
                    ExpressionString = string.Format("$({0}_Valid == null)", "BRADALIN_Client"),
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                usersListOrCondition.Conditions.Add(userInUsersListCondition);
                usersListOrCondition.Conditions.Add(emptyUsersListCondition);
                usersListOrCondition.Conditions.Add(nilUsersListCondition);

                // Second group: the row's org unit lies in the subtree under the user's org unit,
                // following the parent link, or the row has no org unit.
                DefinitionR1.GroupRowCondition disabledInheritedDomainChildrenOrCondition = new DefinitionR1.GroupRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.Group,
                    Operator = DefinitionR1.RowConditionOperator.Disjunction,
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                DefinitionR1.UserAssociatedSubtreeRowCondition userInOrgUnitCondition = new DefinitionR1.UserAssociatedSubtreeRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.UserAssociatedSubtree,
                    AssociatedRelKey = String.Format("[{0}]", "OrganizationalUnit#.Owner"),
                    AssociatedFieldName = "RecId",
                    ParentRelKey = "[link:ParentLink]",
                    RowFieldRef = "BRADALIN_OrgUnit_RecID",
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                DefinitionR1.ExpressionRowCondition nilOrgUnit = new DefinitionR1.ExpressionRowCondition()
                {
                    Kind = DefinitionR1.RowConditionKind.Expression,
                    ExpressionString = string.Format("$({0}_RecID == null)", "BRADALIN_OrgUnit"),
                    Permission = DefinitionR1.RowConditionPermission.Allow
                };

                disabledInheritedDomainChildrenOrCondition.Conditions.Add(userInOrgUnitCondition);
                disabledInheritedDomainChildrenOrCondition.Conditions.Add(nilOrgUnit);

                disableInheritRightFromParentChildenDomainsCondition.Conditions.Add(usersListOrCondition);
                disableInheritRightFromParentChildenDomainsCondition.Conditions.Add(disabledInheritedDomainChildrenOrCondition);

                // With no table condition the fixed filter is returned as is, so ApplyMspSecurity
                // alone still yields a non-null condition.
                if (result == null)
                {
                    result = disableInheritRightFromParentChildenDomainsCondition;
                }
                else
                {
                    // The table condition is kept but narrowed: both the fixed filter and the
                    // table condition must pass.
                    DefinitionR1.GroupRowCondition extendedResult = new DefinitionR1.GroupRowCondition()
                    {
                        Kind = DefinitionR1.RowConditionKind.Group,
                        Operator = DefinitionR1.RowConditionOperator.Conjunction
                    };

                    extendedResult.Conditions.Add(disableInheritRightFromParentChildenDomainsCondition);
                    extendedResult.Conditions.Add(result);
                    result = extendedResult;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the DownloadRights flag; without a definition, export is denied.
        /// </summary>
        public bool CanExportSearches()
        {
            if (_accessPolicyDefinition == null)
            {
                return false;
            }

            return _accessPolicyDefinition.DownloadRights;
        }

        /// <summary>
        /// Reads the EmailSearchRights flag; without a definition, emailing is denied.
        /// </summary>
        public bool CanEmailSearches()
        {
            if (_accessPolicyDefinition == null)
            {
                return false;
            }

            return _accessPolicyDefinition.EmailSearchRights;
        }

        /// <summary>
        /// Looks in the Publish.QuickAction entry for an "all" item first, then for an item named
        /// after the role, and requires every Execute bit on the one found.
        /// </summary>
        public bool CanPublishActionsTo(string role)
        {
            if (_accessPolicyDefinition != null && _accessPolicyDefinition.PublishRights != null)
            {
                DefinitionR1.ModuleRightsMetaData quickActionRights;
                if (_accessPolicyDefinition.PublishRights.TryGetValue("Publish.QuickAction", out quickActionRights))
                {
                    SecurityRight quickActionToAllRights;
                    // Because of the short-circuit, when an "all" item exists its value decides
                    // alone and the role's own item is never read.
                    if (quickActionRights.ItemRights.TryGetValue("all", out quickActionToAllRights) ||
                        quickActionRights.ItemRights.TryGetValue(role, out quickActionToAllRights))
                    {
                        return (quickActionToAllRights & SecurityRight.Execute) == SecurityRight.Execute;
                    }
                }
            }

            return false;
        }
    }
    #endregion
}
