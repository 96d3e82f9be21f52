/*
 * Creates a Task.ComputerProvisioning object in a transaction and then has the software profile
 * create its software data packages and link them to the task and to the details object.
 * DSMRequest reads the IgnoreMaintenanceTime flag and calls CreateTaskComputerProvisioning. That
 * method builds the save command with MakeTaskComputerProvisioningCommand, which takes its fields
 * from MakeTaskComputerProvisioningFields and its links from makeTaskComputerProvisioningLinkToBO.
 * The task must be saved first, because the profile call needs the new task id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Shared;

namespace DataLayer
{    
    public class SimpleSoftwareProvisioningReqHandler
    {
        /// <summary>
        /// Returns true whenever it finishes; failures surface as exceptions. If
        /// IgnoreMaintenanceTime is present in the details values it must hold a bool, or the cast
        /// throws. When it is absent the flag is false.
        /// </summary>
        public static bool DSMRequest(ISessionContext sessionContext, ObjectTransaction t, 
            SaveDataItem parentBO, SaveDataItem parentObjectDetails, string requestType, CI ciObject, 
            BradalinDsmSoftwareProfile softwareProfile, BradalinDsmHardwareProfile hardwareProfile)
        {
            bool ignore = false;
            if (parentObjectDetails.values.ContainsKey("IgnoreMaintenanceTime"))
            {
                ignore = (bool)parentObjectDetails.values["IgnoreMaintenanceTime"];
            }

            string taskDSMid = CreateTaskComputerProvisioning(sessionContext, t, 
                parentBO, requestType, ignore,ciObject, softwareProfile, hardwareProfile);

            // Uses the id returned by the step above, so the two calls cannot be reordered.
            softwareProfile.createAndLinkSoftwareDataPackagesWithParamsToTaskAndDetails(sessionContext, t,taskDSMid, parentObjectDetails.objectType, parentObjectDetails.objectId);

            return true;
        }
        private static ObjectCommandData MakeTaskComputerProvisioningCommand(SaveDataItem parentBO, string requestType, bool? ignoreMaintenanceTimeFrame
            , CI ci, BradalinDsmSoftwareProfile dSMSoftwareProfile, BradalinDsmHardwareProfile hardwareProfile)
        {
            ObjectCommandData o = new ObjectCommandData();

            string objectType = "Task.ComputerProvisioning";
            // The type name is normalized through ToProperBOType before the save.
            o.ObjectType = objectType.ToProperBOType();
            o.Fields = MakeTaskComputerProvisioningFields(requestType, ci, hardwareProfile, ignoreMaintenanceTimeFrame);
            o.LinkToExistent = makeTaskComputerProvisioningLinkToBO(parentBO.objectType, parentBO.objectId, ci, dSMSoftwareProfile);

            return o;
        }

        /// <summary>
        /// Any failure while building or saving the command is rethrown with a fixed message, and
        /// the original exception is kept as InnerException.
        /// </summary>
        private static string CreateTaskComputerProvisioning(ISessionContext sessionContext, ObjectTransaction t, 
            SaveDataItem parentBO, string requestType, bool? ignoreMaintenanceTimeFrame
            , CI ci, BradalinDsmSoftwareProfile dSMSoftwareProfile, BradalinDsmHardwareProfile hardwareProfile)
        {
            string dsmTaskObjectId = null;

            try
            {
                ObjectCommandData taskProvObjectBO = MakeTaskComputerProvisioningCommand(parentBO, requestType, ignoreMaintenanceTimeFrame, ci ,dSMSoftwareProfile, hardwareProfile);
                dsmTaskObjectId = SaveBatch.AddNewObject(sessionContext, t, taskProvObjectBO);

            }
            catch (Exception ex) { throw new Exception("Creating Task.SoftwareInstallation object", ex); }

            return dsmTaskObjectId;
        }

        /// <summary>
        /// hardwareProfile and its Name and RecId must be non-null, since each is read with
        /// ToString. ignoreMaintenanceTimeFrame comes from a plain bool in DSMRequest, so it is
        /// written as "True" or "False".
        /// </summary>
        private static List<ObjectCommandDataFieldValue> MakeTaskComputerProvisioningFields(string taskRequestType, CI ci, BradalinDsmHardwareProfile hardwareProfile, bool? ignoreMaintenanceTimeFrame)
        {
            string subject = string.Empty;
            // Only the three listed request types get a matching subject. Any other type still
            // produces a task, with the fallback subject and the raw type in RequestType.
            switch (taskRequestType)
            {
                case "Install Software":
                    subject = "Software Installation";
                    break;
                case "Uninstall Software":
                    subject = "Software Uninstallation";
                    break;
                case "Provision Computer":
                    subject = "Computer Provivioning";
                    break;
                default:
                    subject = "Invalid Task request type";
                    break;
            }

            List<ObjectCommandDataFieldValue> taskComputerProvisioningFields = new List<ObjectCommandDataFieldValue>() {
            new ObjectCommandDataFieldValue() {
            Name = "DSMStatus",
            Value = "Requested"
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "Status",
                Value = "Logged"
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "Subject",
                Value = subject
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "RequestType",
                Value = taskRequestType
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "IgnoreMaintenanceTime",
                Value = ignoreMaintenanceTimeFrame.ToString()
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "HWProfile",
                Value = hardwareProfile.Name.ToString()
            },
            new ObjectCommandDataFieldValue()
            {
                Name = "HWProfile_Valid",
                Value = hardwareProfile.RecId.ToString()
            }
            };

            // The CI link fields are added only when a CI is given. Without one, the task has
            // seven fields.
            if (ci != null)
            {
                taskComputerProvisioningFields.Add(new ObjectCommandDataFieldValue()
                {
                    Name = "CILink_RecID",
                    Value = ci.RecId
                });

                taskComputerProvisioningFields.Add(new ObjectCommandDataFieldValue()
                {
                    Name = "CILink_Category",
                    Value = ci.BOName
                });
            }

            return taskComputerProvisioningFields;
        }

        /// <summary>
        /// Links the task to the parent object, to the software profile and, when a CI is given, to
        /// the CI, all with an empty relation. dSMSoftwareProfile must be non-null.
        /// </summary>
        private static List<LinkEntry> makeTaskComputerProvisioningLinkToBO(string contextBOName, string contextRecId, CI ci, BradalinDsmSoftwareProfile dSMSoftwareProfile)
        {
            List<LinkEntry> listLinkEntries = new List<LinkEntry>();

            LinkEntry link = new LinkEntry();

            //used to link the task DSM with the parent BO from where the task was created
            link.RelatedObjectType = contextBOName.ToProperBOType();
            link.RelatedObjectId = contextRecId;
            link.Relation = "";
            listLinkEntries.Add(link);

            //used to be linked with dsm software profile from where the task is related
            LinkEntry linkDSM = new LinkEntry();

            linkDSM.RelatedObjectType = dSMSoftwareProfile.BOName;
            linkDSM.RelatedObjectId = dSMSoftwareProfile.RecId;
            linkDSM.Relation = "";
            listLinkEntries.Add(linkDSM);


            if (ci != null)
            {

                LinkEntry linkCi = new LinkEntry();
                linkCi.RelatedObjectType = ci.BOName;
                linkCi.RelatedObjectId = ci.RecId;
                linkCi.Relation = "";

                listLinkEntries.Add(linkCi);
            }

            return listLinkEntries;
        }
    }

}
