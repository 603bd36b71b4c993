/*
 * Checks the configuration view models behind RandomName and RandomAccount without their UI. The
 * name model gives its lists back already split. The account model rebuilds Samples in the
 * background after each setter. So the account test sets one syllable list at a time and, through
 * SamplesWhen, waits until the samples reflect that setter before going on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataProvider.Configuration;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// What RandomName and RandomAccount compute (they hold a UIElement and can't load under Mono): their configuration view models.
    /// </summary>
    public class ConfigurationViewModelTests
    {
        /// <summary>
        /// Commas, semicolons and line breaks all split a list: "Anna,Berta;Clara", a new line and
        /// "Dora" give four names in their order.
        /// </summary>
        [Fact]
        public void RandomName_SplitsItsNameListsForThePerson()
        {
            var viewModel = new RandomNameConfigurationViewModel
            {
                FemaleNames = "Anna,Berta;Clara" + Environment.NewLine + "Dora",
                MaleNames = "Ben",
                LastNames = "Smith;Jones"
            };

            Assert.Equal(new[] { "Anna", "Berta", "Clara", "Dora" }, viewModel.ArrFemaleNames);
            Assert.Equal(new[] { "Ben" }, viewModel.ArrMaleNames);
            Assert.Equal(new[] { "Smith", "Jones" }, viewModel.ArrLastNames);
        }

        [Fact]
        public void RandomAccount_JoinsOneSyllableOfEachList()
        {
            var viewModel = new RandomAccountConfigurationViewModel();
            // each setter refreshes the samples in the background: wait for it before the next
            SamplesWhen(viewModel, name => name == " ");
            viewModel.SibFirst = "Con;Fab";
            SamplesWhen(viewModel, name => name == "Con " || name == "Fab ");
            viewModel.SibSecond = "to";
            SamplesWhen(viewModel, name => name.EndsWith("to "));
            viewModel.SibThird = "so";
            SamplesWhen(viewModel, name => name.EndsWith("toso "));
            viewModel.SibLast = "Ltd" + Environment.NewLine + "Inc";
            // Eleven characters is the length of a full name such as "Contoso Inc": first
            // syllable, "to", "so", a space and the last part.
            var samples = SamplesWhen(viewModel, name => name.Length == 11);

            var names = new[] { "Contoso Inc", "Contoso Ltd", "Fabtoso Inc", "Fabtoso Ltd" };
            // Every sample must be one of the four combinations, and the next line checks that the
            // samples come sorted in the current culture.
            Assert.Subset(new HashSet<string>(names), new HashSet<string>(samples));
            Assert.Equal(samples.OrderBy(name => name, StringComparer.CurrentCulture), samples);
            Assert.Contains(viewModel.GetAccountName(), names);
        }

        /// <summary>
        /// Polls Samples for up to five seconds until it holds 30 names that all pass done, and
        /// fails the test otherwise; an ArgumentException while copying Samples counts as not ready
        /// yet.
        /// </summary>
        private static List<string> SamplesWhen(RandomAccountConfigurationViewModel viewModel, Func<string, bool> done)
        {
            List<string> samples = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    samples = viewModel.Samples.ToList();
                    return samples.Count == 30 && samples.All(done);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }, 5000));
            return samples;
        }
    }
}
