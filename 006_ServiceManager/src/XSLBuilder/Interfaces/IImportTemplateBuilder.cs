/*
 * Configures one import template: the default flag, the transaction type, the condition list and
 * the field nodes. Each setter returns the same template builder, and Build returns the root
 * builder.
 */
using System.Collections.Generic;
using ServiceManager.XSLBuilder.Enums;

namespace ServiceManager.XSLBuilder.Interfaces
{
    public interface IImportTemplateBuilder
    {
        IImportTemplateBuilder SetDefault(bool isDefault);

        IImportTemplateBuilder SetTransactionType(TransactionType transactionType);

        IImportTemplateBuilder SetConditionsForModel(IEnumerable<IConditionModel> conditions);

        IFieldNodeBuilder AddFieldNode(string name);

        IDataImportBuilder Build();
    }
}
