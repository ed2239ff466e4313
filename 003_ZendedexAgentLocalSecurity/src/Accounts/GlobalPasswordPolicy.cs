namespace Zendedex.Agent.LocalSecurity.Accounts
{
    /// <summary>
    /// Holds the global password policy settings
    /// such as password age and lockout.
    /// </summary>
    public sealed class GlobalPasswordPolicy
    {
        /// <summary>
        /// Effective min length of password
        /// </summary>
        public int MinPasswordLength { get; set; }

        /// <summary>
        /// Minimum password age
        /// </summary>
        /// <value>
        /// The minimum password age.
        /// </value>
        public int MinPasswordAge { get; set; }

        /// <summary>
        /// Maximum password age
        /// </summary>
        /// <value>
        /// The maximum password age.
        /// </value>
        public int MaxPasswordAge { get; set; }

        /// <summary>
        /// Gets or sets the force logoff seconds.
        /// </summary>
        /// <value>
        /// The force logoff seconds.
        /// </value>
        public int ForceLogoffSeconds { get; set; }

        /// <summary>
        /// Gets or sets the password history.
        /// </summary>
        /// <value>
        /// The password history.
        /// </value>
        public int PasswordHistory { get; set; }

        /// <summary>
        /// Gets or sets the lockout threshold.
        /// </summary>
        /// <value>
        /// The lockout threshold.
        /// </value>
        public int LockoutThreshold { get; set; }

        /// <summary>
        /// Gets or sets the lockout duration.
        /// </summary>
        /// <value>
        /// The lockout duration.
        /// </value>
        public int LockoutDuration { get; set; }

        /// <summary>
        /// Gets or sets the lockout observation window.
        /// </summary>
        /// <value>
        /// The lockout observation window.
        /// </value>
        public int LockoutObservationWindow { get; set; }
    }
}
