/*
 * Names the deployment landscape codes and backup types, and maps each landscape code to a display
 * name through a lazily built dictionary.
 */
using System.Collections.Generic;

namespace Platform.Consts
{
    public class OpsConsoleConst
    {
        /// <summary>
        /// A placeholder token kept as literal text; the brackets are part of the value.
        /// </summary>
        public const string Key_CurrentMachine = "[Environment.MachineName]";

        private static Dictionary<string, string> _LandscapeNameDic;

        /// <summary>
        /// Created on first read and then shared. Keys are the lowercase LandscapeType codes, so a
        /// lookup with "Production" fails under the default case-sensitive comparer.
        /// </summary>
        public static Dictionary<string, string> LandscapeNameDic
        {
            get
            {
                if (_LandscapeNameDic == null)
                {
                    _LandscapeNameDic = new Dictionary<string, string>();
                    _LandscapeNameDic.Add(LandscapeType.Production, "Production");
                    _LandscapeNameDic.Add(LandscapeType.STG, "Staging");
                    _LandscapeNameDic.Add(LandscapeType.UAT, "UAT");
                    _LandscapeNameDic.Add(LandscapeType.Pilot, "Pilot");
                    _LandscapeNameDic.Add(LandscapeType.DEV, "Development");
                    _LandscapeNameDic.Add(LandscapeType.Other, "Other");
                }
                return _LandscapeNameDic;
            }
        }

        /// <summary>
        /// Structs used only as groups of constants.
        /// </summary>
        public struct DefaultBackupType
        {
            public const string SQL = "Sql";

            public const string LiteSpeed = "Litespeed";
        }

        public struct LandscapeType
        {
            public const string Production = "production";

            public const string UAT = "uat";

            public const string STG = "staging";

            public const string Pilot = "pilot";

            public const string DEV = "development";

            public const string Other = "other";
        }
    }
}
