using System;
using System.IO;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Runs the toolhouse scanner from the service folder; it writes its findings as JSON into
    /// the data folder, which become the result. With useCache the scanner is asked to answer
    /// from its last scan.
    /// </summary>
    public class ToolhouseInformation : GenericExecutionInformation
    {
        private const string NAME_EXE = "toolhouse.exe";
        private readonly string destFile = PathTools.getDataFolder(System.IO.Path.Combine("toolhouse", Environment.MachineName + ".json"));

        public ToolhouseInformation() : this(false) { }

        public ToolhouseInformation(bool useCache)
        {
            base.Path = PathTools.getServicePath("toolhouse");
            Name = NAME_EXE;
            Args = "\"" + System.IO.Path.GetDirectoryName(destFile) + "\"" + (useCache ? " useCache" : string.Empty);
        }

        public override bool IsService => false;
        public override bool AdministratorRequired => true;
        public override bool ValidCredentialsRequired => false;
        public override bool WaitForFinish => true;
        public override bool fullfillRequirements() => File.Exists(System.IO.Path.Combine(base.Path, NAME_EXE));

        public override bool initResult()
        {
            try
            {
                Result = new Result(true, string.Empty, new JArray(JObject.Parse(File.ReadAllText(destFile))));
                return true;
            }
            catch (Exception e)
            {
                Result = new Result(false, e is IOException ? "unreadable" : "unparsable");
                return false;
            }
        }
    }
}
