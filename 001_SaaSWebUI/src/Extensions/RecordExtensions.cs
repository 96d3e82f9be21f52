/*
 * Builds a new TModel from a Record by copying each public property's value out of record.tf,
 * indexed by the property name. The property's type decides which Fetch method is used.
 */
using DataLayer;
using System;
using System.Reflection;

namespace SaaS.WebUI.Extensions
{
    public static class RecordExtensions
    {
        public static TModel MapToModel<TModel>(this Record record)
            where TModel : new()
        {
            var model = new TModel();

            // bool and bool? both use FetchBool. Any type not listed, string included, takes
            // FetchString.
            foreach (var prop in typeof(TModel).GetProperties())
                if (prop.PropertyType == typeof(bool?) || prop.PropertyType == typeof(bool))
                    prop.SetValue(model, record.tf[prop.Name].FetchBool());
                else if (prop.PropertyType == typeof(DateTime))
                    prop.SetValue(model, record.tf[prop.Name].FetchDateTime());
                else if (prop.PropertyType == typeof(short?))
                    prop.SetValue(model, record.tf[prop.Name].FetchShort());
                else
                    prop.SetValue(model, record.tf[prop.Name].FetchString());

            return model;
        }
    }
}
