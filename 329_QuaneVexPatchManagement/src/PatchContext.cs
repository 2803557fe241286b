namespace QuaneVex.PatchManagement
{
    /// <summary>
    /// What started a patch run (315's ClientContainer.processPatchEvent): the shutdown command 200
    /// from the update splash (337) or the preshutdown notification, the patch event 201 or a
    /// triggerPatchRun from an agent, and the Windows-upgrade command 202. Sent to the patch service
    /// with the job request, which hands out the jobs for that moment.
    /// </summary>
    public enum PatchContext
    {
        SHUTDOWN,
        AGENT,
        UPGRADE
    }
}
