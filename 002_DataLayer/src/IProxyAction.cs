/*
 * Declares a single method that runs an action through a proxy, given a transaction, an object id
 * and a response object.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Data.SqlClient;
using System.Xml.Serialization;
using DataLayer;
using ServiceComponents.Util;
using ServiceComponents.DataLayer;
using System.Security.Principal;
using ExtensionModule;
using GalaxyBase;

namespace DataLayer
{
    public interface IProxyAction
    {
        void ExecuteActionViaProxy(IObjectTransaction transaction, String objectId, SaveAndActionResponse response);
    }
}
