using System;
using System.Xml.Linq;

namespace SaaS.WebUI.MetaObject
{
    public partial class XmlQuery
    {
        private void AddGroupByforDateTimeField(XElement e)
        {
            throw new NotImplementedException();
        }

        private void AddBetweenDateTimeField(XElement e)
        {
            throw new NotImplementedException();
        }
    }
}
