using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
    /// <summary>
    /// Parameters sent to the validator from ValidatorController
    /// </summary>
    public class ValidatorParams
    {
        /// <summary>
        /// All table meta datas from database
        /// </summary>
        public IEnumerable<TableMetaData> TableMetaDatas;
        /// <summary>
        /// Table names which will be validated.
        /// </summary>
        public IEnumerable<string> TableNames = new List<string>();
        /// <summary>
        /// language cultures like en,tr...
        /// </summary>
        public List<string> Cultures;
        /// <summary>
        /// Schema name and can be null. All validators have to deal with null.
        /// If Schema name is null, only checks root schema.
        /// If Schema name is not null, checks given schema.
        /// If Schema name is *, checks all schemas.
        /// </summary>
        public string Schema;
        /// <summary>
        /// number of entities which are going to be validated.(Tables count)
        /// </summary>
        public int Count;
        /// <summary>
        /// current index of entity which is being validated.(current Table index)
        /// </summary>
        public int Counter;
        /// <summary>
        /// Has value if still in batch mode and sent to the batch update process.
        /// </summary>
        public string BatchLinkRecId;
        /// <summary>
        /// Sent from Validation save process. Gives the best message level to stop if necessary.
        /// </summary>
        public MessageLevels Level;
        /// <summary>
        /// 0 Meta Definition
        /// 1 Batch mode
        /// 2 Both
        /// </summary>
        public ValidatorMode ValidatorRunMode;
    }
}
