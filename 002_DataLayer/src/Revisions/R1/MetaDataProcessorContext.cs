/*
 * Holds the inputs of one metadata processing step: object id, metadata type and instance, table
 * name and session. All are set by the internal constructor, and only MetaDataInstance can change
 * afterwards.
 */
using System;
using ServiceManager.Logging;
using ServiceManager.DataLayer.Contract;

namespace DataLayer.Revisions.R1
{
  public class MetaDataProcessorContext
  {
    public readonly string Id;
    
    public readonly Type MetaDataType;
    
    public object MetaDataInstance;
    
    public readonly string Table;

    public readonly ISessionContext Session;

    internal MetaDataProcessorContext(string id, Type metadataType, object metaDataInstance, string tableName, ISessionContext sessionContext)
    {
      Id = id;
      MetaDataType = metadataType;
      MetaDataInstance = metaDataInstance;
      Table = tableName;
      Session = sessionContext;
    }
  }
}
