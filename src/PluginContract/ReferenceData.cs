/*
 * Identifies one CRM record by entity logical name and Guid, with its column values keyed by
 * string in Columns.
 */
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Generic;

namespace PluginContract
{
    public class ReferenceData : IComparable<ReferenceData>
    {
        public string EntityLogicalName { get; set; }
        public Guid EntityId{ get; set; }
        
        /// <summary>
        /// Not initialized here, so it is null until assigned.
        /// </summary>
        public Dictionary<string, CrmDataTypeWrapper> Columns
        {
            get;
            set;               
        }

        public int CompareTo(ReferenceData other)
        {
            if (this != other)
            {
                return -1;
            }

            return 0;
        }
    }
}
