/*
 * Exposes script-callable web methods that read and rename the incident table's three
 * classification fields: level one, level two and an optional level three. GetIncidentLevels looks
 * the fields up in read-only metadata and resolves each field's validation list to a table
 * reference and display name. It returns all of this packed into IncidentLevelData.
 * UpdateIncidentLevels checks the posted aliases and writes them as field display names. Inside
 * one transaction it then relabels matching controls on incident forms and matching headers on
 * incident grids, and shows or hides level-three controls. AddField builds a field definition from
 * a type string and saves it through BusinessObjectCtrl.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using System.ServiceModel;
//below WS classes
using System.Web.Services;
using System.ComponentModel;
using System.Web.Script.Services;
using Microsoft.AspNetCore.Http;
using ServiceManager.Data;
//-- DataLayer classes

using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition;

using SaaS.WebUI.AdminControllers;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;


namespace SaaS.WebUI.AppSetup.Services {

    /// <summary>
    /// String constants for the incident table reference, the view-type field and its help desk and
    /// service desk values, and the matching layout ids, layout names, mobile layout names and
    /// modal form names.
    /// </summary>
    class IncidentViewChangeConstants
    {
        public const string TableRef = "Incident#";
        public const string ViewTypeFieldName = "ViewType";
        public const string TabTitle = "Incident";
        public const string MobileTabTitle = "Incidents";
        public const string HelpDesk_LayoutId = "helpdesk";
        public const string ServiceDesk_LayoutId = "servicedesk";
        public const string HelpDesk_LayoutName = "IncidentLayout.HelpDesk";
        public const string ServiceDesk_LayoutName = "IncidentLayout.ServiceDesk";
        public const string HelpDesk_MobileLayoutName = "Help Desk Incident Mobile Layout";
        public const string ServiceDesk_MobileLayoutName = "Incident Mobile Layout";
        public const string HelpDesk_ViewTypeFieldValue = "frsHelpDesk";
        public const string ServiceDesk_ViewTypeFieldValue = "frsServiceDesk";
        public const string HelpDesk_ModalFormName = "Incident.DataEntry.HelpDesk";
        public const string ServiceDesk_ModalFormName = "Incident.DataEntry";
    }

    /// <summary>
    /// Plain data holder for a counter definition; InitialValue is kept as text while
    /// CurrentMaxValue is a decimal.
    /// </summary>
    public class CounterDef
    {
        public string Name;
        public string InitialValue;
        public int Increment;
        public decimal CurrentMaxValue;
    }

    /// <summary>
    /// ScriptService lets browser script call the web methods below and exchange JSON with them.
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.AppSetup.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    
    public class IncidentLevelService : AppWebService
    {
        /// <summary>
        /// ASMX instantiates web services through a parameterless constructor, so this one must
        /// stay.
        /// </summary>
        public IncidentLevelService() { }

        /// <summary>
        /// Lets code that already holds an ASP.NET Core HttpContext construct the service directly
        /// through the base class.
        /// </summary>
        public IncidentLevelService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }

        #region scripted Web Methods
        /// <summary>
        /// Returns an IncidentLevelData when both the level-one and level-two fields exist, and an
        /// anonymous object with success false otherwise. The session context is built by
        /// converting the current System.Web request context.
        /// </summary>
        [WebMethod(Description = "toggles the business rule disbaled flag)", EnableSession = false)]
        public object GetIncidentLevels()
        {
            IncidentLevelData ilData = null;

            SessionContext context = new SessionContext(ContextConverter.Convert(System.Web.HttpContext.Current));

            // The incident table is looked up under "Incident#"; if it is missing, the method
            // stops before any field lookup.
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(IncidentLevelService.IncidentTableName, context);
            if(table == null)
            {
                return new { success = false, message = "Incident# not found" };
            }
            IFieldMetaData fldLevelOne = table.FindObjectField(IncidentLevelService.LevelOneName);
            IFieldMetaData fldLevelTwo = table.FindObjectField(IncidentLevelService.LevelTwoName);
            IFieldMetaData fldLevelThree = table.FindObjectField(IncidentLevelService.LevelThreeName);

            // Levels one and two are both required; level three is optional and only sets
            // includeLevelThree.
            if (fldLevelOne != null && fldLevelTwo != null)
            {
                ilData = new IncidentLevelData();
                ilData.levelOneName = fldLevelOne.FieldName;
                ilData.levelOneAlias = fldLevelOne.DisplayName;

                // These out variables are reused for all three levels; GetValidationData resets
                // both to null first, so values from an earlier level never carry over.
                string validationRef = null;
                string validationAlias = null;

                GetValidationData(table, fldLevelOne, out validationRef, out validationAlias, context);
                ilData.levelOneValidationTableRef = validationRef;
                ilData.levelOneValidationTableAlias = validationAlias;

                ilData.levelTwoName = fldLevelTwo.FieldName;
                ilData.levelTwoAlias = fldLevelTwo.DisplayName;
                GetValidationData(table, fldLevelTwo, out validationRef, out validationAlias, context);
                ilData.levelTwoValidationTableRef = validationRef;
                ilData.levelTwoValidationTableAlias = validationAlias;

                if (fldLevelThree != null)
                {
                   
                    ilData.includeLevelThree = true;
                    ilData.levelThreeName = fldLevelThree.FieldName;
                    ilData.levelThreeAlias = fldLevelThree.DisplayName;
                    GetValidationData(table, fldLevelThree, out validationRef, out validationAlias, context);
                    ilData.levelThreeValidationTableRef = validationRef;
                    ilData.levelThreeValidationTableAlias = validationAlias;
                }
                else
                {
                    // The empty strings go through the alias setter, so levelThreeAlias reads back
                    // as empty rather than falling back to the name; the validation refs stay
                    // null.
                    ilData.includeLevelThree = false;
                    ilData.levelThreeName = String.Empty;
                    ilData.levelThreeAlias = String.Empty;
                }
            }

            if (ilData != null)
            {
                return ilData;
            }
            else
            {
                return new { success = false, message = "Fields not found" };
            }
        }

        /// <summary>
        /// Checks the posted aliases and returns { success, fails, message } when any is missing.
        /// Otherwise it renames the fields, updates incident forms and grids inside a transaction,
        /// and returns { success = true }.
        /// </summary>
        [WebMethod(Description = "toggles the business rule disbaled flag)", EnableSession = false)]
        public object UpdateIncidentLevels(IncidentLevelData ilData)
        {
            Microsoft.AspNetCore.Http.HttpContext ctx = ContextConverter.Convert(System.Web.HttpContext.Current);
            SessionContext context = new SessionContext(ctx);

            if (ilData == null)
            {
                return new { success = false, message = "IncidentLevelData not found" };
            }

            // Because the alias getters fall back to the field names, an alias posted as null with
            // its name set passes. An empty string, or null with no name, adds an error entry.
            List<object> listErrors = new List<object>();
            VerifyAliasValidity(ilData.levelOneAlias, "levelOneAlias", listErrors);
            VerifyAliasValidity(ilData.levelTwoAlias, "levelTwoAlias", listErrors);
            // The level-three alias is checked only when level three is being included.
            if (ilData.includeLevelThree)
            {
                VerifyAliasValidity(ilData.levelThreeAlias, "levelThreeAlias", listErrors);
            }

            if (listErrors.Count > 0)
            {
                return new { success = false, fails = listErrors, message = "failed!" };
            }

            TableMetaData table = Meta.Writable.Get<TableMetaData>(IncidentLevelService.IncidentTableName, context);
            // The `as` casts yield null when a field is not the writable R1 type; that case then
            // takes the "Fields not found" branch.
            MetaDataDefinition.Revisions.R1.FieldMetaData fldLevelOne = table.FindObjectField(IncidentLevelService.LevelOneName) as MetaDataDefinition.Revisions.R1.FieldMetaData;
            MetaDataDefinition.Revisions.R1.FieldMetaData fldLevelTwo = table.FindObjectField(IncidentLevelService.LevelTwoName) as MetaDataDefinition.Revisions.R1.FieldMetaData;
            MetaDataDefinition.Revisions.R1.FieldMetaData fldLevelThree = table.FindObjectField(IncidentLevelService.LevelThreeName) as MetaDataDefinition.Revisions.R1.FieldMetaData;

            // The old aliases start empty; the rename methods skip an empty old alias, so a level
            // three that is not updated renames nothing.
            string strLevelOneOldAlias = string.Empty;
            string strLevelTwoOldAlias = string.Empty;
            string strLevelThreeOldAlias = string.Empty;

            if (fldLevelOne != null && fldLevelTwo != null)
            {
                strLevelOneOldAlias = fldLevelOne.DisplayName;
                fldLevelOne.DisplayName = ilData.levelOneAlias;
                
                strLevelTwoOldAlias = fldLevelTwo.DisplayName;
                fldLevelTwo.DisplayName = ilData.levelTwoAlias;

                // The level-three display name is only written when that field exists and is
                // included.
                if (fldLevelThree != null && ilData.includeLevelThree)
                {
                    strLevelThreeOldAlias = fldLevelThree.DisplayName;
                    fldLevelThree.DisplayName = ilData.levelThreeAlias;
                }

                // The table update and every form and grid update happen inside this transaction,
                // and Commit is reached only after all of them have run.
                using (IConnection connection = new Connection(SessionContext))
                {
                    ITransaction trans = connection.StartTransaction();
                    Meta.Writable.Update(table, context);

                    #region Update forms
                    // Forms are listed from read-only metadata, filtered by TableRef
                    // case-insensitively, then each one is reloaded by name from writable metadata
                    // so edits land on a copy that can be saved.
                    Meta.Readonly.GetAll<FormMetaData>(context)
                        .Where(f =>
                            string.Equals(IncidentLevelService.IncidentTableName, f.TableRef, StringComparison.InvariantCultureIgnoreCase))
                        .ToList()
                        .ForEach(form =>
                        {
                            FormMetaData frmMetaData = Meta.Writable.Get<FormMetaData>(form.Name, context);
                            
                            #region rename forms label
                            // The comparison here is ordinal, so a change of case alone, such as
                            // "service" to "Service", still counts as a rename.
                            if (!string.Equals(strLevelOneOldAlias, ilData.levelOneAlias))
                            {
                                RenameFormDataLabels(fldLevelOne.FieldName, strLevelOneOldAlias, ilData.levelOneAlias, frmMetaData, context);
                            }
                            if(!string.Equals(strLevelTwoOldAlias, ilData.levelTwoAlias))
                            {
                                RenameFormDataLabels(fldLevelTwo.FieldName, strLevelTwoOldAlias, ilData.levelTwoAlias, frmMetaData, context);
                            }
                            #endregion

                            #region toggle level three
                            // Level-three visibility is applied to every incident form on each
                            // save, even when no alias changed. A missing level-three field passes
                            // null, and Show/HideLevelThree then return without changes.
                            if(ilData.includeLevelThree)
                            {
                                ShowLevelThree(fldLevelThree?.FieldName, frmMetaData,context);
                                if(!string.Equals(strLevelThreeOldAlias, ilData.levelThreeAlias))
                                {
                                    RenameFormDataLabels(fldLevelThree?.FieldName, strLevelThreeOldAlias, ilData.levelThreeAlias, frmMetaData, context);
                                }
                            }
                            else
                            {
                                HideLevelThree(fldLevelThree?.FieldName, frmMetaData, context);
                            }
                            #endregion
                        });
                    #endregion

                    #region Update Grids
                    // Grids are only touched when at least one alias changed; level three counts
                    // only while it is included.
                    if (!string.Equals(strLevelOneOldAlias, ilData.levelOneAlias) || !string.Equals(strLevelTwoOldAlias, ilData.levelTwoAlias) ||
                        (ilData.includeLevelThree && !string.Equals(strLevelThreeOldAlias, ilData.levelThreeAlias)))
                        {

                        // Update Grids
                        Meta.Readonly.GetAll<GridMetaData>(context)
                            .Where(f => string.Equals(IncidentLevelService.IncidentTableName, f.TableRef, StringComparison.InvariantCultureIgnoreCase))
                            .ToList()
                            .ForEach(grid =>
                            {
                                GridMetaData grid_ = Meta.Writable.Get<GridMetaData>(grid.Name, context);

                                // Levels whose alias did not change can be passed here anyway,
                                // because RenameGridColumhHeaders returns early when the old and
                                // new aliases are equal.
                                RenameGridColumhHeaders(fldLevelOne.FieldName, strLevelOneOldAlias, ilData.levelOneAlias, grid_, context);
                                RenameGridColumhHeaders(fldLevelTwo.FieldName, strLevelTwoOldAlias, ilData.levelTwoAlias, grid_, context);

                                if (fldLevelThree != null && ilData.includeLevelThree)
                                {
                                    RenameGridColumhHeaders(fldLevelThree.FieldName, strLevelThreeOldAlias, ilData.levelThreeAlias, grid_, context);
                                }
                            }); 
                        #endregion
                    }
                    // The commit comes after the table, form and grid updates above.
                    trans.Commit();
                }

            }
            else
            {
                // Reached when level one or level two is absent or not of the writable field type.
                return new { success = false, message = "Fields not found" };
            }

            return new { success = true };
        }

        #endregion scripted Web Methods

        /// <summary>
        /// Makes every data control bound to the field visible, matching FieldRef
        /// case-insensitively. Each match also has its visibility expression replaced with a
        /// literal true. The form is saved once, and only if at least one control matched.
        /// </summary>
        private void ShowLevelThree(string strFieldRef, FormMetaData frmMetaData, ISessionContext context)
        {
            if (frmMetaData == null || String.IsNullOrEmpty(strFieldRef))
            {
                return;
            }

            bool dirty = false;
            foreach (FormDataControlMetaData control in frmMetaData.Controls.Values.Where(cntrl => cntrl is FormDataControlMetaData &&
                    strFieldRef.Equals(((FormDataControlMetaData)cntrl).FieldRef, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Set visible
                control.Visible = true;

                // A fresh expression holding a literal true replaces whatever visibility
                // expression the control had before.
                ExpressionMetaData exp = new ExpressionMetaData();
                exp.Tree = new ExpressionMetaData.LiteralNode
                {
                    Kind = ExpressionMetaData.NodeKind.Literal,
                    Value = true
                };
                control.VisibleExpression = exp;
                dirty = true;
            }
            
            // Update Form
            if (dirty)
            {
                // Skipping the save when nothing matched avoids writing forms that have no
                // level-three control.
                Meta.Writable.Update(frmMetaData, context);
            }
        }

        /// <summary>
        /// Mirror of ShowLevelThree: matching controls get Visible false and a literal false
        /// visibility expression, and the form is saved only if one matched.
        /// </summary>
        private void HideLevelThree(string strFieldRef, FormMetaData frmMetaData, ISessionContext context)
        {
            if (frmMetaData == null || String.IsNullOrEmpty(strFieldRef))
            {
                return;
            }

            bool dirty = false;

            foreach (FormDataControlMetaData control in frmMetaData.Controls.Values.Where(cntrl => cntrl is FormDataControlMetaData &&
                strFieldRef.Equals(((FormDataControlMetaData)cntrl).FieldRef, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Set visible
                control.Visible = false;

                ExpressionMetaData exp = new ExpressionMetaData();
                exp.Tree = new ExpressionMetaData.LiteralNode
                {
                    Kind = ExpressionMetaData.NodeKind.Literal,
                    Value = false
                };
                control.VisibleExpression = exp;
                dirty = true;
            }

            // Update Form
            if (dirty)
            {
                Meta.Writable.Update(frmMetaData, context);
            }
        }

        /// <summary>
        /// Follows the chain from the field name in ValidatedFields, to its validator ref, to the
        /// validation list, to that list's TableRef, to the table's display name. A missing link
        /// leaves both outputs null. If only the last table lookup fails, validationRef is set
        /// while validationAlias stays null. Despite its parameter name, it is called for all three
        /// levels.
        /// </summary>
        private void GetValidationData(ITableMetaData table, IFieldMetaData fldLevelOne,out string validationRef,out string validationAlias, ISessionContext context)
        {
            validationAlias = null;
            validationRef = null;

            if (table.ValidatedFields != null)
            {
                if (table.ValidatedFields.ContainsKey(fldLevelOne.FieldName))
                {
                    IValidatedFieldMetaData validatedField = table.ValidatedFields[fldLevelOne.FieldName];
                    if (validatedField != null)
                    {
                        IValidationListDefinition validationList = Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, context);
                        if (validationList != null)
                        {
                            if (validationList.TableRef != null)
                            {
                                validationRef = validationList.TableRef;

                                ITableMetaData validationTable = Meta.Readonly.Get<ITableMetaData>(validationList.TableRef, context);
                                if (validationTable != null)
                                {
                                    validationAlias = validationTable.DisplayName;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        #region RENAME METHODS
        /// <summary>
        /// Replaces a label only where the control is bound to the field and its current label
        /// equals the old alias, ignoring case. For example, with old "Service" and new "Business
        /// Service", a label "service" is renamed but "Service Type" is left as is. It does nothing
        /// when any input is empty or the aliases are identical.
        /// </summary>
        public void RenameFormDataLabels(string strFieldRef, string strOldAlias, string strNewAlias, FormMetaData frmMetaData, ISessionContext context)
        {
            if (frmMetaData == null || String.IsNullOrEmpty(strFieldRef) || String.IsNullOrEmpty(strOldAlias) || String.IsNullOrEmpty(strNewAlias) ||
                strNewAlias.Equals(strOldAlias))
            {
                return;
            }

            bool dirty = false;

            foreach(FormLabelControlMetaData control in frmMetaData.Controls.Values.Where(cntrl => cntrl is FormDataControlMetaData && 
            strFieldRef.Equals(((FormDataControlMetaData)cntrl).FieldRef, StringComparison.InvariantCultureIgnoreCase) && 
            strOldAlias.Equals(((FormLabelControlMetaData)(FormDataControlMetaData)cntrl).Label, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Set new label
                control.Label = strNewAlias;
                dirty = true;
            }
            // Update Form
            if (dirty)
            {
                // One save per form, after all matching labels have been changed.
                Meta.Writable.Update(frmMetaData, context);
            }
        }

        /// <summary>
        /// Same matching rule as RenameFormDataLabels, applied to grid columns. Null columns are
        /// skipped, and a header is replaced only when it equals the old alias, ignoring case. The
        /// grid is saved once if anything changed.
        /// </summary>
        public void RenameGridColumhHeaders(string strFieldRef, string strOldAlias, string strNewAlias, GridMetaData gridMetaData, ISessionContext context)
        {
            if(gridMetaData == null || String.IsNullOrEmpty(strFieldRef) || String.IsNullOrEmpty(strOldAlias) || String.IsNullOrEmpty(strNewAlias) ||
                strNewAlias.Equals(strOldAlias))
            {
                return;
            }

            bool dirty = false;

            foreach(GridColumnMetaData column in gridMetaData.Columns.Where(column => column != null && strFieldRef.Equals(column.FieldRef, StringComparison.InvariantCultureIgnoreCase) && strOldAlias.Equals(column.Header, StringComparison.InvariantCultureIgnoreCase)))
            {
                column.Header = strNewAlias;
                dirty = true;
            }

            if (dirty)
            {
                Meta.Writable.Update(gridMetaData, context);
            }
        }

        /// <summary>
        /// Adds { id, message } to the shared list when the alias is null or empty; a
        /// whitespace-only alias passes. An empty id makes the check a no-op.
        /// </summary>
        private void VerifyAliasValidity(string strAliasValue, string strAliasID, List<Object> lstErrors)
        {
            if (string.IsNullOrEmpty(strAliasID))
            {
                return;
            }

            if (string.IsNullOrEmpty(strAliasValue))
            {
                lstErrors.Add(new { id = strAliasID, message = "Value required" });
            }
        }
        #endregion

        #region Counter Methods

        /// <summary>
        /// Builds a nullable, stored field whose display and designer names are both the alias, and
        /// sets its data type from the type string. The field is serialized to JSON as the only
        /// added item and saved with empty dictionaries. The method returns whatever
        /// SaveBusinessObject returns.
        /// </summary>
        public object AddField(string strTableName, string strFieldname, string strFieldalias, string type, string strSettings, ISessionContext sessionContext)
        {
            FieldMetaData field = CreateField(GetDataType(type), strSettings);
            field.FieldName = strFieldname;
            field.DisplayName = strFieldalias;
            field.DesignerName = strFieldalias;
            field.Nullable = true;
            field.Stored = true;
            field.DataType = GetDataType(type);

            TableMetaData table = Meta.Writable.Get<TableMetaData>(strTableName, sessionContext);
            // For a table in a group, the second timestamp passed to the save comes from the group
            // table instead of this one.
            DateTime lastModifyTime = table.LastModified;
                // Handle group tables
                if (table.IsGroupMember())
                {
                // The group table name is the table name with "#" appended, e.g. "Incident"
                // becomes "Incident#".
                var cls = table.TableName + "#";
                    lastModifyTime = Meta.Writable.Get<TableMetaData>(cls, this.SessionContext).LastModified;
                }
                var addedBOs = new List<string>();    
                addedBOs.Add(JsonObject.ObjectToJson(field));
                return BusinessObjectCtrl.SaveBusinessObject(this.SessionContext, table, new Dictionary<string, string>(), new Dictionary<string, string>(), addedBOs, table.LastModified, lastModifyTime, false, null);
        }
        /// <summary>
        /// Int32 has no case here, so "int" is built by CreateTextField; AddField then sets
        /// DataType explicitly, so the stored type is still Int32.
        /// </summary>
        private FieldMetaData CreateField(DBDataType type, string settings)
        {

            switch (type)
            {
                case DBDataType.Number:
                    return CreateNumberField(settings);

                case DBDataType.Boolean:
                    return CreateBooleanField(settings);

                case DBDataType.Date_Time:
                    return CreateDateTimeField(settings);

                default:
                    return CreateTextField(settings);

            }
        }

        private FieldMetaData CreateTextField(string settings)
        {
            FieldMetaData field = new FieldMetaData();

            return field;
        }
        private FieldMetaData CreateNumberField(string settings)
        {
            FieldMetaData field = new FieldMetaData();

            return field;
        }
        private FieldMetaData CreateBooleanField(string settings)
        {
            FieldMetaData field = new FieldMetaData();

            return field;
        }
        private FieldMetaData CreateDateTimeField(string settings)
        {
            FieldMetaData field = new FieldMetaData();

            return field;
        }

        #region Helper methods
        /// <summary>
        /// Matching is case-insensitive through ToLower, so "DateTime" maps to Date_Time. Any
        /// unrecognised string maps to Text, and a null string throws a NullReferenceException.
        /// </summary>
        private DBDataType GetDataType(string strType)
        {
            switch (strType.ToLower())
            {
                case "int":
                    return DBDataType.Int32;
                case "numeric":
                    return DBDataType.Number;
                case "boolean":
                    return DBDataType.Boolean;
                case "datetime":
                    return DBDataType.Date_Time;
            }

            return DBDataType.Text;
        }

        #endregion Helper methods

        #endregion Counter Methods

        /// <summary>
        /// Shape exchanged with script by both web methods. Each alias getter falls back to its
        /// level's field name while no alias has been set.
        /// </summary>
        public class IncidentLevelData
        {
            public string id { get; set; }
            public string levelOneName { get; set; }
            private string m_levelOneAlias;
            public string levelOneAlias
            {
                // With levelOneName "Service" and no alias assigned, levelOneAlias reads
                // "Service".
                get { return m_levelOneAlias ?? levelOneName; }
                set { m_levelOneAlias = value; }
            }

            public string levelOneValidationTableRef { get; set; }
            public string levelOneValidationTableAlias { get; set; }
            public string levelTwoName { get; set; }

            private string m_levelTwoAlias;
            public string levelTwoAlias
            {
                get { return m_levelTwoAlias ?? levelTwoName; }
                set { m_levelTwoAlias = value; }
            }
            
            public string levelTwoValidationTableRef { get; set; }
            public string levelTwoValidationTableAlias { get; set; }
            public bool includeLevelThree { get; set; }
            public string levelThreeName { get; set; }

            private string m_levelThreeAlias;
            public string levelThreeAlias
            {
                get { return m_levelThreeAlias ?? levelThreeName; }
                set { m_levelThreeAlias = value; }
            }
            
            public string levelThreeValidationTableRef { get; set; }
            public string levelThreeValidationTableAlias { get; set; }
        }

        /// <summary>
        /// Table and field names looked up with FindObjectField by both web methods; level one is
        /// "Service", level two "Category", level three "Subcategory".
        /// </summary>
        public const string IncidentTableName = "Incident#";
        public const string LevelOneName = "Service";
        public const string LevelTwoName = "Category";
        public const string LevelThreeName = "Subcategory";

    }
}
