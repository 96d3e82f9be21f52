/*
 * Converts mobile BusinessObject payloads to and from the DataLayer's DataModel and DataObject
 * forms. CreateDataModelFromBusinessObject flattens a root object and its related objects into one
 * model keyed by record id, and records links in both directions. CreateDataObject builds each
 * entry, using table metadata looked up through the session context. CreateBusinessObject goes the
 * other way, and GetValueDictionary turns a field list into a name-to-value map.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using static DataLayer.Meta;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Mobile.Model.Models;
using SaaS.Shared;

namespace SaaS.WebUI.ServiceAPI.Mobile
{
    internal static class BusinessObjectUtils
    {
        public static DataModel CreateDataModelFromBusinessObject(this BusinessObject businessObject, ISessionContext sessionContext)
        {
            var dataModel = new DataModel();
            // The root is stored first, so a related object with the same RecId replaces it.
            dataModel.Objects[businessObject.RecId] = CreateDataObject(businessObject, sessionContext);
            if (businessObject.Relationships != null)
            {
                foreach (var relationship in businessObject.Relationships)
                {
                    // The root's link map is created only when at least one relationship exists.
                    // With no relationships, the root gets no entry in ObjectRelationships.
                    if (!dataModel.ObjectRelationships.TryGetValue(businessObject.RecId, out var relationships))
                        dataModel.ObjectRelationships[businessObject.RecId] =
                            relationships = new SerializableDictionary<string, string>();

                    if (relationship.BusinessObjects != null)
                    {
                        foreach (var relatedBusinessObject in relationship.BusinessObjects)
                        {
                            var relatedObject = CreateDataObject(relatedBusinessObject, sessionContext);

                            var relatedRecId = relatedObject.RecordId;
                            dataModel.Objects[relatedRecId] = relatedObject;

                            var relName = relationship.Name;
                            var displayRelationship = relName;
                            // The field name is the text after the last dot, so "Incident.Owner"
                            // gives "Owner". With no dot, lastDot is -1 and the whole name is
                            // used. A trailing dot leaves an empty name.
                            var lastDot = relName.LastIndexOf('.');
                            var relFieldName = "";
                            if (relName.Length > lastDot + 1)
                            {
                                relFieldName = relName.Substring(lastDot + 1);
                            }

                            if (!dataModel.ObjectRelationships.TryGetValue(relatedRecId, out var relatedRecDictionary))
                                dataModel.ObjectRelationships[relatedRecId] = relatedRecDictionary =
                                    new SerializableDictionary<string, string>();
                            // This is the reverse link, keyed by the root's table and the field
                            // name and pointing back to the root's RecId.
                            relatedRecDictionary[businessObject.TableRef + "." + relFieldName] = businessObject.RecId;

                            // This is the forward link, keyed by the full relationship name. When
                            // a relationship holds several objects, each one overwrites the last,
                            // so only the final RecId is kept.
                            relationships[displayRelationship] = relatedBusinessObject.RecId;
                        }
                    }
                }
            }
            return dataModel;
        }

        private static DataObject CreateDataObject(BusinessObject businessObject, ISessionContext sessionContext)
        {
            var dataObject = new DataObject(Meta.Readonly.Get<ITableMetaData>(businessObject.TableRef, sessionContext)) { RecordId = businessObject.RecId };
            foreach (var field in businessObject.Fields)
            {
                dataObject.Values[field.Name] = field.Value;
            }
            // RecId is written after the fields, so it overrides any field stored under the same
            // key.
            dataObject.Values["RecId"] = businessObject.RecId;
            return dataObject;
        }

        public static SerializableDictionary<string, object> GetValueDictionary(this List<Field> list, string substituteRecId)
        {
            var createdDictionary = new SerializableDictionary<string, object>();
            bool foundRecIdField = false;
            foreach (var keyValuePair in list.Select(f => new KeyValuePair<string, object>(f.Name, f.Value)))
            {
                // RecId matching ignores case. It is tracked only when a substitute is given, so a
                // field list that already has a RecId is left as it is.
                if (substituteRecId != null && keyValuePair.Key.Equals("RecId", System.StringComparison.OrdinalIgnoreCase))
                    foundRecIdField = true;

                createdDictionary.Add(keyValuePair.Key, keyValuePair.Value);
            }
            if (substituteRecId != null && !foundRecIdField)
            {
                createdDictionary.Add("RecId", substituteRecId);
            }
            return createdDictionary;
        }

        public static BusinessObject CreateBusinessObject(this DataObject dataObject)
        {
            var businessObject = new BusinessObject() { TableRef = dataObject.TableRef, RecId = dataObject.RecordId };
            var list = new List<Field>(dataObject.Values.Count);
            foreach (var value in dataObject.Values)
            {
                // RecId is left out of Fields because it travels in the BusinessObject's RecId
                // property instead.
                if (!value.Key.Equals("RecId", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    var mobileField = new Field() {Name = value.Key, Value = value.Value};
                    list.Add(mobileField);
                }
            }
            businessObject.Fields = list.ToArray();
            return businessObject;
        }
    }
}
