/*
 * Serializable record of one access entry tied to a service request template link, with view,
 * subscribe, copy, edit, delete and publish flags plus related objects.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Access
{
    [Serializable]
    public class AccessItem
    {
        public string Id { get; set; }

        public string ServiceReqTemplateLink { get; set; }

        public bool CanView { get; set; }

        public bool CanSubscribe { get; set; }

        public bool CanCopy { get; set; }

        public bool CanEdit { get; set; }

        public bool CanDelete { get; set; }

        public bool CanPublish { get; set; }

        /// <summary>
        /// Both related-object collections start empty, so readers need no null check unless a
        /// caller assigns null.
        /// </summary>
        public Dictionary<string, object> RelatedObjects { get; set; } = new Dictionary<string, object>();

        public List<object> RelatedObjectsList { get; set; } = new List<object>();
    }
}
