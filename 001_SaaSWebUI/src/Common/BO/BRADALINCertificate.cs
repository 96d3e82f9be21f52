/*
 * Plain data holders: one carries a certificate's binary content, file name and type, password,
 * category, expiry date and audit fields; the other carries a wireless network's name, password
 * and encryption setting.
 */
using System;

namespace SaaS.WebUI.Common.BO
{
    public class BRADALINCertificate
    {
        public string RecId;
        public string CertificateID;
        public string CertificatePassword;
        public string CertificateCategory;
        public DateTime CertificateExpirationDate;
        public Byte[] Certificate;
        public string Certificate_FileName;
        public string Certificate_FileType;
        public string CreatedBy;
        public DateTime CreatedDateTime;
        public string LastModBy;
        public DateTime LastModDateTime;
        public bool ReadOnly;
    }

    public class WiFiConfiguration
    {
        public string NetworkName;
        public string Password;
        public string Encryption;
    }
}
