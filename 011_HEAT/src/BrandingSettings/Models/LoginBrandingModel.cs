using System;

namespace HEAT.BrandingSettings.Models
{
    [Serializable]
    public class LoginBrandingModel
    {
        public string title { get; set; }

        public string copyright { get; set; }

        public string loginTemplate { get; set; }
    }
}
