/*
 * Publishes form data loading, object defaults, saving and action execution on the
 * "ObjectWorkspace" Ext Direct API. Each method passes its arguments straight to an injected
 * IClientData and serializes the result with a private converter that writes Currency values as
 * their string form. The converter only writes: any attempt to read a Currency from JSON throws.
 */
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI;
using HEAT.WebUI.Models;
using HEAT.WebUI.ObjectTransaction;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS.Shared;
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.MVC.DirectControllers
{
    [DirectApi("ObjectWorkspace")]
    public class ClientDataController : DirectController
    {
        /// <summary>
        /// Set once in the constructor; every Direct method here calls through it.
        /// </summary>
        private IClientData clientData;

        public ClientDataController(IClientData clientData)
        {
            this.clientData = clientData;
        }

        #region Direct Methods

        public DirectResult GetFormData(string formName, string objectId)
        {
            var result = clientData.GetFormData(formName, objectId);

            return Json(result, new CurrencyConverter());
        }

        public DirectResult GetFormViewData(string layoutName, string viewName, string objectId)
        {
            var result = clientData.GetFormViewData(layoutName, viewName, objectId);

            return Json(result, new CurrencyConverter());
        }

        public DirectResult GetObjectDefaultData(string objectType, string objectId, DependentInfo dependentInfo, DataModel masterData, List<string> formNames)
        {
            var result = clientData.GetObjectDefaultData(objectType, objectId, dependentInfo, masterData, formNames);

            return Json(result, new CurrencyConverter());
        }

        public DirectResult Save(SerializableDictionary<string, SaveDataItem> data, ActionParams actionParams, List<PromptData> promptParams)
        {
            // Save and TakeAction take the same parameters and differ only in which IClientData
            // method runs.
            var result = clientData.Save(data, actionParams, promptParams);

            return Json(result, new CurrencyConverter());
        }

        public DirectResult TakeAction(SerializableDictionary<string, SaveDataItem> data, ActionParams actionParams, List<PromptData> promptParams)
        {
            ObjectTransactionResponse response = clientData.TakeAction(data, actionParams, promptParams);

            return Json(response, new CurrencyConverter());
        }

        #endregion

        /// <summary>
        /// Matches only the exact Currency type, since CanConvert compares types for equality, so
        /// derived types get default serialization.
        /// </summary>
        private class CurrencyConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(Currency) == objectType;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Incoming JSON is never converted to Currency through this converter.
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A non-null value is written as its ToString text and null is written as JSON
                // null.
                if (value != null)
                {
                    writer.WriteValue(value.ToString());
                }
                else
                {
                    writer.WriteValue(value);
                }
            }
        }
    }
}
