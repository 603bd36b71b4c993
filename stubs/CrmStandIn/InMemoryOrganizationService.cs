// Stand-in for Dynamics CRM (which can't be had here), for tests: an in-memory organization service. Hand it to new CrmServiceClient(...):
// the client's calls reach the ...Core overrides below, which answer from the records and metadata kept here; nothing is sent over the network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace CrmStandIn
{
    /// <summary>
    /// In-memory organization service: keeps records per entity and answers the requests that CrmServiceClient sends.
    /// </summary>
    public class InMemoryOrganizationService : OrganizationWebProxyClient
    {
        private readonly Dictionary<string, string> primaryIds = CrmMetadata.Build(EntityFilters.Entity).ToDictionary(e => e.LogicalName, e => e.PrimaryIdAttribute);
        private readonly Dictionary<string, Dictionary<Guid, Entity>> records = new Dictionary<string, Dictionary<Guid, Entity>>();

        public InMemoryOrganizationService() : base(new Uri("http://localhost/XRMServices/2011/Organization.svc/web"), false)
        {
            foreach (var entityName in primaryIds.Keys)
                records.Add(entityName, new Dictionary<Guid, Entity>());
            // every organization has these two users
            CreateCore(new Entity("systemuser") { ["fullname"] = "SYSTEM" });
            CreateCore(new Entity("systemuser") { ["fullname"] = "INTEGRATION" });
        }

        protected override Guid CreateCore(Entity entity)
        {
            // Only the given attributes are stored: statecode, ownerid and createdon, which CRM
            // sets on create, are not filled in. A duplicate id throws ArgumentException here
            // instead of a service fault.
            var stored = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            foreach (var attribute in entity.Attributes)
                stored[attribute.Key] = attribute.Value;
            stored[primaryIds[entity.LogicalName]] = stored.Id;
            records[entity.LogicalName].Add(stored.Id, stored);
            return stored.Id;
        }

        protected override void UpdateCore(Entity entity)
        {
            var stored = records[entity.LogicalName][entity.Id != Guid.Empty ? entity.Id : (Guid)entity[primaryIds[entity.LogicalName]]];
            foreach (var attribute in entity.Attributes)
                stored[attribute.Key] = attribute.Value;
        }

        protected override Entity RetrieveCore(string entityName, Guid id, ColumnSet columnSet)
        {
            // A missing record throws KeyNotFoundException here, whereas CRM answers with a fault.
            return Project(records[entityName][id], columnSet);
        }

        protected override void DeleteCore(string entityName, Guid id)
        {
            // Deleting an id that isn't there does nothing here, whereas CRM reports a fault.
            records[entityName].Remove(id);
        }

        protected override EntityCollection RetrieveMultipleCore(QueryBase query)
        {
            var expression = query as QueryExpression ?? FromFetch(((FetchExpression)query).Query);
            // The query's Orders and LinkEntities are ignored, so rows come back unsorted and
            // unjoined.
            var found = records[expression.EntityName].Values.Where(e => Matches(e, expression.Criteria)).Select(e => Project(e, expression.ColumnSet));
            if (expression.TopCount.HasValue)
                found = found.Take(expression.TopCount.Value);
            // All matches come back in one page with MoreRecords false, whereas CRM pages at 5000
            // records by default.
            return new EntityCollection(found.ToList()) { EntityName = expression.EntityName, MoreRecords = false };
        }

        protected override OrganizationResponse ExecuteCore(OrganizationRequest request)
        {
            switch (request)
            {
                case RetrieveVersionRequest _:
                    return new RetrieveVersionResponse { Results = { ["Version"] = "9.2.0.0" } };
                case RetrieveAllEntitiesRequest all:
                    return new RetrieveAllEntitiesResponse { Results = { ["EntityMetadata"] = CrmMetadata.Build(all.EntityFilters).ToArray() } };
                case RetrieveEntityRequest one:
                    return new RetrieveEntityResponse { Results = { ["EntityMetadata"] = CrmMetadata.Build(one.EntityFilters).Single(e => e.LogicalName == one.LogicalName) } };
                case CreateRequest create:
                    return new CreateResponse { Results = { ["id"] = CreateCore(create.Target) } };
                case UpdateRequest update:
                    UpdateCore(update.Target);
                    return new UpdateResponse();
                case RetrieveRequest retrieve:
                    return new RetrieveResponse { Results = { ["Entity"] = RetrieveCore(retrieve.Target.LogicalName, retrieve.Target.Id, retrieve.ColumnSet) } };
                case RetrieveMultipleRequest retrieveMultiple:
                    return new RetrieveMultipleResponse { Results = { ["EntityCollection"] = RetrieveMultipleCore(retrieveMultiple.Query) } };
                case SetStateRequest setState:
                    // State and status are written as given, without CRM's check that the status
                    // reason belongs to the state.
                    UpdateCore(new Entity(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id) { ["statecode"] = setState.State, ["statuscode"] = setState.Status });
                    return new SetStateResponse();
            }
            throw new NotSupportedException($"The CRM stand-in does not answer {request.RequestName}");
        }

        /// <summary>
        /// A copy of the record with the asked columns and the primary id.
        /// </summary>
        private Entity Project(Entity stored, ColumnSet columns)
        {
            var entity = new Entity(stored.LogicalName, stored.Id);
            // Asked-for columns that the record lacks are skipped, whereas CRM rejects an
            // attribute the entity doesn't have.
            foreach (var attribute in stored.Attributes.Where(a => columns.AllColumns || columns.Columns.Contains(a.Key) || a.Key == primaryIds[stored.LogicalName]))
                entity[attribute.Key] = attribute.Value;
            return entity;
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(entity, c)).Concat(filter.Filters.Select(f => Matches(entity, f))).ToList();
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Count == 0 || results.Any(r => r);
        }

        private static bool Matches(Entity entity, ConditionExpression condition)
        {
            var value = Plain(entity.Contains(condition.AttributeName) ? entity[condition.AttributeName] : null);
            switch (condition.Operator)
            {
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.Equal:
                    return Same(value, condition.Values[0]);
                case ConditionOperator.Like:
                    // Only % acts as a wildcard here, whereas CRM's like also honors _.
                    return value != null && Regex.IsMatch(value.ToString(), "^" + Regex.Escape(condition.Values[0].ToString()).Replace("%", ".*") + "$", RegexOptions.IgnoreCase);
            }
            throw new NotSupportedException($"The CRM stand-in does not filter with {condition.Operator}");
        }

        /// <summary>
        /// The plain value CRM compares: the id of a lookup, the number of an option, the amount of money.
        /// </summary>
        private static object Plain(object value)
        {
            return value is EntityReference reference ? reference.Id : value is OptionSetValue option ? option.Value : value is Money money ? (object)money.Value : value;
        }

        private static bool Same(object value, object wanted)
        {
            var text = Convert.ToString(Plain(wanted), CultureInfo.InvariantCulture);
            return value is Guid id ? Guid.TryParse(text, out var wantedId) && id == wantedId
                : value != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The QueryExpression of a FetchXML query: entity, attributes, top and filter conditions.
        /// </summary>
        private static QueryExpression FromFetch(string fetchXml)
        {
            var fetch = XElement.Parse(fetchXml);
            var entity = fetch.Element("entity");
            var query = new QueryExpression((string)entity.Attribute("name")) { TopCount = (int?)fetch.Attribute("top") };
            if (entity.Element("all-attributes") != null)
                query.ColumnSet.AllColumns = true;
            else
                query.ColumnSet.AddColumns(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            foreach (var filter in entity.Elements("filter"))
                query.Criteria.AddFilter(FromFetch(filter));
            return query;
        }

        private static FilterExpression FromFetch(XElement element)
        {
            // Only eq, like and null are known, and any other operator throws
            // KeyNotFoundException; link-entity and order elements are ignored.
            var operators = new Dictionary<string, ConditionOperator> { { "eq", ConditionOperator.Equal }, { "like", ConditionOperator.Like }, { "null", ConditionOperator.Null } };
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in element.Elements("condition"))
                filter.AddCondition((string)condition.Attribute("attribute"), operators[(string)condition.Attribute("operator")], condition.Attributes("value").Select(v => (object)v.Value).ToArray());
            foreach (var nested in element.Elements("filter"))
                filter.AddFilter(FromFetch(nested));
            return filter;
        }
    }
}
