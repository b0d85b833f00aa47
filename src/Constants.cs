namespace outlook2jira
{
    public static class Constants
    {
        public const string DEPLOYMENT_TYPE_SERVER = "server";
        public const string DEPLOYMENT_TYPE_CLOUD = "cloud";

        /// <summary>
        /// Jira's default date-time picker pattern, for pages that do not name their own.
        /// </summary>
        public const string DEFAULT_DATE_PICKER_FORMAT = "dd/MMM/yy h:mm a";
    }
}
