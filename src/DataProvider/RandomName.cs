/*
 * Generates a random person whose gender, first name, last name and email stay consistent across
 * the firstname, lastname, emailaddress1 and gendercode attributes of one record. GetDictionary
 * builds a Person through GetData, caches it in the person field and returns only the part
 * matching attributeName. Name lists and the domain live in a view model fetched lazily from the
 * MEF container. InitConfigData fills that view model from JSON, GetConfigData serializes it back,
 * and Content binds it to a WPF view.
 */
using Caliburn.Micro;
using PluginContract;
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xrm.Sdk;
using DataProvider.Configuration;
using Services.Interfaces;
using Newtonsoft.Json;
using System.Linq;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition;
using System.Dynamic;
using Newtonsoft.Json.Converters;
using System.Windows;

namespace DataProvider
{
    /// <summary>
    /// NonShared creation gives each import its own instance, so the cached person, view model
    /// reference and view belong to that one instance.
    /// </summary>
    [DataProviderMetadataAttribute(typeof(IDataProviderMetadata), "Random Person", "Use this data provider for the following fields: Gender, Firstname, Lastname, Email", new AttributeTypeCode[] { AttributeTypeCode.String, AttributeTypeCode.Picklist })]
    [InheritedExport]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RandomName : Base, IDataProvider, IEquatable<RandomName>, IUIConfiguration
    {
        [ImportingConstructor]
        public RandomName(CompositionContainer compositionContainer, ICrmRepository crmRepository)
        {
            this.CompositionContainer = compositionContainer;
            this.CrmRepository = crmRepository;
        }
        private CompositionContainer CompositionContainer { get; set; }
        private ICrmRepository CrmRepository { get; set; }
        private  Random random = new Random();
        private RandomNameConfigurationViewModel viewModel;
        private bool initialized = false;
        // Keeps only ASCII letters, digits, points and underscores, so "Anne-Marie" becomes
        // "AnneMarie" and accented letters are dropped.
        public static  string RemoveSpecialCharacters(string str)
        {
            // Create  a new StringBuilder.
            StringBuilder sb = new StringBuilder();
            // Append only the allowed characters.
            foreach (char c in str)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
        // Equality depends only on the runtime type, so two instances of the same class compare
        // equal whatever person or configuration they hold.
        public bool Equals(RandomName other)
        {
            if (other == null)
                return false;
            return (this.GetType().Equals(other.GetType()));
        }

        // Of picks a uniformly chosen member of the given enum and throws
        // InvalidOperationException for a non-enum type; the shared generator is seeded from the
        // tick count.
        public static class RandomEnum
        {
            private static Random _Random = new Random(Environment.TickCount);

            /// <summary>
            ///   Returns a random value.
            /// </summary>
            public static T Of<T>()
            {
                // Ensure T is an enum type
                if (!typeof(T).IsEnum)
                    throw new InvalidOperationException("Must use Enum type");

                var values = Enum.GetValues(typeof(T));

                return (T)values.GetValue(_Random.Next(values.Length));
            }
        }
        #region IDataProvider
        // GetDictionary looks for any of these four keys in currentData to tell whether the record
        // already holds part of the cached person.
        private static readonly string[] personAttributes = { "firstname", "lastname", "emailaddress1", "gendercode" };
        private Person person;

        public object GetData(string configuration)
        {
            // Next(1, 3) returns 1 or 2; 1 draws from the male list and 2 from the female list,
            // and the same number is written as the gendercode option value.
            var gender = random.Next(1, 3);
            var newPerson = new Person
            {
                Gender = gender,
                Firstname = randomItem(gender == 1 ? ViewModel.ArrMaleNames : ViewModel.ArrFemaleNames),
                Lastname = randomItem(ViewModel.ArrLastNames)
            };
            // Example: "Anne-Marie" and "Smith" give "annemarie.smith@" followed by the configured
            // domain; empty name lists leave only "." before the at sign.
            newPerson.Email = $"{RemoveSpecialCharacters(newPerson.Firstname + "." + newPerson.Lastname).ToLower()}@{ViewModel.Domain}";
            return newPerson;
        }

        public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
        {
            // one person a record: a new one when the record holds none of its fields yet
            if (person == null || !personAttributes.Any(currentData.ContainsKey))
            {
                // If currentData holds none of the four attributes, a new person is drawn; if it
                // already holds firstname, a lastname request reuses the cached person, so both
                // names belong together.
                person = (Person)GetData(configuration);
            }
            var dictionary = new Dictionary<string, CrmDataTypeWrapper>();
            switch (attributeName)
            {
                case "firstname":
                    dictionary.Add(attributeName, new CrmDataTypeWrapper(person.Firstname, CrmFieldType.String));
                    break;
                case "lastname":
                    dictionary.Add(attributeName, new CrmDataTypeWrapper(person.Lastname, CrmFieldType.String));
                    break;
                case "emailaddress1":
                    dictionary.Add(attributeName, new CrmDataTypeWrapper(person.Email, CrmFieldType.String));
                    break;
                case "gendercode":
                    dictionary.Add(attributeName, new CrmDataTypeWrapper(person.Gender, CrmFieldType.Picklist));
                    break;
            }
            return dictionary;
        }

        // A null or empty list gives an empty string; otherwise an equally likely entry is
        // returned with surrounding whitespace trimmed.
        private string randomItem(string[] items)
        {
            return items == null || items.Length == 0 ? string.Empty : items[random.Next(items.Length)].Trim();
        }
        #endregion

        #region IUIConfiguration
        public RandomNameConfigurationViewModel ViewModel
        {
            get
            {
                // The first read fetches the view model from the composition container and keeps
                // it; the setter can replace it.
                if (viewModel == null)
                {
                    viewModel = CompositionContainer.GetExportedValue<RandomNameConfigurationViewModel>();
                }
                return viewModel;
            }

            set
            {
                viewModel = value;
            }
        }
        public void InitConfigData(string configuration)
        {
            // Null or empty input, and any call after the first applied configuration, change
            // nothing.
            if (!initialized && configuration != null && configuration != string.Empty)
            {
                var converter = new ExpandoObjectConverter();
                // The JSON must be an object with FemaleNames, MaleNames, LastNames and Domain
                // properties; reading a property missing from the ExpandoObject throws, and a
                // non-string value becomes null through the as cast.
                dynamic configurationObj = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);

                string femaleNames = configurationObj.FemaleNames as string;
                ViewModel.FemaleNames = femaleNames;

                string maleNames = configurationObj.MaleNames as string;
                ViewModel.MaleNames = maleNames;

                string lastNames = configurationObj.LastNames as string;
                ViewModel.LastNames = lastNames;

                string domain = configurationObj.Domain as string;
                ViewModel.Domain = domain;
                // Set only after all four values are copied, so a call that threw earlier can be
                // retried.
                this.initialized = true;
            }
        }

        public string GetConfigData()
        {
            try
            {
                // The anonymous type keeps the property names that InitConfigData reads, so this
                // output can be fed back to it; a failure returns an empty string, which
                // InitConfigData ignores.
                var typedConfigData = new
                {
                    ViewModel.FemaleNames, ViewModel.MaleNames, ViewModel.LastNames, ViewModel.Domain
                };
                string json = JsonConvert.SerializeObject(typedConfigData);
                return json;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
        #region UIProperty
        UIElement content;
        public UIElement Content
        {
            get
            {
                // The view is created, bound and activated only on the first read; later reads
                // return the same element.
                if (content == null)
                {
                    // Bind VM to View
                    var view = new RandomNameConfigurationView();
                    ViewModelBinder.Bind(this.ViewModel, view, null);

                    // Every time the View is switched, the control should be reactivated
                    // We might not need the IActivate in case of this sample
                    var activator = this.ViewModel as IActivate;
                    if (activator != null) 
                    {
                        activator.Activate(); 
                    }

                    content = view;
                }
                return content;
            }
        }
        #endregion
        #endregion
    }
}
