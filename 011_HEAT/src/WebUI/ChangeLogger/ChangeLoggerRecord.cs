/*
 * A serializable record type with no members of its own.
 */
using System;

namespace HEAT.WebUI.ChangeLogger
{
    [Serializable]
    public class ChangeLoggerRecord
    {
    }
}
