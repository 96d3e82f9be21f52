namespace SaaS.WebUI.ServiceAPI
{
    using System.Collections.Generic;
    using System.Data.Services.Providers;

    using DataLayer;
    using DataLayer.QuerySupport;

    /// <summary>
    /// Describes the associated view data service item.
    /// </summary>
    public class ObjectDSPResource<TObjectType> : ObjectResource<TObjectType>, IObjectDSPResource
    {
        /// <summary>
        /// The resource type.
        /// </summary>
        private readonly ResourceType resourceType;

        /// <summary>
        ///  Initializes a new instance of the ObjectDSPResource class.
        /// </summary>
        /// <param name="resourceType"> Resource type to be implemented. </param>
        public ObjectDSPResource(ResourceType resourceType)
        {
            this.resourceType = resourceType;
        }

        /// <summary>
        /// Initializes a new instance of the ObjectDSPResource class.
        /// </summary>
        /// <param name="resourceType">
        /// Resource type to be implemented.
        /// </param>
        /// <param name="dictionary">
        /// Dictionary to be use by the interface.
        /// </param>
        public ObjectDSPResource(ResourceType resourceType, IDictionary<string, object> dictionary)
            : base(dictionary)
        {
            this.resourceType = resourceType;
        }

        /// <summary>
        ///  Initializes a new instance of the ObjectDSPResource class.
        /// </summary>
        /// <param name="resourceType">
        /// Resource type to be implemented.
        /// </param>
        /// <param name="record">
        /// Record used to create the dictionary.
        /// </param>
        /// <param name="dictionaryFactory">
        /// Dictionary factory.
        /// </param>
        /// <remarks>
        /// <paramref name="dictionaryFactory"/> may be <c>null</c> to create the default dictionary.
        /// </remarks>
        public ObjectDSPResource(ResourceType resourceType, Record record, System.Func<Record, IDictionary<string, object>> dictionaryFactory)
            : base(record, dictionaryFactory)
        {
            this.resourceType = resourceType;
        }

        /// <summary>
        /// Get the resource type.
        /// </summary>
        public ResourceType ResourceType
        {
            get { return this.resourceType; }
        }

        /// <summary>
        /// Get a property value.
        /// </summary>
        /// <param name="propertyName">
        /// Name of property to be returned.
        /// </param>
        /// <returns> The value of the property found or null. </returns>
        public object GetValue(string propertyName)
        {
            object retVal;
            if (this.TryGetValue(propertyName, out retVal)) 
            {
                return retVal;
            }

            return null;
        }

        /// <summary>
        /// Set a property value.
        /// </summary>
        /// <param name="propertyName">
        /// Name of property to be set.
        /// </param>
        /// <param name="value">
        /// Value of the property being set.
        /// </param>
        public void SetValue(string propertyName, object value)
        {
            this[propertyName] = value;
        }
    }
}
