/*
 * Exported data provider for lookup attributes that picks a random record id for the configured
 * entity. The configuration is comma-separated: entity and key field, optionally a filter entity
 * and filter attribute, plus brace items such as {parent:field}. Each picked id is stored in
 * previousIds under its entity name. The four-part form reads from previousIds, so the filter
 * entity must already have been picked by an earlier call on this instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using PluginContract;
using Services.Interfaces;

using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
namespace DataProvider
{
    [DataProviderMetadata(typeof(IDataProviderMetadata), "Sets lookup field to random value", "Use this data provider to set a lookup field to a random value. You need to provide related entity and and related entity key field name like this: account,accountid or contact,contactid, new_project,new_projectid. You could also define additional parameters like \",{parent:parentfieldname}\" ", AttributeTypeCode.Lookup)]
    [InheritedExport]
    public class SetRandomLookup : Base, IDataProvider
    {
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }

        /// <summary>
        /// Last id chosen per entity logical name. It lives as long as this instance and lets a
        /// later call filter by a record picked earlier.
        /// </summary>
        private Dictionary<string, Guid> previousIds = new Dictionary<string, Guid>();
        private Random random = new Random();
        [ImportingConstructor]
        public SetRandomLookup(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
        }

        object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            var dictionary = new Dictionary<string, CrmDataTypeWrapper>();
            var attDict = new Dictionary<string, string>();

            var splitItems = new List<string>();
            // Empty items are kept and nothing is trimmed, so "account, accountid" yields a second
            // item with a leading space.
            splitItems = configuration.Split(new string[] { "," }, StringSplitOptions.None).ToList();
            string parentEntityId = string.Empty;



            var removedItems = new List<string>();

            foreach (var item in splitItems)
            {
                //looking for items in braces
                if (Regex.IsMatch(item, "{.*?}"))
                {
                    // The item is marked for removal before parsing, so a malformed brace item is
                    // still dropped when the parse throws into the empty catch.
                    removedItems.Add(item);
                    try
                    {
                        //removing braces
                        var parts = item.Substring(1, item.Length - 2).Split(new string[] { ":" }, StringSplitOptions.None);
                        // The substring strips the first and last character: "{parent:field}"
                        // becomes "parent:field" and splits into ["parent","field"]. An item
                        // without a colon fails on parts[1] and is ignored.
                        var type = parts[0];
                        var subList = parts[1].Split(new string[] { ";" }, StringSplitOptions.None);

                        if (type == "parent" && this.refData != null)
                        {
                            if (this.refData.EntityId != Guid.Empty)
                            {
                                // A parent item only takes effect with reference data holding a
                                // non-empty id. The reference record's own id is used; the field
                                // name after the colon is not read.
                                parentEntityId = this.refData.EntityId.ToString();
                            }
                        }


                    }
                    catch (Exception)
                    {
                    }
                }
            }

            //remove processed items
            foreach (var removedItem in removedItems)
            {
                splitItems.Remove(removedItem);
            }


            //we are not filtering on anything
            if (splitItems.Count == 2)
            {
                // Two items, e.g. "account,accountid". The parent id is used when one was found.
                // Otherwise the entity is queried with the empty filter, blocking on .Result, and
                // one id is drawn at random.
                var id = Guid.Empty;
                if (parentEntityId != string.Empty)
                {
                    id = new Guid(parentEntityId);
                }
                else
                {
                    var ids = CrmRepository.GetCrmEntityListAsync(splitItems[0], splitItems[1], attDict).Result;

                    id = ids.Count > 0 ? ids[random.Next(ids.Count)] : Guid.Empty;
                }
                // An empty query result gives Guid.Empty, which skips the assignment and leaves
                // the dictionary empty.
                if (id != Guid.Empty)
                {
                    dictionary.Add(attributeName, new CrmDataTypeWrapper(id, CrmFieldType.Lookup, splitItems[0]));
                    //add the record id for the entity, for binding a lookup in the next iteration

                    if (previousIds.ContainsKey(splitItems[0]))
                    {
                        previousIds.Remove(splitItems[0]);
                    }
                    // Remove then Add replaces any earlier id for this entity.
                    previousIds.Add(splitItems[0], id);


                }



            }
            // Four items, e.g. "contact,contactid,account,parentcustomerid": attDict maps
            // parentcustomerid to the id last stored for account and goes with the query. With no
            // stored account id, the previousIds indexer throws KeyNotFoundException. Any other
            // item count returns an empty dictionary.
            if (splitItems.Count == 4)
            {
                //we are filtering on a lookup
                //we need to use our local dictionary to get the current record guid for the lookup



                attDict.Add(splitItems[3], previousIds[splitItems[2]].ToString());

                var ids = CrmRepository.GetCrmEntityListAsync(splitItems[0], splitItems[1], attDict).Result;
                // Same random pick and Guid.Empty rule as the two-item case.
                var id = ids.Count > 0 ? ids[random.Next(ids.Count)] : Guid.Empty;
                if (id != Guid.Empty)
                {
                    dictionary.Add(attributeName, new CrmDataTypeWrapper(id, CrmFieldType.Lookup, splitItems[0]));
                    //add the record id for the entity, for binding a lookup in the next iteration

                    if (previousIds.ContainsKey(splitItems[0]))
                    {
                        previousIds.Remove(splitItems[0]);
                    }
                    previousIds.Add(splitItems[0], id);


                }



            }

            return dictionary;
        }



    }
}
