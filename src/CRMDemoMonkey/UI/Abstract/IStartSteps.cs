namespace UI.Abstract
{
    /// <summary>
    /// The sign-in steps; the signed-in user's name and password go with every request to the demo-data service.
    /// </summary>
    public interface IStartSteps
    {
        /// <summary>
        /// Callers cast to StepsViewModel for more; these two alone are the contract.
        /// </summary>
        string UserName { get; }
        string Password { get; }
    }
}
