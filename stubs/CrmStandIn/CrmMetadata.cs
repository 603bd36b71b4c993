// Stand-in for Dynamics CRM (which can't be had here), for tests: the entity metadata that InMemoryOrganizationService answers with, built in code
// for the entities the jobs touch.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmStandIn
{
    internal static class CrmMetadata
    {
        /// <summary>
        /// The entities of the stand-in organization; attributes only when the filters ask for them.
        /// </summary>
        public static List<EntityMetadata> Build(EntityFilters filters)
        {
            bool attributes = (filters & EntityFilters.Attributes) != 0;
            // Each entity has only a few attributes, far fewer than in a real organization
            // (createdon and modifiedon are absent, for instance).
            return new List<EntityMetadata>
            {
                Entity("task", 4212, "Task", "activityid", attributes, Text("subject", "Subject"), Regarding(), Owner(), State("Open", "Completed", "Canceled"), Status("Open", "Completed", "Canceled")),
                Entity("contact", 2, "Contact", "contactid", attributes, new[] { Text("fullname", "Full Name"), Text("firstname", "First Name"), Text("lastname", "Last Name"), Text("emailaddress1", "Email"),
                    Picklist("gendercode", "Gender", "Male", "Female"), Lookup("parentcustomerid", "Company Name", AttributeTypeCode.Customer, "account", "contact"), Image(), Owner(), State("Active", "Inactive"), Status("Active", "Inactive") }.Concat(Address()).ToArray()),
                Entity("account", 1, "Account", "accountid", attributes, new[] { Text("name", "Account Name"), Text("emailaddress1", "Email"), Lookup("primarycontactid", "Primary Contact", AttributeTypeCode.Lookup, "contact"),
                    Lookup("parentaccountid", "Parent Account", AttributeTypeCode.Lookup, "account"), Image(), Owner(), State("Active", "Inactive"), Status("Active", "Inactive") }.Concat(Address()).ToArray()),
                Entity("systemuser", 8, "User", "systemuserid", attributes, Text("fullname", "Full Name"), Text("firstname", "First Name"), Text("lastname", "Last Name"), Text("internalemailaddress", "Primary Email")),
                Entity("incident", 112, "Case", "incidentid", attributes, Text("title", "Case Title"), Lookup("customerid", "Customer", AttributeTypeCode.Customer, "account", "contact"), Owner(), State("Active", "Resolved", "Canceled"), Status("In Progress", "Problem Solved", "Canceled")),
                Entity("lead", 4, "Lead", "leadid", attributes, new[] { Text("fullname", "Name"), Text("firstname", "First Name"), Text("lastname", "Last Name"), Text("subject", "Topic"), Text("emailaddress1", "Email"),
                    Lookup("parentaccountid", "Parent Account for lead", AttributeTypeCode.Lookup, "account"), Lookup("parentcontactid", "Parent Contact for lead", AttributeTypeCode.Lookup, "contact"), Owner(), State("Open", "Qualified", "Disqualified"), Status("New", "Qualified", "Lost") }.Concat(Address()).ToArray()),
                Entity("product", 1024, "Product", "productid", attributes, Text("name", "Name"), Text("productnumber", "Product ID"), Picklist("productstructure", "Product Structure", "Product", "Product Family", "Product Bundle"),
                    Lookup("parentproductid", "Parent", AttributeTypeCode.Lookup, "product"), Text("hierarchypath", "Hierarchy Path"), State("Active", "Retired", "Draft"), Status("Active", "Retired", "Draft")),
                Entity("email", 4202, "Email", "activityid", attributes, Text("subject", "Subject"), Lookup("from", "From", AttributeTypeCode.PartyList, "systemuser"), Lookup("to", "To", AttributeTypeCode.PartyList, "account", "contact", "lead", "systemuser"),
                    Regarding(), Owner(), State("Open", "Completed", "Canceled"), Status("Draft", "Sent", "Canceled")),
                Entity("opportunity", 3, "Opportunity", "opportunityid", attributes, Text("name", "Topic"), Lookup("customerid", "Potential Customer", AttributeTypeCode.Customer, "account", "contact"),
                    Lookup("parentaccountid", "Account", AttributeTypeCode.Lookup, "account"), Lookup("parentcontactid", "Contact", AttributeTypeCode.Lookup, "contact"), Owner(), State("Open", "Won", "Lost"), Status("In Progress", "Won", "Canceled")),
                Entity("activityparty", 135, "Activity Party", "activitypartyid", attributes, Lookup("partyid", "Party", AttributeTypeCode.Lookup, "account", "contact", "lead", "systemuser")),
            };
        }

        private static EntityMetadata Entity(string name, int objectTypeCode, string label, string primaryId, bool withAttributes, params AttributeMetadata[] attributes)
        {
            // MetadataId stays null on entities and attributes here, whereas a real organization
            // gives each one an id.
            var entity = new EntityMetadata { LogicalName = name, SchemaName = name, DisplayName = Label(label), IsCustomizable = new BooleanManagedProperty(name != "activityparty") };
            Set(entity, "ObjectTypeCode", objectTypeCode);
            Set(entity, "PrimaryIdAttribute", primaryId);
            Set(entity, "PrimaryNameAttribute", attributes[0].LogicalName);
            if (withAttributes)
            {
                var all = new[] { Typed(new UniqueIdentifierAttributeMetadata(), primaryId, label, AttributeTypeCode.Uniqueidentifier) }.Concat(attributes).ToArray();
                foreach (var attribute in all)
                    Set(attribute, "EntityLogicalName", name);
                Set(entity, "Attributes", all);
            }
            return entity;
        }

        private static AttributeMetadata Text(string name, string label) => Typed(new StringAttributeMetadata(), name, label, AttributeTypeCode.String);

        private static AttributeMetadata Image() => Typed(new ImageAttributeMetadata(), "entityimage", "Default Image", AttributeTypeCode.Virtual);

        private static AttributeMetadata Owner() => Lookup("ownerid", "Owner", AttributeTypeCode.Owner, "systemuser", "team");

        private static AttributeMetadata Regarding() => Lookup("regardingobjectid", "Regarding", AttributeTypeCode.Lookup, "account", "contact", "lead", "opportunity", "incident");

        private static AttributeMetadata Lookup(string name, string label, AttributeTypeCode type, params string[] targets) => Typed(new LookupAttributeMetadata { Targets = targets }, name, label, type);

        private static AttributeMetadata Picklist(string name, string label, params string[] options) =>
            Typed(new PicklistAttributeMetadata { OptionSet = Options(options.Select((o, i) => new OptionMetadata(Label(o), i + 1))) }, name, label, AttributeTypeCode.Picklist);

        /// <summary>
        /// Each state gets exactly one status reason, numbered state + 1; a real organization can
        /// have several per state, as an open task can be Not Started, In Progress or Waiting.
        /// </summary>
        private static AttributeMetadata State(params string[] states) =>
            Typed(new StateAttributeMetadata { OptionSet = Options(states.Select((s, i) => new StateOptionMetadata { Value = i, Label = Label(s), DefaultStatus = i + 1 })) }, "statecode", "Status", AttributeTypeCode.State);

        /// <summary>
        /// One status per state: status i + 1 belongs to state i.
        /// </summary>
        private static AttributeMetadata Status(params string[] statuses) =>
            Typed(new StatusAttributeMetadata { OptionSet = Options(statuses.Select((s, i) => new StatusOptionMetadata(i + 1, i) { Label = Label(s) })) }, "statuscode", "Status Reason", AttributeTypeCode.Status);

        private static AttributeMetadata[] Address() => new[]
        {
            Text("address1_line1", "Street 1"), Text("address1_city", "City"), Text("address1_postalcode", "ZIP/Postal Code"), Text("address1_country", "Country/Region"),
            Typed(new DoubleAttributeMetadata(), "address1_latitude", "Latitude", AttributeTypeCode.Double), Typed(new DoubleAttributeMetadata(), "address1_longitude", "Longitude", AttributeTypeCode.Double),
            Text("address1_telephone1", "Address Phone")
        };

        private static OptionSetMetadata Options(IEnumerable<OptionMetadata> options) => new OptionSetMetadata(new OptionMetadataCollection(options.ToList()));

        private static AttributeMetadata Typed(AttributeMetadata attribute, string name, string label, AttributeTypeCode type)
        {
            attribute.LogicalName = name;
            attribute.SchemaName = name;
            attribute.DisplayName = Label(label);
            Set(attribute, "AttributeType", type);
            return attribute;
        }

        private static Label Label(string text) => new Label(text, 1033);

        private static void Set(object target, string property, object value) => target.GetType().GetProperty(property).SetValue(target, value);
    }
}
