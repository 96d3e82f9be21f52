/*
 * Holds the CI map data-access helpers and the serializable models the editor web service returns.
 * GetCIs reads a short, name-ordered list of CIs from the CI table. GetCIMapLanguage pairs the
 * session's language pack with editor labels read from an XML file under the web root. CIMapXml is
 * the string accumulator that the map builder appends block and relation fragments to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using System.IO;
using System.Web;
using SaaS.WebUI.ServiceAPI;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.CIMap {
    public partial class ServiceMapController {

        public const string CITable = "CI";

        /// <summary>
        /// directory on the web server where the CIMAp xml files are stored
        /// </summary>
        public const string editorPath = "/BPE";


        /// <summary>
        /// Reads results in Name order and stops once more than 20 items are collected, so at most
        /// 21 CIs are returned. Each value is read through the t alias used in AddFields.
        /// </summary>
        public static List<CIItem> GetCIs(DataLayer.IConnection conn)
        {
            List<CIItem> cis = new List<CIItem>();
            var qry = new DataLayer.Query
            {
                Connection = conn
            };
            qry.AddTable(new DataLayer.QuerySyntax.Table(CITable, "t"));
            qry.AddFields("t.RecId", "t.CIType", "t.Name", "t.Description");
            qry.AddOrderBy<Record>(r => r.tf["Name"]);

            foreach (Record rec in qry)
            {
                CIItem ci = new CIItem();
                ci.RecId = rec.tf["t.RecId"].GetString(); 
                ci.Name = rec.tf["t.Name"].GetString(); 
                ci.Type = rec.tf["t.CIType"].GetString(); 
                ci.Description = rec.tf["t.Description"].GetString(); 
                cis.Add(ci);
                if (cis.Count > 20) {
                    break;
                }
            }
            return cis;
        }

        //this function returns localized labels and other information we want to send in the same call back to the client as the xml
        public static CIMapLanguage GetCIMapLanguage(DataLayer.ISessionContext SessionContext) {
            CIMapLanguage cimap = new CIMapLanguage();
            cimap.locale = SessionContext.LanguagePack();
            cimap.ciMapEditorLabels = getcimapEditorLabels();
            return cimap;
        }


        private static string getcimapEditorLabels() {
            // The file is resolved under ~/BPE through the current HTTP request, so this needs
            // HttpContext.Current. Lines are joined with no separator, so line breaks in the file
            // are dropped; a missing file yields an empty string.
            string path = Path.Combine(HttpContext.Current.Server.MapPath("~/BPE"), "CIMap_language.xml");
            string ret = "";
            if (File.Exists(path)) {
                string input = "";
                using (StreamReader sr = File.OpenText(path)) {
                    while ((input = sr.ReadLine()) != null) {
                        ret += input;
                    }
                }
            }
            return ret;
        }
    }

    [Serializable]
    public class CINode {
        public string RecId;
        public string strType;
        public string Title;
    }

    [Serializable]
    public class CIMapXml {
        /// <summary>
        /// Both fields start null; the map builder appends to them with +=, which treats null as
        /// empty.
        /// </summary>
        public string nodes;
        public string relations;
    }

    [Serializable]
    public class CIRelation {
        public string RecId;
        public string CI1; //inbound
        public string CI2; //outbound			
    }

    [Serializable]
    public class CIItem {
        public string RecId;
        public string Type;
        public string Name;
        public string Description;
        public string Subtype;
        public string DisplayName;
    }

    [Serializable]
    public class CIMapLanguage {
        public string locale;
        public string ciMapEditorLabels;
    }

   
}
