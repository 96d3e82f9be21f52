/*
 * Gives each module a set of security rights built by reflection. A subclass tagged with
 * ModuleSecurityDefinitionAttribute declares one public field per right, and the constructor fills
 * each such field with a ModuleRightDefinition built from the field's attribute and set to its
 * declared default. Stored values arrive as a name-to-SecurityRight map, through JSON or
 * IModuleRightsMetaData, and overwrite the matching fields by name. The reverse path gathers
 * current field values into ModuleRightsMetaData, JSON or a ModuleSecurityInfoItem. Static helpers
 * read declared defaults straight from field attributes without building an instance.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using SaaS.Shared;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DataLayer.Security.AccessRights
{
    public class ModuleSecurityDefinition
    {
        /// <summary>
        /// Read from the runtime subclass, not from this base type; ID, Name, Description and Alias
        /// all come from it.
        /// </summary>
        private readonly ModuleSecurityDefinitionAttribute _atr;
        private static readonly LogAccess _logger = new LogAccess();

        public string ID => _atr.ID;
        public string Name => _atr.Name;
        public string Description => _atr.Description.S();
        public string Alias => _atr.Alias.S();

        /// <summary>
        /// Every subclass needs a public parameterless constructor, because FromJson,
        /// FromModuleRightsMetaData and the registry create instances through new() or Activator.
        /// </summary>
        public ModuleSecurityDefinition()
        {
            try
            {
                // A class without the attribute gets an empty array, so indexing [0] throws; that
                // is turned into the generic exception below.
                _atr = (ModuleSecurityDefinitionAttribute)GetType().GetCustomAttributes(typeof(ModuleSecurityDefinitionAttribute), false)[0];
            }
            catch (Exception)
            {
                throw new Exception("Class not properly attributed !".S());
            }

            // Runs after _atr is set, so each field holds a populated right before any caller can
            // apply stored values.
            ApplyDefaultValues();
        }

        public static SecurityRight GetRightDefault<T>(string name)
        {
            return GetRightDefault(typeof(T), name);
        }

        public static SecurityRight GetRightDefault(Type type, string name)
        {
            return GetRightDefault(type, type.GetField(name));
        }

        /// <summary>
        /// Resolution order: a DefaultValueAttribute wins; otherwise the attribute matching the
        /// field type's simple name supplies RightSet; otherwise the default SecurityRight value.
        /// Example: a BooleanRightSetting field tagged BooleanRightSetting(true) with no
        /// DefaultValueAttribute returns that attribute's RightSet.
        /// </summary>
        public static SecurityRight GetRightDefault(Type type, FieldInfo field)
        {
            var defVal = (DefaultValueAttribute[])field.GetCustomAttributes(typeof(DefaultValueAttribute), false);
            if (defVal.Length != 0) return defVal[0].RightSet;

            // Matches on the type's simple name only, so a field type with another name falls
            // through to the default.
            switch (field.FieldType.Name)
            {
                case "AccessRightSetting":
                    var acclAtrs = (AccessRightSettingAttribute[])field.GetCustomAttributes(typeof(AccessRightSettingAttribute), false);
                    if (acclAtrs.Length != 0)
                        return acclAtrs[0].RightSet;
                    break;
                case "BooleanRightSetting":
                    var boolAtrs = (BooleanRightSettingAttribute[])field.GetCustomAttributes(typeof(BooleanRightSettingAttribute), false);
                    if (boolAtrs.Length != 0)
                        return boolAtrs[0].RightSet;
                    break;

            }

            return default(SecurityRight);
        }

        private void ApplyDefaultValues()
        {
            var classType = GetType();
            // GetFields returns every public field, so each one must be a right definition; any
            // other public field makes construction throw.
            var fields = classType.GetFields();
            foreach (var fi in fields)
            {
                var attr = (ModuleRightDefinitionAttribute[])fi.GetCustomAttributes(typeof(ModuleRightDefinitionAttribute), false);
                if (attr.Length < 1)
                    throw new Exception("Invalid {0} field definition in {1}".S(null, fi.Name, classType.Name));

                try
                {
                    var tp = fi.FieldType;
                    // The field type must have a constructor taking the field's
                    // ModuleRightDefinitionAttribute and must derive from ModuleRightDefinition,
                    // otherwise Activator or the cast throws.
                    ModuleRightDefinition fv = (ModuleRightDefinition)Activator.CreateInstance(tp, new object[] { attr[0] });
                    fv.ApplyDefaultValue(GetRightDefault(classType, fi));
                    fi.SetValue(this, fv);
                }
                catch (Exception ex)
                {
                    _logger.LogError("DAT-LYR-001600", SubSystemID.DAL, new LoggingContext("SystemLog"), ex, "ModuleSecurityDefinition::ApplyDefaultValues");
                    // The error is logged and rethrown, so construction fails instead of leaving a
                    // field null.
                    throw;
                }
            }
        }

        public void ApplyJsonValues(string json)
        {
            var data = JsonConvert.DeserializeObject<ModuleRightsMetaData>(json);
            ApplyModuleRightsMetaData(data);
        }

        /// <summary>
        /// Each key is resolved as a public field name, case-sensitively. Keys with no matching
        /// field are skipped, and fields whose value is null are left alone. Rights absent from
        /// data keep their current values, which after construction are the defaults.
        /// </summary>
        public void ApplyModuleRightsMetaData(IModuleRightsMetaData data)
        {
            var classType = GetType();

            foreach (var jsonValue in data.ItemRights)
            {
                var fi = classType.GetField(jsonValue.Key);
                if (fi == null) continue;

                ModuleRightDefinition fv = (ModuleRightDefinition)fi.GetValue(this);
                if (fv != null)
                    fv.Value = jsonValue.Value;
            }
        }

        /// <summary>
        /// Keys are each right's Name, while ApplyModuleRightsMetaData resolves keys as field
        /// names, so a round trip needs the two to match. Two rights with the same Name make Add
        /// throw.
        /// </summary>
        public ModuleRightsMetaData GetJsonData(bool skipDefault)
        {
            var res = new ModuleRightsMetaData { ItemRights = new Dictionary<string, SecurityRight>() };
            GetModuleRights(skipDefault).ForEach(x => res.ItemRights.Add(x.Name, x.Value));

            return res;
        }

        /// <summary>
        /// Builds a fresh instance with defaults and then overlays the JSON, so rights left out of
        /// the JSON, such as those ToJson skipped as default, come back at their defaults.
        /// </summary>
        public static T FromJson<T>(string json) where T : ModuleSecurityDefinition, new()
        {
            T msd = new T();
            msd.ApplyJsonValues(json);
            return msd;
        }

        public static T FromModuleRightsMetaData<T>(ModuleRightsMetaData data) where T : ModuleSecurityDefinition, new()
        {
            T msd = new T();
            msd.ApplyModuleRightsMetaData(data);
            return msd;
        }

        /// <summary>
        /// Checks the declared default through attributes only; no instance is built and no stored
        /// data is consulted.
        /// </summary>
        public static bool CheckDefaultModuleRight<T>(string name, SecurityRight right)
        {
            var avRights = GetRightDefault(typeof(T), name);
            return avRights.IsFlagSet(right);
        }

        public void DisableAll()
        {
            GetModuleRights(false).ForEach(x => x.DisableAll());
        }

        public void EnableAll()
        {
            GetModuleRights(false).ForEach(x => x.EnableAll());
        }

        /// <summary>
        /// Returns the live field objects, not copies, so DisableAll, EnableAll and callers that
        /// change them alter this instance. With skipdefault, rights whose IsDefault is true are
        /// left out.
        /// </summary>
        public List<ModuleRightDefinition> GetModuleRights(bool skipdefault)
        {
            return GetType().GetFields().Select(field => new { field, atl = field.GetCustomAttributes(typeof(ModuleRightDefinitionAttribute), false) }).Where(a => a.atl.Length >= 1).Select(a => (ModuleRightDefinition)a.field.GetValue(this)).Where(item => !skipdefault || !item.IsDefault()).ToList();
        }

         /// <summary>
         /// Includes every right, default or not, which is unlike ToJson.
         /// </summary>
         public ModuleSecurityInfoItem GetModuleSecurityInfoItem()
        {
            var res = new ModuleSecurityInfoItem
            {
                Alias = Alias,
                Description = Description,
                Name = Name,
                Rights = new List<ModuleRightInfoItem>()
            };

            GetModuleRights(false).ForEach(x => res.Rights.Add(x.GetModuleRightInfoItem()));

            return res;
        }

        /// <summary>
        /// Writes only rights that differ from their defaults, relying on FromJson to restore the
        /// rest.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(GetJsonData(true));
        }
    }
}
