/*
 * Plain data holders with no behaviour. ServReqTemplateParams groups a list of TemplateParam
 * entries under its own RecId and Name.
 */
using System.Collections.Generic;
using System.Web;
using System.Xml.Serialization;
using SaaS.Shared;

namespace DataLayer
{
    public class TemplateParam
    {
        public string RecId;
        public string Name;
        public string DisplayName;
    }

    public class ServReqTemplateParams
    {
        public string RecId;
        public string Name;
        public List<TemplateParam> Parameters;
    }
}
