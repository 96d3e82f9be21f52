/*
 * Delegate that lists the supported culture records, optionally only the enabled ones, for a
 * session.
 */
using System.Collections.Generic;

namespace DataLayer.Localization;

public delegate IEnumerable<CultureRecord> GetSupportedLanguagePacksHandler(bool enabledOnly, ISessionContext sessionContext);
