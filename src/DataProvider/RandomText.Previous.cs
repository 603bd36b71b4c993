using System;
using System.Collections.Generic;
using Microsoft.Xrm.Tooling.Connector;

namespace DataProvider
{
    public partial class RandomText
    {
        /// <summary>
        /// Replaces a {fieldname} reference with the value that an earlier line of the same record set.
        /// </summary>
        private string replaceValuesFromPrevious(string match, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            // Drops the first and last character, so "{city}" looks up "city".
            var fieldName = match.Substring(1, match.Length - 2);
            if (currentData != null && currentData.ContainsKey(fieldName) && currentData[fieldName].Value != null)
            {
                return Convert.ToString(currentData[fieldName].Value, cultureInfo);
            }
            // A field that is missing or has a null value leaves the reference text unchanged.
            return match;
        }
    }
}
