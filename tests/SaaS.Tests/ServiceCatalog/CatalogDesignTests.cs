using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Agreement;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// Designing offerings (C4) and agreements (C5) through the catalog's controllers on the records of 05-catalog.sql.
	/// </summary>
	public class CatalogDesignTests
	{
		private const string WorkplaceService = "C1000000000000000000000000000001";
		private const string GoldPackage = "5A000000000000000000000000000001";
		private const string Hardware = "CA000000000000000000000000000001";

		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void PublishedOfferingIsOfferedInItsCategoryAndItsNameStaysUnique()
		{
			var name = "Docking Station " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var data = new ServiceReqTemplateData
			{
				strName = name,
				strDescription = "A dock",
				lstCategories = new List<string> { Hardware },
				lstParameters = new List<scServiceReqTemplateParam> { new scServiceReqTemplateParam { strName = "Desk", strRequiredExpression = "true" } }
			};

			var published = ServicePublicationController.UpdatePublication(_admin, null, data, false, true, null, true, null, () => null, null, null, m => throw new Exception(m.ToString()));

			Assert.Equal("Desk", Assert.Single(published.lstParameters).strName);
			Assert.Contains(name, ServiceReqTemplateController.GetSubscriptionsList(Hardware, "dock", 10, _admin).Select(t => t.strName));
			Assert.Throws<Exception>(() => ServicePublicationController.SaveAsPublication(_admin, null, published.strRecId, name.ToUpperInvariant(), null, () => null, null,
				m => throw new Exception(m.ToString())));
		}

		[Fact]
		public void AgreementSubscribesTheOrgUnitAndReplacingItAsksFirst()
		{
			var orgUnit = "OU" + Guid.NewGuid().ToString("N").Substring(0, 30);
			var data = new AgreementData { strServiceId = WorkplaceService, strPackageId = GoldPackage, strOrgUnitId = orgUnit };

			var created = AgreementController.CreateAgreement(data, _admin, () => null);

			Assert.True(created.Success);
			Assert.Equal(new[] { "5E000000000000000000000000000001", "5E000000000000000000000000000002" }, AgreementController.GetExtAgreementData(created.RecId, _admin).lstTemplateIds);
			Assert.NotNull(AgreementController.CheckAgreementsOverriding(data, _admin).ConfirmationMsg);
			Assert.NotNull(AgreementController.CreateAgreement(new AgreementData { strServiceId = WorkplaceService, strPackageId = GoldPackage }, _admin, () => null).ErrorMsg);
		}
	}
}
