/*
 * Holds the female, male and last name lists entered for random name generation, plus a domain
 * string. Setting any of the three name texts raises its notification and then re-splits all three
 * into the public arrays. Commas, semicolons and newlines all count as separators.
 */
using System;
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace DataProvider.Configuration
{
    [Export(typeof(RandomNameConfigurationViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RandomNameConfigurationViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Filled by splitNames. Each stays null until its text is set to a non-null value. Empty
        /// entries from doubled or trailing separators remain in the array.
        /// </summary>
        public String[] ArrFemaleNames;
        public String[] ArrMaleNames;

        public String[] ArrLastNames;

        private string femaleNames;
        private string maleNames;
        private string lastNames;

        [ImportingConstructor]
        public RandomNameConfigurationViewModel()
        {

            // Writes the concrete type name to the console each time the container creates an
            // instance.
            Console.WriteLine(this.GetType().ToString());
        }

        /// <summary>
        /// A null text leaves its array as it was, so only the non-null lists are rebuilt.
        /// </summary>
        private void splitNames()
        {

            if (FemaleNames != null)
            {
                ArrFemaleNames = FemaleNames.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }
            if (MaleNames != null)
            {
                ArrMaleNames = MaleNames.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }


            if (LastNames != null)
            {
                ArrLastNames = LastNames.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }
        }

        public string FemaleNames
        {
            get { return femaleNames; }
            set
            {
                femaleNames = value;
                NotifyOfPropertyChange(() => FemaleNames);
                splitNames();
            }
        }

        public string MaleNames
        {
            get { return maleNames; }
            set
            {
                maleNames = value;
                NotifyOfPropertyChange(() => MaleNames);
                splitNames();
            }
        }

        public string LastNames
        {
            get { return lastNames; }
            set
            {
                lastNames = value;
                NotifyOfPropertyChange(() => LastNames);
                splitNames();
            }
        }

        private string domain;

        /// <summary>
        /// Domain is only stored and announced; it is not split.
        /// </summary>
        public string Domain
        {
            get { return domain; }
            set
            {
                domain = value;
                NotifyOfPropertyChange(() => Domain);
            }
        }
    }
}
