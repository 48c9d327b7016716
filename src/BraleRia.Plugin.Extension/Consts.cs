/*
 * Compile-time constants for the plugin: a license module id, a user pin, Sentry and log endpoint
 * addresses, and release and naming labels.
 */
namespace Plugin.Extension
{
    public static class Consts
    {
        public const int PluginLicenseModuleId = 21016318;
        public const string IikoUserPin = "<iiko-user-pin>";
        public const string SentryDsn = "https://<sentry-public-key>@sentry.braleria.example/27";
        public const string ElkUrl = "https://crm4rest.elk.braleria.example";
        /// <summary>
        /// These are const, so callers in other assemblies get the values at compile time and must
        /// be rebuilt after a change.
        /// </summary>
        public const string ReleaseVersion = "0.6.4.6";
        public const string ReleaseType = "dev";
        public const string ProjectName = "iiko-ixtano";
        public const string SourceName = "plugin";
        public const string PluginName = "IxtanoPlugin";
    }
}
