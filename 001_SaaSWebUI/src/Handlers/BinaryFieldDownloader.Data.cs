using System;
using DataLayer;

namespace SaaS.WebUI.Handlers
{
  public partial class BinaryFieldDownloader
  {
    /// <summary>
    /// The bytes stored in the binary field of the object (for an info tip, of the given occurrence of the field).
    /// </summary>
    private static byte[] GetByteArrayData(string objectId, string fieldName, string infoTipOccurrence, ISessionContext sessionContext)
    {
      throw new NotImplementedException();
    }
  }
}
