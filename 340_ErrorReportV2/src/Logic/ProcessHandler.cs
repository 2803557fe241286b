/*
 * Wraps one Windows service, named on construction. The constructor opens a ServiceController for
 * that name, reads the executable path from the ImagePath value under the service's registry key,
 * strips double quotes, and derives the file name, folder and file version from it. It also
 * records whether the service was running at that moment. Callers can then stop, restart or query
 * the service through the same controller, and should call freeResources last, since it closes and
 * drops that controller.
 */
using System;
using System.Reflection;

//Registry
using Microsoft.Win32;

//process- and servicehandling
using System.Diagnostics;
using System.ServiceProcess;

//directoryoperations
using System.IO;

//XMLParsing
using System.Xml.Serialization;


namespace ErrorReportV2.Logic
{
    class ProcessHandler
    {
        //log4net functionality ... instantiate the logdummy at every instance (statically)
        //################ THIS MUST BE IN EVERY LOGGING INSTANCE ################
        /// <summary>
        /// log4net interface object
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //########################################################################

        // Some private constants to define registry entries and exception messages
        private const string regKeyCCS = "SYSTEM\\CurrentControlSet\\services\\";
        private const string regImagePath = "ImagePath";
        private const string se3Recovery = "SE3Recovery";
        //#########################################################################
        private const string exceptionServiceNotFound = "Service not found: ";
        private const string exceptionRestartFailure = "Unknown Error while restarting service: ";
        private const string exceptionUnknown = "Unknown error: ";
        /// <summary>
        /// Seconds to wait in restartService and in the parameterless stopService before
        /// WaitForStatus gives up.
        /// </summary>
        private int timeOut = 30;

        // This member variables will contain all needed informations
        private string serviceName;
        private string serviceFullpath;
        private string serviceFilename;
        private string serviceFolder;
        private string serviceVersion;
        /// <summary>
        /// Set once in the constructor and never updated; isRunning reads the current status
        /// instead.
        /// </summary>
        private bool wasRunning;

        /// <summary>
        /// Created in the constructor and shared by every status, start and stop call;
        /// freeResources closes it and sets it to null.
        /// </summary>
        private ServiceController sc;

        public ProcessHandler(string serviceName)
        {
            this.serviceName = serviceName;
            RegistryKey registryKey = null;
            try
            {
                //Open service via serviceController Class
                sc = new ServiceController(serviceName);

                //all necessary informations about the actual path are stored in the registry:
                registryKey = Registry.LocalMachine.OpenSubKey(regKeyCCS + serviceName);
                // A missing key makes OpenSubKey return null, and a missing value makes GetValue
                // return null, so either case ends in a NullReferenceException that the next catch
                // reports as service not found.
                serviceFullpath = registryKey.GetValue(regImagePath).ToString();
            }
            catch (NullReferenceException e)
            {
                log.Error("Service not found", e);
                //service not found ... throw exception
                throw new NullReferenceException(exceptionServiceNotFound + serviceName, e);
            }
            catch (Exception e)
            {
                //any other exception in this scenario ... throw new exception
                log.Error("Unknown error while handling processes ", e);
                // Any other failure, such as denied registry access, is rethrown with the
                // exceptionUnknown prefix and keeps the original as its inner exception.
                throw new Exception(exceptionUnknown + e.Message , e);
            }
            finally
            {
                //close registry key
                try
                {
                    // The finally block runs on success and on both rethrows; an error while
                    // closing is only logged, so it cannot replace the exception already in
                    // flight.
                    if (registryKey != null)
                    {
                        registryKey.Close();
                        registryKey = null;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Error while closing registry-handles for services", e);
                }
            }

            //determine if the service was runnind before sending the errorreport
            if (sc.Status == ServiceControllerStatus.Running)
            {
                wasRunning = true;
            }
            else
            {
                wasRunning = false;
            }

            //Make sure there are no double quotes in path 
            //(could be problem under Windows XP and later)
            //####################################################
            serviceFullpath = serviceFullpath.Replace("\"","");
            //####################################################

            //determine the service-Filename
            serviceFilename = Path.GetFileName(serviceFullpath);
            //determine the services-Folder
            serviceFolder = Path.GetDirectoryName(serviceFullpath);

            //determine the service's version
            try
            {
                // If the file cannot be read, the failure is only logged at debug level and
                // serviceVersion stays null; the constructor still succeeds.
                serviceVersion = FileVersionInfo.GetVersionInfo(serviceFullpath).FileVersion;
            }
            catch (Exception e)
            {
                log.Debug("Could not determine service-version", e);
            }
        }

        public void restartService()
        {
            try
            {
                // A service that is running, starting or continuing is left alone, so calling this
                // on an active service does nothing; any other status, for example Stopped, leads
                // to a Start call.
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending && sc.Status != ServiceControllerStatus.ContinuePending)
                {
                    sc.Start();
                    // If the service is not Running within timeOut seconds, WaitForStatus throws,
                    // and the catch below rewraps that like any start failure.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeOut));
                }

            }
            catch (Exception e)
            {
                throw new Exception(exceptionRestartFailure + e.Message, e);
            }
        }

        public bool serviceActive()
        {
            // Pending transitions toward running count as active here, while isRunning accepts
            // only Running.
            if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.ContinuePending)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void stopService(int timeoutSeconds)
        {
            // Only a Running service is stopped; paused or pending services leave the method
            // without any action.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    sc.Stop();
                    // Only InvalidOperationException is caught and logged; a timeout from
                    // WaitForStatus is a different exception type and reaches the caller.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
                }
                catch (InvalidOperationException ioex)
                {
                    //Access to the service is denied (possibly for lack of admin rights)
                        log.Error("Error while stopping process '" + sc.DisplayName +"'.", ioex);
                }
            }
        }

        public void stopService()
        {
            // Uses the default of 30 seconds held in timeOut.
            stopService(timeOut);
        }

        public string ServiceName
        {
            get { return this.serviceName; }
        }
        public string ServiceFullpath
        {
            get { return this.serviceFullpath; }
        }
        public string ServiceFilename
        {
            get { return this.serviceFilename; }
        }
        public string ServiceFolder
        {
            get { return this.serviceFolder; }
        }
        public string ServiceVersion
        {
            get
            {
                // Null when the constructor could not read the version resource.
                return this.serviceVersion;
            }
        }
        public bool WasRunning
        {
            // Status captured when the object was built, so it can differ from isRunning later on.
            get { return this.wasRunning; }
        }
        public bool isRunning
        {
            get
            {
                //Check if service is running
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                else {
                    return false;
                }
            }
        }

        public void freeResources()
        {
            try
            {
                // Because sc is set to null after closing, a second call does nothing; errors from
                // Close are only logged.
                if (sc != null)
                {
                    sc.Close();
                    sc = null;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while setting resources free", ex);
            }
        }
    }
}
