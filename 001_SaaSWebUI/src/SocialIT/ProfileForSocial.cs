/*
 * Serializable profile of a person for the social feature: display name, phones, e-mails, personal
 * info, login and record ids, and a photo with its name, size and revision.
 */
using System;
using System.Drawing;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class ProfileForSocial
    {
        /// <summary>
        /// Leaves every property at its default: null strings, an empty Size and revision 0.
        /// </summary>
        public ProfileForSocial()
        {
        }

        /// <summary>
        /// Copies each argument unchanged into the property of the matching name. No argument is
        /// checked, so null strings are stored as null.
        /// </summary>
        public ProfileForSocial(string displayName, string primaryPhone, string alternativePhone, string primaryEmail, string alternativeEmail,
            string personalInfo, string loginId, string recId, string employeePhotoName, string employeePhoto, Size photoSize, short employeePhotoRevision)
        {
            DisplayName = displayName;
            PrimaryPhone = primaryPhone;
            AlternativePhone = alternativePhone;
            PrimaryEmail = primaryEmail;
            AlternativeEmail = alternativeEmail;
            PersonalInfo = personalInfo;
            LoginID = loginId;
            RecID = recId;
            EmployeePhotoName = employeePhotoName;
            EmployeePhoto = employeePhoto;
            PhotoSize = photoSize;
            EmployeePhotoRevision = employeePhotoRevision;
        }

        public string DisplayName { get; set; }
        public string PrimaryPhone { get; set; }
        public string AlternativePhone { get; set; }
        public string PrimaryEmail { get; set; }
        public string AlternativeEmail { get; set; }
        public string PersonalInfo { get; set; }
        public string LoginID { get; set; }
        public string RecID { get; set; }
        public string EmployeePhotoName { get; set; }
        /// <summary>
        /// The photo is held as a string, separate from its name, size and revision.
        /// </summary>
        public string EmployeePhoto { get; set; }
        public Size PhotoSize { get; set; }
        /// <summary>
        /// A short revision number kept with the photo fields.
        /// </summary>
        public short EmployeePhotoRevision { get; set; }
    }
}
