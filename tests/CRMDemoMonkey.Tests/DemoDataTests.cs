using Model;
using Services.Classes;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// Sign-in, data models and addresses through DataModelRepository and DataRepository, as StepsViewModel,
    /// DataLoaderViewModel, ShellViewModel and UpdateAddress call them, against the demo-data stand-in. Each test has its own user.
    /// </summary>
    public class DemoDataTests : IClassFixture<DemoDataServiceFixture>
    {
        private const string Password = "secret1";
        private readonly DemoDataServiceFixture service;
        private readonly DataModelRepository repository;

        public DemoDataTests(DemoDataServiceFixture service)
        {
            this.service = service;
            repository = new DataModelRepository(service.Url);
        }

        /// <summary>
        /// Registration must succeed, so a name already used by another test of the class makes
        /// this test fail here.
        /// </summary>
        private async Task Register(string user)
        {
            Assert.True((await repository.Register(user, Password)).Authenticated);
        }

        [Fact]
        public async Task Register_ThenLogin_SignsIn()
        {
            await Register("ann");
            Assert.True(await repository.Login("ann", Password));
        }

        [Fact]
        public async Task Register_TakenName_IsRefusedWithItsError()
        {
            await Register("bob");
            var result = await repository.Register("bob", "other1");
            Assert.False(result.Authenticated);
            Assert.Contains("bob", Assert.Single(result.Errors));
        }

        [Fact]
        public async Task WrongPassword_IsRefused()
        {
            await Register("carl");
            Assert.False(await repository.Login("carl", "wrong1"));
            // A bad password makes Login return false, but makes LoadModelAsync throw; the message
            // is checked word for word.
            var error = await Assert.ThrowsAsync<ApplicationException>(() => repository.LoadModelAsync("carl", "wrong1"));
            Assert.Equal("Username does not exists or password is wrong", error.Message);
        }

        [Fact]
        public async Task Model_IsCreatedLoadedUpdatedAndRemoved()
        {
            await Register("dora");
            var created = await repository.CreateModel("Accounts", "{\"a\":1}", "dora", Password);
            var loaded = Assert.Single(await repository.LoadModelAsync("dora", Password));
            Assert.Equal(new object[] { created.Id, "Accounts", "{\"a\":1}", created.DataUrl }, new object[] { loaded.Id, loaded.Name, loaded.Content, loaded.DataUrl });
            Assert.StartsWith("dora-Accounts-", loaded.DataUrl);

            // UpdateModel returns the model as the service stored it, and loading again shows the
            // same name and content.
            var updated = await repository.UpdateModel(created.Id, "Accounts 2", created.DataUrl, "{\"a\":2}", "dora", Password);
            loaded = Assert.Single(await repository.LoadModelAsync("dora", Password));
            Assert.Equal(new[] { "Accounts 2", "{\"a\":2}" }, new[] { updated.Name, updated.Content });
            Assert.Equal(new[] { "Accounts 2", "{\"a\":2}" }, new[] { loaded.Name, loaded.Content });

            Assert.True(await repository.Remove(created.Id, "dora", Password));
            Assert.Empty(await repository.LoadModelAsync("dora", Password));
        }

        [Fact]
        public async Task Model_SharedAndUnshared_StateIsReadBackAndOthersSeeIt()
        {
            await Register("emma");
            await Register("finn");
            var model = await repository.CreateModel("Leads", "{}", "emma", Password);

            // Share and UnShare return the shared state the service set, true and then false,
            // which is why their results go into IsShared. The other user sees the model in the
            // shared list only while it is shared.
            model.IsShared = await repository.Share(model.Id, "emma", Password);
            Assert.True(model.IsShared);
            Assert.True(Assert.Single(await repository.LoadModelAsync("emma", Password)).IsShared);
            Assert.Contains(await repository.LoadSharedModel("finn", Password), m => m.Id == model.Id && m.Name == "Leads");

            model.IsShared = await repository.UnShare(model.Id, "emma", Password);
            Assert.False(model.IsShared);
            Assert.False(Assert.Single(await repository.LoadModelAsync("emma", Password)).IsShared);
            Assert.DoesNotContain(await repository.LoadSharedModel("finn", Password), m => m.Id == model.Id);
        }

        [Fact]
        public async Task Action_Execute_IsAccepted()
        {
            await Register("gus");
            Assert.True(await repository.Action("Execute", "gus", Password));
        }

        [Fact]
        public async Task Addresses_AreLoadedOnceAndKept()
        {
            // Addresses come from the service's addresses.json and need no user.
            var addresses = new DataRepository(service.Url);
            var first = await addresses.LoadAddressesAsync();
            Assert.Contains(first, a => a.Country == "Germany" && a.City == "Hamburg" && a.Phone == "040" && a.Latitude == 53.5461);
            // A second request would give a new list: the same list means it was kept.
            Assert.Same(first, await addresses.LoadAddressesAsync());
        }
    }
}
