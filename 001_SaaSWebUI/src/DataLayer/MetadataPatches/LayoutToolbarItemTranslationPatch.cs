namespace DataLayer.MetadataPatches
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Threading;

    using DataLayer.Localization;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    /// <summary>
    /// The patch for performing a migration of translation files.
    /// </summary>
    public partial class LayoutToolbarItemTranslationPatch
    {
        #region Constants

        /// <summary>
        /// Quantity of parameters.
        /// </summary>
        private const int QUANTITY_OF_PARAMETERS = 255; //MAX is 2000

        /// <summary>
        /// Drop SP before creating.
        /// </summary>
        private const string DELETE_TRANSLATIONS_SP = @"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'UpdateTranslationTable') AND type in (N'P', N'PC'))
                                    DROP PROCEDURE[dbo].[UpdateTranslationTable]";

        /// <summary>
        /// The sql statement to run in each batch, when updating translations.
        /// </summary>
        private const string UPDATE_TRANSLATIONS_SP = @"create PROCEDURE [dbo].[UpdateTranslationTable] @NewPropertyName as varchar(500), @OldPropertyName as varchar(500), @ObjectName as varchar(200)
                        AS
                        BEGIN
                            update top ({0}) Bradalin_def_translations 
	                        SET PropertyName = @NewPropertyName, [LastModifiedDateTime] = GETDATE()
	                        where ObjectType = 'Bradalin_def_businessobjectlayouts' AND ObjectName = @ObjectName AND PropertyName = @OldPropertyName 

                            SELECT @@ROWCOUNT
                        END";

        /// <summary>
        /// The sql statement to create a copy of the Bradalin_def_translations table and copy all data to the new table.
        /// </summary>
        private const string CREATE_COPY_TRANSLATIONS_TABLE = @"
                            if not exists (select * from sysobjects where name='Bradalin_def_translations_before2017_3' and xtype='U')
                            BEGIN 

	                            CREATE TABLE [dbo].[Bradalin_def_translations_before2017_3](
		                            [Culture] [varchar](10) NOT NULL,
		                            [ObjectType] [varchar](32) NOT NULL,
		                            [ObjectName] [varchar](200) NOT NULL,
		                            [PropertyName] [varchar](500) NOT NULL,
		                            [InEnglish] [nvarchar](max) NOT NULL,
		                            [Translation] [nvarchar](max) NULL,
		                            [CreatedBy] [nvarchar](200) NULL,
		                            [CreatedDateTime] [datetime] NULL,
		                            [ModifiedBy] [nvarchar](200) NULL,
		                            [LastModifiedDateTime] [datetime] NULL,
	                             CONSTRAINT [PK__Bradalin_def_translations_before2017_3] PRIMARY KEY NONCLUSTERED 
	                            (
		                            [Culture] ASC,
		                            [ObjectType] ASC,
		                            [ObjectName] ASC,
		                            [PropertyName] ASC
	                            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
	                            ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]

                            END


                            if not exists (select top 1 * from Bradalin_def_translations_before2017_3)
                            BEGIN

	                            INSERT INTO [Bradalin_def_translations_before2017_3]
			                               ([Culture]		,[ObjectType]			   ,[ObjectName]			   ,[PropertyName]			   ,[InEnglish]
			                               ,[Translation]			   ,[CreatedBy]			   ,[CreatedDateTime]			   ,[ModifiedBy]			   ,[LastModifiedDateTime])

	                            SELECT		[Culture]		,[ObjectType]		  ,[ObjectName]		  ,[PropertyName]		  ,[InEnglish]		  
								                            ,[Translation]		  ,[CreatedBy]		  ,[CreatedDateTime]		  ,[ModifiedBy]						,[LastModifiedDateTime]
	                              FROM [Bradalin_def_translations]
	                              where ObjectType = 'Bradalin_def_businessobjectlayouts'

                            END";
        #endregion

        #region Public conts

        /// <summary>
        /// Max attempts to create a backup table.
        /// </summary>
        private const int MAX_CREATE_BACKUPTABLE_ATTEMPTS = 5;

        #endregion

        /// <summary>
        /// Analyzes and applies the patch for language packs.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>A tuple with info and error message list.</returns>
        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            return ProcessLayoutToolbarItemTranslations(true, sessionContext, new SimpleLogger());
        }

        /// <summary>
        /// Analyzes but do NOT apply the patch for language packs.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>A tuple with info and error message list.</returns>
        public static Tuple<List<string>, List<string>> Analyze(ISessionContext sessionContext, SimpleLogger logger)
        {
            return ProcessLayoutToolbarItemTranslations(false, sessionContext, logger);
        }

        /// <summary>
        /// Process the localization paths changes of translation table.
        /// </summary>
        /// <param name="applyChanges">True if apply changes to database. False if analyze data.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>A tuple with info and error message list.</returns>
        private static Tuple<List<string>, List<string>> ProcessLayoutToolbarItemTranslations(bool applyChanges, ISessionContext sessionContext, SimpleLogger logger)
        {
            var changes = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            var languagePacks = LocalizationUtils.GetAllLanguagePacks(false, sessionContext);

            // Database has only English language pack. Skipping this patch
            if (languagePacks.Count() > 1)
            {
                using (var connection = new Connection(sessionContext))
                {

                    #region Create table to backup language packs data

                    // Create a table to back up the translations before they are changed
                    var command = connection.CreateCommand();
                    command.CommandText = CREATE_COPY_TRANSLATIONS_TABLE;
                    command.CommandType = CommandType.Text;
                    int attempts = 0;
                    string errorCreateCopyTranslationTableMessages = string.Empty;
                    while (applyChanges && attempts < MAX_CREATE_BACKUPTABLE_ATTEMPTS)
                    {
                        try
                        {
                            command.ExecuteNonQuery();
                            break;
                        }
                        catch (Exception exception)
                        {
                            attempts++;
                            errorCreateCopyTranslationTableMessages += exception.ToString();
                            Thread.Sleep(1000);
                        }
                    }

                    if (attempts == MAX_CREATE_BACKUPTABLE_ATTEMPTS)
                    {
                        changes.Item2.Add("Bradalin_Def_Translations table was not copied to Bradalin_def_translations_before2017_3. " + errorCreateCopyTranslationTableMessages);
                    }
                    else if (!string.IsNullOrEmpty(errorCreateCopyTranslationTableMessages))
                    {
                        changes.Item1.Add("Copy of Bradalin_Def_Translations table was not created in the first time. " + errorCreateCopyTranslationTableMessages);
                    }
                    #endregion

                    #region Drop and Create Stored Procedures

                    var cmdDropSP = connection.CreateCommand();
                    cmdDropSP.CommandText = DELETE_TRANSLATIONS_SP;
                    cmdDropSP.CommandType = CommandType.Text;
                    if (applyChanges)
                    {
                        cmdDropSP.ExecuteNonQuery();
                    }

                    var cmdCreateSP = connection.CreateCommand();
                    cmdCreateSP.CommandText = string.Format(UPDATE_TRANSLATIONS_SP, languagePacks.Count());
                    cmdCreateSP.CommandType = CommandType.Text;
                    if (applyChanges)
                    {
                        cmdCreateSP.ExecuteNonQuery();
                    }

                    #endregion

                    #region Collect Localization Paths

                    IEnumerable<ILayoutMetaDataBrief> layouts = Meta.Readonly.GetAllBrief<ILayoutMetaDataBrief>(sessionContext);

                    // Collect localization paths changes ONLY for English language pack because all language packs has same keys for specific property.
                    var translations = GetTransalations(connection, logger);

                    #endregion

                    #region Apply changes by layout

                    foreach (ILayoutMetaDataBrief layoutBrief in layouts)
                    {
                        try
                        {
                            using (logger.PushLevel(layoutBrief.Name, "Layout"))
                            {
                                if (translations.ContainsKey(layoutBrief.Name))
                                {
                                    ProcessLayoutMeta(applyChanges, layoutBrief.Name, connection, sessionContext, logger, languagePacks.Count() - 1, translations[layoutBrief.Name]);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            changes.Item2.Add(exception.ToString());
                        }
                    }

                    #endregion

                    #region Drop Stored Procedures

                    if (applyChanges)
                    {
                        cmdDropSP.ExecuteNonQuery();
                    }

                    #endregion
                }

                changes.Item1.AddRange(logger.Messages);
            }

            return changes;
        }

        /// <summary>
        /// Processes the localization paths changes of only one layout.
        /// </summary>
        /// <param name="applyChanges">True if apply changes to database. False if analyze data.</param>
        /// <param name="layoutName">Layout name.</param>
        /// <param name="connection">The database connection.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="nonEnglishLanguagePackCount">Quantity of language packs - 1.</param>
        /// <param name="translations">Translation pairs (property name, text) of the layout.</param>
        /// <returns>Quantity of affected rows.</returns>
        private static int ProcessLayoutMeta(bool applyChanges, string layoutName, IConnection connection, ISessionContext sessionContext, SimpleLogger logger, int nonEnglishLanguagePackCount, Dictionary<string, string> translations)
        {
            var layoutMeta = Meta.Writable.Get<LayoutMetaData>(layoutName, sessionContext);
            int affectedRows = 0;
            var oldToNewPaths = new List<Tuple<string, string>>();
            var pathsToDelete = new List<Tuple<string, string>>();

            try
            {
                LayoutMetaDataTranslationCollector.CollectLocalizationPaths(layoutMeta, oldToNewPaths, translations, pathsToDelete);
            }
            catch (Exception exception)
            {
                logger.Log("Error during collection of localization paths. LayoutName=" + layoutName + ". " + exception?.ToString());
                applyChanges = false;
            }

            if (applyChanges)
            {               
                using (var transaction = connection.StartTransaction())
                {
                    var affectedRowsByProperty = UpdateToolbarItemTranslations(oldToNewPaths, pathsToDelete, layoutMeta.Name, nonEnglishLanguagePackCount, connection, sessionContext, logger);
                    affectedRows += affectedRowsByProperty;
                    transaction.Commit();
                }
            }

            return affectedRows;
        }

        /// <summary>
        /// Get a quantity of parameters that will be add in batch. The native limitation is 2000 parameters for each batch.
        /// </summary>
        /// <param name="oldToNewPaths">All localization path changes.</param>
        /// <param name="page">Page to get parameters for batch.</param>
        /// <returns>A list of parameters.</returns>
        private static IEnumerable<string> GetParameters(List<Tuple<string, string>> oldToNewPaths, int page)
        {
            return
                oldToNewPaths
                .Select(x => x.Item2)
                .Skip(page * QUANTITY_OF_PARAMETERS)
                .Take(QUANTITY_OF_PARAMETERS)
                .ToList();
        }

        /// <summary>
        /// Updates the localization paths of a specific layout.
        /// </summary>
        /// <param name="oldToNewPaths">All localization path changes.</param>
        /// <param name="pathsToDelete">Paths (current key, deprecated key) to move aside before the update.</param>
        /// <param name="layoutName">Layout name.</param>
        /// <param name="nonEnglishLanguageCount">Quantity of languages - 1.</param>
        /// <param name="connection">The DB connection.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>Quantity of translations updated.</returns>
        private static int UpdateToolbarItemTranslations(List<Tuple<string, string>> oldToNewPaths, List<Tuple<string, string>> pathsToDelete, string layoutName, int nonEnglishLanguageCount, IConnection connection, ISessionContext sessionContext, SimpleLogger logger)
        {
            int affectedRows = 0;

            var command = connection.CreateCommand();
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.CommandText = "UpdateTranslationTable";

            var layoutParameter = command.CreateParameter();
            layoutParameter.ParameterName = "@ObjectName";
            layoutParameter.DbType = DbType.String;
            command.Parameters.Add(layoutParameter);

            var oldParameter = command.CreateParameter();
            oldParameter.ParameterName = "@OldPropertyName";
            oldParameter.DbType = DbType.String;
            command.Parameters.Add(oldParameter);

            var newParameter = command.CreateParameter();
            newParameter.ParameterName = "@NewPropertyName";
            newParameter.DbType = DbType.String;
            command.Parameters.Add(newParameter);

            

            foreach (var deletePath in pathsToDelete)
            {
                newParameter.Value = deletePath.Item2;
                oldParameter.Value = deletePath.Item1;
                layoutParameter.Value = layoutName;
                command.ExecuteNonQuery();
            }

            foreach (Tuple<string,string> changedPath in oldToNewPaths)
            {
                try
                {
                    newParameter.Value = changedPath.Item2;
                    oldParameter.Value = changedPath.Item1;
                    layoutParameter.Value = layoutName;
                    int changes = command.ExecuteNonQuery();
                    if (changes > nonEnglishLanguageCount)
                    {
                        throw new Exception("Concurrency error");
                    }
                    affectedRows += changes;
                }
                catch (ConstraintViolationException)
                {
                    string changedPropertyDescription = "Layout " + layoutName + ", Old PropertyName: '" + changedPath.Item1 + "' New PropertyName: " + changedPath.Item2;
                    logger.Log("Error updating " + changedPropertyDescription);
                }
            }

            return affectedRows;
        }
    }
}
