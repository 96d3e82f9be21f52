/*
 * Response shape for global-constant calls: a success flag, a message and a list of
 * DataLayer.GlobalConstant records.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DataLayer;
using SaaS.WebUI;
using ServiceManager.Platform.Shared;

namespace SaaS.WebUI.Services
{
	public class GlobalConstantResponse
	{
		public bool ok;
		public String message;
		public List<DataLayer.GlobalConstant> data;
	}
}
