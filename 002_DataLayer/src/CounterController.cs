using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using System.Globalization;
using DataLayer.Exceptions;
using DataLayer.ServerUtils;

namespace DataLayer
{
    public static class CounterController
    {
        public static string IncrementValue(string counterName, ISessionContext context, IConnection connection)
        {
            return GetValue(counterName, context, true);
        }

        public static string RetrieveValue(string counterName, ISessionContext context, IConnection connection)
        {
            return GetValue(counterName, context, false);
        }
        
        public static ICounterMetaData InsertCounterDefinition(ISessionContext context, CounterMetaData counterDef, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                using (ITransaction transaction = connection.StartTransaction())
                {
                    InsertCounter(context, connection, counterDef.Name, counterDef.InitialValue);
                    Meta.Writable.Insert<CounterMetaData>(counterDef, context, connection);
                    transaction.Commit();
                    return counterDef;
                }
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        public static ICounterMetaData UpdateCounterDefinition(ISessionContext context, CounterMetaData counterDef)
        {
            return Meta.Writable.Update<CounterMetaData>(counterDef, context, null);
        }

        public static void ResetCounter(ISessionContext context, string name)
        {
            ICounterMetaData counterDef = (ICounterMetaData)Meta.Readonly.Get<ICounterMetaData>(name, context, null);
            if (counterDef == null)
            {
                throw new DataLayerException(S._E("DBCounter.ResetCounter: Counter def not found: {0}.", name));
            }

            using (Connection connection = new Connection(context))
            using (Update query = new Update { Connection = connection })
            {
                query.SetTable("FusionCounters");
                query.AddWhere(r => r.tf["Name"] == counterDef.Name);
                query.SetValue("CounterValue", counterDef.InitialValue);
                query.Execute();
            }
        }
        
        public static void InsertCounter(ISessionContext context, IConnection connection, string name, string initialValue)
        {
            using (Insert insert = new Insert())
            {
                insert.Connection = connection;
                insert.SetTable("FusionCounters");
                insert.SetValue("RecID", ODB.NewGuid(context.ApplicationID()));
                insert.SetValue("Name", name);
                insert.SetValue("CounterValue", initialValue);
                insert.SetValue("LastModDateTime", DateTime.UtcNow);
                insert.SetValue("LastResetDateTime", DateTime.UtcNow);
                insert.Execute();
            }
        }

        public static void DecrementValue(string counterName, int counterValue, ISessionContext context)
        {
            ICounterMetaData counterDef = (ICounterMetaData)Meta.Readonly.Get<ICounterMetaData>(counterName, context, null);
            if (counterDef == null)
            {
                throw new DataLayerException(S._E("DBCounter.DecrementValue: Counter def not found: {0}.", counterName));
            }

            int newValue = counterValue - counterDef.Increment;
            
            using (Connection connection = new Connection(context))
            using (Update query = new Update { Connection = connection })
            {
                query.SetTable("FusionCounters");
                query.AddWhere(r => ((r.tf["Name"] == counterDef.Name) && (r.tf["CounterValue"] == counterValue)));
                query.SetValue("CounterValue", newValue);
                query.Execute();
            }
        }

        static string GetValue(string counterName, ISessionContext context, bool increment)
        {
            ICounterMetaData counterDef = (ICounterMetaData)Meta.Readonly.Get<ICounterMetaData>(counterName, context, null);
            if (counterDef == null)
            {
                throw new DataLayerException(S._E("DBCounter.IncrementValue: Counter def not found: {0}.", counterName));
            }

            using (Connection connection = new Connection(context))
            {
                if (increment)
                {
                    using (ITransaction transaction = connection.StartTransaction())
                    {
                        using (Query query = new Query { Connection = connection })
                        {
                            query.AddTables("FusionCounters");
                            query.AddFields("CounterValue");
                            query.AddWhere(r => r.tf["Name"] == counterDef.Name);
                            query.Lock = QuerySyntax.LockType.Update;
                            
                            int counterValue = RetrieveCounterValue(query, counterDef);
                            counterValue += counterDef.Increment;
                            string newValue = counterValue.ToString(CultureInfo.InvariantCulture);

                            using (Update update = new Update("FusionCounters") { Connection = connection })
                            {
                                update.SetValue("CounterValue", newValue);
                                update.SetValue("LastModDateTime", DateTime.UtcNow);
                                update.AddWhere(r => r.tf["Name"] == counterDef.Name);
                                update.Execute();
                            }

                            transaction.Commit();

                            return newValue;
                        }
                    }
                }
                else
                {
                    using (Query query = new Query { Connection = connection })
                    {
                        query.AddTables("FusionCounters");
                        query.AddFields("CounterValue");
                        query.AddWhere(r => r.tf["Name"] == counterDef.Name);
                        return (RetrieveCounterValue(query, counterDef).ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        static int RetrieveCounterValue(Query query, ICounterMetaData counterDef)
        {
            string rawValue = null;
            foreach (Record r in query)
            {
                if (rawValue != null)
                {
                    throw new DataLayerException(S._E("DBCounter.RetrieveCounterValue: multiple rows for counter :{0}.", counterDef.Name));
                }

                rawValue = (string)r.tf["CounterValue"];
            }

            if (rawValue == null)
            {
                throw new DataLayerException(S._E("DBCounter.RetrieveCounterValue: no row in for counter: {0}.", counterDef.Name));
            }

            if (rawValue.Trim() == "")
            {
                rawValue = counterDef.InitialValue;
            }

            int counterValue;
            if (!Int32.TryParse(rawValue, out counterValue))
            {
                throw new DataLayerException(S._E("DBCounter.RetrieveCounterValue: invalid current counter value: {0}.", counterDef.Name));
            }
            return counterValue;
        }

        public static List<object> GetBriefCounters(ISessionContext context)
        {
            using (Connection connection = new Connection(context))
            {
                using (Query query = new Query { Connection = connection })
                {
                    query.AddTables("FusionCounters");
                    query.AddFields("CounterValue", "Name");
                    List<object> briefCounters = new List<object>();

                    foreach (Record rec in query)
                    {
                        string name = rec.tf["Name"].FetchString();
                        ICounterMetaData c = (ICounterMetaData)Meta.Readonly.Get<ICounterMetaData>(name, context, null);
                        if (c != null)
                        {
                            var brief = new
                            {
                                Name = name,
                                DisplayName = name,
                                LastModified = c.LastModified,
                                InitialValue = c.InitialValue,
                                Increment = c.Increment,
                                ModifiedBy = c.ModifiedBy,
                                CurrentValue = rec.tf["CounterValue"].FetchString()
                            };
                            briefCounters.Add(brief);
                        }
                    }

                    return briefCounters;
                }
            }
        }

        public static void DeleteCounter(ISessionContext context, string name, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(context);
            try
            {
                using (ITransaction transaction = connection.StartTransaction())
                {
                    Meta.Writable.Delete<CounterMetaData>(name, context, connection);

                    using (Delete del = new Delete("FusionCounters") { Connection = connection })
                    {
                        del.AddWhere(r => r.tf["Name"] == name);
                        del.Execute();
                    }

                    transaction.Commit();
                }
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        public static object GetCounter(ISessionContext context, string name)
        {
            ICounterMetaData counterDef = (ICounterMetaData)Meta.Readonly.Get<ICounterMetaData>(name, context, null);
            if (counterDef != null)
            {
                return new
                {
                    Type = "counter",
                    Id = name,
                    Name = name,
                    DisplayName = name,
                    InitialValue = counterDef.InitialValue,
                    Increment = counterDef.Increment,
                    Definition = counterDef
                };
            }
            return null;
        }

        public static bool IsNameUnique(ISessionContext context, string name)
        {
            ICounterMetaData counterDef = (ICounterMetaData)Meta.Readonly.Get<ICounterMetaData>(name, context, null);
            return counterDef == null;
        }

    }
}
