using System;

namespace SaaS.WebUI.Licensing
{
    /// <summary>
    /// This exception is thrown when required feature not licensed
    /// </summary>
    public class FeatureNotLicensedException : Exception
    {
        private readonly string _message;

 
        /// <summary>
        /// collective exception message
        /// </summary>
        public override string Message
        {
            get { return _message; }
        }



        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="feature">Feature that turned out not licensed</param>
        public FeatureNotLicensedException(LicensedFeaturesEnum feature)
        {
            _message = String.Format("Feature {0} is not licensed", License.GetFeatureName(feature));
        }
    }
}
