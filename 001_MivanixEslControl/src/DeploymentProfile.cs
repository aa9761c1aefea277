namespace Mivanix.EslSecurity
{
    /// <summary>
    /// Kind of installation. This build is an on-premises install, not a cloud deployment.
    /// </summary>
    public static class DeploymentProfile
    {
        public static bool IsCloud => false;
    }
}
