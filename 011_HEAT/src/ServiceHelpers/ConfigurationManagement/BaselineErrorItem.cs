using System;

namespace HEAT.ServiceHelpers.ConfigurationManagement
{
    // A baseline that could not be taken for a configuration item.
    [Serializable]
    public class BaselineErrorItem
    {
        public string BaselineID { get; set; }

        public string ObjectId { get; set; }

        public string ErrorMessage { get; set; }

        public DateTime CreatedDateTime { get; set; }
    }
}
