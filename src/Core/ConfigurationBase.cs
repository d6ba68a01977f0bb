namespace MIROVIA.Core
{
    /// <summary>
    /// Database settings.
    /// </summary>
    public class ConfigurationBase
    {
        public string ConnectionString { set; get; }

        public string Password { set; get; }

        public string DBName { set; get; }

        /// <summary>
        /// The password as it is written inside Password={…}: a closing brace is doubled.
        /// </summary>
        public virtual string KeyAddInConnectionString(string password) => password.Replace("}", "}}");
    }
}
