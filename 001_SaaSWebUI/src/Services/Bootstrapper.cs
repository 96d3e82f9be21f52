/*
 * Exposes the shared Ninject kernel; Dispose releases nothing.
 */
using System;
using Ninject;

namespace SaaS.WebUI.Services
{
	public sealed class Bootstrapper : IDisposable
	{
		public IKernel Kernel => NinjectUtils.Kernel;

		public void Dispose()
		{
		}
	}
}
