/*
 * Loads form data, view data and default data for an object, and saves or runs an action on
 * client-sent data. Save and TakeAction take untyped payloads and return an
 * ObjectTransactionResponse.
 */
using System.Collections.Generic;
using DataLayer;
using HEAT.WebUI.Models;
using HEAT.WebUI.ObjectTransaction;

namespace HEAT.WebUI
{
	public interface IClientData
	{
		FormViewData GetFormData(string formName, string objectId);

		FormViewData GetFormViewData(string layoutName, string viewName, string objectId);

		FormViewData GetObjectDefaultData(string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData, IEnumerable<string> formNames);

		ObjectTransactionResponse Save(object data, object actionParams, object promptParams);

		ObjectTransactionResponse TakeAction(object data, object actionParams, object promptParams);
	}
}
