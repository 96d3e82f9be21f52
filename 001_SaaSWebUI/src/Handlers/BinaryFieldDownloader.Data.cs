using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Handlers
{
  public partial class BinaryFieldDownloader
  {
    /// <summary>
    /// The bytes stored in the binary field of the record addressed as "TableRef#RecId" (e.g. "Incident##0A1B..." or "CI#Computer#0A1B...");
    /// null when there is no such record or field, an empty array when the field holds no value.
    /// </summary>
    internal static byte[] GetByteArrayData(string objectId, string fieldName, string infoTipOccurrence, ISessionContext sessionContext)
    {
      int idStart = string.IsNullOrEmpty(objectId) ? -1 : objectId.LastIndexOf('#');
      if (idStart <= 0 || idStart == objectId.Length - 1 || string.IsNullOrEmpty(fieldName))
      {
        return null;
      }

      string tableRef = objectId.Substring(0, idStart);
      if (tableRef.IndexOf('#') < 0)
      {
        tableRef += "#";
      }
      string recId = objectId.Substring(idStart + 1);

      ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
      if (table == null || !table.Fields.ContainsKey(fieldName))
      {
        return null;
      }

      var query = new ObjectQuery(sessionContext);
      ObjectTable objectTable = query.AddTable(tableRef);
      query.AddField(objectTable.TableKey, fieldName);
      // the stored bytes (the object value of a binary field is their hash, as a form's data model carries it)
      object value = null;
      DataModel data = ODB.FindAllById(recId, query, r => value = ((DataValue)r.of[objectTable.TableKey, fieldName]).GetValue(), false);
      if (data?.Objects.Values.FirstOrDefault() == null)
      {
        return null;
      }

      if (value == null || value is System.DBNull)
      {
        return new byte[0];
      }
      return value as byte[];
    }
  }
}
