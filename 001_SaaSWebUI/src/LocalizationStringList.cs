/*
 * Groups locations by text: each distinct string maps to the list of every location recorded for
 * it, and repeated locations are kept.
 */
using System.Collections.Generic;
using System.Web;

namespace SaaS.WebUI {
  public class LocalizationStringList : Dictionary<string, List<DbLocationDef>> {

    public void AddUniqueString(string text, DbLocationDef location) {
      List<DbLocationDef> locations;
      TryGetValue(text, out locations);
      // When the text is new, TryGetValue leaves the list null, so it is created and registered
      // exactly once.
      if (locations == null) {
        locations = new List<DbLocationDef>();
        Add(text, locations);
      }
      locations.Add(location);
    }
  }
}
