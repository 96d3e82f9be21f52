/*
 * A base Ext.Direct controller whose SessionContext reads the injected session service's context
 * on each access instead of caching it.
 */
using Ext.Direct.Mvc;
using DataLayer;
using System.Web.Mvc;
using HEAT.WebUI;

namespace SaaS.WebUI.MVC.DirectControllers
{
	public class SessionDirectController : DirectController
	{
		ISimpleSessionService session;

		public SessionDirectController(ISimpleSessionService session)
		{
			this.session = session;
		}

		public ISessionContext SessionContext
		{ 
			get {  return session.SessionContext; }
		}

	}
}
