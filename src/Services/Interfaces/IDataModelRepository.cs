/*
 * Declares the demo-data API operations. Each takes the user's credentials because no session is
 * kept between calls.
 */
using Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.Interfaces
{
    public interface IDataModelRepository
    {
        Task<IEnumerable<DataModel>> LoadModelAsync(string username, string password);
        Task<IEnumerable<SharedDataModel>> LoadSharedModel(string username, string password);
        /// <summary>
        /// Login reports failure as false, while the load and change calls throw on an error
        /// status.
        /// </summary>
        Task<bool> Login(string username, string password);
        /// <summary>
        /// Returns the server's result, including its first error.
        /// </summary>
        Task<ApiResult> Register(string username, string password);
        Task<DataModel> CreateModel(string name, string content, string username, string password);
        Task<DataModel> UpdateModel(int id, string name, string dataUrl, string content, string username, string password);
        Task<bool> Remove(int id, string username, string password);
        Task<bool> Share(int id, string username, string password);
        Task<bool> UnShare(int id, string username, string password);
        Task<bool> Action(string action, string username, string password);
    }
}
