/*
 * Base class for plug-ins that pair a view model of type T, resolved from a MEF composition
 * container, with a view of type U, created by reflection and bound through Caliburn.Micro. It
 * also keeps two serializable iteration bounds that adjust each other so the minimum never exceeds
 * the maximum. For picklist attributes, it adds a lookup against CRM metadata whose results are
 * cached in a caller-supplied list. CompositionContainer must be set before ViewModel or Content
 * is read, and CrmRepository before GetPicklistOptions is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Documents;
using Caliburn.Micro;
using Microsoft.Xrm.Sdk.Metadata;
using Plugins.ViewModel;
using Services.Interfaces;

namespace Plugins
{
    /// <summary>
    /// Only members marked DataMember take part in serialization here: PluginType, MinIterations
    /// and MaxIterations, so ReferenceData is left out.
    /// </summary>
    [DataContract]
    public abstract class BasePlugin<T,U> : PropertyChangedBase where T : IViewModel
    {
        protected IUILogger UILogger;

        protected CompositionContainer CompositionContainer { get; set; }

        protected ICrmRepository CrmRepository { get; set; }

        protected IDataRepository DataRepository { get; set; }

        [DataMember]
        public Type PluginType
        {
            get { return this.GetType(); }
        }

        private List<PluginContract.ReferenceData> referenceData;

        public List<PluginContract.ReferenceData> ReferenceData
        {
            get { return referenceData; }
            set
            {
                referenceData = value;
                NotifyOfPropertyChange(()=> ReferenceData);
            }
        }

        private int minIterations;
        [DataMember]
        public int MinIterations
        {
            get { return minIterations; }
            set
            {
                minIterations = value;
                NotifyOfPropertyChange(() => MinIterations);
                // Raising the minimum above the maximum pulls the maximum up. For example, with
                // max 3, setting min to 5 sets max to 5, which reassigns min 5 once more and then
                // stops.
                if (MaxIterations < value)
                {
                    MaxIterations = value;
                }
            }
        }

        private int maxIterations;
        
        [DataMember]
        public int MaxIterations
        {
            get { return maxIterations; }
            set
            {
                maxIterations = value;
                NotifyOfPropertyChange(() => MaxIterations);
                // Because the test is >=, setting max equal to the current min still reassigns min
                // to the same value and raises a second notification. With min 8, setting max to 4
                // lowers min to 4.
                if (MinIterations >= value)
                {
                    MinIterations = value;
                }
            }
        }

        private T viewModel;
        public T ViewModel
        {
            set { viewModel = value; }
            get
            {
                // Resolved lazily on first read and kept afterwards; a null CompositionContainer
                // here throws a NullReferenceException.
                if (viewModel == null)
                {
                    viewModel = CompositionContainer.GetExportedValue<T>();
                }

                return viewModel;
            }
        }

        private UIElement content;

        public UIElement Content
        {
            get
            {
                if (content == null)
                {
                    // U needs a public parameterless constructor; a U that is not a UIElement
                    // leaves view null.
                    var view = Activator.CreateInstance(typeof(U)) as UIElement;
                    // Binding and activation run only on the first read, because later reads
                    // return the cached content.
                    ViewModelBinder.Bind(ViewModel, view, null);
                    var activator = ViewModel as IActivate;
                    if (activator != null)
                    {
                        activator.Activate();
                    }

                    content = view;
                }

                return content;
            }

        }

        protected bool HasAttr(ExpandoObject expando, string key)
        {
           // ExpandoObject implements IDictionary<string, object>, so checking for a member is a
           // key lookup.
           return ((IDictionary<string, object>)expando).ContainsKey(key);
        }

        /// <summary>
        /// The options of a picklist attribute from the CRM metadata, kept in the plug-in's options cache
        /// </summary>
        protected List<OptionMetadata> GetPicklistOptions(List<Tuple<string, List<OptionMetadata>>> options, string entityName, string attributeName)
        {
            // Keys combine entity and attribute, e.g. "account.industrycode".
            var key = $"{entityName}.{attributeName}";
            var cached = options.FirstOrDefault(o => o.Item1 == key);
            if (cached == null)
            {
                // Blocks on the async call. Single throws if the attribute name is absent or
                // duplicated, and the cast throws for non-enum attributes.
                var attribute = (EnumAttributeMetadata)CrmRepository.GetCrmServicesEntityMetadataAsync(entityName).Result.EntityMetadata.Attributes.Single(a => a.LogicalName == attributeName);
                cached = Tuple.Create(key, attribute.OptionSet.Options.ToList());
                // The cache list belongs to the caller and is mutated here.
                options.Add(cached);
            }
            return cached.Item2;
        }
    }
}
