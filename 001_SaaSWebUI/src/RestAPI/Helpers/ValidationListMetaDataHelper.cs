/*
 * Reads validation list definitions through the read-only metadata API. It returns either the
 * lists bound to the fields of one business object or all lists on non-system tables. A business
 * object name is first normalised to the table reference form by GetValidBusinessobjectName, which
 * relies on ValidateBusinessObject. Both list methods return null on bad input, missing table
 * metadata or any exception, and they log exceptions through a shared static logger.
 */
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class ValidationListMetaDataHelper : IValidationListMetaDataHelper
    {
        private static readonly LogAccess _logger = new LogAccess(); 
        
        /// <summary>
        /// Check validation for business object
        /// </summary>
        /// <param name="boname">String</param>
        /// <returns>Boolean</returns>
        public bool ValidateBusinessObject(string boname)
        {
            if (string.IsNullOrEmpty(boname))
            {
                return false;
            }

            // Only a trailing s is checked, case-insensitively; "Incidents" gives true and
            // "Incident" false.
            return boname.ToLower().EndsWith("s");
        }

        /// <summary>
        /// Get validation list for business object using metadata api
        /// </summary>
        /// <param name="boname">String</param>
        /// <param name="sessionContext">SessionContext</param>
        /// <returns>List<ValidationListModel></returns>
        public List<ValidationListModel> GetValidationList(string boname, DataLayer.ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(boname) || sessionContext == null)
            {
                return null;
            }

            try
            {
                // The name is normalised before the metadata lookup, so "Incidents" is looked up
                // as "Incident#".
                boname = this.GetValidBusinessobjectName(boname);

                var tableMetadata = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(boname, sessionContext);

                if (tableMetadata == null)
                {
                    return null;
                }

                var notCompleteValidatorList = new List<ValidationListModel>();

                foreach (var validatedField in tableMetadata.ValidatedFields)
                {
                    // Each validated field names its list through ValidatorRef, and the list
                    // definition is fetched once per field.
                    var validationListMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validatedField.Value.ValidatorRef, sessionContext);

                    // Lists are de-duplicated by RecId, so when several fields share one list only
                    // the first field's refs are kept.
                    if (notCompleteValidatorList.Where(s => s.RecId == validationListMetaData.RecId).ToList().Count == 0)
                    {
                        notCompleteValidatorList.Add(new ValidationListModel
                        {
                            Name = validationListMetaData.Name ?? string.Empty,
                            ValidatedFieldRef = validatedField.Key ?? string.Empty,
                            ValidatedIdFieldRef = validatedField.Value.ValidatedIdFieldRef ?? string.Empty,
                            DisplayName = validationListMetaData.DisplayName,
                            RecId = validationListMetaData.RecId ?? string.Empty,
                            DisplayFieldRef = validationListMetaData.DisplayValue.FieldRef,
                            ValueFieldRef = validationListMetaData.StoreValue.FieldRef,
                            SortFieldRef = validationListMetaData.SortField.FieldRef,
                            TableRef = validationListMetaData.TableRef,
                        });
                    }
                }

                return notCompleteValidatorList;
            }
            catch (Exception ex)
            {
                // Any failure discards the entries already gathered and returns null.
                _logger.LogError("APP-ODA-05401", SubSystemID.ODA, new LoggingContext(sessionContext.ApplicationID()), ex, $"Unable to fetch validationList for businessobject {boname}");
                return null;
            }
        }

        /// <summary>
        /// Get All validation List using metadata api
        /// </summary>
        /// <param name="sessionContext">SessionContext</param>
        /// <returns>List<ValidationBriefList></returns>
        public List<ValidationBriefList> GetAllValidationList(DataLayer.ISessionContext sessionContext)
        {
            if (sessionContext == null)
            {
                // default here is null for this list type.
                return default;
            }

            try
            {
                MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief tableMetadataBrief = null;

                // Table briefs are keyed case-insensitively by TableRef; duplicate keys would make
                // ToDictionary throw, which the catch turns into null.
                var tables = DataLayer.Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(sessionContext).ToDictionary(t => t.TableRef, t => t, StringComparer.OrdinalIgnoreCase);

                // tableMetadataBrief is set by TryGetValue in Where and read in Select; LINQ
                // passes each element through Where then Select before the next, so the display
                // name comes from that same list's table. Lists on unknown or System tables are
                // dropped, and the result is ordered by Name.
                return DataLayer.Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(sessionContext)
                    .Where(v => tables.TryGetValue(v.TableRef, out tableMetadataBrief) && !tableMetadataBrief.System).Select(v => new ValidationBriefList
                    {
                        Name = v.Name ?? string.Empty,
                        DisplayName = v.DisplayName,
                        RecId = v.RecId ?? string.Empty,
                        DisplayFieldRef = v.DisplayValue.FieldRef,
                        ValueFieldRef = v.StoreValue.FieldRef,
                        SortFieldRef = v.SortField.FieldRef,
                        ObjectDisplayName = tableMetadataBrief.DisplayName,
                        TableRef = v.TableRef
                    }).OrderBy(v => v.Name).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError("APP-ODA-05401", SubSystemID.ODA, new LoggingContext(sessionContext.ApplicationID()), ex, "Unable to fetch validationLists");
                return null;
            }
        }

        /// <summary>
        /// Get valid business object
        /// </summary>
        /// <param name="boName">string</param>
        /// <returns>string</returns>
        public string GetValidBusinessobjectName(string boName)
        {
            // A trailing s is removed, then every "__" becomes "#", or "#" is appended if there is
            // none: "Change__Tasks" becomes "Change#Task", and "Incidents" becomes "Incident#".
            var name = this.ValidateBusinessObject(boName) ? boName.Remove(boName.Length - 1) : boName;
            return name.Contains("__") ? name.Replace("__", "#") : name + "#";
        }
    }
}
