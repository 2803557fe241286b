/*
 * Holds the proxy settings that Program.setWebProxy reads, plus reflection helpers used when
 * CommandManager starts. GetLoadableTypes returns all of an assembly's types, or only those that
 * did load when some fail. TypeHelper filters them down to types assignable to IDataProvider, a
 * set that includes the interface itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
namespace QuaneVex.RemoteManagement
{
    class ProxyArguments
    {
        public string Type { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }

    class TypeHelper
    {
        public static IEnumerable<System.Type> GetTypesWithInterface(Assembly asm)
        {
            var it = typeof(IDataProvider);
            return asm.GetLoadableTypes().Where(it.IsAssignableFrom).ToList();
        }
    }

    public static class TypeLoaderExtensions
    {
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
