namespace SaaS.WebUI.Services
{
    using System;

    /// <summary>
    /// The generic update calculated rule response.
    /// </summary>
    public class UpdateCalculatedRuleResponse
    {
        /// <summary>
        /// A value indicating whether the update is OK.
        /// </summary>
        public bool ok;

        /// <summary>
        /// The calculated rule item value.
        /// </summary>
        public object rule;

        /// <summary>
        /// The name of the updated record.
        /// </summary>
        public string name;

        /// <summary>
        /// The calculated rule table last modified value.
        /// </summary>
        public DateTime tablelastmodifieddate;
    }
}
