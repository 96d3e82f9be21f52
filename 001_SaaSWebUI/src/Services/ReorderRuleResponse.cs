namespace SaaS.WebUI.Services
{
    using System;

    /// <summary>
    /// The reorder rule response.
    /// </summary>
    public class ReorderRuleResponse
    {
        /// <summary>
        /// The new position of the moved record.
        /// </summary>
        public int newPosition;

        /// <summary>
        /// The calculated rule table last modified value.
        /// </summary>
        public DateTime lastModified;
    }
}
