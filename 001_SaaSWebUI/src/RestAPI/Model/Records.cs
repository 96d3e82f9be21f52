namespace SaaS.WebUI.RestAPI.Model
{
    public class Records
    {
        public Records()
        {
        }

        public Records(string objectType, string objectName, string propertyName, string from, string translation, string area, string translationStatus)
        {
            this.objectType = objectType;
            this.objectName = objectName;
            this.propertyName = propertyName;
            this.from = from;
            this.translation = translation;
            this.area = area;
            this.translationStatus = translationStatus;
        }

        public string objectType { get; set; }
        public string objectName { get; set; }
        public string propertyName { get; set; }
        public string area { get; set; }
        public string nativeLanguage { get; set; }
        public string from { get; set; }
        public string translation { get; set; }
        public string translationStatus { get; set; }
        public string lastModifiedBy { get; set; }
        public string lastModifiedOn { get; set; }
    }
}
