/*
 * Holds a designer form definition with its table definition, plus linked table definitions and
 * display names keyed by string.
 */
using System;
using System.Collections.Generic;
namespace SaaS.WebUI.AdminUI.Controllers
{
    public class FormDesignerData
    {
        public DesignerFormDef FormDef;
        public DataLayer.TableOrRef TableDef;
        public Dictionary<String, DataLayer.TableOrRef> LinkTableDef;
        public Dictionary<String, String> LinkFieldTableDisplayNames;
    }
}
