using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// Answer of the demo-data web service to login, register and the model actions.
    /// </summary>
    public class ApiResult
    {
        public bool Authenticated { get; set; }
        /// <summary>
        /// Starts as an empty list, so Register can add to it without a null check.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
        public bool Result { get; set; }
    }

    public class RegisterModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
