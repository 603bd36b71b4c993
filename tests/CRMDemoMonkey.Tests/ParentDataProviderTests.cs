/*
 * Tests the data providers that take their value from the parent step's record. Parent builds that
 * record with a string name column and an ownerid lookup to systemuser. Create and Run come in
 * through the static import of DataProviderTests. Every provider must give an empty result when
 * there is no parent. With a parent, each provider is checked for the field type, value and
 * referenced entity it writes into the target attribute.
 */
using System;
using System.Collections.Generic;
using DataProvider;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Xunit;
using static CRMDemoMonkey.Tests.DataProviderTests;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// The data providers that take their value from the parent step's record (ExecuteLog.ParentReferenceData).
    /// </summary>
    public class ParentDataProviderTests
    {
        /// <summary>
        /// The value is static, so every Parent record carries the same owner and the owner test
        /// can compare against it.
        /// </summary>
        private static readonly Guid ownerId = Guid.NewGuid();

        /// <summary>
        /// Each call gives a fresh EntityId, so tests compare against the id of the record they
        /// passed in.
        /// </summary>
        private static ReferenceData Parent(string entity)
        {
            return new ReferenceData
            {
                EntityLogicalName = entity,
                EntityId = Guid.NewGuid(),
                Columns = new Dictionary<string, CrmDataTypeWrapper>
                {
                    { "name", new CrmDataTypeWrapper("Contoso", CrmFieldType.String) },
                    { "ownerid", new CrmDataTypeWrapper(ownerId, CrmFieldType.Lookup, "systemuser") }
                }
            };
        }

        /// <summary>
        /// The configuration is what each provider reads: a field name for GetFromParentAction, an
        /// entity name for SetRegardingObjectId, and nothing for the others.
        /// </summary>
        [Theory]
        [InlineData(typeof(GetFromParentAction), "name")]
        [InlineData(typeof(SetParentAccount), null)]
        [InlineData(typeof(SetParentOwner), null)]
        [InlineData(typeof(SetRegardingObjectId), "account")]
        [InlineData(typeof(SetPartyId), null)]
        public void ParentProvider_GivesNothingWithoutAParentRecord(Type type, string configuration)
        {
            Assert.Empty(Run(Create(type), configuration));
        }

        [Theory]
        [InlineData("name", "Contoso")]
        [InlineData("telephone1", null)]
        public void GetFromParentAction_CopiesTheParentsField(string field, string expected)
        {
            // "name" exists on the parent, so description gets "Contoso". "telephone1" does not
            // exist, so no description key is written and the expected value is null.
            var result = Run(Create(typeof(GetFromParentAction)), field, parent: Parent("account"), attribute: "description");

            Assert.Equal(expected, result.ContainsKey("description") ? result["description"].Value : null);
        }

        /// <summary>
        /// An account parent links with no configuration, a contact parent is given
        /// "parentcustomerid" as configuration, and a lead parent yields nothing at all.
        /// </summary>
        [Theory]
        [InlineData("account", null, "parentcustomerid", "account")]
        [InlineData("contact", "parentcustomerid", "parentcustomerid", "contact")]
        [InlineData("lead", null, null, null)]
        public void SetParentAccount_LinksTheParentAccountOrContact(string parentEntity, string configuration, string attribute, string referenced)
        {
            var parent = Parent(parentEntity);
            var result = Run(new SetParentAccount(), configuration, parent: parent, attribute: "parentcustomerid");

            if (attribute == null)
            {
                Assert.Empty(result);
                return;
            }
            // All three cases write a Customer value holding the parent's id, with the parent's
            // entity name as the referenced entity.
            Assert.Equal(CrmFieldType.Customer, result[attribute].Type);
            Assert.Equal(parent.EntityId, result[attribute].Value);
            Assert.Equal(referenced, result[attribute].ReferencedEntity);
        }

        [Fact]
        public void SetParentOwner_GivesTheParentsOwner()
        {
            // The indexer throws KeyNotFoundException if the provider leaves ownerid out, which
            // fails the test.
            var value = Run(new SetParentOwner(), null, parent: Parent("account"), attribute: "ownerid")["ownerid"];

            Assert.Equal(CrmFieldType.Lookup, value.Type);
            Assert.Equal(ownerId, value.Value);
            Assert.Equal("systemuser", value.ReferencedEntity);
        }

        [Fact]
        public void SetRegardingObjectId_LinksTheParentOfTheConfiguredEntity()
        {
            var parent = Parent("account");
            // The configured entity "account" matches the parent's entity name, so the parent's id
            // is linked.
            var value = Run(new SetRegardingObjectId(), "account", parent: parent, attribute: "regardingobjectid")["regardingobjectid"];

            Assert.Equal(CrmFieldType.Lookup, value.Type);
            Assert.Equal(parent.EntityId, value.Value);
            Assert.Equal("account", value.ReferencedEntity);
        }

        [Fact]
        public void SetPartyId_MakesTheParentTheActivityParty()
        {
            var parent = Parent("contact");
            var value = Run(new SetPartyId(), null, parent: parent, attribute: "to")["to"];

            // A Raw value carries a ready-made EntityCollection: one activityparty whose partyid
            // references the parent contact.
            Assert.Equal(CrmFieldType.Raw, value.Type);
            var party = Assert.Single(((EntityCollection)value.Value).Entities);
            Assert.Equal("activityparty", party.LogicalName);
            var reference = (EntityReference)party["partyid"];
            Assert.Equal(("contact", parent.EntityId), (reference.LogicalName, reference.Id));
        }
    }
}
