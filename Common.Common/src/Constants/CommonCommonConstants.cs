namespace Common.Common
{
    public static class CommonCommonConstants
    {
        /// <summary>
        /// While true, HttpHelper leaves certificate validation on; false accepts any server
        /// certificate.
        /// </summary>
        public static bool EnforceTheUseOfOnlyHTTPSAndTrustedConnections = true;
    }
}
