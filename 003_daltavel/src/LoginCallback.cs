namespace daltavel
{
    /// <summary>
    /// This type is used to provide Callback-Datatype for Basic-Auth
    /// </summary>
    public delegate void LoginCallback(string username, string password);
}
