/*
 * Names an object and carries its dependent business objects as a list of lists.
 */
using System.Collections.Generic;

namespace ServiceManager.AppServer.Contract
{
    public class GetDependentObjectsModel
    {
        public string ObjectName { get; set; }

        public List<List<WebServiceBusinessObject>> objects { get; set; }
    }
}
