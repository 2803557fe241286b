using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using NLog;
using QuaneVex.RemoteManagement.DataAccessor.wmi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace QuaneVex.RemoteManagement.DataProvider.explorer
{
    class ExplorerDataProvider : IDataProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>() { 
            CommandType.LIST_FOLDER, 
            CommandType.CREATE_FOLDER, 
            CommandType.SHOW_FOLDER_SIZE,
            CommandType.MOVE_FILE, 
            CommandType.COPY_FILE, 
            CommandType.DELETE_FILE,

            CommandType.DOWNLOAD_FILE,
            CommandType.UPLOAD_FILE,
            CommandType.GET_UPLOAD_DOWNLOAD_FILE_PROGRESS,
            CommandType.STOP_UPLOAD_DOWNLOAD_FILE
        };

        private static RunOnceFuse fuse = new RunOnceFuse();

        private static List<FilePayload> Drives = new List<FilePayload>();

        public static void registerOnCommandManager()
        {
            foreach (CommandType command in SUPPORTED_COMMANDS)
            {
                CommandManager.registerDataProvider(command, () => { return new ExplorerDataProvider(); });
            }
        }

        public static async void preloadData()
        {
            try
            {
                await fuse.startUsing();
                if (fuse.Broken)
                {
                    return;
                }

                Drives.Clear();

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DriveLetter, Capacity, FreeSpace FROM Win32_Volume WHERE DriveType = 3 AND DriveLetter != null"))
                using (ManagementObjectCollection driveCollection = searcher.Get())
                {
                    foreach (ManagementObject device in driveCollection)
                    {
                        Drives.Add(new FilePayload()
                        {
                            Name = WMIUtil.accessPropertyAsString(device, "DriveLetter", "unknown volume"),
                            Path = WMIUtil.accessPropertyAsString(device, "DriveLetter", "unknown volume"),
                            SizeInBytes = WMIUtil.accessPropertyAsULong(device, "Capacity", 0),
                            UsedSizeInBytes = WMIUtil.accessPropertyAsULong(device, "Capacity", 0) - WMIUtil.accessPropertyAsULong(device, "FreeSpace", 0),
                            Type = FileType.DRIVE
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return;
            }
            finally
            {
                fuse.finish();
            }
        }

        private FileTransferManager fileTransferManager = new FileTransferManager();

        public ExplorerDataProvider()
        {
            if (Drives.Count <= 0)
            {
                preloadData();
            }
        }

        public IResponsePayload execute(IDataCommand command)
        {
            if (command.RequestPayload == null && command.RawRequestPayload != null)
            {
                command.RequestPayload = ((JToken)command.RawRequestPayload).ToObject<ExplorerRequestPayload>();
            }

            ExplorerResponsePayload responsePayload = new ExplorerResponsePayload();
            ExplorerRequestPayload requestPayload = (ExplorerRequestPayload)command.RequestPayload;

            switch (command.Command)
            {
                case CommandType.LIST_FOLDER:
                    try
                    {
                        responsePayload.File = getContent(requestPayload.File);
                    }
                    catch (Exception ex)
                    {
                        return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
                    }
                    return responsePayload;
                case CommandType.COPY_FILE:
                    return copyFile(requestPayload.File, requestPayload.To);
                case CommandType.CREATE_FOLDER:
                    return createFolder(requestPayload.File);
                case CommandType.DELETE_FILE:
                    return deleteFile(requestPayload.File);
                case CommandType.MOVE_FILE:
                    return moveFile(requestPayload.File, requestPayload.To);

                case CommandType.DOWNLOAD_FILE:
                    return downloadFile(requestPayload.File, requestPayload.To);
                case CommandType.UPLOAD_FILE:
                    return uploadFile(requestPayload.File, requestPayload.To);
                case CommandType.GET_UPLOAD_DOWNLOAD_FILE_PROGRESS:
                    return getFileTransferProgress(requestPayload.File, requestPayload.To);
                case CommandType.STOP_UPLOAD_DOWNLOAD_FILE:
                    return stopFileTransfer(requestPayload.File, requestPayload.To);
                case CommandType.SHOW_FOLDER_SIZE:
                    log.Debug("Got Show folder size command, for file: " + requestPayload.File?.ToString());
                    return calculateFolderSize(requestPayload.File);
                default:
                    responsePayload.Result = new ResultPayload()
                    {
                        Type = ResultType.ERROR,
                        Code = ErrorCode.COMMAND_NOT_FOUND
                    };
                    return responsePayload;
            }
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        private IResponsePayload copyFile(FilePayload from, FilePayload to)
        {
            try
            {
                // from mit content holen
                from = reloadFilePayload(from);
                if (from.Type == FileType.DIRECTORY)
                {
                    DirectoryTool.DirectoryCopy(from.Path, to.Path, true);
                }
                else if (from.Type == FileType.FILE)
                {
                    FileInfo target = new FileInfo(to.Path);
                    if (!target.Directory.Exists)
                    {
                        Directory.CreateDirectory(target.Directory.FullName);
                    }
                    File.Copy(from.Path, to.Path, true);
                }
                else
                {
                    return new ErrorResponsePayload(new Exception("file does not support this operation"), ErrorCode.COMMAND_NOT_SUPPORTED);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to copy file from {from} to {to}", from.Path, to.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }

            return new ExplorerResponsePayload()
            {
                File = getContent(to)
            };
        }

        private IResponsePayload deleteFile(FilePayload file)
        {
            try
            {
                // for payload vom frontend mit content holen
                file = reloadFilePayload(file);
                if (file.Type == FileType.DIRECTORY)
                {
                    Directory.Delete(file.Path, true);
                }
                else if (file.Type == FileType.FILE)
                {
                    File.Delete(file.Path);
                }
                else
                {
                    return new ErrorResponsePayload(new Exception("file does not support this operation"), ErrorCode.COMMAND_NOT_SUPPORTED);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to delete file {from}", file.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }

            return new ExplorerResponsePayload()
            {
                File = getContent(new FilePayload()
                {
                    Path = file.Parent
                })
            };
        }

        private IResponsePayload moveFile(FilePayload from, FilePayload to)
        {
            try
            {
                from = reloadFilePayload(from);
                if (from.Type == FileType.DIRECTORY)
                {
                    DirectoryInfo target = new DirectoryInfo(to.Path);
                    if (!target.Parent.Exists)
                    {
                        Directory.CreateDirectory(target.Parent.FullName);
                    }
                    Directory.Move(from.Path, to.Path);
                }
                else if (from.Type == FileType.FILE)
                {
                    FileInfo target = new FileInfo(to.Path);
                    if (!target.Directory.Exists)
                    {
                        Directory.CreateDirectory(target.Directory.FullName);
                    }
                    File.Move(from.Path, to.Path, true);
                }
                else
                {
                    return new ErrorResponsePayload(new Exception("file does not support this operation"), ErrorCode.COMMAND_NOT_SUPPORTED);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to move file from {from} to {to}", from.Path, to.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }

            return new ExplorerResponsePayload()
            {
                File = getContent(to)
            };
        }

        private IResponsePayload createFolder(FilePayload folder)
        {
            try
            {
                if (!Directory.Exists(folder.Path))
                {
                    Directory.CreateDirectory(folder.Path);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to create folder {from}", folder.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }

            return new ExplorerResponsePayload()
            {
                File = getContent(folder)
            };
        }

        private IResponsePayload downloadFile(FilePayload from, FilePayload to)
        {
            try
            {
                return fileTransferManager.download(from, to);
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to download file from {from} to {to}", from.Path, to.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }
        }

        private IResponsePayload uploadFile(FilePayload from, FilePayload to)
        {
            try
            {
                return fileTransferManager.upload(from, to);
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to upload file from {from} to {to}", from.Path, to.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }
        }

        private IResponsePayload getFileTransferProgress(FilePayload from, FilePayload to)
        {
            try
            {
                return fileTransferManager.getProgress(from, to);
            }
            catch (Exception ex)
            {
                log.Error($"failed to get transfer progress of file from {from} to {to} with error: {ex}");
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }
        }

        private IResponsePayload stopFileTransfer(FilePayload from, FilePayload to)
        {
            try
            {
                return fileTransferManager.stop(from, to);
            }
            catch (Exception ex)
            {
                log.Error(ex, "failed to stop transfer of file from {from} to {to}", from.Path, to.Path);
                return new ErrorResponsePayload(ex, ErrorCode.UNKNOWN);
            }
        }

        private bool isRoot(FilePayload file)
        {
            return file == null || string.IsNullOrEmpty(file.Path) || file.Type == FileType.ROOT;
        }

        private IResponsePayload calculateFolderSize(FilePayload folderRoot)
        {
            FilePayload folderContent = reloadFilePayload(folderRoot);
            log.Debug("Folder: " + folderContent.Name + ", " + folderContent.Type.ToString() + " folder path: " + folderContent.Path);
            if (folderContent.Type == FileType.DIRECTORY && Directory.Exists(folderContent.Path))
            {
                log.Debug("folder exists");
                Stopwatch s = new Stopwatch();
                s.Start();
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.None
                };

                var folder = new DirectoryInfo(folderContent.Path);
                ulong size = 0;
                foreach (FileInfo file in folder.EnumerateFiles("*", options))
                {
                    size += (ulong)file.Length;
                }
                folderContent.SizeInBytes = size;

                s.Stop();
                log.Debug("Folder size calculation for  " + folderContent.Path + " took " + s.Elapsed.TotalSeconds + " seconds!");
            }

            return new ExplorerResponsePayload()
            {
                File = folderContent
            };
        }

        private FilePayload getContent(FilePayload rootFile)
        {
            if (isRoot(rootFile))
            {
                FilePayload root = new FilePayload()
                {
                    Name = "",
                    Path = "",
                    Type = FileType.ROOT
                };
                root.Children.AddRange(Drives);
                return root;
            }

            FilePayload content = reloadFilePayload(rootFile);
            if (content.Type == FileType.DIRECTORY)
            {
                foreach (string dirPath in Directory.EnumerateDirectories(content.Path))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                    if (isDirectory(dirPath) && isValidOutput(dirPath))
                    {
                        content.Children.Add(directoryInfoToPayload(dirInfo));
                    }
                }

                foreach (string filePath in Directory.EnumerateFiles(content.Path))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (isValidOutput(filePath))
                    {
                        content.Children.Add(fileInfoToPayload(fileInfo));
                    }
                }
            }
            return content;
        }

        private FilePayload fileInfoToPayload(FileInfo fileInfo)
        {
            return new FilePayload()
            {
                Name = fileInfo.Name,
                Path = fileInfo.FullName,
                Parent = fileInfo.DirectoryName,
                Extension = fileInfo.Extension,
                Type = FileType.FILE,
                SizeInBytes = (ulong)fileInfo.Length,
                LastModified = fileInfo.LastWriteTime
            };
        }

        private FilePayload directoryInfoToPayload(DirectoryInfo dirInfo)
        {
            string parent = string.Empty;
            if (dirInfo.Parent != null)
            {
                parent = dirInfo.Parent.FullName;
            }

            return new FilePayload()
            {
                Name = dirInfo.Name,
                Path = dirInfo.FullName,
                Parent = parent,
                Type = FileType.DIRECTORY,
                LastModified = dirInfo.LastWriteTime
            };
        }

        private FilePayload reloadFilePayload(FilePayload file)
        {
            if (isDirectory(file.Path))
            {
                return directoryInfoToPayload(new DirectoryInfo(file.Path));
            } else
            {
                return fileInfoToPayload(new FileInfo(file.Path));
            }
        }

        private bool isDirectory(String path)
        {
            FileAttributes attr = File.GetAttributes(path);
            return attr.HasFlag(FileAttributes.Directory);
        }

        private bool isValidOutput(String path)
        {
            FileAttributes attr = File.GetAttributes(path);
            return !attr.HasFlag(FileAttributes.System);
        }

        public void Dispose()
        {
            this.fileTransferManager.Dispose();
        }
    }
}
