/*
 * Builds a random text value by picking one entry from the configured list. Generator placeholders
 * such as {alpha(2,4)}, {ALPHA(3)}, {number(2,4)} and {range(5,10)} are then replaced with random
 * values. Remaining braced tokens are resolved against the attributes already in currentData, and
 * the result goes back under attributeName as a string. The date, time and datetime helpers format
 * random values with the English culture held in cultureInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Services.Interfaces;
using System.Text.RegularExpressions;
using System.Globalization;

namespace DataProvider
{
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Text from List", "Use this data provider to set a text value from a list: \"Service,Vertrieb,Support\". You could also use placeholders to create random numbers or letters as part of the string: {alpha(2,4)} creates random 2-4 character lower case string" +
        " Uese ALPHA for uppercase. {number(2,4)} creates random 2-4 digits number. You could reference a previous attribute by using {fieldname}", new AttributeTypeCode[] { AttributeTypeCode.String, AttributeTypeCode.Memo })]
    [InheritedExport]
    public partial class RandomText : Base, IDataProvider
    {
        [ImportingConstructor]
        public RandomText(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;
        }
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }
        private Random random = new Random();

        private CultureInfo cultureInfo = CultureInfo.GetCultureInfo("en");

        Object IDataProvider.GetData(string configuration)
        {
            return null;
        }

        public Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            Dictionary<string, Microsoft.Xrm.Tooling.Connector.CrmDataTypeWrapper> returnValue = new Dictionary<string, CrmDataTypeWrapper>();

            string[] options = new string[] { };
            if (configuration != null)
            {
                // Separators inside parentheses are kept, so "A{number(2,4)},B" splits into
                // "A{number(2,4)}" and "B". Empty entries stay, so "A,,B" can yield an empty
                // string.
                string pattern = ",(?![^(]*\\))" + "|" +";(?![^(]*\\))";
                options = Regex.Split(configuration, pattern).ToArray();
                if (options.Length != 0)
                {
                    string val = options[random.Next(options.Length)];

                    StringBuilder result = new StringBuilder(val);

                    // Matches an opening brace, one character from the bracketed set, then word
                    // characters, parentheses and commas up to a closing brace; replaceValues
                    // decides by prefix what each match means.
                    string regEx = "\\{[alpha|ALPHA|number|range][\\w(,)]+\\}";
                    IEnumerable<string> fieldsMatches = Regex.Matches(val, regEx).Cast<Match>().Select(match => match.Value);

                    foreach (string match in fieldsMatches)
                    {
                        // StringBuilder.Replace swaps every occurrence, so two identical
                        // placeholders in one entry get the same value.
                        result.Replace(match, replaceValues(match));
                    }

                    // Runs after the generator placeholders are replaced, so it sees only tokens
                    // the first pass left, such as field references, whose values come from
                    // currentData.
                    regEx = "\\{[\\w(.)]+\\}";
                    fieldsMatches = Regex.Matches(result.ToString(), regEx).Cast<Match>().Select(match => match.Value);

                    foreach (string match in fieldsMatches)
                    {
                        result.Replace(match, replaceValuesFromPrevious(match, currentData));
                    }
                    returnValue.Add(attributeName, new CrmDataTypeWrapper(result.ToString(), CrmFieldType.String));
                }
            }
            return returnValue;
        }
        private string replaceValues(string match)
        {
            // A braced match without digits, like a field reference, makes int.Parse of null throw
            // and is returned unchanged for the second pass; a failing generator also leaves its
            // placeholder as written.
            try {
                string regEx = "[0-9]+";
                var paramMatches = Regex.Matches(match, regEx).Cast<Match>().Select(matchNumber => matchNumber.Value);
                // Only the first and last numbers count: "{alpha(3)}" gives 3 and 3, an exact
                // length of 3.
                int firstParameter = int.Parse(paramMatches.FirstOrDefault());
                int lastParameter = int.Parse(paramMatches.LastOrDefault());
                if (match.StartsWith("{alpha"))
                    return alpha(firstParameter, lastParameter);
                else if (match.StartsWith("{ALPHA"))
                    return alpha(firstParameter, lastParameter).ToUpper();
                else if (match.StartsWith("{number"))
                    return number(firstParameter, lastParameter);
                else if (match.StartsWith("{range"))
                    return range(firstParameter, lastParameter);
            }
            catch (Exception)
            {
                return match;
            }
            
            return match;
                
        }
        private string alpha(int MinLength = 0, int MaxLength = 0)
        {
            // For those functions that allow to be called with just one number param
            if (MaxLength == 0)
            {
                MaxLength = MinLength;
                MinLength = 1;
            }

            // Next excludes its upper bound, hence the +1: lengths 2 and 4 give 2 to 4 letters,
            // all lowercase a to z.
            var length = random.Next(MinLength, MaxLength + 1);

            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToLower(), length).Select(array => array[random.Next(array.Length)]).ToArray());
        }
        private string number(int MinLength = 0, int MaxLength = 0)
        {
            // For those functions that allow to be called with just one number param
            if (MaxLength == 0)
            {
                MaxLength = MinLength;
                MinLength = 0;
            }

            // PadRight builds powers of ten. For (2,4) the bounds are 10 and 10000, giving 10 to
            // 9999. A maximum length of 10 or more overflows Int32, so the placeholder stays
            // unchanged.
            return Convert.ToString(random.Next(Convert.ToInt32("1".PadRight(MinLength, '0')), Convert.ToInt32("1".PadRight(MaxLength + 1, '0'))));
        }
        private string range(int startRange = 0, int endRange = 1)
        {
            // The end is exclusive, so {range(5,10)} gives 5 to 9; a start not below the end
            // throws, which replaceValues turns into the unchanged placeholder.
            if (startRange >= endRange)
            {
                throw new ApplicationException("Start Range should be lower than End Range value");
            }
            return Convert.ToString(random.Next(startRange, endRange));
        }
        // Years run from 1900 to the larger of 2000 and MaxYear, and the day is capped by
        // DaysInMonth, so February 29 appears only in leap years.
        private string date(int MaxYear = 9999)
        {
            // First generate a random year and month
            int year = random.Next(1900, Math.Max(2000, MaxYear) + 1);
            int month = random.Next(1, 13);

            int day = random.Next(1, DateTime.DaysInMonth(year, month) + 1);
            DateTime generatedDate = new DateTime(year, month, day);

            return generatedDate.ToString(this.cultureInfo.DateTimeFormat.ShortDatePattern);
        }
        private string time()
        {
            // Only the hour and minute are random; seconds stay 0, and the short time pattern does
            // not print the date part.
            DateTime time = new DateTime(1, 1, 1, random.Next(0, 24), random.Next(0, 60), 0);

            return time.ToString(this.cultureInfo.DateTimeFormat.ShortTimePattern);
        }
        private string datetime(int MaxYear = 9999)
        {
            return String.Format("{0} {1}", date(MaxYear), time());
        }
    }
}
