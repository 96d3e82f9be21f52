/*
 * Declares a progress-callback delegate on the partial validator class, taking a total count and
 * the current item's position. The class's two attributes mark it for both All and MetaData batch
 * modes.
 */
using System.Resources;
using System.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.DataTypes;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS;
using static DataLayer.ObjectTableMap;
using ViewType = MetaDataDefinition.Revisions.R1.ReadOnly.ViewType;

namespace DataLayer
{
    [BatchModeAttriubute(BatchModeEnum.All)]
    [BatchModeAttriubute(BatchModeEnum.MetaData)]
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        public delegate void UpdateStatusDelegateConvert(int count, int currentItemCount);
                

    }
}
