namespace SaaS.WebUI.ServiceAPI
{
    using System.Data.Services.Providers;

    /// <summary>
    /// Used by SD's OData Provider to csutomize OData service types and configurations
    /// </summary>
    internal static class ResourceTypeExtensions
    {
        /// <summary>
        /// Gets the annotation.
        /// </summary>
        /// <param name="resourceType">The resource type.</param>
        /// <returns>ResourceTypeAnnotation.</returns>
        internal static ResourceTypeAnnotation GetAnnotation(this ResourceType resourceType)
        {
            return resourceType.CustomState as ResourceTypeAnnotation;
        }
    }

    /// <summary>
    /// Used by SD's OData Provider to csutomize OData service types and configurations
    /// </summary>
    internal class ResourceTypeAnnotation
    {
        /// <summary>
        /// Gets or sets the resource set.
        /// </summary>
        /// <value>The resource set.</value>
        public ResourceSet ResourceSet { get; set; }
    }
}
