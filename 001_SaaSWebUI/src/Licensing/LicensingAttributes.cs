using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Licensing
{
    /// <summary>
    /// Feature Name attribute for LicensedFeaturesEnum
    /// </summary>
    public class FeatureNameAttribute : Attribute
    {
        /// <summary>
        /// Extracts Feature Name
        /// </summary>
        public string FeatureName { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public FeatureNameAttribute(string value)
        {
            FeatureName = value;
        }
    }
    /// <summary>
    /// License Key attribute for LicensedFeaturesEnum
    /// </summary>
    public class LicenseKeyAttribute : Attribute
    {
        /// <summary>
        /// Extracts Feature Key
        /// </summary>
        public string LicenseKey { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseKeyAttribute(string value)
        {
            LicenseKey = value;
        }
    }
    /// <summary>
    /// License controlled objects attribute
    /// Extracts which object needs to be under license model
    /// </summary>
    public class ControlledObjectsAttribute : Attribute
    {
        /// <summary>
        /// Extracts list of licensed objecst
        /// </summary>
        public string[] ControlledObjects { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ControlledObjectsAttribute(string[] objects)
        {
            ControlledObjects = objects;
        }
    }

    public class ControlledLayoutsAttribute : Attribute
    {
        public string[] ControlledLayouts { get; private set; }

        public ControlledLayoutsAttribute(string[] objects)
        {
            ControlledLayouts = objects;
        }
    }

    /// <summary>
    /// This is table of license keys transmitted to the host application's client
    /// </summary>
    [Serializable]
    public class LicenseClientSet : Dictionary<string, bool>
    {
    }

    /// <summary>
    /// This is a license status return type
    /// </summary>
    [Serializable]
    public class LicenseFeatureStatus
    {
     /// <summary>
     /// Feature name
     /// </summary>
        public string Name;
        /// <summary>
        /// Message
        /// </summary>
        public string Message;
       /// <summary>
       /// Feature licensed?
       /// </summary>
        public bool Licensed;

    }

    [Serializable]
    public class LicensingStatus
    {
        public bool Status;
        public string Message;
        public string ServerUrl;
        public List<LicenseFeatureStatus> Features;
    }

   
}
