// PatchDownloadCleaner imports these namespaces but calls nothing in them (SoftwareInstallEntry,
// which it uses, is in QuaneVex.DataTypes.MessagingSchemes); declaring them lets the usings resolve.
namespace QuaneVex.Agent.Startup { }
namespace QuaneVex.Utilities.ConnectionToServer { }
