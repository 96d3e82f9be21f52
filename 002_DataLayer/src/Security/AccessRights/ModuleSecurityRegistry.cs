/*
 * Maps module names to ModuleSecurityDefinition subclasses and builds configured instances of
 * them. The static constructor scans the executing assembly once and keeps each direct subclass
 * that can be constructed and whose attribute carries a non-empty name not yet seen. Every
 * registry instance shares the resulting TypeCache. Instance methods create a fresh definition per
 * call from the cached type, so defaults come from its constructor, then overlay stored rights
 * keyed by the same module names. An unknown name throws on single lookups, while the bulk methods
 * walk TypeCache and ignore stored entries for unregistered modules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SaaS.Shared;
using SaaS.Shared.Collections;
using SaaS.Shared.Collections.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;

namespace DataLayer.Security.AccessRights
{
    public class ModuleSecurityRegistry
    {
        /// <summary>
        /// Written only by the static constructor and read afterwards. Keys compare with the
        /// invariant culture, so lookups are case-sensitive.
        /// </summary>
        private static Dictionary<string, Type> TypeCache;
        public ISessionContext SessionContext { get; set; }

        private static readonly LogAccess _logger = new LogAccess();

        static ModuleSecurityRegistry()
        {
            try
            {

                TypeCache = GetModuleSecurityProvider();
            }
            catch (Exception)
            {
                // Any failure during the scan leaves an empty cache instead of failing type
                // initialization. Every single lookup then reports the module as undefined, and
                // the bulk methods return empty results.
                TypeCache = new Dictionary<string, Type>(StringComparer.InvariantCulture);
            }
        }

        public ModuleSecurityRegistry(ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
        }

        private static Dictionary<string, Type> GetModuleSecurityProvider()
        {
            var res = new Dictionary<string, Type>(StringComparer.InvariantCulture);
            Type[] assemblyTypes = null;

            try
            {
                assemblyTypes = Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (Exception ex)
            {
                if (ex is ReflectionTypeLoadException)
                {

                    var typeLoadException = ex as ReflectionTypeLoadException;
                    // Types that did load are still used; the ones that failed appear as null
                    // entries, which the loop below skips.
                    assemblyTypes = typeLoadException.Types;

                    try
                    {
                        if (typeLoadException.LoaderExceptions != null)
                            typeLoadException.LoaderExceptions.ForEach(lex => _logger.LogError("DAT-LYR-001601", SubSystemID.DAL, new LoggingContext("SystemLog"), lex));
                        _logger.LogError("DAT-LYR-001602", SubSystemID.DAL, new LoggingContext("SystemLog"), typeLoadException);
                    }
                    catch
                    {
                        //if can't log, can't do anything
                    }

                }
                else
                {
                    try
                    {
                        _logger.LogError("DAT-LYR-001603", SubSystemID.DAL, new LoggingContext("SystemLog"), ex);
                    }
                    catch
                    {
                        //if can't log, can't do anything
                    }

                }
            }

            // Reached only when a non-load exception left no types, giving an empty registry.
            if (assemblyTypes == null) return res;

            var ssecurity = typeof(ModuleSecurityDefinition);

            foreach (var t in assemblyTypes)
            {
                if (t == null) continue;
                // Only direct subclasses count; a class deriving from another definition class is
                // skipped.
                if (t.BaseType != ssecurity) continue;

                object[] attrs = null;
                string name = null;

                try
                {
                    // The instance is discarded. Building it runs the base constructor's checks
                    // (class attribute present, every public field attributed and creatable), so a
                    // type that would fail later in GetInstance is dropped here.
                    Activator.CreateInstance(t);
                    attrs = t.GetCustomAttributes(typeof(ModuleSecurityDefinitionAttribute), false);
                }
                catch
                {
                    continue;
                }

                if (attrs != null && attrs.Length > 0)
                {
                    var msd = (ModuleSecurityDefinitionAttribute)attrs[0];
                    name = msd.Name;
                    // The first type seen for a name wins. Example: if two classes declare the
                    // same name, the one enumerated first is kept and the second reaches the log
                    // below, which names both types.
                    if (!string.IsNullOrEmpty(name) && !res.ContainsKey(name))
                    {
                        res.Add(name, t);
                        continue;
                    }
                }
                // Reached only for a duplicate name, so res[name] exists. A type with no
                // attribute, or with an empty name, leaves name null or empty and is dropped
                // without logging.
                if (!string.IsNullOrEmpty(name))
                {
                    try
                    {
                        _logger.LogError("DAT-LYR-001604", SubSystemID.DAL, new LoggingContext("SystemLog"), string.Format("ModuleSecurity for {0} is provided by {1} and {2}. Only one can provide the service.",
                            name, t.FullName,res[name].FullName));
                    }
                    catch
                    {
                        //if can't log, can't do anything
                    }
                }

            }

            return res;
        }

        private void LogException(Exception exception)
        {
            _logger.LogError("DAT-LYR-001605", SubSystemID.DAL, new LoggingContext("SystemLog"), exception);
        }

        /// <summary>
        /// Answers from the field's declared default, not from stored data. The name must match a
        /// public field of the module class.
        /// </summary>
        public bool CheckDefaultModuleAccessRight(string moduleName, string name, SecurityRight right)
        {
            if (!TypeCache.ContainsKey(moduleName))
                throw new Exception("Undefined Module {0} !".S(moduleName));

            var clasType = TypeCache[moduleName];
            var avRights = ModuleSecurityDefinition.GetRightDefault(clasType, name);
            return avRights.IsFlagSet(right);
        }

        public ModuleSecurityDefinition GetInstance(string moduleName)
        {
            return GetInstance(moduleName, null);
        }

        /// <summary>
        /// Defaults come from the constructor; data, when given, overwrites only the rights whose
        /// keys match field names.
        /// </summary>
        public ModuleSecurityDefinition GetInstance(string moduleName, ModuleRightsMetaData data)
        {
            if (!TypeCache.ContainsKey(moduleName))
                throw new Exception("Undefined Module {0} !".S(moduleName));

            var res = (ModuleSecurityDefinition)Activator.CreateInstance(TypeCache[moduleName]);
            if (data != null) res.ApplyModuleRightsMetaData(data);
            return res;
        }

        /// <summary>
        /// Returns one entry per registered module. Modules missing from moduleRights, or mapped to
        /// null, keep their defaults, and keys with no registered module are ignored.
        /// </summary>
        public Dictionary<string, ModuleSecurityDefinition> GetInstances(Dictionary<string, ModuleRightsMetaData> moduleRights)
        {
            var res = new Dictionary<string, ModuleSecurityDefinition>(StringComparer.InvariantCulture);
            foreach (var mt in TypeCache)
            {
                var inst = (ModuleSecurityDefinition)Activator.CreateInstance(mt.Value);
                ModuleRightsMetaData mr;
                if (moduleRights != null && moduleRights.TryGetValue(mt.Key, out mr) && mr != null)
                {
                    inst.ApplyModuleRightsMetaData(mr);
                }
                res.Add(mt.Key, inst);
            }

            return res;
        }

        /// <summary>
        /// Passes stored data through the module classes. Only modules with non-null stored data
        /// appear, and keys matching no field are dropped. Example: stored Global and Bogus for a
        /// class with fields Global and User yields Global and User (User at its default). With
        /// skipDefault it yields only Global, and only if Global differs from its default.
        /// </summary>
        public Dictionary<string, ModuleRightsMetaData> GetCombinedData(Dictionary<string, ModuleRightsMetaData> moduleRights, bool skipDefault)
        {
            var res = new Dictionary<string, ModuleRightsMetaData>(StringComparer.InvariantCulture);

            foreach (var mt in TypeCache)
            {
                ModuleRightsMetaData mr;
                if (moduleRights != null && moduleRights.TryGetValue(mt.Key, out mr) && mr != null)
                {
                    var inst = (ModuleSecurityDefinition)Activator.CreateInstance(mt.Value);
                    inst.ApplyModuleRightsMetaData(mr);
                    res.Add(mt.Key, inst.GetJsonData(skipDefault));
                }
            }

            return res;
        }

         /// <summary>
         /// Works like GetInstances but returns display items, one per registered module, with
         /// every right included whether or not it is at its default.
         /// </summary>
         public List<ModuleSecurityInfoItem> GetModulesInfo(IReadOnlyDictionary<string, IModuleRightsMetaData> moduleRights)
         {
             var res = new List<ModuleSecurityInfoItem>();
             foreach (var mt in TypeCache)
             {
                 var inst = (ModuleSecurityDefinition)Activator.CreateInstance(mt.Value);
                 IModuleRightsMetaData mr;
                 if (moduleRights != null && moduleRights.TryGetValue(mt.Key, out mr) && mr != null)
                 {
                     inst.ApplyModuleRightsMetaData(mr);
                 }
                 res.Add(inst.GetModuleSecurityInfoItem());  
             
             }
             return res;
         }
    }

}
