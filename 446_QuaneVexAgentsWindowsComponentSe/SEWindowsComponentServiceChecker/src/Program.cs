using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace SEWindowsComponentServiceChecker
{
    /// <summary>
    /// One component of a COM+ application, written with the field names of the agent's
    /// COMPlusObject.
    /// </summary>
    public class COMPlusObject
    {
        public string Name;
        public string Package;
        public uint PID;
        public uint ResponseTime;
        public uint Objects;
    }

    class Program
    {
        /// <summary>
        /// Reads every COM+ application with its components from the COM+ catalog and writes them
        /// to CSData.json beside the program. A component of an application without a running
        /// instance gets UInt32.MaxValue as response time; for the others the response time is the
        /// time in ms that creating one instance takes in the running process.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                dynamic catalog = Activator.CreateInstance(Type.GetTypeFromProgID("COMAdmin.COMAdminCatalog", true));

                // Running applications: application ID -> process ID
                Dictionary<string, uint> running = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
                dynamic instances = catalog.GetCollection("ApplicationInstances");
                instances.Populate();
                foreach (dynamic instance in instances)
                {
                    running[(string)instance.Value["Application"]] = Convert.ToUInt32(instance.Value["ProcessID"]);
                }

                List<COMPlusObject> components = new List<COMPlusObject>();
                dynamic applications = catalog.GetCollection("Applications");
                applications.Populate();
                foreach (dynamic application in applications)
                {
                    string appId = (string)application.Key;
                    dynamic appComponents = applications.GetCollection("Components", appId);
                    appComponents.Populate();
                    foreach (dynamic component in appComponents)
                    {
                        COMPlusObject cs = new COMPlusObject();
                        cs.Package = (string)application.Name;
                        cs.Name = (string)component.Name;
                        cs.ResponseTime = UInt32.MaxValue;

                        uint pid;
                        if (running.TryGetValue(appId, out pid))
                        {
                            cs.PID = pid;
                            cs.ResponseTime = measure((string)component.Key);
                        }
                        components.Add(cs);
                    }
                }

                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CSData.json");
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(components));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        /// <summary>
        /// Creates one instance of the component by its CLSID and releases it again. A component
        /// that can not be created counts as not answering (UInt32.MaxValue).
        /// </summary>
        private static uint measure(string clsid)
        {
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                object instance = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(clsid)));
                watch.Stop();
                Marshal.ReleaseComObject(instance);
                return (uint)watch.ElapsedMilliseconds;
            }
            catch (Exception)
            {
                return UInt32.MaxValue;
            }
        }
    }
}
