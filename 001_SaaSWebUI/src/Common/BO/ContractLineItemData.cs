using DataLayer.Mapping;

namespace SaaS.WebUI.Common.BO
{
}
