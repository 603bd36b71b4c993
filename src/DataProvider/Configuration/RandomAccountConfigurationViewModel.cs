/*
 * Builds a preview of 30 random account names from four syllable lists entered on a configuration
 * screen. Each Sib setter raises its change notification and then calls UpdateSamples.
 * UpdateSamples re-splits the texts into the syllable arrays and refills Samples on a pool thread.
 * GetAccountName draws one syllable per array with the shared Random, and GetRandomAccounts
 * repeats that and sorts the names.
 */
using Caliburn.Micro;
using PluginContract;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace DataProvider.Configuration
{
    [Export(typeof(RandomAccountConfigurationViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RandomAccountConfigurationViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Shared generator for all four syllable picks; it is also the lock object that keeps
        /// sample updates from overlapping.
        /// </summary>
        Random random = new Random();


        private string sibFirst;
        private string sibSecond;
        private string sibThird;
        private string sibLast;

        private BindableCollection<string> samples;



        /// <summary>
        /// Split results of the Sib texts. A null array makes its name part empty, and each array
        /// stays null until its field is set to a non-null value. Right after construction all four
        /// are null, so every sample is a single space.
        /// </summary>
        private string[] firstSyllables;
        private string[] secondSyllables;
        private string[] thirdSyllables;
        private string[] lastSyllables;

        [ImportingConstructor]
        public RandomAccountConfigurationViewModel()
        {

            Samples = new BindableCollection<string>();
            UpdateSamples();
        }

        /// <summary>
        /// All four setters keep the same order: store, notify the view, then regenerate, so any
        /// change to a field produces a new sample set.
        /// </summary>
        public string SibFirst
        {
            get { return sibFirst; }
            set
            {
                sibFirst = value;
                NotifyOfPropertyChange(() => SibFirst);
                UpdateSamples();
            }
        }

        public string SibSecond
        {
            get { return sibSecond; }
            set
            {
                sibSecond = value;
                NotifyOfPropertyChange(() => SibSecond);
                UpdateSamples();
            }
        }

        public string SibThird
        {
            get { return sibThird; }
            set
            {
                sibThird = value;
                NotifyOfPropertyChange(() => SibThird);
                UpdateSamples();
            }
        }

        public string SibLast
        {
            get { return sibLast; }
            set
            {
                sibLast = value;
                NotifyOfPropertyChange(() => SibLast);
                UpdateSamples();
            }
        }

        public BindableCollection<string> Samples
        {
            get { return samples; }
            set
            {
                samples = value;
            }
        }

        /// <summary>
        /// Returns to the caller at the first await and does the work on a pool thread. The method
        /// is async void, so callers cannot await its completion.
        /// </summary>
        public async void UpdateSamples()
        {
            await Task.Run(() =>
            {
                lock (random) //one update at a time: they share the samples and the random generator
                    updateSamples();
            });
        }



        private void updateSamples()
        {

            if (SibFirst != null)
            {
                // Newlines and semicolons become commas first, so all three act as separators:
                // "Ab;Cd,Ef" gives ["Ab","Cd","Ef"]. Empty entries, for example from a trailing
                // comma, are kept and can be drawn as an empty part.
                firstSyllables = SibFirst.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }
            if (SibSecond != null)
            {
                secondSyllables = SibSecond.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }
            if (SibThird != null)
            {
                thirdSyllables = SibThird.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }
            if (SibLast != null)
            {
                lastSyllables = SibLast.Replace(Environment.NewLine, ",").Replace(";", ",").Split(',');
            }
            Samples.Clear();
            Samples.AddRange(GetRandomAccounts(30));

        }


        public List<String> GetRandomAccounts(int numberofAccounts)
        {
            List<String> accounts = new List<string>();

            for (int i = 0; i < numberofAccounts; i++)
            {
                accounts.Add(GetAccountName());
            }

            // Duplicates are kept, and a count of zero or less gives an empty list.
            return accounts.OrderBy(o => o).ToList();
        }

        public String GetAccountName()
        {
            var part1 = "";
            var part2 = "";
            var part3 = "";
            var part4 = "";




            if (firstSyllables != null)
            {
                part1 = firstSyllables[random.Next(firstSyllables.Length)];
            }

            if (secondSyllables != null)
            {
                part2 = secondSyllables[random.Next(secondSyllables.Length)];
            }

            if (thirdSyllables != null)
            {
                part3 = thirdSyllables[random.Next(thirdSyllables.Length)];
            }

            if (lastSyllables != null)
            {
                part4 = lastSyllables[random.Next(lastSyllables.Length)];
            }




            // The first three parts are joined directly and the last follows a space: "Ab", "er",
            // "to", "Ltd" gives "Aberto Ltd".
            return String.Format("{0}{1}{2} {3}", part1, part2, part3, part4);
        }
    }
}
