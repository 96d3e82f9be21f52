/*
 * Carries one software install parameter (name, type, value) and moves such parameters between
 * stored definitions and new data records. GetRelatedInstallationParameters reads the parameter
 * definitions related to one software definition record. CreateInstallationParameterObject turns
 * one parameter into a create command, linked to a software data record, and queues it in a
 * transaction through SaveBatch. The private builders assemble that command's field list and link
 * list. Values read back are always typed as String, and values written always use the "Text"
 * parameter type.
 */
using System;
using System.Collections.Generic;
using static DataLayer.SRDSMConst;

namespace DataLayer
{
    public class InstallationParameter
    {
        public string Name;
        public InstallParameterType ParamType;
        public string ParamValue;
        public string LogicalCategory;
        public bool IsMandatory;

        public InstallationParameter()
        {
        }

        public InstallationParameter(string name, InstallParameterType paramType, string paramValue, bool isMandatory)
        {
            this.Name = name;
            this.ParamType = paramType;
            this.ParamValue = paramValue;
            this.IsMandatory = isMandatory;
        }

        /// <summary>
        /// Returns the record id that SaveBatch.AddNewObject gives the new parameter record. Any
        /// failure while building or adding the command is rethrown as a generic Exception naming
        /// the operation, with the original exception kept as the inner exception.
        /// </summary>
        public static string CreateInstallationParameterObject(ISessionContext sessionContext, ObjectTransaction t, InstallationParameter instParam, string dataSoftwareBOName, string dataSoftwareRecId)
        {
            string softwareDataInstParamRecId = null;
            try
            {
                ObjectCommandData command = MakeInstallationParameterCommand(instParam, dataSoftwareBOName, dataSoftwareRecId);
                softwareDataInstParamRecId = SaveBatch.AddNewObject(sessionContext, t, command);
            }
            catch (Exception ex)
            {
                throw new Exception("Creating FRS_data_dsm_inst_params object", ex);
            }
            return softwareDataInstParamRecId;
        }

        /// <summary>
        /// Queries the software definition table joined to its related parameter definitions,
        /// filtered to the one definition whose primary key equals managedSoftwareRecID. One
        /// InstallationParameter is produced per result row, in the order the query returns them.
        /// </summary>
        public static List<InstallationParameter> GetRelatedInstallationParameters(ISessionContext context, string managedSoftwareRecID)
        {
            List<InstallationParameter> relatedInstallationParameters = new List<InstallationParameter>();
            var frsDataDsmSoftwareQ = new ObjectQuery(context);
            ObjectTable frsDataDsmSoftwareT = frsDataDsmSoftwareQ.AddTable("FRS_def_dsm_software#");
            // The related table name is normalized, so "FRS_def_dsm_inst_params" is joined as
            // "FRS_def_dsm_inst_params#". An empty relation name is passed.
            ObjectTable paramT = frsDataDsmSoftwareQ.AddRelatedTable(null, SRDSMConst.InstallationParametersDefBOType.ToProperBOType(), frsDataDsmSoftwareT, string.Empty);
            frsDataDsmSoftwareQ.AddWhere((r) => r.of[frsDataDsmSoftwareT.TableKey, frsDataDsmSoftwareT.Table.PrimaryKeyFieldRef] == managedSoftwareRecID);
            frsDataDsmSoftwareQ.AddField(paramT.TableKey, paramT.Table.PrimaryKeyFieldRef);
            frsDataDsmSoftwareQ.AddField(frsDataDsmSoftwareT.TableKey, frsDataDsmSoftwareT.Table.PrimaryKeyFieldRef);
            frsDataDsmSoftwareQ.AddFields(paramT.TableKey, new string[] {
                SRDSMConst.ParameterName,
                SRDSMConst.ParameterTypeFieldName,
                SRDSMConst.TextValueFieldName
            });
            // The connection is attached to the query and disposed when the block ends, so rows
            // must be enumerated inside this using block.
            using (var connection = frsDataDsmSoftwareQ.Connection = new Connection(context))
            {
                foreach (var r in frsDataDsmSoftwareQ)
                {
                    var instParam = new InstallationParameter();
                    instParam.Name =r.of[paramT, ParameterName].GetString();
                    // Every parameter read here is typed String and only TextValue is read.
                    // IsMandatory is left false and LogicalCategory is left null.
                    instParam.ParamType = InstallParameterType.String;
                    instParam.ParamValue = r.of[paramT, SRDSMConst.TextValueFieldName].GetString();
                    relatedInstallationParameters.Add(instParam);
                }
            }
            return relatedInstallationParameters;
        }

        /// <summary>
        /// The command targets the normalized data type "FRS_data_dsm_inst_params#". Its single
        /// link ties the new record to the given software data record.
        /// </summary>
        private static ObjectCommandData MakeInstallationParameterCommand(InstallationParameter instParam, string dataSoftwareBOName, string dataSoftwareRecId)
        {
            ObjectCommandData command = new ObjectCommandData();
            string installParamBOName = SRDSMConst.InstallationParametersBOType;
            command.ObjectType = Exts.ToProperBOType(installParamBOName);
            command.ObjectId = "doesNotMatter";
            command.Fields = MakeInstallationParameterFields(instParam);
            command.LinkToExistent = makeInstallationParamLinkToSoftwarePackage(dataSoftwareBOName, dataSoftwareRecId);
            return command;
        }

        private static List<ObjectCommandDataFieldValue> MakeInstallationParameterFields(InstallationParameter instParam)
        {
            // The parameter name is written to both the Name field and DisplayName.
            List<ObjectCommandDataFieldValue> fieldList = new List<ObjectCommandDataFieldValue>(new ObjectCommandDataFieldValue[] {
                new ObjectCommandDataFieldValue {
                    Name=SRDSMConst.ParameterName,
                    Value=instParam.Name
                },
                new ObjectCommandDataFieldValue {
                    Name="DisplayName",
                    Value=instParam.Name
                }
            });

            ObjectCommandDataFieldValue pType = new ObjectCommandDataFieldValue();
            ObjectCommandDataFieldValue pValue = new ObjectCommandDataFieldValue();

            pType.Name = SRDSMConst.ParameterTypeFieldName;
            // ParameterType is always written as "Text" and the value always goes to TextValue,
            // whatever ParamType holds.
            pType.Value = "Text";
            pValue.Name = SRDSMConst.TextValueFieldName;
            pValue.Value = instParam.ParamValue;

            fieldList.Add(pType);
            fieldList.Add(pValue);

            return fieldList;
        }

        private static List<LinkEntry> makeInstallationParamLinkToSoftwarePackage(string softwareDataBOName, string softwareDataId)
        {
            // One link to the software data record, with its BO name normalized and an empty
            // relation name.
            List<LinkEntry> ret = new List<LinkEntry>
            {
                new LinkEntry
                {
                    RelatedObjectType = softwareDataBOName.ToProperBOType(),
                    RelatedObjectId = softwareDataId,
                    Relation = ""
                }
            };
            return ret;
        }
    }
}
