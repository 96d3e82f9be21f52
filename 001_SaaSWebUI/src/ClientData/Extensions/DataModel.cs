/*
 * Merges a second DataModel into an existing one in place, so child data can be added to a form's
 * model.
 */
#nullable enable

using DataLayer;

namespace SaaS.WebUI.ClientData.Extensions
{
    public static class DataModel
    {
        /// <summary>
        /// Keys already present in model are never overwritten: missing objects and relationships
        /// are added whole, and for shared keys only missing inner entries are copied. For example,
        /// if both models hold object A with value x, the first model's x is kept.
        /// </summary>
        public static void Combine(this DataLayer.DataModel model, DataLayer.DataModel secondModel)
        {
            foreach (var kvp1 in secondModel.Objects)
            {
                if (!model.Objects.ContainsKey(kvp1.Key))
                {
                    model.Objects.Add(kvp1.Key, kvp1.Value);
                }
                else
                { 
                    var dataObject = model.Objects[kvp1.Key];
                    var dataObject2 = secondModel.Objects[kvp1.Key];
                    foreach (var o in dataObject2.PureValues)
                    {
                        if (dataObject.PureValues.ContainsKey(o.Key) == false)
                        {
                            dataObject.PureValues.Add(o.Key, o.Value);
                        }
                    }

                    foreach (var o in dataObject2.Values)
                    {
                        if (dataObject.Values.ContainsKey(o.Key) == false)
                        {
                            dataObject.Values.Add(o.Key, o.Value);
                        }
                    }
                }
            }

            // Relationships follow the same rule, merging the inner dictionaries of keys both
            // models share.
            foreach (var kvp1 in secondModel.ObjectRelationships)
            {
                if (!model.ObjectRelationships.ContainsKey(kvp1.Key))
                {
                    model.ObjectRelationships.Add(kvp1.Key, kvp1.Value);
                }
                else
                { 
                    var dataObject = model.ObjectRelationships[kvp1.Key];
                    foreach (var o in secondModel.ObjectRelationships[kvp1.Key])
                    {
                        if (dataObject.ContainsKey(o.Key) == false)
                        {
                            dataObject.Add(o.Key, o.Value);
                        }
                    }
                }
            }            
                
        }
    }
}
