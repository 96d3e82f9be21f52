using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.WebUI.MetaObject;
using GBU.ServiceApi;
using ServiceManager.AppServer.Contract;
using System.Data;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Common.BO;

namespace SaaS.WebUI.GenericBulkUpload
{
	/// <summary>
	/// This class provide implementation of IServiceApi interface and delegate its method calls to internal IPCM service controllers.
	/// </summary>
	public sealed partial class GBUServiceAdapter : GBU.IServiceApi
	{
		#region Fields
		/// <summary>
		/// Gets or sets <see cref="Services.IPCMServiceController"/> object.
		/// </summary>
		private Services.IPCMServiceController ServiceController { get; set; }

		/// <summary>
		/// Gets or sets instance of the <see cref="DataLayer.ISessionContext"/>.
		/// </summary>
		private DataLayer.ISessionContext sessionContext { get; set; }
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes new instance of the <see cref="GBUServiceAdapter"/> type.
		/// </summary>
		/// <param name="sessionContext">Instance of the <see cref="DataLayer.ISessionContext"/> used as main communication object between client and server.</param>
		public GBUServiceAdapter(DataLayer.ISessionContext sessionContext)
		{
			ServiceController = new Services.IPCMServiceController(sessionContext);
			this.sessionContext = sessionContext;
		}
		#endregion

		#region GBU.IServiceApi implementation

		/// <summary>
		/// Gets the reference values ids.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="searchValues">The search values.</param>
		/// <param name="seachColumnName">Name of the seach column.</param>
		/// <param name="tableRef"></param>
		/// <returns>Ids of the referenced objects</returns>
		public GBU.ReferenceValues GetReferenceLinksIds(string sessionKey, string tenantId, IEnumerable<string> searchValues, string seachColumnName, string tableRef)
		{
			if( searchValues == null )
			{
				throw new ArgumentNullException("searchValues", "Search values should not be null.");
			}

			ObjectQueryDefinition objectQueryDefinition = new ObjectQueryDefinition
			{
				Select = new ObjectQueryDefinition.SelectClass
				{
					Fields = new List<ObjectQueryDefinition.FieldClass>
					{
						new ObjectQueryDefinition.FieldClass
						{
							Name = "RecId"
						},
						new ObjectQueryDefinition.FieldClass { Name = seachColumnName }
					}
				},
				From = new ObjectQueryDefinition.FromClass { Object = tableRef }
			};
			objectQueryDefinition.From.Object = tableRef;
			objectQueryDefinition.Where = new List<ObjectQueryDefinition.RuleClass>(searchValues.Count());

			for( int i = 0; i < searchValues.Count(); i++ )
			{
				ObjectQueryDefinition.RuleClass objectQueryDefinitionRule = new ObjectQueryDefinition.RuleClass
				{
					Join = "OR",
					Condition = "=",
					Field = seachColumnName,
					Value = searchValues.ElementAt(i)
				};
				objectQueryDefinition.Where.Add(objectQueryDefinitionRule);
			}

			List<List<WebServiceBusinessObject>> searchResult = ServiceController.Search(sessionKey, tenantId, objectQueryDefinition);
			var result = new GBU.ReferenceValues();
			foreach(List<WebServiceBusinessObject> i in searchResult)
			{
				if( !result.ContainsKey(i[0].FieldValues[1].Value.ToString()) )
				{
					result.Add(i[0].FieldValues[1].Value.ToString(), i[0].RecID);
				}
			}
			return result;
		}

		/// <summary>
		/// Creates the object.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="commandData">The command data.</param>
		/// <returns>Command response with Id of the created object and error message.</returns>
		public GBU.ServiceApi.CommandResponse CreateObjectOrdered(string sessionKey, string tenantId, GBU.ServiceApi.CommandData commandData)
		{
			var createCommand = new DataLayer.ObjectCommandData
			{
				ObjectType = commandData.TargetObjectName,
				Fields = new List<DataLayer.ObjectCommandDataFieldValue>(),
				LinkToExistent = commandData.Links.Select(l => new DataLayer.LinkEntry { RelatedObjectId = l.RelatedObjectId, RelationshipName = l.RelationshipName }).ToList()
			};

			if( !commandData.Fields.Where(f => f.Key == "RecId" && !String.IsNullOrEmpty(f.Value)).Any() )
			{
				createCommand.Fields.Add(new DataLayer.ObjectCommandDataFieldValue { Name = "RecId", Value = commandData.ObjectId });
			}

			foreach( var field in commandData.Fields )
			{
				createCommand.Fields.Add(new DataLayer.ObjectCommandDataFieldValue { Name = field.Key, Value = field.Value });
			}

			var fieldsOrder = commandData.FieldsOrder.Select(fi => new FieldOrder { FieldName = fi.FieldName, Index = fi.Index }).ToList();
			IPCMServiceResponse response = ServiceController.CreateObjectOrdered(sessionKey, tenantId, createCommand, fieldsOrder);
			return new GBU.ServiceApi.CommandResponse { Response = response.ResponseData, Error = response.ErrorMessage };
		}

		/// <summary>
		/// Searches the specified session key.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="applicationId"></param>
		/// <param name="targetObjectName">Name of the target object.</param>
		/// <param name="searchColumn">The search column.</param>
		/// <param name="searchValues">The search values.</param>
		/// <returns>Dictionary with objects with key as name of the found search attribute value and value as object recId</returns>
		public Dictionary<string, string> Search(string sessionKey, string applicationId, string targetObjectName, string searchColumn, IEnumerable<string> searchValues)
		{
			if( searchValues == null )
			{
				throw new ArgumentNullException("searchValues", "Search values should not be null.");
			}

			ObjectQueryDefinition objectQueryDefinition = new ObjectQueryDefinition
			{
				Select = new ObjectQueryDefinition.SelectClass
				{
					Fields = new List<ObjectQueryDefinition.FieldClass>
					{
						new ObjectQueryDefinition.FieldClass
						{
							Name = "RecId"
						},
						new ObjectQueryDefinition.FieldClass { Name = searchColumn }
					}
				},
				From = new ObjectQueryDefinition.FromClass { Object = targetObjectName }
			};
			objectQueryDefinition.From.Object = targetObjectName;
			objectQueryDefinition.Where = new List<ObjectQueryDefinition.RuleClass>(searchValues.Count());

			for( int i = 0; i < searchValues.Count(); i++ )
			{
				ObjectQueryDefinition.RuleClass objectQueryDefinitionRule = new ObjectQueryDefinition.RuleClass
				{
					Join = "OR",
					Condition = "=",
					Field = searchColumn,
					Value = searchValues.ElementAt(i)
				};
				objectQueryDefinition.Where.Add(objectQueryDefinitionRule);
			}

			List<List<WebServiceBusinessObject>> searchResult = ServiceController.Search(sessionKey, applicationId, objectQueryDefinition);
			var result = new Dictionary<string, string>();
			foreach( List<WebServiceBusinessObject> i in searchResult )
			{
				if( !result.ContainsKey(i[0].FieldValues[1].Value.ToString()) )
				{
					result.Add(i[0].FieldValues[1].Value.ToString(), i[0].RecID);
				}
			}
			return result;
		}

		/// <summary>
		/// Searches records by using specified in the <paramref name="uniqueKeys"/> unique keys.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="targetObjectName">Name of the target object.</param>
		/// <param name="uniqueKeys">The unique keys.</param>
		/// <returns>Dictionary with objects with key as name of the found search attribute value and value as object recId</returns>
		public Dictionary<string, string> SearchByUniqueKeys(string sessionKey, string tenantId, string targetObjectName, Dictionary<string, Dictionary<string, GBU.UniqueKeyContainer>> uniqueKeys)
		{
			return SearchByUniqueKeysInternal(sessionKey, tenantId, targetObjectName, uniqueKeys);
		}

		/// <summary>
		/// Searches the record.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="targetObjectName">Name of the target object.</param>
		/// <param name="uniqueKey">The unique key.</param>
		/// <returns>rectId of found record</returns>
		public string SearchByUniqueKey(string sessionKey, string tenantId, string targetObjectName, Dictionary<string, GBU.UniqueKeyContainer> uniqueKey)
		{
			string recId = string.Empty;
			var objectQueryDefinition = new ObjectQueryDefinition { Select = new ObjectQueryDefinition.SelectClass() };
			var fields = new List<ObjectQueryDefinition.FieldClass> { new ObjectQueryDefinition.FieldClass { Name = "RecId", Type = "Text", } };
			objectQueryDefinition.From = new ObjectQueryDefinition.FromClass();
			objectQueryDefinition.From.Object = targetObjectName;
			objectQueryDefinition.Where = new List<ObjectQueryDefinition.RuleClass>(uniqueKey.Count);

			// Aggregating search criteria in a query that uses 'AND' to join the criteria.
			for( var i = 0; i < uniqueKey.Count; i++ )
			{
				var objectQueryDefinitionRule = new ObjectQueryDefinition.RuleClass()
				{
					Condition = "=",
					Field = uniqueKey.ElementAt(i).Value.FieldName,
					Value = uniqueKey.ElementAt(i).Value.Value,
				};

				objectQueryDefinition.Where.Add(objectQueryDefinitionRule);

				// adds field for comparison only if the current key is case sensitive, other wise the block will be skipped
				if( uniqueKey.ElementAt(i).Value.CaseSensitive )
				{
					fields.Add(new ObjectQueryDefinition.FieldClass() { Name = uniqueKey.ElementAt(i).Value.FieldName });
				}
			}

			objectQueryDefinition.Select.Fields = fields;

			List<List<WebServiceBusinessObject>> listAppServerResult = this.ServiceController.Search(sessionKey, tenantId, objectQueryDefinition);
			if( listAppServerResult != null && listAppServerResult.Any() )
			{
				if( !uniqueKey.Where(uk => uk.Value.CaseSensitive).Any() )
				{
					if( listAppServerResult.Count() > 1 ) {
						throw new Exception("Could not define record for the Update operation. Duplicate records with the same unique key were found.");
					}

					recId = listAppServerResult[0][0].FieldValues[0].Value.ToString();
				}
				else
				{
					recId = CompareCaseSensitive(listAppServerResult, uniqueKey);
				}
			}
			return recId;
		}

		/// <summary>
		/// Compares the case sensitive.
		/// </summary>
		/// <param name="objects">The objects.</param>
		/// <param name="uniqueKey">Unique key container.</param>
		/// <returns>Returns Id of the compared object from the list where comparison is successful otherwise returns empty string.</returns>
		private static string CompareCaseSensitive( IList< List<WebServiceBusinessObject>> objects, Dictionary<string, GBU.UniqueKeyContainer> uniqueKey)
		{
			var resultRecId = string.Empty;
			for( int j = 0; j < objects.Count(); j++ )
			{
				bool allMatched = true;
				var fieldValues = objects[j][0].FieldValues;
				foreach( KeyValuePair<string, GBU.UniqueKeyContainer> uk in uniqueKey.Where(k => k.Value.CaseSensitive) )
				{
					if( string.Compare(
						fieldValues
						.Where(fv => fv.Name == uk.Value.FieldName)
						.Select(fv => (object)fv.Value)
						.SingleOrDefault().ToString(), uk.Value.Value, StringComparison.Ordinal) != 0 )
					{
						allMatched = false;
					}
				}

				if( allMatched )
				{
					return objects[j][0].FieldValues[0].Value.ToString();
				}
			}
			return resultRecId;
		}

		/// <summary>
		/// Updates the object.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="commandData">Data necessary to start an update operation.</param>
		/// <returns>Response with updated object Id and error message.</returns>
		public GBU.ServiceApi.CommandResponse UpdateObject(string sessionKey, string tenantId, GBU.ServiceApi.CommandData commandData)
		{
			var updateCommand = new DataLayer.ObjectCommandData
			{
				ObjectType = commandData.TargetObjectName,
				Fields = new List<DataLayer.ObjectCommandDataFieldValue>(),
				ObjectId = commandData.ObjectId
			};

			if( !commandData.Fields.Where(f => f.Key == "RecId" && !String.IsNullOrEmpty(f.Value)).Any() )
			{
				updateCommand.Fields.Add(new DataLayer.ObjectCommandDataFieldValue { Name = "RecId", Value = commandData.ObjectId });
			}

			foreach( var field in commandData.Fields )
			{
				updateCommand.Fields.Add(new DataLayer.ObjectCommandDataFieldValue { Name = field.Key, Value = field.Value });
			}

			IPCMServiceResponse response = ServiceController.UpdateObject(sessionKey, tenantId, updateCommand);
			return new GBU.ServiceApi.CommandResponse { Response = response.ResponseData, Error = response.ErrorMessage };
		}

		/// <summary>
		/// Sets the role assignments.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="usersTableRef"></param>
		/// <param name="userRecId">Id of the user to which roles should be assigned.</param>
		/// <param name="roleRecIds">Ids of the <see cref="Roles"/> that will be assigned to provided user.</param>
		/// <param name="clearExistingAssignments">Flag that indicates is a need to remove existing user's role assignments.</param>
		/// <returns>List of the filures where position of element is equal to index of provided role id ('-1' if role assignment succeed otherwise exception message).</returns>
		public List<int> SetRoleAssignments(string sessionKey, string tenantId, string usersTableRef, string userRecId, List<string> roleRecIds, bool clearExistingAssignments)
		{
			return ServiceController.SetRoleAssignments(sessionKey, tenantId, usersTableRef, userRecId, roleRecIds, clearExistingAssignments);
		}

		/// <summary>
		/// Sets the role assignments.
		/// </summary>
		/// <param name="sessionKey">The session key.</param>
		/// <param name="tenantId">The tenant unique id.</param>
		/// <param name="userRecId">Id of the user to which roles should be assigned.</param>
		/// <param name="roleRecIds">Ids of the <see cref="Roles" /> that will be assigned to provided user.</param>
		/// <param name="clearExistingAssignments">Flag that indicates is a need to remove existing user's role assignments.</param>
		/// <returns>
		/// List of the filures where position of element is equal to index of provided role id ('-1' if role assignment succeed otherwise exception message).
		/// </returns>
		public List<int> SetRoleAssignments(string sessionKey, string tenantId, string userRecId, List<string> roleRecIds, bool clearExistingAssignments)
		{
			var identityStore = new DataLayer.IdentityStore(this.sessionContext);
			return ServiceController.SetRoleAssignments(sessionKey, tenantId, identityStore.CurrentUserTableRef, userRecId, roleRecIds, clearExistingAssignments);
		}

		/// <summary>
		/// Gets the Relationship between objects
		/// </summary>
		/// <param name="sessionKey">The session key</param>
		/// <param name="tenantId">The tenant unique id</param>
		/// <param name="tableRef">The Primary Object table reference number</param>
		/// <param name="relatedObjectTableRef">The Secondary Object table reference number</param>
		/// <returns>A relationship map between objects</returns>
		public IRelationshipMetaData GetRelationshipBetweenObjects(string sessionKey, string tenantId, string tableRef, string relatedObjectTableRef)
		{
			return ServiceController.GetRelationshipBetweenObjects(sessionKey, tenantId, tableRef, relatedObjectTableRef);
		}

		#endregion
	}
}
