/*
 * Tests the UpdateAddress configuration view model, with a DataRepository on the fixture's service
 * and a CrmRepository. The first test checks the offered countries and the filter list that
 * AddFilter and RemoveFilter maintain. The second test picks two entities in a row while the first
 * one's metadata is held back, then checks that the later choice wins.
 */
using System;
using System.Threading;
using CrmStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Tooling.Connector;
using Plugins.ViewModel;
using Services.Classes;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// The UpdateAddress plug-in's configuration view model over the demo-data stand-in: the countries a step takes its addresses from.
    /// </summary>
    public class UpdateAddressViewModelTests : IClassFixture<DemoDataServiceFixture>
    {
        private readonly DemoDataServiceFixture service;

        public UpdateAddressViewModelTests(DemoDataServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void OffersTheServicesCountries_AndAddFilterRemoveFilterSetTheFilteredCountries()
        {
            // The four countries are expected in alphabetical order.
            var viewModel = new UpdateAddressViewModel(null, new CrmRepository(new UILogger()), new DataRepository(service.Url));

            Assert.Equal(new[] { "France", "Germany", "Netherlands", "United States" }, viewModel.FilteredCountries);

            // With no country selected, AddFilter adds nothing and the joined string stays empty.
            viewModel.AddFilter();
            Assert.Equal(string.Empty, viewModel.FilteredCountryString);
            // Germany is picked twice. The expected "Germany,France" shows that a duplicate is
            // skipped and that insertion order is kept.
            foreach (var country in new[] { "Germany", "France", "Germany" })
            {
                viewModel.SelectedFilteredCountrie = country;
                viewModel.AddFilter();
            }
            Assert.Equal("Germany,France", viewModel.FilteredCountryString);

            // After one RemoveFilter, both the list and its joined string are expected to be
            // empty.
            viewModel.RemoveFilter();
            Assert.Empty(viewModel.FilteredCountry);
            Assert.Equal(string.Empty, viewModel.FilteredCountryString);
        }

        [Fact]
        public void SelectedEntityMetaDataName_AnEntityChosenWhileAnEarlierOneLoadsKeepsItsOwnMetadata()
        {
            var crm = new AccountMetadataHeldBack();
            var crmRepository = new CrmRepository(new UILogger()) { CrmClient = new CrmServiceClient(crm) };
            // Loading contact beforehand means its second request is answered from the repository
            // at once, while account is still blocked.
            crmRepository.GetCrmServicesEntityMetadataAsync("contact").Wait(); // loaded before: the second choice comes from the repository at once
            var viewModel = new UpdateAddressViewModel(null, crmRepository, new DataRepository(service.Url));
            // Counts OrderedAttributeMetadata change notifications, one for each finished metadata
            // load.
            var loaded = new SemaphoreSlim(0);
            viewModel.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(viewModel.OrderedAttributeMetadata)) loaded.Release(); };

            viewModel.SelectedEntityMetaDataName = new EntityMetadata { LogicalName = "account" };
            viewModel.SelectedEntityMetaDataName = new EntityMetadata { LogicalName = "contact" };
            // The first release of the semaphore comes from contact's load, because account's
            // request is still blocked.
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));
            crm.Release.Set();
            // Releasing account lets its late load finish and notify. The selection must still be
            // contact, along with contact's attributes such as firstname.
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));

            Assert.Equal("contact", viewModel.SelectedEntityMetaDataName.LogicalName);
            Assert.Contains(viewModel.SelectedEntityMetaDataName.Attributes, a => a.LogicalName == "firstname");
        }

        /// <summary>
        /// The CRM stand-in, answering for the account's metadata only once the test releases it.
        /// </summary>
        private class AccountMetadataHeldBack : InMemoryOrganizationService
        {
            /// <summary>
            /// Starts unset and stays set once released, so any later account requests also pass.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            protected override OrganizationResponse ExecuteCore(OrganizationRequest request)
            {
                if ((request as RetrieveEntityRequest)?.LogicalName == "account")
                    Release.Wait();
                return base.ExecuteCore(request);
            }
        }
    }
}
