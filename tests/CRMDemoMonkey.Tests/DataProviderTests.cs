/*
 * Exercises the data providers that compute values locally, each through Run: Init for a contact
 * attribute named field by default, then GetDictionary with the configuration string and the
 * record built so far. The cases pin down how ranges, separated lists, placeholders and field
 * references are parsed. They also fix what each provider gives on missing or unusable input and
 * which CrmFieldType its value carries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Text.RegularExpressions;
using DataProvider;
using Microsoft.Xrm.Tooling.Connector;
using PluginContract;
using Services.Classes;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// The data providers that need no CRM server, called as the plug-ins call them: Init, then GetDictionary.
    /// </summary>
    public class DataProviderTests
    {
        /// <summary>
        /// RandomText and GetFromParentAction take a composition container and a CrmRepository in
        /// their constructors; a repository with no client serves here. The other types are built
        /// with no arguments.
        /// </summary>
        internal static IDataProvider Create(Type type)
        {
            return type == typeof(RandomText) || type == typeof(GetFromParentAction)
                ? (IDataProvider)Activator.CreateInstance(type, new CompositionContainer(), new CrmRepository(new UILogger()))
                : (IDataProvider)Activator.CreateInstance(type);
        }

        internal static Dictionary<string, CrmDataTypeWrapper> Run(IDataProvider provider, string configuration,
            Dictionary<string, CrmDataTypeWrapper> currentData = null, ReferenceData parent = null, string attribute = "field")
        {
            provider.Init("contact", attribute, parent);
            return provider.GetDictionary(configuration, currentData ?? new Dictionary<string, CrmDataTypeWrapper>());
        }

        /// <summary>
        /// The upper bound is exclusive and the result is rounded to two significant digits, half
        /// up. So 1234..1235 always yields 1234, which becomes 1200; 1250 becomes 1300, 155 becomes
        /// 160 and 99 stays 99.
        /// </summary>
        [Theory]
        [InlineData(typeof(RandomNumber), "1234..1235", 1200, CrmFieldType.CrmNumber)]
        [InlineData(typeof(RandomDecimal), "1250..1251", 1300, CrmFieldType.CrmDecimal)]
        [InlineData(typeof(RandomFloat), "99..100", 99, CrmFieldType.CrmFloat)]
        [InlineData(typeof(RandomMoney), "155..156", 160, CrmFieldType.CrmMoney)]
        public void RangeProvider_GivesAValueOfTheRange_RoundedToTwoDigits(Type type, string range, double expected, CrmFieldType fieldType)
        {
            var value = Run(Create(type), range)["field"];

            Assert.Equal(fieldType, value.Type);
            Assert.Equal(expected, Convert.ToDouble(value.Value));
        }

        /// <summary>
        /// A missing, single-valued or three-part range falls back to 0..100. An unparsable bound
        /// falls back on its own, so x..50 gives 0..50 and 40..y gives 40..100. All fifty draws
        /// must land from min to max minus 1.
        /// </summary>
        [Theory]
        [InlineData(null, 0, 100)]
        [InlineData("500", 0, 100)]
        [InlineData("1..2..3", 0, 100)]
        [InlineData("x..50", 0, 50)]
        [InlineData("40..y", 40, 100)]
        public void Range_FallsBackToItsDefaults(string range, int min, int max)
        {
            var provider = Create(typeof(RandomNumber));
            for (var i = 0; i < 50; i++)
            {
                var value = (int)Run(provider, range)["field"].Value;
                Assert.InRange(value, min, max - 1);
            }
        }

        /// <summary>
        /// place counts the low digits rounded away: 15 at place 1 is 20, 149 at place 2 is 100
        /// because 49 is below half, and place 0 leaves 7 as it is.
        /// </summary>
        [Theory]
        [InlineData(7, 0, 7)]
        [InlineData(15, 1, 20)]
        [InlineData(149, 2, 100)]
        public void Roundup_RoundsHalfUpAtThePlace(int number, int place, int expected)
        {
            Assert.Equal(expected, Round.Roundup(number, place));
        }

        /// <summary>
        /// direction turns days before now into a positive count, and the 0.001-day slack absorbs
        /// the time between the call and DateTime.Now. Per these cases, a null range gives 0 to 89
        /// days ahead and an unparsable one up to 99 days back.
        /// </summary>
        [Theory]
        [InlineData(typeof(RandomDateFromNow), "5..6", 1, 5, 6)]
        [InlineData(typeof(RandomDateBeforeNow), "5..6", -1, 5, 6)]
        [InlineData(typeof(RandomDateFromNow), null, 1, 0, 90)]
        [InlineData(typeof(RandomDateBeforeNow), "a..b", -1, 0, 100)]
        public void DateProvider_GivesADateSomeDaysFromNow(Type type, string range, int direction, int minDays, int maxDays)
        {
            var value = Run(Create(type), range)["field"];

            Assert.Equal(CrmFieldType.CrmDateTime, value.Type);
            var days = ((DateTime)value.Value - DateTime.Now).TotalDays * direction;
            Assert.InRange(days, minDays - 0.001, maxDays - 1 + 0.001);
        }

        /// <summary>
        /// A hundred draws make it near certain that every listed value shows up. The distinct
        /// sorted values must equal the list, whether commas or semicolons split it.
        /// </summary>
        [Theory]
        [InlineData(typeof(RandomNumberFromList), "20,40;60", new[] { 20.0, 40, 60 }, CrmFieldType.CrmNumber)]
        [InlineData(typeof(RandomFloatFromList), "0.99;1.99,20.34", new[] { 0.99, 1.99, 20.34 }, CrmFieldType.CrmFloat)]
        [InlineData(typeof(RandomDecimalFromList), "0.5,234.34", new[] { 0.5, 234.34 }, CrmFieldType.CrmDecimal)]
        public void ListProvider_PicksEachValueOfTheList(Type type, string list, double[] values, CrmFieldType fieldType)
        {
            var provider = Create(type);
            var picked = Enumerable.Range(0, 100).Select(i => Run(provider, list)["field"]).ToList();

            Assert.All(picked, value => Assert.Equal(fieldType, value.Type));
            Assert.Equal(values, picked.Select(value => Convert.ToDouble(value.Value)).Distinct().OrderBy(v => v));
        }

        /// <summary>
        /// A missing list, a non-numeric one and a list that is just zero all yield an empty
        /// dictionary, so the attribute is not set at all.
        /// </summary>
        [Theory]
        [InlineData(typeof(RandomNumberFromList), null)]
        [InlineData(typeof(RandomNumberFromList), "many")]
        [InlineData(typeof(RandomFloatFromList), "0")]
        [InlineData(typeof(RandomDecimalFromList), "0.00")]
        public void ListProvider_GivesNothingForNoListOrZero(Type type, string list)
        {
            Assert.Empty(Run(Create(type), list));
        }

        /// <summary>
        /// The configuration is a percentage: 0 gives false and 100 gives true.
        /// </summary>
        [Theory]
        [InlineData("0", false)]
        [InlineData("100", true)]
        public void RandomBool_IsTrueWithTheConfiguredProbability(string probability, bool expected)
        {
            var value = Run(new RandomBool(), probability)["field"];

            Assert.Equal(CrmFieldType.CrmBoolean, value.Type);
            Assert.Equal(expected, value.Value);
        }

        [Fact]
        public void RandomGuid_GivesANewGuidEachTime()
        {
            var provider = new RandomGuid();
            var first = Run(provider, null)["field"];

            Assert.Equal(CrmFieldType.UniqueIdentifier, first.Type);
            Assert.NotEqual(Guid.Empty, (Guid)first.Value);
            Assert.NotEqual(first.Value, Run(provider, null)["field"].Value);
        }

        /// <summary>
        /// Comma and semicolon both split the list, and each entry must turn up in 100 draws.
        /// </summary>
        [Fact]
        public void RandomText_PicksEachTextOfTheList()
        {
            var provider = Create(typeof(RandomText));
            var picked = Enumerable.Range(0, 100).Select(i => Run(provider, "Service,Sales;Support")["field"]).ToList();

            Assert.All(picked, value => Assert.Equal(CrmFieldType.String, value.Type));
            Assert.Equal(new[] { "Sales", "Service", "Support" }, picked.Select(value => (string)value.Value).Distinct().OrderBy(v => v));
        }

        /// <summary>
        /// alpha and ALPHA give lower- or upper-case letters, one count fixing the length and two
        /// giving a range. number gives that many digits without a leading zero, and range(5,7)
        /// gives 5 or 6. Text outside braces is kept.
        /// </summary>
        [Theory]
        [InlineData("{alpha(2,4)}", "^[a-z]{2,4}$")]
        [InlineData("{ALPHA(3)}", "^[A-Z]{3}$")]
        [InlineData("{number(2,4)}", "^[1-9][0-9]{1,3}$")]
        [InlineData("{range(5,7)}", "^[56]$")]
        [InlineData("ID-{ALPHA(2,2)}-{number(4,4)}", "^ID-[A-Z]{2}-[1-9][0-9]{3}$")]
        public void RandomText_FillsItsPlaceholders(string text, string pattern)
        {
            var provider = Create(typeof(RandomText));
            for (var i = 0; i < 20; i++)
            {
                Assert.Matches(new Regex(pattern), (string)Run(provider, text)["field"].Value);
            }
        }

        /// <summary>
        /// A {name} is replaced by that attribute's value in the current record, with money printed
        /// as 1234.5. A reference to a null value or to an attribute the record lacks stays as
        /// written.
        /// </summary>
        [Theory]
        [InlineData("Dear {firstname} {lastname}", "Dear Anna Smith")]
        [InlineData("{revenue} EUR", "1234.5 EUR")]
        [InlineData("{jobtitle}/{fax}", "{jobtitle}/{fax}")]
        public void RandomText_FillsFieldReferencesFromTheRecord(string text, string expected)
        {
            var record = new Dictionary<string, CrmDataTypeWrapper>
            {
                { "firstname", new CrmDataTypeWrapper("Anna", CrmFieldType.String) },
                { "lastname", new CrmDataTypeWrapper("Smith", CrmFieldType.String) },
                { "revenue", new CrmDataTypeWrapper(1234.5m, CrmFieldType.CrmMoney) },
                { "jobtitle", new CrmDataTypeWrapper(null, CrmFieldType.String) }
            };

            Assert.Equal(expected, Run(Create(typeof(RandomText)), text, record)["field"].Value);
        }

        /// <summary>
        /// The configuration names the earlier date attribute and an amount with a unit of s, m, h
        /// or d; 2d adds 172800 seconds. An unknown unit such as w adds nothing and gives the
        /// earlier date.
        /// </summary>
        [Theory]
        [InlineData("scheduledstart,30s", 30)]
        [InlineData("scheduledstart,10m", 600)]
        [InlineData("scheduledstart,4h", 14400)]
        [InlineData("scheduledstart,2d", 172800)]
        [InlineData("scheduledstart,5w", 0)]
        public void CalculateDateFromPreviousDate_AddsTheTimeToTheEarlierDate(string configuration, int seconds)
        {
            var start = new DateTime(2024, 3, 1, 8, 0, 0);
            var record = new Dictionary<string, CrmDataTypeWrapper> { { "scheduledstart", new CrmDataTypeWrapper(start, CrmFieldType.CrmDateTime) } };

            var value = Run(new CalculateDateFromPreviousDate(), configuration, record)["field"];

            Assert.Equal(CrmFieldType.CrmDateTime, value.Type);
            Assert.Equal(start.AddSeconds(seconds), value.Value);
        }

        /// <summary>
        /// There is no result when the configuration is missing, has no amount, or names an
        /// attribute absent from the record or not holding a date.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("scheduledstart")]
        [InlineData("scheduledend,1h")]
        [InlineData("subject,1h")]
        public void CalculateDateFromPreviousDate_GivesNothingWithoutAnEarlierDate(string configuration)
        {
            var record = new Dictionary<string, CrmDataTypeWrapper> { { "subject", new CrmDataTypeWrapper("Call", CrmFieldType.String) } };

            Assert.Empty(Run(new CalculateDateFromPreviousDate(), configuration, record));
        }
    }
}
