/*
 * Pairs a MethodDependencyPackage with a retry counter, which the constructor sets to one.
 */
namespace QuaneVex.Client.Container.ClientContainerNS
{
    internal class MethodRetryInfo
    {
        public MethodDependencyPackage DependencyPackage { get; set; }
        public int RetryCount { get; set; }

        public MethodRetryInfo(MethodDependencyPackage dependencyPackage)
        {
            DependencyPackage = dependencyPackage;
            RetryCount = 1;
        }
    }
}
