/*
 * Holds a fixed registry location, made of a hive and a subkey path, along with a set of allowed
 * values; the constructor keeps the caller's set by reference.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace QuaneVex.PatchManagement.Models
{
    public class RegistryTarget
    {
        public RegistryHive Hive { get; }
        public string SubKeyPath { get; }
        public HashSet<string> AllowedValues { get; }

        public RegistryTarget(RegistryHive hive, string path, HashSet<string> allowedValues)
        {
            Hive = hive;
            SubKeyPath = path;
            AllowedValues = allowedValues;
        }
    }
}
