/*
 * Disposable transaction contract that exposes only Commit and Rollback.
 */
using System;

namespace DataLayer
{
	public interface ITransaction : IDisposable
	{
		void Commit();

		void Rollback();
	}
}
