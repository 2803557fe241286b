using Microsoft.Win32;

namespace QuaneVex.PatchManagement.Helpers
{
    /// <summary>
    /// One REGISTRY requirement of a job: set value name key under path (with or without a hive
    /// prefix, HKLM when none) to value (the JSON token as sent; null removes the value) of kind
    /// valueKind, for the time the job runs.
    /// </summary>
    public class RegistryOption
    {
        public string path;
        public string key;
        public object value;
        public RegistryValueKind valueKind;
    }
}
