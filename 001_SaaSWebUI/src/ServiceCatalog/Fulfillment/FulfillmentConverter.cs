/*
 * Lets JavaScriptSerializer turn FulfillmentDefinition objects into dictionaries and back.
 * Serialize hands the object's own dictionary form back to the serializer. Deserialize reads
 * "FulfillmentPlanType" to have Factory.New build the right kind of definition, then fills it from
 * the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.Script.Serialization;

using HEAT.ServiceCatalog.Models.Fulfillment;

namespace SaaS.WebUI.ServiceCatalog.Fulfillment
{
    public class FulfillmentConverter : JavaScriptConverter
    {

        #region JavaScriptConverter Members

        /// <summary>
        /// FulfillmentDefinition is the only type listed, so a serializer with this converter
        /// registered calls it only for that type.
        /// </summary>
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new ReadOnlyCollection<Type>(new List<Type>(
                    new Type[] 
					{ 
						typeof(FulfillmentDefinition)
                    }
                    ));
            }
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            IDictionary<string, object> retVal = null;
            
            if (obj != null)
            {
                // A null obj yields a null dictionary rather than an exception. The object must
                // also be a BusinessObjectRecord, or the cast throws.
                retVal = (Dictionary<string, object>)((DataLayer.Mapping.BusinessObjectRecord)((FulfillmentDefinition)obj)).SerializeToDictionary();
            }
            return retVal;
        }

        public override object Deserialize(IDictionary<string, object> dict, Type type, JavaScriptSerializer serializer)
        {
            if (dict == null)
                throw new ArgumentNullException("dict");
            else if (type != typeof(FulfillmentDefinition))
                return null;

            object ft;
            
            // TryGetValue leaves ft null when the key is missing, so a dictionary without a plan
            // type deserializes to null.
            dict.TryGetValue("FulfillmentPlanType", out ft);
            
            if (ft == null)
                return null;

            // The plan type text decides which object Factory.New builds. dict is then cast to
            // Dictionary, which throws InvalidCastException if the serializer passed some other
            // IDictionary implementation.
            FulfillmentDefinition retVal =
                Factory.New(ft.ToString());

            ((DataLayer.Mapping.BusinessObjectRecord)retVal).DeserializeFromDictionary((Dictionary<string, object>)dict);
            return retVal;
        }
        #endregion

    }
}
