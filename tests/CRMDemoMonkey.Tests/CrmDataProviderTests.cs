/*
 * Runs the CRM-reading data providers against a CrmServiceClient over an in-memory organization
 * service, which each test fills through Create. Get mirrors the plug-in call order: Init with the
 * entity, the attribute and an optional parent reference, then GetDictionary with an empty record.
 * The answer is read under the attribute name. Random picks are drawn many times and compared as a
 * distinct set, so a test fails if a permitted value never turns up or an unexpected one does.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CrmStandIn;
using DataProvider;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Services.Classes;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// The data providers that read CRM, on CrmServiceClient built on the CRM stand-in, called as the plug-ins call them: Init, then GetDictionary.
    /// </summary>
    public class CrmDataProviderTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so each test gets its own
        /// in-memory organization service and repository.
        /// </summary>
        private readonly CrmRepository crmRepository = new CrmRepository(new UILogger()) { CrmClient = new CrmServiceClient(new InMemoryOrganizationService()) };

        private Guid Create(string entityName, params (string Name, CrmDataTypeWrapper Value)[] values)
        {
            return crmRepository.CrmClient.CreateNewRecord(entityName, values.ToDictionary(v => v.Name, v => v.Value));
        }

        private static CrmDataTypeWrapper Text(string value) => new CrmDataTypeWrapper(value, CrmFieldType.String);

        private static CrmDataTypeWrapper Lookup(Guid id, string entityName) => new CrmDataTypeWrapper(id, CrmFieldType.Lookup, entityName);

        private static Dictionary<string, CrmDataTypeWrapper> Get(IDataProvider provider, string entityName, string attributeName, string configuration, ReferenceData refData = null)
        {
            provider.Init(entityName, attributeName, refData);
            return provider.GetDictionary(configuration, new Dictionary<string, CrmDataTypeWrapper>());
        }

        /// <summary>
        /// With an empty configuration any user qualifies, yet the distinct set must be exactly the
        /// two created users; with a name, only that user may come back. Twenty draws make it all
        /// but certain that both users show up.
        /// </summary>
        [Theory]
        [InlineData("Ann Lee", "Ann Lee")]
        [InlineData("", "Ann Lee,Bob Stone")]
        public void RandomOwner_PicksAUserOfTheList_OrAnyUserButSystemAndIntegration(string configuration, string expected)
        {
            var users = new[] { "Ann Lee", "Bob Stone" }.ToDictionary(name => Create("systemuser", ("fullname", Text(name))), name => name);
            var provider = new RandomOwner(new CompositionContainer(), crmRepository);

            var picked = Enumerable.Range(0, 20).Select(_ => Get(provider, "account", "ownerid", configuration)["ownerid"]).ToList();

            Assert.All(picked, p => Assert.Equal("systemuser", p.ReferencedEntity));
            Assert.Equal(expected.Split(','), picked.Select(p => users[(Guid)p.Value]).Distinct().OrderBy(n => n));
        }

        [Theory]
        [InlineData("", new[] { 1, 2 })]
        [InlineData("7;9", new[] { 7, 9 })]
        public void RandomPicklist_PicksAnOptionOfTheAttribute_OrOfTheConfiguredValues(string configuration, int[] expected)
        {
            var provider = new RandomPicklist(new CompositionContainer(), crmRepository);

            var picked = Enumerable.Range(0, 20).Select(_ => Get(provider, "contact", "gendercode", configuration)["gendercode"]).ToList();

            Assert.All(picked, p => Assert.Equal(CrmFieldType.Picklist, p.Type));
            Assert.Equal(expected, picked.Select(p => (int)p.Value).Distinct().OrderBy(v => v));
        }

        [Fact]
        public void SetPartyIdOwnerId_SetsTheOwnerOfTheParentRecordAsParty()
        {
            var ann = Create("systemuser", ("fullname", Text("Ann Lee")));
            var account = Create("account", ("name", Text("Contoso")), ("ownerid", Lookup(ann, "systemuser")));
            var provider = new SetPartyIdOwnerId(new CompositionContainer(), crmRepository);

            // The reference names the account as parent, and the provider answers with an
            // activity-party collection whose single party points at that account's owner.
            var party = Get(provider, "email", "from", "", new ReferenceData { EntityLogicalName = "account", EntityId = account })["from"];

            var partyId = (EntityReference)((EntityCollection)party.Value).Entities.Single()["partyid"];
            Assert.Equal(("systemuser", ann), (partyId.LogicalName, partyId.Id));
        }

        [Fact]
        public void SetRandomLookup_PicksARecord_ThenOneRelatedToThePickedOne()
        {
            var accounts = new[] { "Contoso", "Fabrikam" }.Select(name => Create("account", ("name", Text(name)))).ToList();
            var contactOf = accounts.ToDictionary(a => a, a => Create("contact", ("lastname", Text("Lee")), ("parentcustomerid", new CrmDataTypeWrapper(a, CrmFieldType.Customer, "account"))));
            var provider = new SetRandomLookup(new CompositionContainer(), crmRepository);

            // The second call must follow the first on the same provider. Its configuration names
            // account and parentcustomerid, so the contact is taken from those whose
            // parentcustomerid is the account just picked. Each account has one contact, so the
            // expected contact is fixed.
            for (int i = 0; i < 10; i++)
            {
                var account = Get(provider, "opportunity", "parentaccountid", "account,accountid")["parentaccountid"];
                var contact = Get(provider, "opportunity", "parentcontactid", "contact,contactid,account,parentcustomerid")["parentcontactid"];

                Assert.Contains((Guid)account.Value, accounts);
                Assert.Equal(("contact", contactOf[(Guid)account.Value]), (contact.ReferencedEntity, (Guid)contact.Value));
            }
        }

        [Fact]
        public void SetRandomLookup_WithParent_SetsTheParentRecord()
        {
            var account = Create("account", ("name", Text("Contoso")));
            var provider = new SetRandomLookup(new CompositionContainer(), crmRepository);

            // The {parent:parentcustomerid} part makes the provider use the record given in
            // ReferenceData instead of a random account.
            var lookup = Get(provider, "contact", "parentcustomerid", "account,accountid,{parent:parentcustomerid}", new ReferenceData { EntityLogicalName = "account", EntityId = account })["parentcustomerid"];

            Assert.Equal(("account", account), (lookup.ReferencedEntity, (Guid)lookup.Value));
        }
    }
}
