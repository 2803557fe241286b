// Written for the build: namespaces the first commit imports with `using` but whose types it never
// names (Proxy.xaml.cs, ProxyStep3Result.xaml.cs, SmartUpdateScaner.cs); declaring them lets those usings resolve.
namespace ErrorReportV2.UserControls.ActivationSteps { }
namespace ErrorReportV2.PostTestQuestionTree { }
namespace ErrorReportV2.BLL.Logic.Logs { }
namespace QuaneVex.DataTypes.SmartUpdates { }
