/*
 * Keeps four text settings for a product catalog (units, families, products and price lists) in a
 * view model, and saves and restores them as JSON through Configuration and InitConfiguration.
 * Execute reads the Families text as slash-separated paths and creates any missing product family
 * records in the CRM organization, each nested under the family before it in its path. Existing
 * families are fetched once per run. New ones are added to that in-memory list, so later paths can
 * reuse them.
 */
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PluginContract;
using Plugins.ViewModel;
using Services.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugins
{
    public class LinkedEntity
    {
        public string LogicalName { get; set; }

        public List<string> Attributes { get; set; }
    }

    public class AttributeInformationen
    {
        public string EntityLogicalName { get; set; }

        public string AttributeLogicalName { get; set; }

        public object Value { get; set; }
    }

    [PluginMetadata(typeof(ProductCatalog), "Setup the Product Catalog", "Setup the Product Catalog")]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ProductCatalog : BasePlugin<ProductCatalogViewModel, Views.ProductCatalogView>, IPlugin
    {
        /// <summary>
        /// The container supplies the services, which are stored on the base plugin. Both iteration
        /// bounds are set to 1.
        /// </summary>
        [ImportingConstructor]
        public ProductCatalog(CompositionContainer compositionContainer, ICrmRepository crmRepository, IUILogger UILogger)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;
            this.MinIterations = 1;
            this.MaxIterations = 1;
            this.UILogger = UILogger;
        }

        /// <summary>
        /// Serializes the four view model strings as one JSON object with the keys Units, Families,
        /// Products and Pricelists. Any exception yields an empty string, which InitConfiguration
        /// then skips.
        /// </summary>
        public string Configuration
        {
            get
            {
                try
                {
                    var config = new { ViewModel.Units, ViewModel.Families, ViewModel.Products, ViewModel.Pricelists };
                    var json = JsonConvert.SerializeObject(config);
                    return json;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The view model gets its callback to this plugin before the empty check, so that link is
        /// made even when there is nothing to restore.
        /// </summary>
        public void InitConfiguration(string configuration)
        {
            //get instance variable of this object
            ViewModel.SetIPlugin(() => this);

            if (configuration != String.Empty)
            {
                var converter = new ExpandoObjectConverter();
                dynamic config = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);

                string units = config.Units as string;
                // An empty string here keeps whatever value the view model already holds.
                if (units != String.Empty)
                {
                    ViewModel.Units = units;
                }
                string families = config.Families as string;
                if (families != String.Empty)
                {
                    ViewModel.Families = families;
                }
                string products = config.Products as string;
                if (products != String.Empty)
                {
                    ViewModel.Products = products;
                }
                string pricelists = config.Pricelists as string;
                if (pricelists != String.Empty)
                {
                    ViewModel.Pricelists = pricelists;
                }
            }
        }

        /// <summary>
        /// Searches depth first, checking each node before its children. It returns the first node
        /// whose Node equals the search string, or null if the whole tree has no match.
        /// </summary>
        private TreeNode<string> findNode(IEnumerable<TreeNode<string>> tncoll, string searchString)
        {
            TreeNode<string> ret;
            foreach (var node in tncoll)
            {
                if (node.Node == searchString) return node;
                ret = this.findNode(node.Children, searchString);
                if (ret != null) return ret;
            }
            return null;
        }

        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            // The work runs on a thread-pool task. The result is always a one-element array
            // holding an empty ReferenceData, including when the client is not ready.
            return await Task.Run(() =>
           {
               ReferenceData referenceData = new ReferenceData();

               if (CrmRepository.CrmClient.IsReady)
               {
                   var qList = new Microsoft.Xrm.Sdk.Query.QueryExpression("product");
                   qList.ColumnSet.AddColumns("productid", "parentproductid", "name", "hierarchypath", "productstructure");
                   // Loads every product whose productstructure is 2, the same value given to
                   // families created below.
                   qList.Criteria.AddCondition("productstructure", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, 2);

                   var lst = CrmRepository.CrmClient.RetrieveMultiple(qList);

                   // Entries may be separated by newlines or commas. For example,
                   // "Hardware/Cables,Hardware/Disks" first finds or creates Hardware at the root
                   // and then Cables under it. The second path then finds Hardware in the list and
                   // adds Disks beneath it.
                   foreach (var itemF in this.ViewModel.Families.Replace(Environment.NewLine, ",").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                   {
                       var temp = itemF.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                       Guid parentFamilyId = Guid.Empty;

                       foreach (var item in temp)
                       {
                           // A match needs both the same name and the same parent. Equal names
                           // under different parents are therefore separate families, and root
                           // families match Guid.Empty.
                           var receivedItem = lst.Entities.Where(w => w.GetAttributeValue<string>("name") == item && GetParentId(w) == parentFamilyId).FirstOrDefault();

                           if (receivedItem == null)
                           {
                               var newEntity = new Microsoft.Xrm.Sdk.Entity("product");
                               newEntity["name"] = item;
                               newEntity["productnumber"] = item.ToUpper();
                               newEntity["productstructure"] = new Microsoft.Xrm.Sdk.OptionSetValue(2);

                               if (parentFamilyId != Guid.Empty)
                               {
                                   newEntity["parentproductid"] = new Microsoft.Xrm.Sdk.EntityReference("product", parentFamilyId);
                               }

                               // Makes up to ten attempts, each with a numbered product number.
                               // For example, "Cables" tries "CABLES-0", then "CABLES-1" if Create
                               // throws, and so on. On success the new id becomes the parent for
                               // the next path segment.
                               for (int i = 0; i < 10; i++)
                               {
                                   try
                                   {
                                       newEntity["productnumber"] = String.Format("{0}-{1}", item.ToUpper(), i);
                                       newEntity.Id = parentFamilyId = CrmRepository.CrmClient.Create(newEntity);
                                       lst.Entities.Add(newEntity);
                                       break;
                                   }
                                   catch (Exception ex)
                                   {
                                       // Earlier failures are silent, and only the tenth is shown
                                       // to the user.
                                       if (i == 9) UILogger.ProgressMessage = $"Exception: {ex.Message}"; //the last try failed too
                                   }
                               }
                               if (newEntity.Id == Guid.Empty) break; //the family wasn't created: its sub-families would go under the wrong parent
                           }
                           else
                           {
                               // The existing family becomes the parent for the next segment of
                               // the path.
                               parentFamilyId = receivedItem.Id;
                           }
                       }
                   }
               }

               return new[] { referenceData };
           });
        }

        /// <summary>
        /// A record with no parentproductid is a root family. It maps to Guid.Empty, the starting
        /// parent used when matching the first segment of a path.
        /// </summary>
        private static Guid GetParentId(Microsoft.Xrm.Sdk.Entity entity)
        {
            var parent = entity.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("parentproductid");
            return parent != null ? parent.Id : Guid.Empty;
        }
    }
}
