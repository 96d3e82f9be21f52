/*
 * Reads and writes rows of Frs_def_stored_prompts and caches prompts looked up by name. Every
 * database call goes through ExecuteQuery, which opens a connection from the session context,
 * builds the command, lets a lambda fill and run it, then disposes both. A lookup by name checks
 * the cache first and fills it on a miss. Update and delete first read the current row by RecId,
 * then write, then drop the cache keys for that row's name and RecId. Errors raised inside each
 * try block are logged with a code and rethrown as DataLayerException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataLayer.Extensions;

using HC = HEAT.Cache;
using CONF = HEAT.Cache.Configuration;

using ServiceManager.Logging;

namespace DataLayer.StoredPrompts;

public class StoredPromptRepository : IStoredPromptRepository
{
    private static readonly LogAccess _logger = new LogAccess();

    /// <summary>
    /// Supplies the connection, ApplicationID for cache keys and LoginID for the CreatedBy and
    /// LastModBy columns.
    /// </summary>
    private readonly ISessionContext _sessionContext;

    private readonly HC.Contract.ICache _heatCache;

    /// <summary>
    /// Column list for every select: all public property names of StoredPrompt, so each one must
    /// match a table column for MapToModel. It is an instance field and is computed for each
    /// repository that is built.
    /// </summary>
    public readonly string[] s_storedPromptModelPropNames = GetPropertyNames(typeof(DataLayer.StoredPrompts.Definition.StoredPrompt));

    public StoredPromptRepository(ISessionContext context, HC.Contract.ICache cache = null)
    {
        _sessionContext = context;
        // Without an injected cache, the static HeatCacheController.Cache is used.
        _heatCache = cache ?? HC.HeatCacheController.Cache;
    }

    /// <summary>
    /// Read-through cache lookup. Only a miss reaches the database, and later calls with the same
    /// name and application return the cached object until ClearValueFromCache removes it.
    /// </summary>
    public virtual DataLayer.StoredPrompts.Definition.StoredPrompt GetStoredPromptByPromptName(string promptName)
    {
        if (string.IsNullOrEmpty(promptName))
        {
            throw new Exceptions.DataLayerException(S._E("Stored prompt name cannot be null"));
        }
        // The key combines item type, application id and prompt name, so the same name in two
        // applications maps to two entries.
        var cacheKey = ((HC.HeatCacheKey)new HC.HeatCacheKey(HC.HeatCacheItemType.StoredPrompt, _sessionContext.ApplicationID(), promptName)).ToString();

        if (!_heatCache.TryGetValue(cacheKey, out DataLayer.StoredPrompts.Definition.StoredPrompt storedPrompt))
        {
            storedPrompt = GetStoredPromptFromDBByName(promptName);

            // Whatever the database lookup returns, null included, is handed to Insert under this
            // key.
            _heatCache.Insert(cacheKey, storedPrompt, new CONF.DefaultCacheConfiguration());
        }

        return storedPrompt;
    }

    /// <summary>
    /// Always queries the database and never reads the cache. UpdateStoredPrompt and
    /// DeleteStoredPrompt treat a null result as "not found".
    /// </summary>
    public virtual DataLayer.StoredPrompts.Definition.StoredPrompt GetStoredPromptByRecId(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new Exceptions.DataLayerException(S._E("Record Id cannot be null"));
        }

        DataLayer.StoredPrompts.Definition.StoredPrompt storedPrompt = null;

        try
        {
            /*
             SELECT
	            rp.*
             FROM
	            Frs_def_stored_prompts rp
             WHERE
	            rp.RecId = id
             */
            ExecuteQuery<Query>(q =>
            {
                q.AddTable(new QuerySyntax.Table("Frs_def_stored_prompts"));

                q.AddFields(s_storedPromptModelPropNames);

                // The cast to DataValue turns the id into a typed query value for the comparison.
                q.AddWhere(r => r.tf["RecId"] == (DataValue)id);

                storedPrompt = q
                    .FirstOrDefault(r => r.MapToModel<DataLayer.StoredPrompts.Definition.StoredPrompt>());
            });

            return storedPrompt;
        }
        catch (Exception ex)
        {
            // This code is shared with GetStoredPromptFromDBByName, so log entries do not tell a
            // lookup by id from one by name.
            DataLayer.StoredPrompts.StoredPromptRepository._logger.LogError("DAT-LYR-002401", SubSystemID.DL, new LoggingContext("SystemLog"), ex,
                ex.Message);
            throw new Exceptions.DataLayerException(S._E(ex.Message));
        }
    }

    /// <summary>
    /// Returns every row mapped to StoredPrompt and sorted by PromptName. No cache is involved.
    /// </summary>
    public List<Definition.StoredPrompt> GetAllStoredPrompts()
    {
        List<Definition.StoredPrompt> storedPrompts = new List<Definition.StoredPrompt>();
        try
        {
            /*
             SELECT
	            rp.*
             FROM
	            Frs_def_stored_prompts rp
            */
            ExecuteQuery<Query>(q =>
            {
                q.AddTable(new QuerySyntax.Table("Frs_def_stored_prompts"));

                q.AddFields(s_storedPromptModelPropNames);

                // The list is built inside the lambda because ExecuteQuery disposes the connection
                // as soon as the lambda returns.
                storedPrompts = q
                    .Select(r => r.MapToModel<DataLayer.StoredPrompts.Definition.StoredPrompt>())
                    .OrderBy(x => x.PromptName).ToList();
            });
        }
        catch (Exception ex)
        {
            DataLayer.StoredPrompts.StoredPromptRepository._logger.LogError("DAT-LYR-002400", SubSystemID.DL, new LoggingContext("SystemLog"), ex,
                ex.Message);
            throw new Exceptions.DataLayerException(S._E(ex.Message));
        }
        return storedPrompts;
    }

    /// <summary>
    /// Returns null for a null request and the written RecId on success. The name and type checks
    /// throw before the try block, so they are not logged.
    /// </summary>
    public string InsertStoredPrompt(Requests.CreateStoredPromptRequest createStoredPromptRequest)
    {
        if (createStoredPromptRequest == null)
        {
            return null;
        }

        string Id = null;

        if (string.IsNullOrEmpty(createStoredPromptRequest.PromptName) || string.IsNullOrEmpty(createStoredPromptRequest.PromptType))
        {
            throw new System.ArgumentNullException();
        }

        try
        {
            /*
             INSERT INTO Frs_def_stored_prompts
            (
	           RecId,
	           PromptName,
	           PromptDetails,
	           PromptType,
	           [Association],
	           IsMultiline,
	           IsFixedLength,
	           FixedLength,
	           IsCurrency,
	           DecimalPrecision,
	           DefaultValue,
	           DefaultValueExpression,
	           ObjectName,
	           FieldName,
	           DiffFieldName,
	           [Constraints],
			   RePrompt,
			   OnlyFromList,
			   ReturnDiffField,
			   CreatedDateTime,
			   CreatedBy,
			   LastModDateTime,
			   LastModBy,
			   PromptBoxHeight,
			   PromptBoxWidth
            ) VALUES (
            Id,
            promptName,
            promptDetails,
            promptType,
            association,
            isMultiline,
            isFixedLength,
            fixedLength,
            isCurrency,
            acurracyPrecision,
            defaultValue,
            defaultValueExpression,
            objectName,
            fieldName,
            diffFieldName,
            validationConstraints,
			rePrompt,
			onlyFromList,
			returnDiffField,
			UTCDateTime,
			loginId,
			UTCDatetime,
			loginId,
			promptBoxHeight,
			promptBoxWidth)
             */
            Id = createStoredPromptRequest.RecId ?? Guid.NewGuid().ToString("N");
            // No construction parameters are passed, so Activator uses the Insert type's
            // parameterless constructor.
            ExecuteQuery<Insert>(q =>
            {
                q.SetTable("Frs_def_stored_prompts");

                q.SetValue("RecId", Id);

                q.SetValue("PromptName", createStoredPromptRequest.PromptName);

                q.SetValue("PromptDetails", createStoredPromptRequest.PromptDetails);
                q.SetValue("PromptType", createStoredPromptRequest.PromptType);
                q.SetValue("Association", createStoredPromptRequest.Association);
                q.SetValue("DefaultValue", createStoredPromptRequest.DefaultValue);
                q.SetValue("DefaultValueExpression", createStoredPromptRequest.DefaultValueExpression);

                q.SetValue("IsMultiline", createStoredPromptRequest.IsMultiline);
                q.SetValue("RePrompt", createStoredPromptRequest.RePrompt);
                q.SetValue("IsFixedLength", createStoredPromptRequest.IsFixedLength);
                q.SetValue("FixedLength", createStoredPromptRequest.FixedLength);

                q.SetValue("IsCurrency", createStoredPromptRequest.IsCurrency);
                q.SetValue("DecimalPrecision", createStoredPromptRequest.DecimalPrecision);

                q.SetValue("ObjectName", createStoredPromptRequest.ObjectName);
                q.SetValue("FieldName", createStoredPromptRequest.FieldName);
                q.SetValue("DiffFieldName", createStoredPromptRequest.DiffFieldName);
                q.SetValue("Constraints", createStoredPromptRequest.Constraints);

                q.SetValue("OnlyFromList", createStoredPromptRequest.OnlyFromList);
                q.SetValue("ReturnDiffField", createStoredPromptRequest.ReturnDiffField);

                // CreatedDateTime and LastModDateTime each read DateTime.UtcNow separately, so
                // they can differ by a few ticks.
                q.SetValue("CreatedDateTime", DateTime.UtcNow);
                q.SetValue("CreatedBy", _sessionContext.LoginID());

                q.SetValue("LastModDateTime", DateTime.UtcNow);
                q.SetValue("LastModBy", _sessionContext.LoginID());

                q.SetValue("PromptBoxHeight", createStoredPromptRequest.PromptBoxHeight);
                q.SetValue("PromptBoxWidth", createStoredPromptRequest.PromptBoxWidth);

                q.Execute();
            });
        }
        catch (Exception ex)
        {
            DataLayer.StoredPrompts.StoredPromptRepository._logger.LogError("DAT-LYR-002402", SubSystemID.DL, new LoggingContext("SystemLog"), ex,
                ex.Message);
            throw new Exceptions.DataLayerException(S._E(ex.Message));
        }
        return Id;
    }

    /// <summary>
    /// Returns null for a null request. Only PromptType is required. PromptName, RecId and the
    /// Created columns are never written, so a prompt keeps its name through updates.
    /// </summary>
    public string UpdateStoredPrompt(DataLayer.StoredPrompts.Requests.UpdateStoredPromptRequest updateStoredPromptRequest)
    {
        if (updateStoredPromptRequest == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(updateStoredPromptRequest.PromptType))
        {
            throw new System.ArgumentNullException();
        }

        // This read happens outside the try block. A null or empty RecId throws "Record Id cannot
        // be null" from here, and lookup failures are logged under 002401, not 002404.
        var currentStoredPrompt = GetStoredPromptByRecId(updateStoredPromptRequest.RecId);

        if (currentStoredPrompt == null)
        {
            throw new Exceptions.DataLayerException(S._E("stored prompt not found."));
        }

        try
        {
            ExecuteQuery<Update>(q =>
            {
                q.SetTable("Frs_def_stored_prompts");

                q.SetValue("PromptDetails", updateStoredPromptRequest.PromptDetails);
                q.SetValue("PromptType", updateStoredPromptRequest.PromptType);
                q.SetValue("Association", updateStoredPromptRequest.Association);
                q.SetValue("DefaultValue", updateStoredPromptRequest.DefaultValue);
                q.SetValue("DefaultValueExpression", updateStoredPromptRequest.DefaultValueExpression);

                q.SetValue("IsMultiline", updateStoredPromptRequest.IsMultiline);
                q.SetValue("RePrompt", updateStoredPromptRequest.RePrompt);
                q.SetValue("IsFixedLength", updateStoredPromptRequest.IsFixedLength);
                q.SetValue("FixedLength", updateStoredPromptRequest.FixedLength);

                q.SetValue("IsCurrency", updateStoredPromptRequest.IsCurrency);
                q.SetValue("DecimalPrecision", updateStoredPromptRequest.DecimalPrecision);

                q.SetValue("ObjectName", updateStoredPromptRequest.ObjectName);
                q.SetValue("FieldName", updateStoredPromptRequest.FieldName);
                q.SetValue("DiffFieldName", updateStoredPromptRequest.DiffFieldName);
                q.SetValue("Constraints", updateStoredPromptRequest.Constraints);

                q.SetValue("OnlyFromList", updateStoredPromptRequest.OnlyFromList);
                q.SetValue("ReturnDiffField", updateStoredPromptRequest.ReturnDiffField);

                q.SetValue("LastModDateTime", DateTime.UtcNow);
                q.SetValue("LastModBy", _sessionContext.LoginID());

                q.SetValue("PromptBoxHeight", updateStoredPromptRequest.PromptBoxHeight);
                q.SetValue("PromptBoxWidth", updateStoredPromptRequest.PromptBoxWidth);

                // Without this filter the update would apply to every row in the table.
                q.AddWhere(r => r.tf["RecId"] == (DataValue)updateStoredPromptRequest.RecId);

                q.Execute();
            });

            // Runs only after Execute succeeds. If the update throws, the cached entries are left
            // in place.
            ClearValueFromCache(currentStoredPrompt.PromptName, currentStoredPrompt.RecId);
        }
        catch (Exception ex)
        {
            DataLayer.StoredPrompts.StoredPromptRepository._logger.LogError("DAT-LYR-002404", SubSystemID.DL, new LoggingContext("SystemLog"), ex,
                ex.Message);
            throw new Exceptions.DataLayerException(S._E(ex.Message));
        }

        // The id comes from the row read before the update, which equals the request's RecId.
        return currentStoredPrompt.RecId;
    }

    /// <summary>
    /// Only null is rejected here. An empty string passes and is then rejected by
    /// GetStoredPromptByRecId.
    /// </summary>
    public void DeleteStoredPrompt(string Id)
    {
        if (Id == null)
        {
            throw new Exceptions.DataLayerException(S._E("Record Id cannot be null"));
        }

        var currentStoredPrompt = GetStoredPromptByRecId(Id);

        if (currentStoredPrompt == null)
        {
            throw new Exceptions.DataLayerException(S._E("stored prompt not found."));
        }

        try
        {
            // The table name is a constructor argument here, not a SetTable call. The string array
            // is passed as the object[] parameter, so Activator receives one argument,
            // "Frs_def_stored_prompts".
            ExecuteQuery<Delete>(q =>
            {
                q.AddWhere(r => r.tf["RecId"] == (DataValue)Id);

                q.Execute();
            }, new string[] { "Frs_def_stored_prompts" });

            // Both cache keys are removed so that a later lookup by name reads the database again
            // and does not return the deleted prompt.
            ClearValueFromCache(currentStoredPrompt.PromptName, currentStoredPrompt.RecId);
        }
        catch (Exception ex)
        {
            DataLayer.StoredPrompts.StoredPromptRepository._logger.LogError("DAT-LYR-002405", SubSystemID.DL, new LoggingContext("SystemLog"), ex,
                ex.Message);
            throw new Exceptions.DataLayerException(S._E(ex.Message));
        }
    }

    /// <summary>
    /// Creates the command, binds it to a new connection and runs the lambda against it. Being
    /// virtual, a subclass can override how commands are built and run. The returned command has
    /// already been disposed when the caller receives it. The methods here ignore the return value.
    /// </summary>
    protected virtual TCommand ExecuteQuery<TCommand>(Action<TCommand> queryAction, object[] cmdConstructionParams = null)
    where TCommand : Command
    {
        // For Query with no arguments, new object[1] holds a single null, so Activator picks a
        // one-argument constructor whose parameter accepts null. Other command types given null
        // get the parameterless constructor.
        if (typeof(TCommand) == typeof(Query) && cmdConstructionParams == null)
        {
            cmdConstructionParams = new object[1];
        }

        // Using declarations dispose in reverse order: the command first, then the connection,
        // both when this method returns.
        using var connection = new Connection(_sessionContext);
        using var command = (TCommand)Activator.CreateInstance(typeof(TCommand), cmdConstructionParams);

        command.Connection = connection;
        // The lambda must run Execute or fully read the results before it returns, because the
        // connection closes right after.
        queryAction.Invoke(command);
        return command;
    }

    /// <summary>
    /// Used only on a cache miss in GetStoredPromptByPromptName.
    /// </summary>
    private Definition.StoredPrompt GetStoredPromptFromDBByName(string promptName)
    {
        DataLayer.StoredPrompts.Definition.StoredPrompt storedPrompt = null;

        try
        {
            ExecuteQuery<Query>(q =>
            {
                q.AddTable(new QuerySyntax.Table("Frs_def_stored_prompts"));

                q.AddFields(s_storedPromptModelPropNames);

                // If several rows share a name, FirstOrDefault keeps whichever row comes first in
                // the query result.
                q.AddWhere(r => r.tf["PromptName"] == (DataValue)promptName);

                storedPrompt = q
                    .FirstOrDefault(r => r.MapToModel<DataLayer.StoredPrompts.Definition.StoredPrompt>());
            });

            return storedPrompt;
        }
        catch (Exception ex)
        {
            DataLayer.StoredPrompts.StoredPromptRepository._logger.LogError("DAT-LYR-002401", SubSystemID.DL, new LoggingContext("SystemLog"), ex,
                ex.Message);
            throw new Exceptions.DataLayerException(S._E(ex.Message));
        }
    }

    /// <summary>
    /// Builds both keys the same way as the lookup, with the current application id: one from the
    /// prompt name and one from the RecId. Each key is deleted in its own call.
    /// </summary>
    private void ClearValueFromCache(string storedPromptName, string storedPromptRecId)
    {
        _heatCache.Delete(new[] { ((HC.HeatCacheKey)new HC.HeatCacheKey(HC.HeatCacheItemType.StoredPrompt, _sessionContext.ApplicationID(), storedPromptName)).ToString() });
        _heatCache.Delete(new[] { ((HC.HeatCacheKey)new HC.HeatCacheKey(HC.HeatCacheItemType.StoredPrompt, _sessionContext.ApplicationID(), storedPromptRecId)).ToString() });
    }

    private static string[] GetPropertyNames(System.Type type)
    {
        // GetProperties with no binding flags returns all public properties, static and instance,
        // in no guaranteed order.
        return type.GetProperties().Select(prop => prop.Name).ToArray();
    }
}
