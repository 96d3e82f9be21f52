/*
 * Base request with an IctId and a header. Validate reads the header through the overridable
 * GetIctHead, so subclasses that carry it elsewhere are checked too. It throws
 * SAPInternalException when the header or its IncidentGuid is null or empty.
 */
using System;

namespace SaaS.SAPShared
{
    public abstract class SAPRequestBase
    {
        public string IctId { get; set; }

        public IctIncidentHead IctHead { get; set; }

        public virtual IctIncidentHead GetIctHead()
        {
            return IctHead;
        }

        public virtual void Validate()
        {
            var head = GetIctHead();
            if (head == null || string.IsNullOrEmpty(head.IncidentGuid))
            {
                throw new SAPInternalException("The request does not contain an incident header.");
            }
        }
    }
}
