/*
 * Adds Rel2, ObjectRef and Tag to BOFieldAttribute, so mapping still picks up members carrying it.
 */
using System;

namespace DataLayer.Mapping {
        public class ObjectLinkMapAttribute : BOFieldAttribute
        {
            public Boolean Rel2 { get; set; }
            public String ObjectRef { get; set; }
            public String Tag { get; set; }

            public ObjectLinkMapAttribute() : base() { }
        }
}
