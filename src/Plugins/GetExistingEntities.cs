/*
 * Runs the FetchXML query stored in the view model against the CRM connection and turns each
 * returned row into a ReferenceData record whose Columns map attribute names to typed
 * CrmDataTypeWrapper values. Configuration and InitConfiguration round-trip the query as JSON, and
 * InitConfiguration places it in the view model that Execute reads. Execute parses the same
 * FetchXML to find the root entity and every link-entity, loads their metadata, and types root
 * fields by metadata. Aliased linked values are typed through getRecord under "entity.attribute"
 * keys. A conversion error is sent to UILogger and skips only that field.
 */
using Services.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Xrm.Tooling.Connector;
using System.Linq;
using Plugins.Views;
using Plugins.ViewModel;
using System.ComponentModel.Composition.Hosting;
using PluginContract;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Model;
using IPlugin = PluginContract.IPlugin;

namespace Plugins
{
    /// <summary>
    /// The metadata attribute supplies the display name and description. NonShared makes MEF create
    /// a new instance for each import, so each plugin has its own view model and query.
    /// </summary>
    [PluginMetadata(typeof(GetExistingEntities), "Fetch existing record", "This is a plugin to fetch existing records by using fetch xml")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [InheritedExport]
    public class GetExistingEntities : BasePlugin<GetExistingEntitiesViewModel, GetExistingEntitiesView>, IPlugin
    {
        #region Variables

        Random random = new System.Random();

        #endregion

        /// <summary>
        /// MEF builds the plugin through this constructor, and both iteration bounds are pinned to
        /// 1.
        /// </summary>
        [ImportingConstructor]
        public GetExistingEntities(CompositionContainer compositionContainer, ICrmRepository crmRepository, IUILogger UILogger) : base()
        {
            CompositionContainer = compositionContainer;
            CrmRepository = crmRepository;
            MinIterations = 1;
            MaxIterations = 1;
            this.UILogger = UILogger;
        }

        #region Public Members

        #region Configuration

        /// <summary>
        /// Produces a JSON object with a single property, e.g.
        /// {"FetchXML":"&lt;fetch&gt;...&lt;/fetch&gt;"}, which is the shape InitConfiguration
        /// reads back. Any serialization failure returns an empty string rather than throwing.
        /// </summary>
        public string Configuration
        {
            get
            {
                try
                {
                    return JsonConvert.SerializeObject(new
                    {
                        FetchXML = ViewModel.FetchXML
                    });

                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Hands the view model a callback to this instance before restoring the query, so the view
        /// model is linked even when no configuration is given. An empty configuration string skips
        /// parsing and keeps the current FetchXML.
        /// </summary>
        public void InitConfiguration(string configuration)
        {
            ViewModel.SetIPlugin((() => { return this; }));

            if (configuration != string.Empty)
            {
                var converter = new ExpandoObjectConverter();
                // ExpandoObjectConverter lets the stored property be read by name through dynamic
                // access.
                dynamic currentConfig = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(configuration, converter);

                var oldConfig = currentConfig.FetchXML as string;
                // An empty stored query leaves the view model's current FetchXML in place.
                if (oldConfig != string.Empty)
                {
                    ViewModel.FetchXML = oldConfig;
                }
            }
        }

        #endregion

        #region Execution

        /// <summary>
        /// Work runs on a thread-pool task, and the metadata calls inside block on .Result. If the
        /// client is not ready, the method returns an empty array without touching the query.
        /// </summary>
        public async Task<ReferenceData[]> Execute(ExecuteLog execLog)
        {
            return await Task.Run(() =>
            {
                #region Init
                var refData = new List<ReferenceData>();
                if (CrmRepository.CrmClient.IsReady)
                {
                    // Only data.Values is read below, and each value is one row, a dictionary from
                    // column name to value.
                    var data = CrmRepository.CrmClient.GetEntityDataByFetchSearch(ViewModel.FetchXML, Guid.Empty);

                    // The query text is parsed again to learn which entities it names, because
                    // typing the row values needs their metadata.
                    var document = XDocument.Parse(ViewModel.FetchXML);

                    // Descendants("entity") does not match "link-entity" elements, so this yields
                    // the root entity's name, e.g. <fetch><entity name="account"> gives "account".
                    var crmEntityName = document.Descendants("entity").Select(entity => new { entity }).ToList()
                    .Select(attributeElement => new
                    {
                        Entity =
                          attributeElement.entity.Attribute("name").Value
                    }).FirstOrDefault().Entity;

                    // The root metadata supplies the primary id attribute and the per-attribute
                    // types used to convert each root column.
                    var crmEntityMetaDataItem = CrmRepository.GetCrmServicesEntityMetadataAsync(crmEntityName).Result;

                    var linkedEntities = new List<LinkedEntity>();

                    //get LinkedEntities
                    linkedEntities = document.Descendants("entity").Descendants("link-entity").Select(entity => new LinkedEntity
                    {
                        LogicalName = entity.Attribute("name").Value,
                        Attributes = entity.Elements("attribute").Select(s => s.Attributes("name").FirstOrDefault().Value).ToList()
                    }).ToList();

                    // linkedEntities holds each link-entity at any depth with the names of its
                    // direct <attribute> children. Metadata is fetched once per entry, so an
                    // entity linked twice is fetched twice.
                    var linkedEntitiesMetadata = new List<EntityMetadata>();

                    //get their fields too
                    foreach (var item in linkedEntities)
                    {
                        // Only the EntityMetadata part of each result is kept.
                        var linkEntityMetadata = CrmRepository.GetCrmServicesEntityMetadataAsync(item.LogicalName).Result;
                        linkedEntitiesMetadata.Add(linkEntityMetadata.EntityMetadata);
                    }
                    #endregion

                    // A null result set is treated as having no rows, so the method returns an
                    // empty array.
                    foreach (var item in data?.Values ?? Enumerable.Empty<Dictionary<string, object>>())
                    {
                        var currentRecord = new ReferenceData();
                        // A row that lacks the primary id column, e.g. "accountid", produces no
                        // ReferenceData at all.
                        if (item.ContainsKey(crmEntityMetaDataItem.EntityMetadata.PrimaryIdAttribute))
                        {
                            // The cast needs the stored value to be a boxed Guid.
                            currentRecord.EntityId = (Guid)item[crmEntityMetaDataItem.EntityMetadata.PrimaryIdAttribute];
                            currentRecord.EntityLogicalName = crmEntityName;

                            // Root fields use bare attribute names as keys and linked fields use
                            // "entity.attribute", so the two kinds keep apart.
                            var columns = new Dictionary<string, CrmDataTypeWrapper>();

                            #region set main entity fields
                            // A key with no matching root attribute, such as an aliased linked
                            // column, adds nothing here and is handled by the next loop.
                            foreach (var attribute in item.Keys)
                            {
                                var currentAttribute = crmEntityMetaDataItem.EntityMetadata.Attributes.Where(w => w.LogicalName == attribute).FirstOrDefault();
                                if (currentAttribute != null)
                                {
                                    try
                                    {
                                        // Attribute types not listed, e.g. Money, Picklist or
                                        // Memo, add no column.
                                        switch (currentAttribute.AttributeType)
                                        {
                                            case AttributeTypeCode.Boolean:
                                                // Boolean and numeric values go through ToString and
                                                // Parse, so a stored 42 becomes "42" and then int
                                                // 42. The parse uses the current culture.
                                                columns.Add(attribute, new CrmDataTypeWrapper(bool.Parse(item[attribute].ToString()), CrmFieldType.CrmBoolean));
                                                break;

                                            case AttributeTypeCode.DateTime:
                                                columns.Add(attribute, new CrmDataTypeWrapper(item[attribute], CrmFieldType.CrmDateTime)); //CrmDateTime takes the DateTime itself, not its text
                                                break;

                                            case AttributeTypeCode.Decimal:
                                                columns.Add(attribute, new CrmDataTypeWrapper(decimal.Parse(item[attribute].ToString()), CrmFieldType.CrmDecimal));
                                                break;

                                            case AttributeTypeCode.Double:
                                                columns.Add(attribute, new CrmDataTypeWrapper(double.Parse(item[attribute].ToString()), CrmFieldType.CrmFloat));
                                                break;

                                            case AttributeTypeCode.Integer:
                                                columns.Add(attribute, new CrmDataTypeWrapper(int.Parse(item[attribute].ToString()), CrmFieldType.CrmNumber));
                                                break;

                                            case AttributeTypeCode.BigInt: //CrmNumber takes only an Int32
                                                columns.Add(attribute, new CrmDataTypeWrapper(long.Parse(item[attribute].ToString()), CrmFieldType.Raw));
                                                break;

                                            case AttributeTypeCode.Lookup:
                                                // Only the first target entity of the lookup is
                                                // passed on.
                                                var foreignEntity = (currentAttribute as LookupAttributeMetadata).Targets.FirstOrDefault();
                                                // A lookup with no targets is skipped without a
                                                // column.
                                                if (foreignEntity == null)
                                                {
                                                    break;
                                                }

                                                columns.Add(attribute, new CrmDataTypeWrapper(item[attribute], CrmFieldType.Lookup, foreignEntity));
                                                break;

                                            case AttributeTypeCode.String:

                                                columns.Add(attribute, new CrmDataTypeWrapper(item[attribute], CrmFieldType.String));
                                                break;

                                            case AttributeTypeCode.Uniqueidentifier:
                                                columns.Add(attribute, new CrmDataTypeWrapper(item[attribute], CrmFieldType.UniqueIdentifier));
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed parse or cast drops only this field, and the
                                        // record keeps its other columns.
                                        UILogger.ProgressMessage = $"Exception: {ex.Message}";
                                    }
                                }
                            }
                            #endregion

                            //setloose fields
                            foreach (var attribute in item.Keys)
                            {
                                // The switch below handles a value that is a direct AliasedValue
                                // and one that is a KeyValuePair wrapping an AliasedValue.
                                // Anything else leaves EntityLogicalName null.
                                var currentAttribute = item.Where(w => w.Key == attribute).FirstOrDefault();
                                var attributeInfo = new AttributeInformationen();

                                switch (currentAttribute.Value)
                                {
                                    case AliasedValue avalue:
                                        attributeInfo.EntityLogicalName = avalue.EntityLogicalName;
                                        attributeInfo.AttributeLogicalName = avalue.AttributeLogicalName;
                                        attributeInfo.Value = avalue.Value;
                                        break;

                                    case KeyValuePair<string, object> kvPair:
                                        switch (kvPair.Value)
                                        {
                                            case AliasedValue avalue:
                                                attributeInfo.EntityLogicalName = avalue.EntityLogicalName;
                                                attributeInfo.AttributeLogicalName = avalue.AttributeLogicalName;
                                                attributeInfo.Value = avalue.Value;
                                                break;

                                            // A wrapped DateTime is matched but left unset, so it
                                            // is skipped like other non-aliased values.
                                            case DateTime dtValue:
                                                break;
                                        }
                                        break;
                                }

                                // Only aliased values reach the linked-entity matching.
                                if (attributeInfo.EntityLogicalName != null)
                                {
                                    // Every requested attribute of every link-entity is checked
                                    // against the aliased value's entity and attribute names. Each
                                    // match is converted by getRecord.
                                    foreach (var linkedEntity in linkedEntities)
                                    {
                                        foreach (var linkedEntityAttribute in linkedEntity.Attributes)
                                        {
                                            // Finds the link-entity's metadata by logical name,
                                            // then the requested attribute within it.
                                            var linkAttribute = linkedEntitiesMetadata.Where(w => w.LogicalName == linkedEntity.LogicalName).FirstOrDefault().Attributes.Where(f => f.LogicalName == linkedEntityAttribute).FirstOrDefault();

                                            if (attributeInfo.EntityLogicalName == linkAttribute.EntityLogicalName && attributeInfo.AttributeLogicalName == linkAttribute.LogicalName)
                                            {
                                                try
                                                {
                                                    var record = getRecord(linkAttribute, attributeInfo);
                                                    // The first match for a key wins, and later matches
                                                    // with the same key are ignored instead of throwing
                                                    // on Add.
                                                    if (record.Key != null && !columns.ContainsKey(record.Key)) //getRecord hands on no other types
                                                    {
                                                        columns.Add(record.Key, record.Value);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    UILogger.ProgressMessage = $"Exception: {ex.Message}";
                                                }
                                            }

                                        }
                                    }
                                }
                            }

                            // A record is added even if no column converted, as long as it had a
                            // primary id.
                            currentRecord.Columns = columns;
                            refData.Add(currentRecord);
                        }
                    }
                }
                // The array keeps the order in which data.Values yielded the rows.
                return refData.ToArray();
            });

        }

        /// <summary>
        /// Converts one aliased linked value by the linked attribute's metadata type and keys it
        /// "entity.attribute", e.g. "contact.fullname". An unsupported type, or a lookup without
        /// targets, returns the default pair with a null Key, which the caller skips. Parse
        /// failures propagate to the caller's catch.
        /// </summary>
        private KeyValuePair<string, CrmDataTypeWrapper> getRecord(AttributeMetadata attribute, AttributeInformationen currentAttribute)
        {
            KeyValuePair<string, CrmDataTypeWrapper> returnValue = new KeyValuePair<string, CrmDataTypeWrapper>();
            switch (attribute.AttributeType)
            {
                case AttributeTypeCode.Boolean:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(bool.Parse(currentAttribute.Value.ToString()), CrmFieldType.CrmBoolean));
                    break;

                case AttributeTypeCode.Decimal:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(decimal.Parse(currentAttribute.Value.ToString()), CrmFieldType.CrmDecimal));
                    break;

                case AttributeTypeCode.Double:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(double.Parse(currentAttribute.Value.ToString()), CrmFieldType.CrmFloat));
                    break;

                case AttributeTypeCode.DateTime:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(currentAttribute.Value, CrmFieldType.CrmDateTime));
                    break;

                case AttributeTypeCode.Integer:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(int.Parse(currentAttribute.Value.ToString()), CrmFieldType.CrmNumber));
                    break;

                case AttributeTypeCode.BigInt: //CrmNumber takes only an Int32
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(long.Parse(currentAttribute.Value.ToString()), CrmFieldType.Raw));
                    break;

                case AttributeTypeCode.Lookup:
                    // Only the first lookup target is used, matching the root-field handling in
                    // Execute.
                    var foreignEntity = (attribute as LookupAttributeMetadata).Targets.FirstOrDefault();
                    if (foreignEntity == null)
                    {
                        break;
                    }

                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(currentAttribute.Value, CrmFieldType.Lookup, foreignEntity));
                    break;

                case AttributeTypeCode.String:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(currentAttribute.Value, CrmFieldType.String));
                    break;

                case AttributeTypeCode.Uniqueidentifier:
                    returnValue = new KeyValuePair<string, CrmDataTypeWrapper>($"{currentAttribute.EntityLogicalName}.{currentAttribute.AttributeLogicalName}", new CrmDataTypeWrapper(currentAttribute.Value, CrmFieldType.UniqueIdentifier));
                    break;
            }
            return returnValue;
        }

        #endregion

        #endregion
    }
}
