using System.Collections.Generic;

using SaaS.WebUI.Escalation.src.entities;

using DataLayer;
using SaaS.Shared;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationClockControlController
    {
        private ISessionContext context;
        public const string ClockControlTableRef = "Bradalin_def_escalation_clock_ctrl#";
        public EscalationClockControlController(ISessionContext cont)
        {
            this.context = cont;
        }

        /// <summary>
        /// Retrieves a dictionary containing clock control insert values.
        /// </summary>
        /// <param name="newClock">The escalation clock control entity containing the new clock state information.</param>
        /// <returns>A dictionary containing clock control insert values.</returns>
        private static Dictionary<string, object> GetClockControlInsertValues(EscalationClockControlEntity newClock)
        {
            Dictionary<string, object> result = new Dictionary<string, object>()
            {
                { "ClockState", newClock.ClockStateName },
                { "ClockState_Valid", newClock.ClockStateId },
                { "ClockControlFieldValue", newClock.ClockControlFieldValue }
            };
            return result;
        }

        /// <summary>
        /// Retrieves a dictionary containing values for updating escalation clock control.
        /// </summary>
        /// <param name="oldClock">The old escalation clock control entity.</param>
        /// <param name="newClock">The new escalation clock control entity.</param>
        /// <returns>A dictionary containing values for updating escalation clock control.</returns>
        public static Dictionary<string, object> GetClockControlUpdateValues(EscalationClockControlEntity oldClock, EscalationClockControlEntity newClock)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (newClock.ClockStateName != oldClock.ClockStateName)
            {
                result.Add("ClockState", newClock.ClockStateName);
            }
            if (newClock.ClockStateId != oldClock.ClockStateId)
            {
                result.Add("ClockState_Valid", newClock.ClockStateId);
            }
            return result;
        }

        /// <summary>
        /// Insert a new Clock Control Condition.
        /// </summary>
        /// <param name="settingId">The ID of the parent Escalation setting.</param>
        /// <param name="clock">The Clock Control Condition to insert.</param>
        /// <param name="tran">The transaction to which to add the operation.</param>
        /// <param name="errors">The errors object.</param>
        public void InsertClockControl(string settingId, EscalationClockControlEntity clock, ObjectTransaction tran, SaveResponseErrors errors, SaasDictionary<string, ChangeLogState> changeLogStates)
        {
            ExecuteAction executeAction = new ExecuteAction();

            string newId = EscalationHelper.GetNewGuid();
            tran.AddInsertChild(true, ClockControlTableRef, newId, "Bradalin_def_escalation_setting#", settingId, "", GetClockControlInsertValues(clock), errors);
            ChangeLogState changeLogState = MetadataServices.ChangeLogHelper.IsChangeLogRequired(this.context, "insert", newId, ClockControlTableRef);
            changeLogStates.Add(newId, changeLogState);
        }

        /// <summary>
        /// Insert more than one Clock Control Condition at once.
        /// </summary>
        /// <param name="settingId">The ID of the parent Escalation setting.</param>
        /// <param name="conditions">A list of Clock Control Conditions to insert.</param>
        /// <param name="tran">The transaction to which to add the operation.</param>
        /// <param name="errors">The errors object.</param>
        public void InsertClockControls(string settingId, List<EscalationClockControlEntity> conditions, ObjectTransaction tran, SaveResponseErrors errors, SaasDictionary<string, ChangeLogState> changeLogStates)
        {
            if (conditions != null && conditions.Count > 0)
            {
                foreach (EscalationClockControlEntity condition in conditions)
                {
                    InsertClockControl(settingId, condition, tran, errors, changeLogStates);
                }
            }
        }

        /// <summary>
        /// Finds the clock state Ids by name 
        /// and sets them in the Clock Control conditions.
        /// </summary>
        /// <param name="data">The Clock Control conditions.</param>
        public void SetClockControlIdsByNames(List<EscalationClockControlEntity> data)
        {
            EscalationController escController = new EscalationController(this.context);
            var clockStates = escController.GetClockStates();

            // set the clock state ids
            foreach (EscalationClockControlEntity condition in data)
            {
                foreach (KeyValuePair<string, string> cs in clockStates)
                {
                    if (condition.ClockStateName == cs.Value)
                    {
                        condition.ClockStateId = cs.Key;
                        break;
                    }
                }
            }
        }
    }
}
