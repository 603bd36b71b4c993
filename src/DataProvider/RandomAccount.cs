/*
 * Provides a random account name for a string attribute, and the name comes from a configuration
 * view model resolved from the composition container. InitConfigData loads four syllable settings
 * from JSON into that view model. GetConfigData writes them back in the same JSON shape, and
 * Content builds the editing view bound to the same view model. GetData and GetDictionary both ask
 * that view model for the name, so the configured syllables feed both of them.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using PluginContract;
using Services.Interfaces;
using Caliburn.Micro;
using System.ComponentModel.Composition.Hosting;
using DataProvider.Configuration;
using System.Windows;
using Microsoft.Xrm.Tooling.Connector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Dynamic;

namespace DataProvider
{
	[DataProviderMetadata(typeof(IDataProviderMetadata), "Random Account Name", "Please provide some syllables for name creation, last syllables should be the company type", Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String)]
	[InheritedExport]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class RandomAccount : Base, IDataProvider, IUIConfiguration
	{
		private CompositionContainer CompositionContainer { get; set; }
		private ICrmRepository CrmRepository { get; set; }
		private IUILogger UILogger;

		private RandomAccountConfigurationViewModel viewModel;
		private bool initialized;

		[ImportingConstructor]
		public RandomAccount(CompositionContainer compositionContainer,
		                               ICrmRepository crmRepository,
		                               IUILogger UILogger)
		{
			CompositionContainer = compositionContainer;
			CrmRepository = crmRepository;
			this.UILogger = UILogger;
		}

		object IDataProvider.GetData(string configuration)
		{
			return ViewModel.GetAccountName();
		}

		public Dictionary<string, CrmDataTypeWrapper> GetDictionary(string configuration, Dictionary<string, CrmDataTypeWrapper> currentData)
		{
			// The generated name is keyed by the attribute name set through Base.Init.
			return new Dictionary<string, CrmDataTypeWrapper> { { attributeName, new CrmDataTypeWrapper(ViewModel.GetAccountName(), CrmFieldType.String) } };
		}

		public RandomAccountConfigurationViewModel ViewModel
		{
			get
			{
				// The view model is resolved on first use and then cached. The setter can replace
				// it, and Content binds whichever instance is current when Content is first read.
				if (viewModel == null)
				{
					viewModel = CompositionContainer.GetExportedValue<RandomAccountConfigurationViewModel>();
				}
				return viewModel;
			}
			set { viewModel = value; }
		}

		public void InitConfigData(string configuration)
		{
			// Only the first non-empty configuration is applied, and later calls are ignored once
			// initialized is true. Null or empty input leaves the flag false, so a later non-empty
			// configuration still applies.
			if (!initialized && configuration != null && configuration != string.Empty)
			{
				var converter = new ExpandoObjectConverter();
				dynamic configurationObj = JsonConvert.DeserializeObject<ExpandoObject>(configuration, converter);
				string sibFirst = configurationObj.SibFirst as string;
				ViewModel.SibFirst = sibFirst;
				string sibSecond = configurationObj.SibSecond as string;
				ViewModel.SibSecond = sibSecond;
				string sibThird = configurationObj.SibThird as string;
				ViewModel.SibThird = sibThird;
				string sibLast = configurationObj.SibLast as string;
				ViewModel.SibLast = sibLast;
				initialized = true;
			}
		}

		public string GetConfigData()
		{
			try
			{
				var data = new { SibFirst = ViewModel.SibFirst, SibSecond = ViewModel.SibSecond, SibThird = ViewModel.SibThird, SibLast = ViewModel.SibLast };
				return JsonConvert.SerializeObject(data);
			}
			catch (Exception)
			{
				// InitConfigData treats an empty string as no configuration, so this fallback
				// round-trips as nothing.
				return string.Empty;
			}
		}

		public UIElement Content
		{
			get
			{
				// The view is built, bound and activated once, and the same element is returned on
				// every later read.
				if (content == null)
				{
					var view = new RandomAccountConfigurationView();
					ViewModelBinder.Bind(ViewModel, view, null);
					var vmActivate = ViewModel as IActivate;
					if (vmActivate != null)
					{
						vmActivate.Activate();
					}
					content = view;
				}
				return content;
			}
		}
		private UIElement content;
	}
}
