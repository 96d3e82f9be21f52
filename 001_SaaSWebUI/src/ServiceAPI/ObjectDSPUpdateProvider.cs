/*
 * Queues OData create, delete, reset and property-update requests against IObjectDSPResource
 * objects, then replays them as one database transaction when SaveChanges runs. Property,
 * reference and collection methods change the in-memory resource at once. CreateResource (for
 * entity types), DeleteResource, ResetResource and the first non-key SetValue on a resource also
 * add an entry to a shared ordered list. SaveChanges authenticates the current web request and
 * turns each entry, in the order it was queued, into insert, delete or update commands. It
 * executes and commits them, writes the committed ids back onto created resources and empties the
 * list. ClearChanges discards the queue without touching the database.
 */
namespace SaaS.WebUI.ServiceAPI
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services;
    using System.Data.Services.Providers;
    using System.Linq;
    using System.Net;
    using System.ServiceModel.Web;
    using SaaS.Shared;
    using SaaS.Shared.Collections;
    using SaaS.Shared.Collections.Extensions;
    using SaaS.WebUI.Extensions;
    using SaaS.WebUI.Action;
    using DataLayer;

    public class ObjectDSPUpdateProvider : IDataServiceUpdateProvider
    {
        /// <summary>
        /// Used only for its MetadataProvider, which resolves full type names into ResourceType
        /// objects.
        /// </summary>
        private readonly ObjectDSPDataService dataServiceInstance;
        /// <summary>
        /// Kept in call order and replayed in that order. One resource may appear more than once
        /// with different types, for example a CreateResource entry followed by an UpdateResource
        /// entry from a later SetValue.
        /// </summary>
        private readonly List<PendingChange> pendingChanges;

        public ObjectDSPUpdateProvider(ObjectDSPDataService dataServiceInstance)
        {
            this.dataServiceInstance = dataServiceInstance;
            this.pendingChanges = new List<PendingChange>();
        }

        /// <summary>
        /// Collection navigation changes go straight into the target's list and queue nothing. The
        /// list is saved only through whatever SaveChanges does with that property's value.
        /// </summary>
        public void AddReferenceToCollection(object targetResource, string propertyName, object resourceToBeAdded)
        {
            IObjectDSPResource targetDspResource = ValidateDSPResource(targetResource);
            IObjectDSPResource dspResourceToBeAdded = ValidateDSPResource(resourceToBeAdded);
            // The property must hold an IList<IObjectDSPResource>. Any other value, including
            // null, gets the ArgumentException below.
            if (!(targetDspResource.GetValue(propertyName) is IList<IObjectDSPResource>))
            {
                throw new ArgumentException("The value of the property '" + propertyName + "' does not implement IList<DSPResource>, which is a requirement for resource set reference property.");
            }

            ((IList<IObjectDSPResource>)targetDspResource.GetValue(propertyName)).Add(dspResourceToBeAdded);
        }

        public void ClearChanges()
        {
            this.pendingChanges.Clear();
        }

        /// <summary>
        /// A non-null containerName means the resource belongs to an entity set, so the type must
        /// be an entity type. A null containerName means an inline value, so the type must be a
        /// complex type. Any other pairing throws.
        /// </summary>
        public object CreateResource(string containerName, string fullTypeName)
        {
            ResourceType resourceType;
            if (!this.dataServiceInstance.MetadataProvider.TryResolveResourceType(fullTypeName, out resourceType))
            {
                throw new ArgumentException("Unknown resource type '" + fullTypeName + "'.");
            }

            // The key is left unset here. SaveChanges assigns a new record id when it replays the
            // CreateResource entry.
            ObjectDSPResource<object> newResource = new ObjectDSPResource<object>(resourceType);
            if (containerName != null)
            {
                // creatable resources must be added to change list
                if (resourceType.ResourceTypeKind != ResourceTypeKind.EntityType)
                {
                    throw new ArgumentException("The specified resource type '" + fullTypeName + "' is not an entity type, but resource set was specified.");
                }

                this.pendingChanges.Add(new PendingChange(newResource, PendingChangeType.CreateResource));
            }
            else
            {
                // complex types are not added to anything, they will be added via set property
                if (resourceType.ResourceTypeKind != ResourceTypeKind.ComplexType)
                {
                    throw new ArgumentException("The specified resource type '" + fullTypeName + "' is not a complex type.");
                }
            }

            return newResource;
        }

        public void DeleteResource(object targetResource)
        {
            IObjectDSPResource dspTargetResource = ValidateDSPResource(targetResource);
            this.pendingChanges.Add(new PendingChange(dspTargetResource, PendingChangeType.DeleteResource));
        }

        /// <summary>
        /// Enumerates the whole query. It returns null when nothing matches, the single match when
        /// there is one, and throws as soon as a second item appears.
        /// </summary>
        public object GetResource(IQueryable query, string fullTypeName)
        {
            object foundResource = null;
            foreach (object resource in query)
            {
                if (foundResource != null)
                {
                    throw new ArgumentException(string.Format("Invalid Uri specified. The query '{0}' must refer to a single resource", query.ToString()));
                }

                foundResource = resource;
            }

            ResourceType resourceType;
            // The type name is checked only when a resource was found and a name was given. The
            // resolved type is used only to reject unknown names.
            if (foundResource != null && fullTypeName != null && !this.dataServiceInstance.MetadataProvider.TryResolveResourceType(fullTypeName, out resourceType))
            {
                throw new ArgumentException("Unknown resource type '" + fullTypeName + "'.");
            }

            return foundResource;
        }

        public object GetValue(object targetResource, string propertyName)
        {
            IObjectDSPResource dspTargetResource = ValidateDSPResource(targetResource);
            return dspTargetResource.GetValue(propertyName);
        }

        /// <summary>
        /// Like AddReferenceToCollection, this edits the in-memory list directly and records no
        /// pending change.
        /// </summary>
        public void RemoveReferenceFromCollection(object targetResource, string propertyName, object resourceToBeRemoved)
        {
            IObjectDSPResource targetDspResource = ValidateDSPResource(targetResource);
            IObjectDSPResource dspResourceToBeRemoved = ValidateDSPResource(resourceToBeRemoved);
            // Goes through the public GetValue, which validates the target again before reading
            // the property.
            if (!(this.GetValue(targetDspResource, propertyName) is IList<IObjectDSPResource>))
            {
                throw new ArgumentException("The value of the property '" + propertyName + "' does not implement IList<DSPResource>, which is a requirement for resource set reference property.");
            }

            ((IList<IObjectDSPResource>)this.GetValue(targetDspResource, propertyName)).Remove(dspResourceToBeRemoved);
        }

        /// <summary>
        /// Nulls every property whose Kind flags do not include Key. The bitwise test is needed
        /// because Kind can combine Key with other flags such as Primitive. Keys are kept so the
        /// record can still be found at save time.
        /// </summary>
        public object ResetResource(object targetResource)
        {
            IObjectDSPResource dspTargetResource = ValidateDSPResource(targetResource);
            foreach (ResourceProperty resourceProperty in dspTargetResource.ResourceType.Properties.Where(resourceProperty2 => (resourceProperty2.Kind & ResourcePropertyKind.Key) != ResourcePropertyKind.Key))
            {
                dspTargetResource.SetValue(resourceProperty.Name, null);
            }

            // At save time this entry becomes a full update with the now-null values, which clears
            // the stored fields.
            this.pendingChanges.Add(new PendingChange(dspTargetResource, PendingChangeType.ResetResource));
            return dspTargetResource;
        }

        /// <summary>
        /// Resources are handed out as the objects themselves, so no token translation is needed.
        /// </summary>
        public object ResolveResource(object resource)
        {
            return resource;
        }

        /// <summary>
        /// Authentication happens only here, so queued changes never reach the database for an
        /// unauthenticated caller.
        /// </summary>
        public void SaveChanges()
        {
            SaveAndActionResponse result = new SaveAndActionResponse();
            var authData = WebOperationContext.Current.IncomingRequest.ParseAuthHeaderRaw();
            if (authData.Status != SaaS.Shared.HttpAuthRawStatus.Ok)
            {
                WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Unauthorized), authData.Status.ToString());
            }

            HttpAuthData authInfo;
            // Credentials[0] holds the scheme name and is compared case-insensitively. Session
            // keys and session cookies share one check, API keys use another, and any other scheme
            // is rejected with a challenge header.
            switch (authData.Credentials[0].ToLowerInvariant())
            {
                case "sessionkey":
                case "sessioncookie":
                    authInfo = WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
                    break;

                case "apikey":
                    authInfo = WebOperationContext.Current.IncomingRequest.AuthenticateAPIKey();
                    break;

                default:
                    WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                    throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Unauthorized), "Unrecognized authorization mechanism");
            }

            if (authInfo.Status != HttpAuthStatus.Ok)
            {
                WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                throw new DataServiceException(Convert.ToInt32(HttpStatusCode.Unauthorized), authInfo.Status.ToString());
            }

            /* DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! 
             * 
             * NOTE: This code commits a horrific sin! It neuters the Connection out of the ObjectTransaction. This
             *       directs the ObjectTransaction to open a new Connection for each command that it executes ONLY
             *       FOR THIS SINGLE OBJECT TRANSACTION. Unfortunately, this is necessary because OData uses MARS and 
             *       MARS will not function properly with SPROCs that invoke nested ODBC drivers across Linked Data
             *       Sources, which is how ServiceDesk performs business object recursion.
             *
             *       This code effectively causes all SQL to execute during the OData call on its own private connection, 
             *       where Connection Pooling will ensure that no connectivity performance impact is incurred.
             *
             * DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! DANGER! 
             */
            ObjectTransaction objectTransaction = new ObjectTransaction(authInfo.SessionContext, null);
            // The finally block disposes the transaction even if building or executing commands
            // throws. In that case the pending list is not cleared, so ClearChanges or a retry
            // decides what happens to it.
            try
            {
                foreach (PendingChange pendingChange in this.pendingChanges)
                {
                    string objectId = null;
                    IObjectDSPResource modifedResource = pendingChange.Resource;
                    ResourceType resourceType = modifedResource.ResourceType;
                    // Maps the type name to its table reference. For example, "Incident" becomes
                    // "Incident#" and "Incident__Catalog" becomes "Incident#Catalog".
                    string resourceName = resourceType.Name.GetTableRef();
                    // Only the first key property is used as the record id, so composite keys are
                    // reduced to one column.
                    string keyName = resourceType.KeyProperties.First().Name;

                    switch (pendingChange.Type)
                    {
                        // A fresh record id is written into the key before the insert is queued.
                        // Later entries for the same resource then read that id.
                        case PendingChangeType.CreateResource:
                            objectId = DataModel.GetNewRecordId();
                            modifedResource.SetValue(keyName, objectId);
                            break;

                        case PendingChangeType.DeleteResource:
                        case PendingChangeType.UpdateResource:
                        case PendingChangeType.ResetResource:
                            // The existing key must be a string; any other key type fails this
                            // cast.
                            objectId = (string)modifedResource.GetValue(keyName);
                            break;
                    }

                    switch (pendingChange.Type)
                    {
                        case PendingChangeType.CreateResource:
                            objectTransaction.AddInsert(true, resourceName, objectId);
                            break;

                        case PendingChangeType.DeleteResource:
                            objectTransaction.AddDelete(resourceName, objectId);
                            break;

                        case PendingChangeType.UpdateResource:
                        case PendingChangeType.ResetResource:
                            // Each property becomes one field. A byte[] goes into BinaryData with
                            // a null Value. Any other non-null value is stored as its ToString
                            // text, and null stays null so reset fields are cleared.
                            var updateFields = from resourceProperty in modifedResource 
                                                                            select new ObjectCommandDataFieldValue() {
                                                                                   Name = resourceProperty.Key,
                                                                                   Value = (resourceProperty.Value != null && resourceProperty.Value is byte[] == false) ? resourceProperty.Value.ToString() : null,
                                                                                   BinaryData = resourceProperty.Value as byte[]
                                                                            };
                                
                            // Fields are identified by the Name selector passed here.
                            objectTransaction.AddUpdate<ObjectCommandDataFieldValue>(resourceName, objectId, updateFields, f => f.Name, null);
                            break;
                    }

                    switch (pendingChange.Type)
                    {
                        case PendingChangeType.CreateResource:
                        case PendingChangeType.UpdateResource:
                        case PendingChangeType.ResetResource:
                            // Null properties and the key are skipped. Each remaining value is
                            // pushed through SetUpdateField, and problems are collected into
                            // result.errors instead of being thrown.
                            modifedResource
                                .Where(resourceProperty => resourceProperty.Value != null && resourceProperty.Key != keyName)
                                .ForEach(resourceProperty => objectTransaction.SetUpdateField(true, objectId, resourceProperty.Key, resourceProperty.Value, result.errors));
                            break;
                    }
                }

                // Dispatch the SQL to the DBMS for Execution
                ObjectSave.ExecuteAndCommit(objectTransaction, result.errors, new ExecuteAction());

                // a created resource answers the record id its insert got (its key was the transaction's temporary object id)
                foreach (PendingChange created in this.pendingChanges.Where(pendingChange => pendingChange.Type == PendingChangeType.CreateResource))
                {
                    // Each created resource looks up its own first key name, because entries may
                    // belong to different types.
                    string createdKey = created.Resource.ResourceType.KeyProperties.First().Name;
                    // GetObjectOpRealId is called only after ExecuteAndCommit, when the committed
                    // ids are known.
                    created.Resource.SetValue(createdKey, objectTransaction.GetObjectOpRealId((string)created.Resource.GetValue(createdKey)));
                }
            }
            finally
            {
                if (objectTransaction != null)
                {
                    objectTransaction.Dispose();
                }
            }

            // Reached only after a successful commit, so a failed save leaves the queue intact.
            this.pendingChanges.Clear();
        }

        /// <summary>
        /// Example: "A1,Owner;B2,Parent" splits on ';' into two strings, giving entries (A1, Owner)
        /// and (B2, Parent). Text after a second comma in a pair is ignored. A pair without a comma
        /// throws IndexOutOfRangeException, and so does an empty input, because it splits into one
        /// empty pair.
        /// </summary>
        private LinkEntry[] ParseFusionLinkInput(string fusionLinksRawInput)
        {
            // A typical FusionLinksRawInput value is a serialization string potentially representing multiple links-to objects on a source
            // Each individual link is a Key/Value pair where the Key = Target Id (i.e. the object to fuse) and value = Query Name (i.e. the relationship to formulate between the two)
            // Each Key/Value pair is delimited by a semi-colon. The Key and Value itself is split on a comma.
            // For Examples:
            // 
            // Single Link
            // >>> TARGET_OBJECT_ID_0001,FUSION_LINK_NAME
            // 
            // Multiple Links
            // >>> TARGET_OBJECT_ID_0001,FUSION_LINK_NAME;TARGET_OBJECT_ID_0002,FUSION_LINK_NAME
            string[] fusionLinksRaw = fusionLinksRawInput.Split(';');
            LinkEntry[] fusionLinks = new LinkEntry[fusionLinksRaw.Count()];
            for (int i = 0; i < fusionLinksRaw.Count(); i++)
            {
                string[] fusionLinkSplit = fusionLinksRaw[i].Split(',');
                LinkEntry linkEntry = new LinkEntry();
                linkEntry.RelatedObjectId = fusionLinkSplit[0];
                linkEntry.RelationshipName = fusionLinkSplit[1];

                fusionLinks[i] = linkEntry;
            }

            return fusionLinks;
        }

        /// <summary>
        /// Single-valued references are stored and queued exactly like ordinary properties.
        /// </summary>
        public void SetReference(object targetResource, string propertyName, object propertyValue)
        {
            this.SetValue(targetResource, propertyName, propertyValue);
        }

        public void SetValue(object targetResource, string propertyName, object propertyValue)
        {
            IObjectDSPResource dspTargetResource = ValidateDSPResource(targetResource);
            // Writes to key properties are silently dropped, so a client cannot change a record's
            // id through a property update.
            if (!dspTargetResource.ResourceType.KeyProperties.Any(resourceProperty => resourceProperty.Name == propertyName))
            {
                dspTargetResource.SetValue(propertyName, propertyValue);
                // Matching uses reference equality on the resource. A resource gets at most one
                // UpdateResource entry no matter how many properties change, and SaveChanges later
                // sends all its properties in that one update.
                if (!this.pendingChanges.Exists(pendingChange => (object)pendingChange.Resource == dspTargetResource && pendingChange.Type == PendingChangeType.UpdateResource))
                {
                    this.pendingChanges.Add(new PendingChange(dspTargetResource, PendingChangeType.UpdateResource));
                }
            }
        }

        /// <summary>
        /// Optimistic concurrency is not offered. Any request that carries concurrency values fails
        /// with NotSupportedException.
        /// </summary>
        public void SetConcurrencyValues(object resourceCookie, bool? checkForEquality, IEnumerable<KeyValuePair<string, object>> concurrencyValues)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Null passes through as null and is not rejected. Callers that dereference the result
        /// then fail on a null target. A non-null object of any other type throws.
        /// </summary>
        public static IObjectDSPResource ValidateDSPResource(object resource)
        {
            IObjectDSPResource dspResource = resource as IObjectDSPResource;
            if (resource != null && dspResource == null)
            {
                throw new ArgumentException("The specified resource is not an IObjectDSPResource. That is not supported by this provider.");
            }

            return dspResource;
        }

        /// <summary>
        /// Each value selects a branch in the switches in SaveChanges. The numeric order of the
        /// values plays no part.
        /// </summary>
        private enum PendingChangeType
        {
            CreateResource,
            DeleteResource,
            ResetResource,
            UpdateResource,
        }

        /// <summary>
        /// An immutable pairing of a resource with the operation queued for it. The same resource
        /// object can be shared by several entries.
        /// </summary>
        private sealed class PendingChange
        {
            public readonly IObjectDSPResource Resource;
            public readonly PendingChangeType Type;

            public PendingChange(IObjectDSPResource resource, PendingChangeType type)
            {
                this.Resource = resource;
                this.Type = type;
            }
        }
    }
}
