/*
 * Runs a software scan or a software installation and writes the output into a transfer file. The
 * scan serializes the module's result to JSON under a fixed file name. Its meta-information file
 * is added in a finally block, so it is written even when the scan fails. Installation builds an
 * install module from the command-line arguments, runs it, records the install info lines in the
 * transfer file and returns the module to the caller.
 */
using System;
using System.Linq;
using Solrovio.WELRATO.ActionResultData;
using Solrovio.WELRATO.CommandLine;
using Solrovio.WELRATO.Consts;
using Solrovio.BSTOL;
using Solrovio.WELRATO.TransferData.ResponseData;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.Exceptions.ModuleExceptions;
using Solrovio.WELRATO.Module;
using Solrovio.BSTOL.DataTransfer;
using Solrovio.BSTOL.Consts;
using log4net;
using Environment = System.Environment;

namespace Solrovio.WELRATO.Processors
{
    public class SoftwareProcessor
    {
        private readonly ILog _log;

        public SoftwareProcessor(ILog log)
        {
            _log = log;
        }

        public void ScanForInstalledSoftware(TransferFile resultFile, SoftwareScanModule scanModule)
        {
            using (_log.Method("ScanForInstalledSoftware"))
            {
                try
                {
                    //Module aufrufen
                    var scanResult = scanModule.PerformSoftwareScan();
                    //convert scanresult to json
                    var scanResultJson = DataUtil.SerializeToString(scanResult);
                    //add scanresult file to reply
                    resultFile.AddFile(TransferFileConsts.SoftwareScanResultFileName, scanResultJson);
                }
                catch (TerminationException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any failure that is not a termination surfaces as a ScanModuleException,
                    // with the original exception passed to it.
                    throw new ScanModuleException(ex);
                }
                finally
                {
                    // Runs after success, after a wrapped failure and after a termination, so the
                    // meta info is written in every case; the lines are joined with the platform
                    // newline.
                    resultFile.AddFile(FileConsts.SoftwareScanMetaInfoFileName, string.Join(Environment.NewLine, scanModule.LastScanMetaInfo.ToArray()));
                }
            }
        }

        public InstallModule InstallSoftware(TransferFile resultFile, ApplicationArguments arguments, TransferCommand currentCommand)
        {
            // The job ID is passed through filename sanitising before use, while the other
            // settings are copied from the arguments unchanged.
            var installModule = new InstallModule
            {
                ClearDownloadedFilesOnError = arguments.ClearDownloadedFilesOnError,
                JobId = TransferFile.SanitizeAsFilename(arguments.JobId),
                FileDepotUrl = arguments.FileDepotUrl,
                DownloadRoute = arguments.DownloadRoute,
                Signature = arguments.AuthHeader,
                SoftwareDownloadPath = arguments.SoftwareDownloadPath,
                FileDepotRetentionTime = arguments.FileDepotRetentionTime,
                UseFileDepotFallback = arguments.UseFileDepotFallback,
                TimeoutMswInstall = arguments.TimeoutMswInstall
            };
            
            _log.DebugFormat("Using timeout '{0}' for msw install", installModule.TimeoutMswInstall.ToString());

            // There is no try/catch here, so an exception from PerformInstall propagates and the
            // install info file below is not added.
            installModule.PerformInstall(arguments.SoftwareInstallFile, currentCommand);
            resultFile.AddFile(FileConsts.InstallInfoFileName, string.Join(Environment.NewLine, installModule.LastInstallInfo));

            // The install info always goes into the transfer file, and it is also logged line by
            // line only when Verbose is true.
            if (arguments.Verbose == true)
            {
                foreach (string info in installModule.LastInstallInfo)
                {
                    _log.Info(info);
                }
            }
            return installModule;
        }

    }
}
