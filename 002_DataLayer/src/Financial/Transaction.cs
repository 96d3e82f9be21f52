/*
 * Builds one financial transaction: a master TransactionRecord and its numbered items, written
 * through an ObjectTransaction. Each Create overload builds the object and, except with reset
 * false, calls Reset. Reset draws a new TransactionID from a counter and starts a new master at
 * sequence 0. Callers then call AddItem, optionally SetMasterParentRecord, then Post to queue the
 * inserts and Execute to run them.
 */
using System.Collections.Generic;
using DataLayer.Mapping;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Financial
{
    public class Transaction
    {
        /// <summary>
        /// Name of the counter whose next value becomes each TransactionID.
        /// </summary>
        private const string TransactionCounter = "TransactionIDCounter";
        public const string TransactionBORef = "Frs_ITFM_Transaction#";
        /// <summary>
        /// The same table that RecurrenceRecord is bound to.
        /// </summary>
        public const string TransactionRecurringBORef = "Frs_ITFM_Recurring_Service_Subscription#";

        private readonly ISessionContext _context;
        private IConnection _connection;
        private ObjectTransaction _transaction;

        public bool Enabled { get; set; }

        public TransactionRecord MasterRecord;
        public long TransactionID { get; private set; }
        public long TransactionSeq { get; private set; }

        public List<TransactionRecord> TransactionItems;

        #region Create START
        private Transaction(ISessionContext context) : this(context, null) { }
        /// <summary>
        /// The connection passed here, or the one made in its place, is the one Reset uses to read
        /// the counter.
        /// </summary>
        private Transaction(ISessionContext context, IConnection connection)
        {
            _context = context;
            StartDbTransaction(connection);
        }
        /// <summary>
        /// Wraps an existing ObjectTransaction and takes its session and connection. MasterRecord
        /// stays null until Reset runs, so with reset false, SetMasterParentRecord, AddItem and
        /// Post all need Reset first.
        /// </summary>
        private Transaction(ObjectTransaction objectTransaction)
        {
                _context = objectTransaction.SessionContext;
                _connection = objectTransaction.GetConnection();
                _transaction = objectTransaction;
                TransactionItems = new List<TransactionRecord>();
        }
        #endregion

        public void SetMasterParentRecord(string parentId, string parentObjectRef, string relTag = "")
        {
            // The master's parent link is the source of each item's PrimaryObjectLink and of each
            // subscription's Parent in Post.
            MasterRecord.Parent = new LinkField(parentId, parentObjectRef, relTag);
        }

        public TransactionRecord AddItem(string parentId, string parentObjectRef, string relTag = "")
        {
            // Each item links back to the master by its RecId and shares its TransactionID. The
            // master has sequence 0, so the first item gets 1 and the second gets 2.
            TransactionRecord transactionItem = new TransactionRecord
            {
                MasterTransaction = new LinkField(MasterRecord.RecId, TransactionBORef, ""),
                RecId = ODB.NewGuid(_context.ApplicationID()),
                TransactionID = TransactionID,
                TransactionSeq = ++TransactionSeq,
                Parent = new LinkField(parentId, parentObjectRef, relTag)
            };

            // SetNew runs here and again for each item in Post.
            transactionItem.SetNew(_context);
            TransactionItems.Add(transactionItem);
            return transactionItem;
        }

        /// <summary>
        /// Only queues inserts, the master first and then the items in list order. Nothing runs
        /// until Execute. All errors collect in one SaveResponseErrors.
        /// </summary>
        public SaveResponseErrors Post(Dictionary<string, string> idMap = null)
        {
            SaveResponseErrors saveResponseErrors = new SaveResponseErrors();

            // The master's links are registered before its insert is queued, while each item's
            // insert is queued before its links.
            MasterRecord.LinkObjects(_transaction);

            _transaction.AddInsert(true, TransactionBORef, MasterRecord.RecId, MasterRecord.GetValues(idMap),
                saveResponseErrors);

            foreach(TransactionRecord transactionItem in TransactionItems)
            {
                transactionItem.SetNew(_context);

                // Only the master parent's RecID and Category are copied, with no tag. Without a
                // master parent, the item keeps whatever PrimaryObjectLink it had.
                if (MasterRecord.Parent != null)
                {
                    transactionItem.PrimaryObjectLink = new LinkField(MasterRecord.Parent.RecID, MasterRecord.Parent.Category);
                }

                // An item whose recurrence value is anything other than "None" (case-sensitive) is
                // written only as a subscription row, never as a transaction row. A null
                // recurrence or "None" gives a transaction row.
                if (transactionItem.RecurrenceType != null && transactionItem.RecurrenceType.Value != "None")
                {
                    RecurrenceRecord recurrenceItem =
                        new RecurrenceRecord(transactionItem, _context)
                        {
                            Parent = MasterRecord.Parent != null
                                ? new LinkField(MasterRecord.Parent.RecID, MasterRecord.Parent.Category, "RecurrenceSubscription")
                                : null
                        };

                    recurrenceItem.SetNew(_context);
                    // The constructor copies no PrimaryObjectLink, so the subscription row does
                    // not get the one set above.
                    _transaction.AddInsert(true, TransactionRecurringBORef, recurrenceItem.RecId, recurrenceItem.GetValues(idMap), saveResponseErrors);
                    recurrenceItem.LinkObjects(_transaction);
                }
                else
                {
                    // Only add the transaction item if it is not a recurring transaction
                    _transaction.AddInsert(true, TransactionBORef, transactionItem.RecId, transactionItem.GetValues(idMap), saveResponseErrors);
                    transactionItem.LinkObjects(_transaction);
                }
            }

            return saveResponseErrors;
        }

        public SaveAndActionResponse Execute()
        {
            // Status starts as "OK". The ObjectTransaction receives both the response and its
            // error list.
            SaveAndActionResponse response = new SaveAndActionResponse { status = "OK" };

            _transaction.Execute(response.errors, new ExecuteAction(), response);

            return response;
        }

        private void StartDbTransaction(IConnection connection)
        {
            // A null connection is replaced by a new Connection for this session.
            _connection = connection ?? new Connection(_context);

            if (_transaction == null)
            {
                _transaction = new ObjectTransaction(_context, connection);
            }
        }

        public Transaction Reset()
        {
            // Reset the transaction id and sequence.
            TransactionID = long.Parse(CounterController.IncrementValue(TransactionCounter, _context, _connection));
            // The master takes sequence 0, so AddItem numbers the items from 1.
            TransactionSeq = 0;

            // Create a new master transaction using the new transaction id. 
            MasterRecord = new TransactionRecord();
            MasterRecord.SetNew(_context);
            MasterRecord.TransactionID = TransactionID;
            MasterRecord.TransactionSeq = TransactionSeq;

            // Create a new transaction items list. 
            TransactionItems = new List<TransactionRecord>();

            return this;
        }

        public static Transaction Create(ISessionContext context)
        {
            return new Transaction(context).Reset();
        }

        public static Transaction Create(ISessionContext context, IConnection connection)
        {
            return new Transaction(context, connection).Reset();
        }

        public static Transaction Create(ObjectTransaction objectTransaction, bool reset = true)
        {
            Transaction transaction = new Transaction(objectTransaction);
            // With reset false, the caller must call Reset before building the transaction.
            return reset ? transaction.Reset() : transaction;
        }
    }
}
