/*
 * Turns a software install or uninstall request into records inside one ObjectTransaction.
 * DSMRequest first creates a software installation task linked to the parent object, the CI and
 * the software definition. It then creates a software data record linked to the parent details and
 * that task. Finally it creates one install parameter record per parameter defined for the
 * package, each linked to the data record. The steps must run in this order because each one needs
 * the record id returned by the one before. Exts supplies the BO type name normalization used
 * throughout.
 */
using System;
using System.Collections.Generic;
using FrsDefDSMSoftware = DataLayer.BradalinDefDSMSoftware;
using static DataLayer.SRDSMConst;

namespace DataLayer
{
    public class SoftwareInstallationReqHandler
    {
        /// <summary>
        /// Returns false only when the software data record comes back without an id. Failures
        /// while creating the task or the parameter records surface as exceptions instead.
        /// </summary>
        public static bool DSMRequest(
           ISessionContext sessionContext,
           ObjectTransaction t,
           SaveDataItem parentBO,
           SaveDataItem parentObjectDetails,
           string requestType,
           CI ciObject,
           FrsDefDSMSoftware softwarePkg)
        {
            bool ignoreMaintenanceTimeFrame = false;
            if (parentObjectDetails.values.ContainsKey(IgnoreMaintenanceTimeFrameFieldName))
            {
                // The stored value is unboxed directly to bool. A null value throws, and a value
                // of any other type, such as a string, throws as well.
                ignoreMaintenanceTimeFrame = (bool)parentObjectDetails.values[IgnoreMaintenanceTimeFrameFieldName];
            }

            // create DSM task
            string taskRecId = CreateTaskSoftwareInstallation(
                sessionContext,
                t,
                parentBO,
                parentObjectDetails,
                requestType,
                ignoreMaintenanceTimeFrame,
                ciObject,
                softwarePkg);

            // add package content object
            List<LinkEntry> links = new List<LinkEntry>(new LinkEntry[]
            {
                FrsDefDSMSoftware.getLinkToExistingObject(parentObjectDetails.objectType,parentObjectDetails.objectId),
                FrsDefDSMSoftware.getLinkToExistingObject(Exts.ToProperBOType(SRDSMConst.TaskSoftwareInstallationBOType), taskRecId)
            });
            // The data record is linked to the parent details object and to the task just created.
            // The task id from the previous step must already exist at this point.
            string dataSoftwareId = FrsDefDSMSoftware.CreateSoftwareDataObject(sessionContext, t, softwarePkg, links);
            if (string.IsNullOrEmpty(dataSoftwareId))
            {
                return false;
            }

            // set parameters
            List<InstallationParameter> installParams = InstallationParameter.GetRelatedInstallationParameters(sessionContext, softwarePkg.RecId);
            foreach (InstallationParameter p in installParams)
            {
                // Each new parameter record is linked to the data record by the constant type
                // name. Returned ids are not kept.
                InstallationParameter.CreateInstallationParameterObject(sessionContext, t, p, DataSoftwareBOType, dataSoftwareId);
            }
            return true;
        }

        #region Task Software Installation 
        /// <summary>
        /// Builds the create command for type "Task#SoftwareInstallation" without setting ObjectId.
        /// Fields come from the request and the parent details, and links come from the parent BO,
        /// CI and software definition.
        /// </summary>
        private static ObjectCommandData MakeTaskSoftwareInstallationCommand(
            SaveDataItem parentBO,
            SaveDataItem parentObjectDetails,
            string requestType,
            bool? ignoreMaintenanceTimeFrame,
            CI ci,
            FrsDefDSMSoftware defDSMSoftware)
        {
            ObjectCommandData command = new ObjectCommandData();
            string taskBOType = SRDSMConst.TaskSoftwareInstallationBOType;
            command.ObjectType = Exts.ToProperBOType(taskBOType);
            command.Fields = MakeTaskSoftwareInstallationFields(requestType, ci, parentObjectDetails, ignoreMaintenanceTimeFrame);
            command.LinkToExistent = makeTaskSoftwareInstallationLinkToBO(parentBO.objectType, parentBO.objectId, ci, defDSMSoftware);
            return command;
        }

        /// <summary>
        /// Any exception while building or queuing the task is rethrown wrapped with the operation
        /// name. On success, the id from SaveBatch.AddNewObject is returned.
        /// </summary>
        private static string CreateTaskSoftwareInstallation(
            ISessionContext sessionContext,
            ObjectTransaction t,
            SaveDataItem parentBO,
            SaveDataItem parentObjectDetails,
            string requestType,
            bool? ignoreMaintenanceTimeFrame,
            CI ci,
            FrsDefDSMSoftware defDSMSoftware)
        {
            string taskId = null;
            try
            {
                ObjectCommandData command 
                    = MakeTaskSoftwareInstallationCommand(parentBO, parentObjectDetails, requestType, ignoreMaintenanceTimeFrame, ci, defDSMSoftware);

                taskId = SaveBatch.AddNewObject(sessionContext, t, command);
            }
            catch (Exception ex)
            {
                throw new Exception("Creating Task.SoftwareInstallation object", ex);
            }
            return taskId;
        }

        /// <summary>
        /// The subject follows the request type by exact, case-sensitive match: "Install Software"
        /// gives "Software Installation" and "Uninstall Software" gives "Software Uninstallation".
        /// Any other value still produces a task, with subject "Invalid Task request type". A null
        /// ignoreMaintenanceTimeFrame is written as an empty string, and false as "False". ci must
        /// not be null.
        /// </summary>
        private static List<ObjectCommandDataFieldValue> MakeTaskSoftwareInstallationFields(string taskRequestType, CI ci, SaveDataItem parentObjectDetails, bool? ignoreMaintenanceTimeFrame)
        {
            string taskSubject = string.Empty;
            switch (taskRequestType)
            {
                case "Install Software":
                    taskSubject = "Software Installation";
                    break;

                case "Uninstall Software":
                    taskSubject = "Software Uninstallation";
                    break;

                default:
                    taskSubject = "Invalid Task request type";
                    break;
            }

            List<ObjectCommandDataFieldValue> fields = new List<ObjectCommandDataFieldValue>(new ObjectCommandDataFieldValue[]
            {
                new ObjectCommandDataFieldValue { Name = DSMStatusFieldName, Value = DSMStatusRequestedValue },
                new ObjectCommandDataFieldValue { Name = StatusFieldName, Value = StatusLoggedValue },
                new ObjectCommandDataFieldValue { Name = SubjectFieldName, Value = taskSubject },
                new ObjectCommandDataFieldValue { Name = RequestTypeFieldName, Value = taskRequestType},
                new ObjectCommandDataFieldValue { Name = IgnoreMaintenanceTimeFrameFieldName, Value = ignoreMaintenanceTimeFrame.ToString()},
                new ObjectCommandDataFieldValue { Name = "CILink_RecID", Value = ci.RecId},
                new ObjectCommandDataFieldValue { Name = "CILink_Category", Value = ci.BOName}
            });

            // set FRS_Software when present
            if (parentObjectDetails.values.TryGetValue(FRS_Software, out object frsSoftwareId)
                && parentObjectDetails.values.TryGetValue(FRS_Software_Valid, out object frsSoftwareValid))
            {
                // Both keys must exist. A key present with a null value throws here on ToString.
                fields.Add(new ObjectCommandDataFieldValue { Name = FRS_Software, Value = frsSoftwareId.ToString() });
                fields.Add(new ObjectCommandDataFieldValue { Name = FRS_Software_Valid, Value = frsSoftwareValid.ToString() });
            }
            return fields;
        }

        /// <summary>
        /// Creates three links: the context BO under its normalized name, the CI under its BO name
        /// as stored (getCI already normalizes it), and the software definition by relationship
        /// name with an empty object type.
        /// </summary>
        private static List<LinkEntry> makeTaskSoftwareInstallationLinkToBO(string contextBOName, string contextRecId, CI ci, FrsDefDSMSoftware defDSMSoftware)
        {
            List<LinkEntry> ret = new List<LinkEntry>
            {
                new LinkEntry
                {
                    RelatedObjectType=contextBOName.ToProperBOType(),
                    RelatedObjectId=contextRecId,
                    Relation=""
                },
                new LinkEntry
                {
                    RelatedObjectType=ci.BOName,
                    RelatedObjectId=ci.RecId,
                    Relation=""
                },
                new LinkEntry
                {
                    RelatedObjectType=string.Empty,
                    RelatedObjectId= defDSMSoftware.RecId,
                    RelationshipName="TaskSoftwareInstallAssociatedFRS_def_dsm_software"
                }

            };
            return ret;
        }

        #endregion
    }

    /// <summary>
    /// String helpers that convert between BO type name forms.
    /// </summary>
    public static class Exts
    {
        /// <summary>
        /// Replaces every '.' with '#'. Otherwise it appends '#' unless one is already at the end.
        /// For example, "Task.SoftwareInstallation" becomes "Task#SoftwareInstallation",
        /// "FRS_data_dsm_inst_params" becomes "FRS_data_dsm_inst_params#", and
        /// "FRS_data_dsm_software#" is unchanged. A null input throws.
        /// </summary>
        public static string ToProperBOType(this string boName)
        {
            if (boName.Contains("."))
            {
                return boName.Replace('.', '#');
            }

            if (boName.EndsWith("#"))
            {
                return boName;
            }

            return $"{boName}#";
        }

        /// <summary>
        /// Cuts the name at the first '.' or '#'. For example, "Task#SoftwareInstallation" becomes
        /// "Task" and "FRS_data_dsm_software#" becomes "FRS_data_dsm_software". Names without
        /// either character are returned unchanged.
        /// </summary>
        public static string ToBaseBOType(this string boName)
        {
            int index = boName.IndexOfAny(new char[] { '.', '#' });
            if (index < 0)
            {
                return boName;
            }

            return boName.Substring(0, index);
        }
    }
}
