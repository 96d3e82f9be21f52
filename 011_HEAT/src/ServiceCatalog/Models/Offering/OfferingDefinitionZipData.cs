/*
 * Serializable snapshot of one request offering: template data, then parameter, category and
 * fulfillment plan rows, each row a map from field name to string value, plus an optional workflow
 * definition. The constructor fills every member except the workflow with an empty object, so the
 * loading, copying and XML code can enumerate them directly.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Offering
{
    [Serializable]
    public class OfferingDefinitionZipData
    {
        public OfferingDefinitionZipData()
        {
            TemplateData = new OfferingTemplateData();
            Parameters = new List<Dictionary<string, string>>();
            Categories = new List<Dictionary<string, string>>();
            FulfillmentPlans = new List<Dictionary<string, string>>();
        }

        public OfferingTemplateData TemplateData { get; set; }

        public List<Dictionary<string, string>> Parameters { get; set; }

        public List<Dictionary<string, string>> Categories { get; set; }

        public List<Dictionary<string, string>> FulfillmentPlans { get; set; }

        public string WorkflowDefinition { get; set; }
    }
}
