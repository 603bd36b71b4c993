/*
 * Checks that NewDataModelViewModel.Create, given a repository on the fixture's service and a
 * signed-in user's credentials, stores one model under that user and raises Closing with true. The
 * stored model is then read back through LoadModelAsync with the same credentials. Its Content
 * must parse as a tree root with an empty Children list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Services.Classes;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using UI.Abstract;
using UI.ViewModels;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// The new-data-model dialog against the demo-data stand-in, as DataLoaderViewModel.NewDataModel opens it.
    /// </summary>
    public class NewDataModelViewModelTests : IClassFixture<DemoDataServiceFixture>
    {
        /// <summary>
        /// A minimal IStartSteps that only carries the credentials handed to the view model.
        /// </summary>
        private class SignedIn : IStartSteps
        {
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        private readonly DemoDataServiceFixture service;

        public NewDataModelViewModelTests(DemoDataServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task Create_StoresAnEmptyModelOfTheSignedInUserAndClosesWithTrue()
        {
            var repository = new DataModelRepository(service.Url);
            // The user is registered first, so the model is created and loaded under an account
            // that exists.
            await repository.Register("nina", "secret1");
            var viewModel = new NewDataModelViewModel(repository, new SignedIn { UserName = "nina", Password = "secret1" }) { Name = "Demo" };
            // Stays null if Closing is never raised, in which case Assert.True fails.
            bool? closed = null;
            viewModel.Closing += (sender, result) => closed = result;

            await viewModel.Create();

            Assert.True(closed);
            // Single also checks that the new user owns exactly one model.
            var stored = (await repository.LoadModelAsync("nina", "secret1")).Single();
            Assert.Equal(viewModel.NewDataModel.Id, stored.Id);
            Assert.Equal("Demo", stored.Name);
            // what ShellViewModel.LoadModel reads: a root without steps
            dynamic content = JsonConvert.DeserializeObject<ExpandoObject>(viewModel.NewDataModel.Content, new ExpandoObjectConverter());
            // The converter reads the JSON array as a List of object, so an empty list means a
            // root with no steps.
            Assert.Empty((List<object>)content.Children);
        }
    }
}
