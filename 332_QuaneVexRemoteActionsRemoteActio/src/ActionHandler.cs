/*
 * Finds plugin action types when it is constructed and sends JSON commands to them. The
 * constructor tries to limit the remote action directory to administrators. It then loads each DLL
 * found in that directory's immediate subdirectories and registers each type that implements an
 * interface named IRemoteAction under the action string from its RemoteActionAttribute.
 * parseCommand parses a JSON string, reads its Command token, looks up the registered type and
 * runs a new instance of it with the parsed object. The constructor is the only writer of the
 * registry dictionary, and parseCommand reads it.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuaneVex.RemoteActions.RemoteActionHandler
{
    public class ActionHandler
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ActionHandler));
        /// <summary>
        /// Maps an action string to its implementing type using the default case-sensitive
        /// comparer. A second type with the same action string makes Add throw, and that throw is
        /// caught per type, so the first one registered keeps the key.
        /// </summary>
        private Dictionary<String, Type> remoteActions = new Dictionary<string, Type>();

        public ActionHandler()
        {
            string directory = PathTools.getRemoteActionPath();
            Assembly DLL = null;

            try
            {
                bool permissionsChanged = SecurityTools.EnsureDirectoryLockedDownToAdminsOnly(directory);
                log4.DebugFormat("Actions path {0} permissions needed change: {1}", directory, permissionsChanged);
            }
            catch (Exception e)
            {
                // Returning here leaves the dictionary empty, so every later parseCommand call
                // fails at the lookup and logs it.
                log4.Error($"Could not secure actions path {directory}. Will not load any actions from it.", e);
                return;
            }

            // Only subdirectories are scanned, so DLLs placed directly in the action directory are
            // never loaded.
            foreach (String dir in System.IO.Directory.GetDirectories(directory))
            {
                log4.DebugFormat("Checking dir {0}", dir);

                foreach (String file in System.IO.Directory.GetFiles(dir, "*.dll"))
                {
                    log4.DebugFormat("Checking dll {0}", file);
                    // Reset for each file so that a failed load skips this file instead of reusing
                    // the previous file's assembly.
                    DLL = null;
                    try
                    {
                        DLL = Assembly.LoadFrom(file);
                    }
                    catch (System.IO.FileLoadException fLdEx)
                    {
                        log4.Error("load assembly error", fLdEx);
                    }
                    catch (ArgumentNullException argNuExc)
                    {
                        log4.Error("assembly file is null", argNuExc);
                    }
                    catch (BadImageFormatException imgExc)
                    {
                        log4.Error("bad image format", imgExc);
                    }
                    catch (System.IO.FileNotFoundException fNuExc)
                    {
                        log4.Error("assembly assembly file not found", fNuExc);
                    }

                    if (DLL == null)
                    {
                        continue;
                    }

                    Type[] assemblyTypes;
                    try
                    {
                        assemblyTypes = DLL.GetTypes();
                    }
                    catch (ReflectionTypeLoadException reTypeException)
                    {
                        // A partial type-load failure skips the whole assembly, including its
                        // loadable types. Only the loader exceptions are logged, for diagnosis.
                        log4.Error("ref unnecessary assembly type", reTypeException);

                        try
                        {
                            log4.Error("loaderExCount: " + reTypeException.LoaderExceptions.Length);
                            foreach (Exception ex in reTypeException.LoaderExceptions)
                            {
                                log4.Error("loader exception", ex);
                            }
                        }
                        catch (Exception exceloader)
                        {
                            log4.Error("ex in loaderEx", exceloader);
                            continue;
                        }
                        continue;
                    }
                    catch (Exception ty)
                    {
                        log4.Error("normal ex,unnecessary assembly type", ty);
                        continue;
                    }

                    foreach (Type t in assemblyTypes)
                    {
                        try
                        {
                            //only types which having iremote actions  interface to remote actions
                            if (t.GetInterface("IRemoteAction") != null)
                            {
                                log4.DebugFormat("Found IRemoteAction interface in dll {0}", file);
                                // If the type has no RemoteActionAttribute, actionAttribute is
                                // null. Reading action then throws, and the catch below logs the
                                // failure and skips the type.
                                RemoteActionAttribute actionAttribute = (RemoteActionAttribute)Attribute.GetCustomAttribute(t, typeof(RemoteActionAttribute));
                                remoteActions.Add(actionAttribute.action, t);
                                log4.DebugFormat("Loaded dll {0} with action {1}", file, actionAttribute.action);
                            }
                        }
                        catch (Exception e)
                        {
                            log4.ErrorFormat("Failed to load action from dll {0} Error: {1}", file, e);
                        }
                    }
                }
            }
        }
        /**
         * Parse commands from request and run 
         */
        public void parseCommand(String information)
        {
            // Null or empty input is only logged, and nothing runs.
            if (String.IsNullOrEmpty(information))
            {
                log4.Error("Remote action information is not valid");
                return;
            }
            JObject infObject;
            Type type;
            try
            {
                //parse information to json object
                infObject = JObject.Parse(information);



            }
            catch (Exception e)
            {

                log4.Error("Could not parse information to json object: " + e.Message);
                return;
            }

            try
            {
                //send information to related action
                String Command = infObject.SelectToken("Command").Value<String>();
                type = remoteActions[Command];

            }
            catch (Exception e)
            {

                log4.Error("Could not get Command Token from JObject: " + e.Message);
                return;
            }

            try
            {   // run the comand type with trycatch
                //create instance and send information 
                (Activator.CreateInstance(type) as IRemoteAction).run(infObject);


            }
            catch (Exception e)
            {
                log4.Error("Failed to run remote action: " + e.Message);


            }

        }

    }


}
