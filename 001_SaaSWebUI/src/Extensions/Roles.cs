/*
 * A list of Role objects serialized as a collection whose elements are named Role; it can be
 * created empty or from any sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ServiceManager.Logging;

namespace SaaS.WebUI.Extensions
{
    [CollectionDataContract(ItemName = "Role")]
    public class Roles : List<Role>
    {
        public Roles()
        {
        }

        public Roles(IEnumerable<Role> roles)
            : base(roles)
        {
        }
    }
}
