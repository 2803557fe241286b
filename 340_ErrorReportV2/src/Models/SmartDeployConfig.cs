/*
 * Plain settings classes for a config file: one options section with minutes between runs and an
 * installer log path.
 */
namespace ErrorReportV2.Models
{
    /// <summary>
    /// Represents the SmartDeploy Config file.
    /// </summary>
    public class SmartDeployConfig
    {
        public SmartDeployOptions SmartDeployOptions { get; set; }
    }
    
    public class SmartDeployOptions
    {
        public int MinsBetweenRuns { get; set; }

        public string PathForInstallerLog { get; set; }
    }
}
