/*
 * Wraps a JSON web API for demo-data models: login, registration, listing own and shared models,
 * create, update, delete, share, unshare and a free-form action. Every call builds a fresh
 * HttpClient through getHttpClient, aimed at the base address from the DemoDataUrl app setting or
 * a default. That client sends Basic credentials except when registering and is disposed before
 * the call returns. Failures are handled per call: Login and Register turn them into false
 * results, the list calls throw on an error status but return null for an unreadable body, and the
 * rest throw ApplicationException naming the status code.
 */
using Model;
using Newtonsoft.Json;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;


namespace Services.Classes
{
    [Export(typeof(IDataModelRepository))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DataModelRepository : IDataModelRepository
    {
        /// <summary>
        /// Relative paths resolve against this, so the trailing slash matters. With a base ending
        /// in /app/, api/login resolves to /app/api/login, but a base ending in /app resolves it to
        /// /api/login.
        /// </summary>
        private Uri ClientBaseAddress { set; get; }

        /// <summary>
        /// A missing DemoDataUrl setting falls back to the built-in default address.
        /// </summary>
        public DataModelRepository() : this(System.Configuration.ConfigurationManager.AppSettings["DemoDataUrl"] ?? "https://demodata.example/")
        {
        }

        public DataModelRepository(string uri)
        {
            // new Uri throws for a relative or malformed string, so a bad setting fails at
            // construction.
            this.ClientBaseAddress = new Uri(uri);
        }

        public async Task<bool> Login(string username, string password)
        {
            bool result = false;
            using (HttpClient client = getHttpClient(username, password))
            {
                // Transport errors from GetAsync are not caught and reach the caller; only status
                // and body problems become false.
                HttpResponseMessage response = await client.GetAsync("api/login");
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // A body that is empty, null or not an ApiResult lands in the catch and
                        // yields false, as does Authenticated being false.
                        result = (await response.Content.ReadAsAsync<ApiResult >()).Authenticated;
                    }
                    catch (Exception)
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }

            }
            return result;
        }

        public async Task<ApiResult> Register(string username, string password)
        {
            ApiResult registerResult = new ApiResult() { Authenticated = false };
            // Registration sends no Authorization header because authRequired is false.
            using (HttpClient client = getHttpClient(username, password, false))
            {
                RegisterModel model = new RegisterModel() { Username = username, Password = password };
                HttpResponseMessage response = await client.PostAsJsonAsync("api/register", model);
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        ApiResult temp = await response.Content.ReadAsAsync<ApiResult>();
                        // Only the first server error is copied onto the result.
                        if (temp != null && temp.Errors != null && temp.Errors.Count > 0)
                        {
                            string firstError = temp.Errors.FirstOrDefault();
                            registerResult.Errors.Add(firstError);
                        }
                        // A null response body throws here and is caught, leaving Authenticated
                        // false.
                        registerResult.Authenticated = temp.Authenticated;

                    }
                    catch (Exception)
                    {
                        registerResult.Authenticated = false;
                    }
                }
                else
                {
                    registerResult.Authenticated = false;
                }
            }
            return registerResult;
        }

        public async Task<IEnumerable<DataModel>> LoadModelAsync(string username, string password)
        {
            // Three outcomes: the parsed array on success, null when the body can't be read as
            // models, and an exception for any error status.
            IEnumerable<DataModel> models = new DataModel[0];
            using (HttpClient client = getHttpClient(username, password))
            {
                HttpResponseMessage response = await client.GetAsync("api/demodata");
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        models = await response.Content.ReadAsAsync<DataModel[]>();
                    }
                    catch (Exception)
                    {
                        models = null;
                    }
                }
                else
                {
                    // Every error status, server errors included, is reported with this credential
                    // message.
                    throw new ApplicationException("Username does not exists or password is wrong");
                }
            }
            return models;
        }

        public async Task<IEnumerable<SharedDataModel>> LoadSharedModel(string username, string password)
        {
            IEnumerable<SharedDataModel> sharedModels = new SharedDataModel[0];
            using (HttpClient client = getHttpClient(username, password))
            {
                HttpResponseMessage response = await client.GetAsync("api/shareddemodata");
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Same handling as LoadModelAsync, against the shared-models endpoint.
                        sharedModels = await response.Content.ReadAsAsync<SharedDataModel[]>();
                    }
                    catch (Exception)
                    {
                        sharedModels = null;
                    }
                }
                else
                {
                    throw new ApplicationException("Username does not exists or password is wrong");
                }
            }
            return sharedModels;
        }

        public async Task<DataModel> CreateModel(string name, string content, string username, string password)
        {
            DataModel model = new DataModel();
            using (HttpClient client = getHttpClient(username, password))
            {
                model.Name = name;
                model.Content = content;
                // A fresh Guid per call keeps these distinct: user1 creating Demo twice gets two
                // different user1-Demo-<guid>.json values.
                model.DataUrl = $"{username}-{name}-{Guid.NewGuid()}.json";

                HttpResponseMessage response = await client.PostAsJsonAsync("api/demodata", model);
                if (response.IsSuccessStatusCode)
                {
                    // The caller gets the server's copy of the model, not the one built above.
                    model = await response.Content.ReadAsAsync<DataModel>();
                }
                else
                {
                    throw new ApplicationException($"Could not create it, status code: {response.StatusCode.ToString()}");
                }
            }
            return model;
        }

        public async Task<DataModel> UpdateModel(int id, string name, string dataUrl, string content, string username, string password)
        {
            DataModel model = new DataModel();
            using (HttpClient client = getHttpClient(username, password))
            {
                model.Id = id;
                model.Name = name;
                model.Content = content;
                model.DataUrl = dataUrl;               

                // The id goes both in the path and in the body. dataUrl is sent as given, so
                // callers pass the value from the created model.
                HttpResponseMessage response = await client.PutAsJsonAsync($"api/demodata/{id}", model);
                if (response.IsSuccessStatusCode)
                {
                    model = await response.Content.ReadAsAsync<DataModel>();
                }
                else
                {
                    throw new ApplicationException($"Could not update it, status code: {response.StatusCode.ToString()}");
                }
            }
            return model;
        }

        public async Task<bool> Remove(int id, string username, string password)
        {
            using (HttpClient client = getHttpClient(username, password))
            {
                HttpResponseMessage response = await client.DeleteAsync($"api/demodata/{id}");
                if (response.IsSuccessStatusCode)
                {
                    // Returns the server's Result flag. Unlike Login, a body that can't be read as
                    // ApiResult is not caught here.
                    return (await response.Content.ReadAsAsync<ApiResult>()).Result;
                }
                else
                {
                    throw new ApplicationException($"Could not delete it, status code: {response.StatusCode.ToString()}");
                }
            }
        }

        public async Task<bool> Share(int id, string username, string password)
        {
            using (HttpClient client = getHttpClient(username, password))
            { 
                // The body is an empty model; the id in the path selects what to share.
                HttpResponseMessage response = await client.PostAsJsonAsync($"api/share/{id}", new DataModel());
                if (response.IsSuccessStatusCode)
                {
                    return (await response.Content.ReadAsAsync<ApiResult>()).Result;
                }
                else
                {
                    throw new ApplicationException($"Could not share it, status code: {response.StatusCode.ToString()}");
                }
            }
        }
        /// <summary>
        /// Mirrors Share, against the unshare endpoint.
        /// </summary>
        public async Task<bool> UnShare(int id, string username, string password)
        {
            using (HttpClient client = getHttpClient(username, password))
            {
                HttpResponseMessage response = await client.PostAsJsonAsync($"api/unshare/{id}", new DataModel());
                if (response.IsSuccessStatusCode)
                {
                    return (await response.Content.ReadAsAsync<ApiResult>()).Result;
                }
                else
                {
                    throw new ApplicationException($"Could not unshare it, status code: {response.StatusCode.ToString()}");
                }
            }
        }

        public async Task<bool> Action(string action, string username, string password)
        {
            using (HttpClient client = getHttpClient(username, password))
            {
                // The action string is serialized as a JSON string, so reset is sent as "reset"
                // with quotes.
                HttpResponseMessage response = await client.PostAsJsonAsync("api/action", action);
                if (response.IsSuccessStatusCode)
                {
                    return (await response.Content.ReadAsAsync<ApiResult>()).Result;
                }
                else
                {
                    throw new ApplicationException($"Could not Action, status code: {response.StatusCode.ToString()}");
                }
            }
        }

        /// <summary>
        /// Callers own the returned client and dispose it with using. Accept is cleared and then
        /// set to JSON only.
        /// </summary>
        HttpClient getHttpClient(string username, string password, bool authRequired = true)
        {
            HttpClient result = new HttpClient();
            result.BaseAddress = ClientBaseAddress;
            result.DefaultRequestHeaders.Accept.Clear();
            result.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (authRequired)
            {
                // Basic credentials are username:password encoded as ASCII and then as Base64;
                // characters outside ASCII become ? before encoding.
                result.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(($"{username}:{password}"))));
            }

            return result;
        }

    }
}
