/*
 * Picks a random system user as owner for the record, optionally limited to users whose full names
 * appear in the configuration. The user list is queried again from the CRM client on each call,
 * then filtered and sampled. The chosen id is returned as a systemuser lookup under attributeName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Messages;
using System.ComponentModel.Composition;
using Services.Interfaces;
using System.ComponentModel.Composition.Hosting;
using Microsoft.Xrm.Sdk;

namespace DataProvider
{
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Owner", "Use this data provider to randomly select an owner for the record. You can limit the number of users by setting the fullname in the configuration seperated by comma.", new AttributeTypeCode[] { AttributeTypeCode.Owner })]
    [InheritedExport]
    public class RandomOwner : Base, IDataProvider
    {
        [ImportingConstructor]
        public RandomOwner(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;
        }
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }
        private Random random = new Random();

        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            // The query for systemuser rows has no search parameters to filter it, and it asks
            // only for the id and full name columns.
            var searchParameters = new Dictionary<string, string>();
            var searchOperator = CrmServiceClient.LogicalSearchOperator.None;
            
            Guid ownerId;

            var collection = CrmRepository.CrmClient.GetEntityDataBySearchParams("systemuser", searchParameters, searchOperator, new List<string>() { "systemuserid", "fullname" }, default(Guid));
            var ownerList = new List<Guid>();
            if (collection != null)
            {
                foreach (var value in collection.Values)
                {
                    // Users named exactly INTEGRATION or SYSTEM are excluded from the candidates;
                    // the comparison is case-sensitive.
                    if ((string)value["fullname"] != "INTEGRATION" && (string)value["fullname"] != "SYSTEM")
                    {
                        if (value.ContainsKey("systemuserid"))
                        {
                            if (!string.IsNullOrEmpty(configuration))
                            {
                                // The configuration is split on commas and each part trimmed; a
                                // user is kept only when its full name equals one part exactly, so
                                // two full names joined by ", " allow just those two users.
                                if (configuration.Split(',').Select(name => name.Trim()).Contains((string)value["fullname"]))
                                    ownerList.Add((Guid)value["systemuserid"]);
                            }
                            else
                                ownerList.Add((Guid)value["systemuserid"]);
                        }
                    }
                }
            }
            // Each remaining user has equal chance; when none remains, the list is empty and
            // indexing it throws ArgumentOutOfRangeException.
            ownerId = ownerList[random.Next(ownerList.Count)];

            return new Dictionary<string, CrmDataTypeWrapper>
                {
                    {
                        attributeName,
                        new CrmDataTypeWrapper(ownerId, CrmFieldType.Lookup, "systemuser")
                    }
                };
        }
    }
}
