/*
 * Contract for decrypting an encrypted XML element, given candidate encrypted keys and a logger
 * for reporting.
 */
using System.Collections.Generic;
using System.Xml;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public interface IXmlDecryptor
    {
        XmlElement Decrypt(XmlElement encryptedData, IEnumerable<XmlElement> encryptedKeys, ISsoLogger logger);
    }
}
