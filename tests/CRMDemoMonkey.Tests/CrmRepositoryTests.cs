/*
 * Checks the metadata and record queries of CrmRepository over a CrmServiceClient on the in-memory
 * organization service. It covers the entity list, loading one entity's full metadata on demand,
 * and finding record ids by attribute values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmStandIn;
using Microsoft.Xrm.Tooling.Connector;
using Services.Classes;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// CrmRepository on CrmServiceClient built on the CRM stand-in, set as StepsViewModel.CrmLogin sets it.
    /// </summary>
    public class CrmRepositoryTests
    {
        private readonly CrmRepository crmRepository = new CrmRepository(new UILogger()) { CrmClient = new CrmServiceClient(new InMemoryOrganizationService()) };

        [Fact]
        public async Task GetCrmServicesAsync_ListsCustomizableEntitiesByDisplayName_AndLoadsTheCommonOnesInFull()
        {
            var items = await crmRepository.GetCrmServicesAsync();

            // Account, Case, Contact, Email, Lead, Opportunity, Product, Task, User; Activity Party is not customizable
            Assert.Equal(new[] { "account", "incident", "contact", "email", "lead", "opportunity", "product", "task", "systemuser" }, items.Select(i => i.EntityMetadata.LogicalName));
            // Only some entities come with their attributes. Product and systemuser are listed
            // with metadata that has no Attributes until asked for, and the next line ties
            // IsLoaded to that.
            Assert.Equal(new[] { "account", "incident", "contact", "email", "lead", "opportunity", "task" }, items.Where(i => i.IsLoaded).Select(i => i.EntityMetadata.LogicalName));
            Assert.All(items, i => Assert.Equal(i.IsLoaded, i.EntityMetadata.Attributes != null));
        }

        /// <summary>
        /// Whether or not the list was fetched first, asking for product yields loaded metadata.
        /// The repository's full list still holds product only once, so loading it does not add a
        /// second entry.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task GetCrmServicesEntityMetadataAsync_LoadsAllMetadataOfAnEntityNotOrPartlyLoaded(bool connectedFirst)
        {
            if (connectedFirst)
                await crmRepository.GetCrmServicesAsync();

            var item = await crmRepository.GetCrmServicesEntityMetadataAsync("product");

            Assert.True(item.IsLoaded);
            Assert.Equal("productid", item.EntityMetadata.PrimaryIdAttribute);
            Assert.Contains(item.EntityMetadata.Attributes, a => a.LogicalName == "parentproductid");
            Assert.Single(await crmRepository.GetCrmServicesAllEntitiesAsync(), i => i.EntityMetadata.LogicalName == "product");
        }

        [Fact]
        public async Task GetCrmEntityListAsync_ReturnsTheIdsOfTheRecordsThatMeetTheSearchParameters()
        {
            var client = crmRepository.CrmClient;
            var contoso = client.CreateNewRecord("account", new Dictionary<string, CrmDataTypeWrapper> { { "name", new CrmDataTypeWrapper("Contoso", CrmFieldType.String) } });
            var fabrikam = client.CreateNewRecord("account", new Dictionary<string, CrmDataTypeWrapper> { { "name", new CrmDataTypeWrapper("Fabrikam", CrmFieldType.String) } });

            // An empty search dictionary matches every account, while name set to Fabrikam keeps
            // only that record. The unfiltered ids come in no fixed order, hence both sides are
            // sorted.
            var all = await crmRepository.GetCrmEntityListAsync("account", "accountid", new Dictionary<string, string>());
            var found = await crmRepository.GetCrmEntityListAsync("account", "accountid", new Dictionary<string, string> { { "name", "Fabrikam" } });

            Assert.Equal(new[] { contoso, fabrikam }.OrderBy(id => id), all.OrderBy(id => id));
            Assert.Equal(new[] { fabrikam }, found);
        }
    }
}
