/*
 * Serializable data contract that has no members.
 */
using System;

namespace IntegrationConnector.DataContract
{
    [Serializable]
    public class ExportDataDef
    {
    }
}
