/*
 * Loads one authentication provider's settings from the provider table as a dictionary from field
 * name to value. The field list comes from the members of the provider record accessors, minus
 * those in skipFields, and the query runs on the class's connection. Each field is read as a bool
 * or a string according to its member type. A text ProviderType is then replaced by its enum's
 * integer value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace HEAT.Legacy.Authentication.Sso
{
    public partial class DatabaseProviderSource
    {
        private const string ProviderTableName = "Bradalin_AuthenticationProvider";

        public IDictionary<string, object> GetSsoProviderProps(string providerName)
        {
            // Keys are ordinal, so names that differ only in case stay separate; a name declared
            // by more than one accessor is kept once, with the last type seen winning.
            var members = new Dictionary<string, Type>(StringComparer.Ordinal);
            foreach (var descriptor in ProviderRecord.GetRecordAccessors())
            {
                foreach (var member in descriptor.Members)
                {
                    if (!skipFields.Contains(member.Key))
                    {
                        members[member.Key] = member.Value;
                    }
                }
            }

            var fieldNames = members.Keys.ToArray();
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields(fieldNames);
                query.AddTable(ProviderTableName);
                query.AddWhere(r => r.tf["Name"] == providerName);

                // Every matching row becomes a dictionary keyed by all the selected fields; only
                // the first row is used.
                var rows = query.Select(r => fieldNames.ToDictionary(name => name, name => ReadValue(r, name, members[name]))).ToList();
                if (rows.Count == 0)
                {
                    // An unknown provider name throws instead of returning an empty dictionary.
                    throw new InvalidOperationException($"Authentication provider '{providerName}' is not found.");
                }

                var result = rows[0];
                object providerType;
                if (result.TryGetValue("ProviderType", out providerType) && providerType is string)
                {
                    // Parsing ignores case, so a stored "saml2" matches an alias of SAML and is
                    // replaced by 4; an unrecognized name makes Enum.Parse throw
                    // ArgumentException.
                    result["ProviderType"] = (int)(ExternalAuthenticationType)Enum.Parse(typeof(ExternalAuthenticationType), (string)providerType, true);
                }

                return result;
            }
        }

        private static object ReadValue(Record record, string fieldName, Type memberType)
        {
            if (memberType == typeof(bool))
            {
                // A null bool value reads as false, so bool fields never come back null.
                return record.tf[fieldName].FetchBool() ?? false;
            }

            return record.tf[fieldName].FetchString();
        }
    }
}
