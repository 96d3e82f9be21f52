/*
 * Serializable outcome of an agreement operation: a success flag, a record id, and error or
 * confirmation text.
 */
using System;

namespace HEAT.ServiceCatalog.Models.Agreement
{
    [Serializable]
    public class AgreementResponse
    {
        public bool Success;
        public string RecId;
        public string ErrorMsg;
        public string ConfirmationMsg;
    }
}
