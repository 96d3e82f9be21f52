/*
 * Holds a form's metadata as its list of controls.
 */
using System.Collections.Generic;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI
{
    public class FormMetaData
    {
        public List<FormMetaDataControl> Controls { get; set; }
    }
}
