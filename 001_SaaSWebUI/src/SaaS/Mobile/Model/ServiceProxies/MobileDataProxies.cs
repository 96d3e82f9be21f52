/*
 * Defines the serializable shapes that mobile clients and the service API exchange: device
 * registration and unregistration details, the inputs for filtering validation lists, the outcome
 * of saving a business object, and the data returned for a workspace. Only members marked as data
 * members go over the wire. Values derived from them, such as the save error flag, are computed
 * locally. ObjectChange records one field edit: the field's name and value at the time, the value
 * it replaced, and the edit operator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Web;
using System.Xml.Serialization;

using SaaS.Mobile.Model.Metadata;
using SaaS.Mobile.Model.Metadata.Attributes;
using SaaS.Mobile.Model.Models;
using SaaS.Mobile.Model.Notifications;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.ServiceAPI.Mobile.Parameters;
using SaaS.WebUI.ServiceAPI.Notifications;

namespace SaaS.Mobile.Model.ServiceProxies
{
    #region (ServiceAPI.Mobile.Infrastructure.DTO)

    [DataContract]
    public class MobileDeviceInformation
    {
        [DataMember]
        public string DeviceId;

        [DataMember]
        public string DeviceNotificationToken;

        [DataMember]
        public string DeviceName;

        [DataMember]
        public string Model;

        [DataMember]
        public string Manufacturer;

        [DataMember]
        public string OperatingSystem;

        [DataMember]
        public string OSVersion;

        /// <summary>
        /// Sent together with the device details so the registration can be tied to the caller's
        /// session.
        /// </summary>
        [DataMember]
        public string SessionToken;
    }

    [DataContract]
    public class MobileValidationListParameters
    {
        [DataMember]
        public List<MobileValidatedField> ValidationLists;

        [DataMember]
        public BusinessObject BusinessObject;

        /// <summary>
        /// Together with SearchFilter, this names which validation list to filter and the text to
        /// filter it by.
        /// </summary>
        [DataMember]
        public string ListToFilter;

        [DataMember]
        public string SearchFilter;
    }

    [DataContract]
    public class SaveBusinessObjectResult
    {
        [DataMember]
        public BusinessObject AffectedObject;

        [DataMember]
        public string ErrorMessage;

        /// <summary>
        /// Not serialized, because it is computed from ErrorMessage. For example, a null or empty
        /// message gives false, and any other text gives true.
        /// </summary>
        [IgnoreDataMember]
        public bool HasErrors
        {
            get
            {
                return !string.IsNullOrEmpty(this.ErrorMessage);
            }
        }
    }

    [DataContract]
    public class WorkspaceDataResult
    {
        [DataMember]
        public BusinessObjectRecordset Data;

        [DataMember]
        public MobileWorkspacesSharedMetadata ModifiedWorkspaces;

        /// <summary>
        /// Serialized next to Data and ModifiedWorkspaces, so a single result can also report that
        /// the workspace was removed.
        /// </summary>
        [DataMember]
        public bool IsRemoved;
    }


    [DataContract]
    public class MobileDeviceUnregister
    {
        [DataMember]
        public string DeviceId;

        [DataMember]
        public string SessionToken;
    }

    #endregion
}

namespace SaaS.Mobile.Model.Models
{
    /// <summary>
    /// Snapshot of one edit to a field. Name and value are copied from the Field when the change is
    /// created, so later edits to that Field do not alter this record.
    /// </summary>
    public class ObjectChange
    {
        public string FieldName;
        public string FieldLinkIdName;
        public string PureFieldName;
        public object Value;
        public object PureValue;
        public object PreviousValue;
        public EditOperator Op;

        public ObjectIdentifier ObjectInfo;

        public ObjectChange(Field field, EditOperator op, object previousValue)
            : this(field, op, previousValue, null, null)
        {
        }

        /// <summary>
        /// The field argument is dereferenced at once, so it must not be null. ObjectInfo and the
        /// Pure and link name fields are not set here.
        /// </summary>
        public ObjectChange(Field field, EditOperator op, object previousValue, string objectType, string objectId)
        {
            this.FieldName = field.Name;
            this.Value = field.Value;
            this.PreviousValue = previousValue;
            this.Op = op;
        }

        public string ObjectId
        {
            get
            {
                // Returns null until ObjectInfo has been assigned.
                return this.ObjectInfo != null ? this.ObjectInfo.ObjectId : null;
            }
        }
    }
}
