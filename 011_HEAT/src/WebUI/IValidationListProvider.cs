/*
 * Returns validation list info by ids, and list data for one validated field filtered by a search
 * pattern.
 */
using System.Collections.Generic;
using DataLayer;

namespace HEAT.WebUI
{
    public interface IValidationListProvider
    {
        object GetValidationListsInfo(List<string> ids);

        object GetValidationListData(string validatorRef, string validatedField, string searchPattern, DataModel dataModel, string objectId);
    }
}
