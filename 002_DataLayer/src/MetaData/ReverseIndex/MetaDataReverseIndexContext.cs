/*
 * Carries the session, the connection and shared bookkeeping through a reverse-index walk over
 * meta data. A root context is built from a session, and nested contexts are built from a parent
 * and share its Errors and Refs lists, so anything recorded at any depth lands in one collection.
 * Each child extends a dotted RefPrefix and keeps a link to its parent, which Root follows to the
 * top so errors are tagged with the root's RefType and RefId.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.MetaData.ReverseIndex
{
    public class MetaDataReverseIndexContext
    {
        public ISessionContext Session { get; set; }

        public IConnection Connection { get; set; }

        // Keep a list of errors that have been found during context execution
        public List<string> Errors { get; set; }

        //current reference point
        public string RefPoint { get; set; }
        public string RefType { get; set; }
        public string RefId { get; set; }

        public string RefPrefix { get; set; }

        public MetaDataReverseIndexContext ParentContext { get; set; }
        public bool IsValidationContext { get; set; }

        public List<KeyValuePair<string, MetaDataReference>> Refs { get; set; }

        public MetaDataReverseIndexContext(ISessionContext session, IConnection connection = null)
        {
            Session = session;
            Connection = connection;
            Errors = new List<string>();
            ParentContext = null;
            IsValidationContext = ChangeLogger.IsValidationContext(session);
            Refs = new List<KeyValuePair<string, MetaDataReference>>();
        }

        public MetaDataReverseIndexContext(MetaDataReverseIndexContext context, string prefix = null)
        {
            Session = context.Session;
            Connection = context.Connection;
            this.Errors = context.Errors;
            ParentContext = context;
            IsValidationContext = context.IsValidationContext;
            // A parent prefix "a" with prefix "b" gives "a.b"; an empty or null parent prefix
            // yields prefix unchanged, which may be null.
            RefPrefix = String.IsNullOrEmpty(context.RefPrefix) ? prefix : context.RefPrefix + "." + prefix;

            //IMPORTANT!!!
            //Must use the same list of references as the parent.
            this.Refs = context.Refs;
        }

        /// <summary>
        /// Clears the list shared by the whole context tree, not only this level.
        /// </summary>
        public void ResetRefs()
        {
            this.Refs.Clear();
        }

        public void AddError(string error)
        {
            if (RefPoint != null)
            {
                // Root values "T" and "7" with RefPoint "x" append "; RefPoint = T[7].x"; an empty
                // RefPoint drops the dot.
                error += String.Format("; RefPoint = {0}[{1}]{2}{3}", this.Root.RefType, this.Root.RefId, RefPoint == "" ? "" : ".", RefPoint);
            }

            Errors.Add(error);
        }

        public MetaDataReverseIndexContext Root
        {
            get
            {
                MetaDataReverseIndexContext root = this;

                while (root.ParentContext != null)
                {
                    root = root.ParentContext;
                }

                return root;
            }
        }

        /// <summary>
        /// Each error ends with a newline; no errors gives an empty string.
        /// </summary>
        public string DumpErrors()
        {
            string s = "";

            foreach (string e in Errors)
            {
                s += e + "\n";
            }

            return s;
        }
    }
}
