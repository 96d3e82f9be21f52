/*
 * Converts business objects and grid JSON into untyped OData entity objects shaped by an EDM
 * entity type. Every path walks the type's declared properties, finds a source value by property
 * name, and hands the name, value and the property type's definition text to
 * MapPropertyToEdmEntityObject, which converts the value by Edm type name. Dependent objects
 * become navigation properties holding nested entities, or a single declared property holding
 * serialized JSON. The methods keep no state, so calls can come in any order.
 */
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;
using ServiceManager.AppServer.Contract;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Odata.Infrastructure
{
    public class EdmObjectMapper : IEdmObjectMapper
    {
        /// <summary>
        /// Suffix appended to a dependent object's name to find the declared property that stores
        /// it as JSON text. For example, ObjectName "Orders" is looked up as "Orders*".
        /// </summary>
        private const string delimitier = "*"; 

        /// <summary>
        /// A null type gives null. A null boInstance gives an entity object with no properties set.
        /// </summary>
        public IEdmEntityObject MapBusinessObjectToEdmEntityObject(IEdmEntityType type, WebServiceBusinessObject boInstance)
        {
            if (type != null)
            {
                EdmEntityObject edmEntityObject = new EdmEntityObject(type);

                return MapDLDataTypeToODataDataType(edmEntityObject, type, boInstance);
            }

            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, when type is null or gridItems is null or empty. Only
        /// the first business object of each inner list is mapped, and empty inner lists are
        /// skipped.
        /// </summary>
        public IList<IEdmEntityObject> MapBusinessObjectsListToEdmEntityObjectList(IEdmEntityType type, List<List<WebServiceBusinessObject>> gridItems)
        {
            if (type != null && gridItems != null && gridItems.Any())
            {
                List<IEdmEntityObject> edmEntityObjectList = new List<IEdmEntityObject>();

                foreach (List<WebServiceBusinessObject> item in gridItems)
                {
                    WebServiceBusinessObject boInstance = item.FirstOrDefault();

                    if (boInstance != null)
                    {
                        EdmEntityObject edmEntityObject = new EdmEntityObject(type);
                        edmEntityObject = MapDLDataTypeToODataDataType(edmEntityObject, type, boInstance);

                        if (edmEntityObject != null)
                        {
                            edmEntityObjectList.Add(edmEntityObject);
                        }
                    }
                }

                return edmEntityObjectList;
            }

            return null;
        }

        /// <summary>
        /// Unlike the grid variant, this method always returns a list. The list is empty when
        /// boInstance or type is null.
        /// </summary>
        public IList<IEdmEntityObject> MapBusinessObjectToEdmEntityObjectList(IEdmEntityType type, WebServiceBusinessObject boInstance)
        {
            List<IEdmEntityObject> edmEntityObjectList = new List<IEdmEntityObject>();

            if (boInstance != null && type != null)
            {
                EdmEntityObject edmEntityObject = new EdmEntityObject(type);
                edmEntityObject = MapDLDataTypeToODataDataType(edmEntityObject, type, boInstance);

                if (edmEntityObject != null)
                {
                    edmEntityObjectList.Add(edmEntityObject);
                }
            }

            return edmEntityObjectList;
        }

        /// <summary>
        /// Field names must match property names exactly, including case. Declared properties with
        /// no matching field stay unset on the entity object. The object passed in is filled in
        /// place and also returned.
        /// </summary>
        internal static EdmEntityObject MapDLDataTypeToODataDataType(EdmEntityObject edmEntityObject, IEdmEntityType type, WebServiceBusinessObject boInstance)
        {
            if ((type != null) && (boInstance != null))
            {
                foreach (IEdmProperty prop in type.DeclaredProperties)
                {
                    string edmTypeKind = string.Empty;

                    if (prop.Type != null && prop.Type.Definition != null)
                    {
                        // This text selects the conversion branch in MapPropertyToEdmEntityObject.
                        // Any text that matches none of the listed Edm names takes the default
                        // branch, and an empty string does the same.
                        edmTypeKind = prop.Type.Definition.ToString();
                    }

                    WebServiceFieldValue webServiceFieldValue = boInstance.FieldValues.Where(s => s.Name.Equals(prop.Name)).FirstOrDefault();

                    if (webServiceFieldValue != null && !string.IsNullOrEmpty(webServiceFieldValue.Name))
                    {
                        MapPropertyToEdmEntityObject(webServiceFieldValue.Name, webServiceFieldValue.Value, edmTypeKind, edmEntityObject);
                    }
                }
            }

            return edmEntityObject;
        }

        /// <summary>
        /// Returns null when type is null or the JSON text is blank. Otherwise it returns one
        /// entity object per row, even when no column matched any property.
        /// </summary>
        public IList<IEdmEntityObject> MapGridDataToEdmEntityObject(IEdmEntityType type, string gridDataJsonString)
        {

            List<IEdmEntityObject> edmEntityObjectList = new List<IEdmEntityObject>();
            List<Dictionary<string, object>> gridItemsDictionaryList = new List<Dictionary<string, object>>();
           
            if (type != null && !string.IsNullOrWhiteSpace(gridDataJsonString))
            {
                Dictionary<string, object> gridDictionaryData = JsonReadWrite.JsonSerializer.Instance.Deserialize<Dictionary<string, object>>(gridDataJsonString);
                // The payload must hold a "rows" key. The column headers come from the "fields"
                // entry of whichever key the dictionary enumerates first.
                dynamic gridItems = gridDictionaryData["rows"];

                dynamic gridHeaderColls = ((dynamic)gridDictionaryData.FirstOrDefault().Value)["fields"];

                foreach (dynamic item in gridItems)
                {
                    Dictionary<string, object> gridItemDictionaryData = new Dictionary<string, object>();
                    int i = 0;
                    // Cell values are paired with header names by position. For example, fields
                    // [{name:"Id"},{name:"Title"}] and a row with values 5 and "A" give {Id: 5,
                    // Title: "A"}. A row longer than the header list overruns the index, and
                    // duplicate header names make Add throw.
                    foreach (dynamic value in item)
                    {
                        string key = (string)gridHeaderColls[i]["name"];
                        dynamic Val = value.Value;
                        gridItemDictionaryData.Add(key, Val);
                        i++;
                    }

                    gridItemsDictionaryList.Add(gridItemDictionaryData);
                }

                foreach (var item in gridItemsDictionaryList)
                {

                    EdmEntityObject edmEntityObject = new EdmEntityObject(type);
                    
                    if (type != null && item != null)
                    {
                        foreach (IEdmProperty prop in type.DeclaredProperties)
                        {
                            string edmTypeKind = string.Empty;

                            if (prop.Type != null && prop.Type.Definition != null)
                            {
                                edmTypeKind = prop.Type.Definition.ToString();
                            }

                            // Unlike the business-object path, names here are matched
                            // case-insensitively. With no match, FirstOrDefault returns a default
                            // pair whose Key is null, which the check below skips.
                            var webServiceFieldValue = item.Where(s => s.Key.ToLower().Equals(prop.Name.ToLower())).FirstOrDefault();

                            if (!string.IsNullOrWhiteSpace(webServiceFieldValue.Key))
                            {
                                MapPropertyToEdmEntityObject(webServiceFieldValue.Key, webServiceFieldValue.Value, edmTypeKind, edmEntityObject);
                            }
                        }
                    }

                    edmEntityObjectList.Add(edmEntityObject);
                }

                return edmEntityObjectList;
            }

            return null;
        }

        /// <summary>
        /// The Edm type name picks how the raw value is converted before it is set.
        /// TrySetPropertyValue's result is ignored, so a name that is not a property of the entity
        /// type is silently not set.
        /// </summary>
        internal static void MapPropertyToEdmEntityObject(string name, object value, string type, EdmEntityObject edmEntityObject)
        {
            switch (type)
            {
                case "Edm.String":
                    edmEntityObject.TrySetPropertyValue(name, value == null ? null : value.ToString());
                    break;
                case "Edm.Int64":
                    // For both integer kinds, a null value becomes 0 rather than a null property.
                    // Other values go through Convert, which throws on text that is not a number
                    // or a number out of range.
                    edmEntityObject.TrySetPropertyValue(name, value == null ? 0L : Convert.ToInt64(value));
                    break;
                case "Edm.Byte":
                    // Convert.ToByte turns null into 0. Values outside 0 to 255 throw an
                    // OverflowException.
                    edmEntityObject.TrySetPropertyValue(name, Convert.ToByte(value));
                    break;
                case "Edm.Int32":
                    edmEntityObject.TrySetPropertyValue(name, value == null ? 0 : Convert.ToInt32(value));
                    break;
                case "Edm.Boolean":
                    // A null value becomes false. Otherwise the value's text must read "True" or
                    // "False" in any case, or Convert.ToBoolean throws a FormatException.
                    edmEntityObject.TrySetPropertyValue(name, (value != null) && Convert.ToBoolean(value.ToString()));
                    break;
                case "Edm.DateTimeOffset":
                    if (value != null)
                    {
                        // The value must already be a boxed DateTime or the cast throws. It is
                        // stored as a DateTime, not converted to a DateTimeOffset.
                        edmEntityObject.TrySetPropertyValue(name, (DateTime)value);
                    }
                    else
                    {
                        edmEntityObject.TrySetPropertyValue(name, null);
                    }
                    break;
                case "Edm.TimeOfDay":
                    if (value != null)
                    {
                        // Only the time part is kept as a TimeSpan. For example, a DateTime at
                        // 14:30 stores 14:30:00.
                        edmEntityObject.TrySetPropertyValue(name, ((DateTime)value).TimeOfDay);
                    }
                    else
                    {
                        edmEntityObject.TrySetPropertyValue(name, null);
                    }
                    break;
                case "Edm.Binary":
                    // An empty string is treated like null. Non-empty text must be valid Base64 or
                    // Convert.FromBase64String throws.
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        edmEntityObject.TrySetPropertyValue(name, Convert.FromBase64String(value.ToString()));
                    }
                    else
                    {
                        edmEntityObject.TrySetPropertyValue(name, null);
                    }
                    break;
                case "Edm.Date":
                    if (value != null)
                    {
                        // The value's text is parsed with the invariant culture, so
                        // culture-specific date formats fail to parse or read differently.
                        value = DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                        edmEntityObject.TrySetPropertyValue(name, (DateTime)value);
                    }
                    else
                    {
                        edmEntityObject.TrySetPropertyValue(name, null);
                    }
                    break;
                default:
                    // Unlisted kinds, including null type text from a missing property, pass the
                    // value through unchanged.
                    edmEntityObject.TrySetPropertyValue(name, value);
                    break;
            }
        }

        public IEdmEntityObject MapBusinessObjectToEdmEntityObject(IEdmEntityType type, WebServiceBusinessObject boInstance, List<GetDependentObjectsModel> dependentObjects)
        {
            if (type == null)
            {
                return null;
            }

            // With no dependents, the result is the same as the two-argument overload.
            if (dependentObjects == null || dependentObjects.Count == 0)
            {
                return MapDLDataTypeToODataDataType(new EdmEntityObject(type), type, boInstance);
            }

            // the expanded records are the value of the model's navigation property (named by the relationship), so $select keeps the model's type
            var entityObject = MapDLDataTypeToODataDataType(new EdmEntityObject(type), type, boInstance);
            foreach (var dependent in dependentObjects)
            {
                // Dependents whose ObjectName matches no navigation property name exactly are
                // ignored.
                var navigation = type.NavigationProperties().FirstOrDefault(n => n.Name == dependent.ObjectName);
                if (navigation == null)
                    continue;
                var targetType = navigation.ToEntityType();
                // The list mapper returns null for empty dependent lists. It is replaced with an
                // empty list so that a collection navigation still receives an empty collection.
                var records = MapBusinessObjectsListToEdmEntityObjectList(targetType, dependent.objects) ?? new List<IEdmEntityObject>();
                // A collection navigation gets every mapped record, typed as a collection of
                // nullable target entities. A single-valued navigation gets only the first record,
                // or null when there are none.
                entityObject.TrySetPropertyValue(navigation.Name, navigation.Type.IsCollection()
                    ? new EdmEntityObjectCollection(new EdmCollectionTypeReference(new EdmCollectionType(new EdmEntityTypeReference(targetType, true))), records)
                    : records.FirstOrDefault());
            }

            return entityObject;

        }

        /// <summary>
        /// Maps scalar fields like MapDLDataTypeToODataDataType does. Each dependent is then stored
        /// as JSON text on its "*"-suffixed declared property instead of as a navigation property.
        /// </summary>
        internal EdmEntityObject MapDLDataTypeToODataDataTypeList(EdmEntityObject edmEntityObject, IEdmEntityType type, WebServiceBusinessObject boInstance, List<GetDependentObjectsModel> dependentObjects)
        {
            if ((type != null) && (boInstance != null))
            {
                var properties = type.DeclaredProperties;
                foreach (IEdmProperty prop in type.DeclaredProperties)
                {
                    string edmTypeKind = string.Empty;

                    if (prop.Type != null && prop.Type.Definition != null)
                    {
                        edmTypeKind = prop.Type.Definition.ToString();
                    }

                    WebServiceFieldValue webServiceFieldValue = boInstance.FieldValues.Where(s => s.Name.Equals(prop.Name)).FirstOrDefault();

                    if (webServiceFieldValue != null && !string.IsNullOrEmpty(webServiceFieldValue.Name))
                    {
                        MapPropertyToEdmEntityObject(webServiceFieldValue.Name, webServiceFieldValue.Value, edmTypeKind, edmEntityObject);
                    }
                }

                foreach (var item in dependentObjects)
                {
                    var dependentProp = properties.Where(a => a.Name.Equals($"{item.ObjectName}{delimitier}"))?.FirstOrDefault();
                    List<Dictionary<string,object>> listOfDict = new List<Dictionary<string,object>>();
                    item.objects?.ForEach(i =>
                    {
                        // Each record's inner list is flattened into one name-to-value dictionary.
                        // A field name that repeats across that list makes ToDictionary throw.
                        listOfDict.Add(i.SelectMany(a => a.FieldValues).ToDictionary(m => m.Name, m => (object)m.Value));
                    });
                    // The JSON array of records is passed as the value. For an Edm.String
                    // property, it is stored as that text, for example [{"Id":"5"}].
                    MapPropertyToEdmEntityObject(dependentProp?.Name, Newtonsoft.Json.JsonConvert.SerializeObject(listOfDict), dependentProp?.Type?.Definition.ToString(), edmEntityObject);
                }
            }

            return edmEntityObject;
        }
    }

}
