/*
 * Carries one column's details. GetExistingEntities fills only EntityLogicalName,
 * AttributeLogicalName and Value, taken from an aliased value.
 */
using Microsoft.Xrm.Tooling.Connector;
using System;

namespace Model
{
    public class AttributeInformationen
    {
        #region properties

        public string AttributeLogicalName { get; set; }
        public PartListType PartListType { get; set; }
        public Guid ParentGuid { get; set; } = Guid.Empty;
        public string EntityLogicalName { get; set; }
        public string AttributeType { get; set; }
        public CrmFieldType CrmFieldType { get; set; }
        public object Value { get; set; }

        #endregion properties
    }
}
