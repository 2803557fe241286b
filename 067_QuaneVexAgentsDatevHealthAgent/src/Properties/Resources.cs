namespace QuaneVex.Agents.DatevHealthAgent.Properties
{
    /// <summary>
    /// The agent's resources. TaskDefinition is the Task Scheduler XML that DatevHealthFuncs registers:
    /// {0} = srvtool.exe, {1} = report path, {2} = user; it runs srvtool with the arguments the
    /// direct run uses (DatevHealthFuncs), on demand only.
    /// </summary>
    internal static class Resources
    {
        internal static string TaskDefinition =>
@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Description>Runs the DATEV service tool for the QuaneVex DATEV health check.</Description>
  </RegistrationInfo>
  <Principals>
    <Principal id=""Author"">
      <UserId>{2}</UserId>
      <LogonType>Password</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <ExecutionTimeLimit>PT30M</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>{0}</Command>
      <Arguments>-T -E -P""Standard"" -Q -NOSPLASH -N""{1}""</Arguments>
    </Exec>
  </Actions>
</Task>
";
    }
}
