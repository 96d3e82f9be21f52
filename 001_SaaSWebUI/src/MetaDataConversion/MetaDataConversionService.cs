using System;
using DataLayer;
using MetaDataDefinition.Revisions.R1.DTO;

namespace SaaS.WebUI.MetaDataConversion
{
    public class MetaDataConversionService
    {
        public TableMetaData ConvertDef(ISessionContext context, string type, string boName, string itsmConnectionString)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (string.IsNullOrEmpty(boName))
            {
                throw new ArgumentNullException("boName");
            }

            throw new NotImplementedException("Converting ITSM business object definitions needs the ITSM metadata conversion service.");
        }
    }
}
