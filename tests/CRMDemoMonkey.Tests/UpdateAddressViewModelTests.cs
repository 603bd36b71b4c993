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
            var viewModel = new UpdateAddressViewModel(null, new CrmRepository(new UILogger()), new DataRepository(service.Url));

            Assert.Equal(new[] { "France", "Germany", "Netherlands", "United States" }, viewModel.FilteredCountries);

            viewModel.AddFilter();
            Assert.Equal(string.Empty, viewModel.FilteredCountryString);
            foreach (var country in new[] { "Germany", "France", "Germany" })
            {
                viewModel.SelectedFilteredCountrie = country;
                viewModel.AddFilter();
            }
            Assert.Equal("Germany,France", viewModel.FilteredCountryString);

            viewModel.RemoveFilter();
            Assert.Empty(viewModel.FilteredCountry);
            Assert.Equal(string.Empty, viewModel.FilteredCountryString);
        }
    }
}
