// Namespaces that Proxy.xaml.cs, ProxyStep3Result.xaml.cs and SmartUpdateScaner.cs import with
// `using` without naming a type of them; declaring them here lets those usings resolve.
namespace ErrorReportV2.UserControls.ActivationSteps { }
namespace ErrorReportV2.PostTestQuestionTree { }
namespace ErrorReportV2.BLL.Logic.Logs { }
namespace QuaneVex.DataTypes.SmartUpdates { }
