/*
 * Declares named collection types: a list of Record predicate expressions, and dictionary row
 * shapes that map column names to values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security.Cryptography;

using Newtonsoft.Json;

using DataLayer;
using MetaObject;
using SaaS.WebUI.Includes;
using System.Data.SqlClient;
using SaaS.WebUI.Models;
using ServiceManager.CentralConfig.Contract;

namespace SaaS.WebUI.MetaObject
{
    public class WhereList : List<System.Linq.Expressions.Expression<Func<Record, bool>>>
    {
    }

    public class DataRow : Dictionary<string, Object>
    {
    }

    public class DataRowList : List<Dictionary<string, Object>>
    {
    }
}
