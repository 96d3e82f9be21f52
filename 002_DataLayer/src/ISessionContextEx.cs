/*
 * Extends ISessionContext with a keyed additional-data bag, tag checks, a language-pack reset and
 * a build version.
 */
using System.Collections.Generic;

namespace DataLayer
{
	public interface ISessionContextEx : ISessionContext
	{
		Dictionary<string, object> AdditionalData();

		void SetAdditionalData(string key, object value, bool isPersistent);

		string LimitedByTag();

		bool IsUnderTag(string tag);

		void ResetLanguagePack();

		string BuildVersion();
	}
}
