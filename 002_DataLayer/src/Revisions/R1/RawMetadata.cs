/*
 * Plain data holders for metadata rows read from storage: definition text with id, revision,
 * creator and modification columns. Table rows may also carry named relationships, each linking a
 * master table ref to a child table ref.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Revisions.R1
{
  public class RawMetadata
  {
    public string Definition;
    public DateTime? LastModified;
    public string ModifiedBy;
    public string Revision;
    public string Id;
    public string CreatedBy;
  }

  public class RawTableMetadata : RawMetadata
  {
    public List<RawNamedRelationshipMetadata> NamedRelationships = null;
    
  }

  public class RawNamedRelationshipMetadata
  {
    public string MasterTableRef;
    public string ChildTableRef;
    public string Definition;
  }
}
