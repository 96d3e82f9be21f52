namespace SaaS.WebUI.ServiceAPI
{
    using System.Data.Services.Providers;

    /// <summary>
    /// Used by SD's OData Provider to csutomize OData service types and configurations
    /// </summary>
    internal static class ResourcePropertyExtensions
    {
        /// <summary>
        /// Gets the annotation.
        /// </summary>
        /// <param name="resourceProperty">The resource property.</param>
        /// <returns>ResourcePropertyAnnotation.</returns>
        internal static ResourcePropertyAnnotation GetAnnotation(this ResourceProperty resourceProperty)
        {
            return resourceProperty.CustomState as ResourcePropertyAnnotation;
        }
    }

    /// <summary>
    /// Used by SD's OData Provider to csutomize OData service types and configurations
    /// </summary>
    internal class ResourcePropertyAnnotation
    {
        /// <summary>
        /// Gets or sets the resource association set.
        /// </summary>
        /// <value>The resource association set.</value>
        public ResourceAssociationSet ResourceAssociationSet { get; set; }
    }
}
