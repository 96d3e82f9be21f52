/*
 * A user's saved choice of fields for searching one link table from an owner table. ReadFromDB
 * reads a comma-separated user option whose name GetOptionName builds from both table refs and
 * which is stored under the user's login. It keeps only trimmed, non-empty names that the link
 * table's metadata knows, in saved order, without case-insensitive duplicates. Null metadata
 * yields an empty preference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
   public class UserLinkSearchPreference
   {
      private readonly List<string> _fields;

      private UserLinkSearchPreference(List<string> fields)
      {
         _fields = fields;
      }

      /// <summary>
      /// The owner comes first although it is the second parameter. Owner "Incident" and link
      /// "Change" give "$LinkSearch$Incident$Change", and a null ref becomes empty.
      /// </summary>
      public static string GetOptionName(string linkTableRef, string ownerTableRef)
      {
         return string.Format("$LinkSearch${0}${1}", ownerTableRef ?? string.Empty, linkTableRef ?? string.Empty);
      }

      public static UserLinkSearchPreference ReadFromDB(IConnection connection, ISessionContext sessionContext, ITableMetaData linkTableMeta, string ownerTableRef)
      {
         var fields = new List<string>();
         if (linkTableMeta == null)
            return new UserLinkSearchPreference(fields);

         string value = UserOptionController.GetOption(connection, GetOptionName(linkTableMeta.TableRef, ownerTableRef), sessionContext.LoginID());
         if (!string.IsNullOrEmpty(value))
         {
            // Distinct keeps the first spelling. For example, " A, b ,,B" gives A and b when both
            // are fields, and B is dropped as a repeat of b.
            fields.AddRange(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
               .Select(f => f.Trim())
               .Where(f => f.Length > 0 && linkTableMeta.Fields.ContainsKey(f))
               .Distinct(StringComparer.OrdinalIgnoreCase));
         }

         return new UserLinkSearchPreference(fields);
      }

      /// <summary>
      /// Returns the stored list itself, not a copy.
      /// </summary>
      public IEnumerable<string> GetFieldList()
      {
         return _fields;
      }
   }
}
