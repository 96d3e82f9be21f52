/*
 * Holds one transaction amount on a service node, with the flags and rollup details used when
 * rolling it up, saving it and logging it.
 */
using System;

namespace SaaS.WebUI.src.CostItem
{
    public class TransactionEntry
    { 
        public decimal Value
        {
            get;
            set;
        }

        public DateTime CreatedDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Together with CreatedDateTime, forms the key GenerateServiceNode uses to skip a
        /// transaction already added.
        /// </summary>
        public decimal MaxTransactionId
        {
            get;
            set;
        }

        public bool IsRolledup
        {
            get;
            set;
        }

        /// <summary>
        /// When true, saving goes through UpdateRollupTransaction instead of UpdateTransaction.
        /// </summary>
        public bool IsRollupTransaction
        {
            get;
            set;
        }

        public string ServiceName
        {
            get;
            set;
        }

        public int RollupAllocation
        {
            get;
            set;
        }

        public string AllocationCostDriverRecId
        {
            get;
            set;
        }
    }
}
