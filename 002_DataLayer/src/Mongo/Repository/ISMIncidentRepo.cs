/*
 * Reads, writes and removes ISMIncident documents in a tenant's Mongo database.
 * CreateIncidentPayload turns the flat field dictionaries built by IncidentCorrelationRepo into
 * typed documents. Each public method first points the shared Mongo context at the tenant and the
 * ISMIncident collection, then runs the driver call. The lookup blocks until its result arrives
 * and rethrows failures after logging them. Add, replace and delete are started on the thread pool
 * and return without waiting; a continuation only logs their outcome. Documents are matched by the
 * pair of incident id and tenant id.
 */
using DataLayer.CorrelationMapping.Models;
using DataLayer.Extensions;
using DataLayer.Mongo.DataBaseModels;
using MongoDB.Bson;
using MongoDB.Driver;
using ServiceManager.Logging;
using ServiceManager.MongoBase.Interfaces;
using ServiceManager.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SaaS.Shared.Extensions;

namespace DataLayer.Mongo.Repository
{
    [ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IISMIncidentRepo))]
    public class ISMIncidentRepo : IISMIncidentRepo
    {
        /// <summary>
        /// One context serves every method, and the target is switched per call, so ChangeDatabase
        /// has to run before each driver operation.
        /// </summary>
        private readonly IMongoDbContext<ISMIncident, Guid> _mongoDBcontext;

        /// <summary>
        /// The parameterless constructor resolves the context from ServiceFactory; the other
        /// constructor takes one directly.
        /// </summary>
        public ISMIncidentRepo()
        {
            _mongoDBcontext = ServiceFactory.GetService<IMongoDbContext<ISMIncident, Guid>>();

        }
        public ISMIncidentRepo(IMongoDbContext<ISMIncident, Guid> _mongoDBBasecontext)
        {
            _mongoDBcontext = _mongoDBBasecontext;
        }
        /// <summary>
        /// Returns whatever GetOneAsync yields for a matching IncidentId and TenantId; callers in
        /// IncidentCorrelationRepo treat a null or detail-less result as absent.
        /// </summary>
        public ISMIncident GetIncidentById(int incidentId, string tenantId, CancellationToken cancellationToken)
        {
            ISMIncident incidentDocument = new();
            try
            {
                _mongoDBcontext.ChangeDatabase(tenantId, "ISMIncident");
                // Result blocks the calling thread until the query finishes, so a driver failure
                // arrives here wrapped in an AggregateException; the catch logs its message and
                // rethrows the same exception.
                incidentDocument = Task.Run<ISMIncident>(() => _mongoDBcontext.GetOneAsync(x => x.IncidentId == incidentId && x.TenantId == tenantId, cancellationToken)).Result;
            }
            catch (Exception e)
            {
                new LogAccess().LogError(string.Format("Exception {0} thrown while getting the incident {1} from the mongo Database {2}", e.Message, incidentId, tenantId));
                throw;
            }
            return incidentDocument;

        }
        /// <summary>
        /// incidentInfo must carry tenantId plus every key CreateIncidentPayload reads; incidentId
        /// only feeds log messages, while the stored id is parsed from the dictionary.
        /// </summary>
        public void AddIncident(Dictionary<string, object> incidentInfo, IncidentCorMappingConfig incCorMapping, int incidentId, CancellationToken cancellationToken = default)
        {

            try
            {
                ISMIncident incidentDocument = CreateIncidentPayload(incidentInfo, incCorMapping);
                if (incidentDocument is null) { new LogAccess().LogError("Payload returned is null"); }
                if (incidentDocument.IsNotNull())
                {
                    // Nothing here checks for an existing document with the same incident id;
                    // callers decide between add and update by looking the document up first.
                    incidentDocument._id = ObjectId.GenerateNewId();
                    _mongoDBcontext.ChangeDatabase(incidentInfo["tenantId"]?.ToString(), "ISMIncident");
                    // The insert is not awaited: the method returns once it is scheduled, so the
                    // outer catch covers payload building and the database switch but not the
                    // write itself. The continuation logs success or fault, and the exception it
                    // rethrows stays on the continuation task.
                    Task.Run(() => _mongoDBcontext.AddOneAsync(incidentDocument, cancellationToken)).
                        ContinueWith((Task completedTask) =>
                        {
                            if (completedTask.Status == TaskStatus.RanToCompletion)
                            {
                                new LogAccess().LogInfo(string.Format("add new document for incident {0}to the mongoDB\"", incidentId));
                            }

                            if (completedTask.IsFaulted)
                            {
                                new LogAccess().LogInfo(String.Format("Adding document  had fault for incident {0}", incidentId));
                            }
                            if (completedTask.Exception != null)
                            {
                                throw new Exception("Task had fault" + completedTask.Exception.Message);
                            }
                        });

                }
                else
                {
                    new LogAccess().LogError(String.Format("Unable to add new document for incident {0}to the mongoDB", incidentId));
                }
            }
            catch (Exception e)
            {
                new LogAccess().LogError(string.Format("Excpetion {0} was thrown while inserting the new document to the mongodb for the incidentId {1}", e.Message, incidentId));
            }
        }

        /// <summary>
        /// Replaces the document matching incidentId and tenantId with one rebuilt from
        /// incidentInfo, which must also hold the stored document's _id so the replacement keeps
        /// it.
        /// </summary>
        public void UpdateIncident(Dictionary<string, object> incidentInfo, IncidentCorMappingConfig incCorMapping, int incidentId, string tenantId, CancellationToken cancellationToken)
        {

            try
            {
                ISMIncident incidentDocument = CreateIncidentPayload(incidentInfo, incCorMapping);
                if (incidentDocument.IsNotNull())
                {
                    // Callers add the stored ObjectId under _id; its string form parses back into
                    // the same id.
                    incidentDocument._id = ObjectId.Parse(incidentInfo["_id"].ToString());
                    // The database is picked from the dictionary's tenantId, while the filter uses
                    // the tenantId parameter; IncidentCorrelationRepo passes the same value for
                    // both.
                    _mongoDBcontext.ChangeDatabase(incidentInfo["tenantId"]?.ToString(), "ISMIncident");
                    // Like the insert, the replace runs unawaited and only its outcome is logged.
                    Task.Run(() => _mongoDBcontext.ReplaceAysnc(x => x.IncidentId == incidentId && x.TenantId == tenantId, incidentDocument, false, cancellationToken)).
                        ContinueWith((Task completedTask) =>
                        {
                            if (completedTask.Status == TaskStatus.RanToCompletion)
                            {
                                new LogAccess().LogInfo(string.Format("Updated document for incident {0}to the mongoDB", incidentId));
                            }

                            if (completedTask.IsFaulted)
                            {
                                new LogAccess().LogInfo(String.Format("Updated document for incident {0}to the mongoDB failed", incidentId));
                            }
                            if (completedTask.Exception != null)
                            {
                                throw new Exception("Task had fault" + completedTask.Exception.Message);
                            }
                        });
                }
                else
                {
                    new LogAccess().LogError(String.Format("Payload was null updated the new document to the mongodb for the incidentId {0}", incidentId));
                }
            }
            catch (Exception e)
            {
                new LogAccess().LogError(string.Format("Excpetion {0} was thrown while updating the document the mongodb for the incidentId {1}", e.Message, incidentId));
            }
        }

        /// <summary>
        /// Removes one document matching both ids, scheduled without waiting in the same way as the
        /// other writes.
        /// </summary>
        public void DeleteIncident(int incidentId, string tenantId, CancellationToken cancellationToken = default)
        {
            try
            {
                _mongoDBcontext.ChangeDatabase(tenantId, "ISMIncident");
                Task.Run(() => _mongoDBcontext.DeleteOneAsync(x => x.IncidentId == incidentId && x.TenantId == tenantId)).
                    ContinueWith((Task completedTask) =>
                    {
                        if (completedTask.Status == TaskStatus.RanToCompletion)
                        {
                            new LogAccess().LogInfo(string.Format("Updated document {0}from the mongoDB", incidentId));
                        }

                        if (completedTask.IsFaulted)
                        {
                            new LogAccess().LogInfo(string.Format("Deleting document {0}from the mongoDB did not happen", incidentId));
                        }
                        if (completedTask.Exception != null)
                        {
                            throw new Exception("Task had fault" + completedTask.Exception.Message);
                        }
                    });
            }
            catch (Exception e)
            {
                new LogAccess().LogError(string.Format("Excpetion {0} was thrown while deleting the document the mongodb for the incidentId {1}", e.Message, incidentId));
            }
        }

        /// <summary>
        /// Maps the flat dictionary onto an ISMIncident. An empty dictionary gives null, and a
        /// missing key raises KeyNotFoundException, which the calling method's catch logs.
        /// </summary>
        private ISMIncident CreateIncidentPayload(Dictionary<string, object> incidentInfo, IncidentCorMappingConfig incCorMapping)
        {
            if (incidentInfo.Count == 0) { new LogAccess().LogError("IncidentInfo to insert was null"); return null; }

            // The fixed keys tenantId, RecordStatus, TextUpdate and CategoryOld come from
            // IncidentCorrelationRepo, and the others are mapped field names. IncidentId is parsed
            // from the text of the mapped value, so 1042 becomes "1042" and then 1042. TextUpdate
            // must already be a boxed bool or the cast throws. Description has its HTML tags
            // stripped by RemoveHtmlTags.
            ISMIncident incident = new()
            {
                TenantId = incidentInfo["tenantId"]?.ToString(),
                IncidentId = int.Parse(incidentInfo[incCorMapping.IncidentId]?.ToString()),
                RecordStatus = incidentInfo["RecordStatus"]?.ToString(),
                TextUpdate = (bool)incidentInfo["TextUpdate"],
                IncidentDetails = new ISMIncidentDetails()
                {
                    Subject = incidentInfo[incCorMapping.Subject]?.ToString(),
                    Description = incidentInfo[incCorMapping.Description]?.ToString().RemoveHtmlTags(),
                    Category = incidentInfo[incCorMapping.Category]?.ToString(),
                    CategoryOld = incidentInfo["CategoryOld"]?.ToString(),
                    LastUpdatedDateTime = incidentInfo[incCorMapping.LastUpdatedDateTime]?.ToString()
                }
            };
            return incident;
        }
    }
}
