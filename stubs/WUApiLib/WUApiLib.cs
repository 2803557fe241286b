// stubs/WUApiLib: replacement for the interop assembly that Visual Studio generates from the
// Windows Update Agent type library (wuapi.dll, "WUApiLib"). No package registry serves it, and
// tlbimp only runs on Windows. Only the members that the notifier (328, Logic.initializeUpgrade)
// calls are here, and those that ManagedDeploy's OSUpdateHandler (327) calls, WindowsUpdateAgent (452)
// and WindowsUpdatePatchAgent (453) call. They do the real work:
// each object wraps the real WUA automation object (ProgIDs Microsoft.Update.Session /
// Microsoft.Update.UpdateColl) and calls it late-bound through IDispatch by member name, the way
// scripts drive WUA. UpdateSession and UpdateCollection create their COM object on first use, so
// on a host without WUA (Linux, Mono) the first call throws, which the callers catch (a service
// that only holds a session, like ManagedDeploy's, still starts).
// The interfaces that the real COM objects must implement themselves, or that WUA calls back into
// (the search callback, the search job, the automatic-updates and system-information classes), are
// [ComImport] declarations with the type library's interface ids. They are dispatch interfaces
// without DispIds, so the runtime looks each member up by name (IDispatch::GetIDsOfNames) and no
// vtable layout is copied by hand; only ISearchCompletedCallback, which WUA calls through its vtable,
// is declared IUnknown-based with its one method.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    /// <summary>Result codes of WUA operations; positional, as in the type library.</summary>
    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted
    }

    /// <summary>Base of the wrappers: holds the COM object and calls it by name.</summary>
    public abstract class ComWrapper
    {
        private readonly Lazy<object> com;

        protected ComWrapper(object comObject)
        {
            if (comObject == null) throw new ArgumentNullException(nameof(comObject));
            com = new Lazy<object>(() => comObject);
        }

        /// <summary>For the creatable classes: the COM object is made on first use.</summary>
        protected ComWrapper(Func<object> create)
        {
            com = new Lazy<object>(create);
        }

        public object Com => com.Value;

        internal static object Create(string progId)
        {
            Type type = Type.GetTypeFromProgID(progId, false);
            if (type == null)
            {
                throw new COMException("The Windows Update Agent class " + progId + " is not registered on this host.");
            }
            return Activator.CreateInstance(type);
        }

        protected object Get(string name) => new Late(Com).Get(name);
        protected void Set(string name, object value) => new Late(Com).Set(name, value);
        protected object Call(string name, params object[] args) => new Late(Com).Call(name, args);

        /// <summary>IDispatch calls by name through reflection (InvokeMember on a COM object).</summary>
        private sealed class Late
        {
            private readonly object target;
            public Late(object target) { this.target = target; }
            public object Get(string name) => target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);
            public void Set(string name, object value) => target.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, target, new[] { value });
            public object Call(string name, object[] args) => target.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, target, args);
        }
    }

    /// <summary>UpdateType of the type library.</summary>
    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2
    }

    public interface ICategory
    {
        string CategoryID { get; }
        string Name { get; }
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
        int RevisionNumber { get; }
    }

    public interface IUpdate
    {
        string Title { get; }
        IEnumerable Categories { get; }
        IUpdateIdentity Identity { get; }
        string Description { get; }
        UpdateType Type { get; }
        string SupportUrl { get; }
        IEnumerable KBArticleIDs { get; }
        DateTime LastDeploymentChangeTime { get; }
        decimal RecommendedHardDiskSpace { get; }
        bool IsInstalled { get; }
        bool IsHidden { get; }
    }

    [ComImport]
    [Guid("144FE9B0-D23D-4A8B-8634-FB4457533B7A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate2 : IUpdate
    {
        bool RebootRequired { get; }
    }

    /// <summary>Windows 10 1511 and later; on older hosts 452 falls back to IUpdate2.</summary>
    [ComImport]
    [Guid("112EDA6B-95B3-476F-9D90-AEE82C6B8181")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate3 : IUpdate2
    {
        bool BrowseOnly { get; }
    }

    /// <summary>ServerSelection of the type library.</summary>
    public enum ServerSelection
    {
        ssDefault = 0,
        ssManagedServer = 1,
        ssWindowsUpdate = 2,
        ssOthers = 3
    }

    /// <summary>UpdateExceptionContext of the type library.</summary>
    public enum UpdateExceptionContext
    {
        uecGeneral = 1,
        uecWindowsDriver = 2,
        uecWindowsInstaller = 3,
        uecSearchIncomplete = 4
    }

    public interface IUpdateException
    {
        string Message { get; }
        int HResult { get; }
        UpdateExceptionContext Context { get; }
    }

    public interface IUpdateHistoryEntry
    {
        OperationResultCode ResultCode { get; }
        DateTime Date { get; }
        string Title { get; }
    }

    public interface IUpdateHistoryEntryCollection
    {
        IUpdateHistoryEntry this[int index] { get; }
    }

    [ComImport]
    [Guid("7366EA16-7A1A-4EA2-B042-973D3E9CD99B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISearchJob
    {
        void CleanUp();
        void RequestAbort();
    }

    [ComImport]
    [Guid("A700A634-2850-4C47-938A-9E4B6E5AF9A6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISearchCompletedCallbackArgs
    {
    }

    /// <summary>Implemented by the caller and handed to IUpdateSearcher.BeginSearch; WUA calls Invoke.</summary>
    [ComImport]
    [Guid("88AEE058-D4B0-4725-A2F1-814A67AE964C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISearchCompletedCallback
    {
        void Invoke([In, MarshalAs(UnmanagedType.Interface)] ISearchJob searchJob, [In, MarshalAs(UnmanagedType.Interface)] ISearchCompletedCallbackArgs callbackArgs);
    }

    public interface WebProxy
    {
        string Address { get; set; }
        string UserName { get; set; }
        void SetPassword(string value);
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
        OperationResultCode ResultCode { get; }
        IEnumerable Warnings { get; }
    }

    public interface IUpdateSearcher
    {
        ISearchResult Search(string criteria);
        ServerSelection ServerSelection { get; set; }
        string ClientApplicationID { get; set; }
        ISearchJob BeginSearch(string criteria, object onCompleted, object state);
        ISearchResult EndSearch(ISearchJob searchJob);
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);
    }

    public interface IDownloadResult
    {
        OperationResultCode ResultCode { get; }
        int HResult { get; }
    }

    public interface IInstallationResult
    {
        OperationResultCode ResultCode { get; }
        int HResult { get; }
        bool RebootRequired { get; }
    }

    public interface UpdateDownloader
    {
        UpdateCollection Updates { get; set; }
        IDownloadResult Download();
    }

    public interface IUpdateInstaller
    {
        UpdateCollection Updates { get; set; }
        bool AllowSourcePrompts { get; set; }
        IInstallationResult Install();
    }

    public interface IUpdateInstaller4 : IUpdateInstaller
    {
        bool ForceQuiet { get; set; }
        void Commit(int dwFlags);
    }

    /// <summary>Microsoft.Update.Session.</summary>
    public class UpdateSession : ComWrapper
    {
        public UpdateSession() : base(() => Create("Microsoft.Update.Session")) { }

        public IUpdateSearcher CreateUpdateSearcher() => new Searcher(Call("CreateUpdateSearcher"));
        public UpdateDownloader CreateUpdateDownloader() => new Downloader(Call("CreateUpdateDownloader"));
        public IUpdateInstaller CreateUpdateInstaller() => new Installer(Call("CreateUpdateInstaller"));
        public WebProxy WebProxy => new Proxy(Get("WebProxy"));

        private sealed class Proxy : ComWrapper, WebProxy
        {
            public Proxy(object com) : base(com) { }
            public string Address
            {
                get => (string)Get("Address");
                set => Set("Address", value);
            }
            public string UserName
            {
                get => (string)Get("UserName");
                set => Set("UserName", value);
            }
            public void SetPassword(string value) => Call("SetPassword", value);
        }

        private sealed class Searcher : ComWrapper, IUpdateSearcher
        {
            public Searcher(object com) : base(com) { }
            public ISearchResult Search(string criteria) => new SearchResult(Call("Search", criteria));
            public ServerSelection ServerSelection
            {
                get => (ServerSelection)Convert.ToInt32(Get("ServerSelection"));
                set => Set("ServerSelection", (int)value);
            }
            public string ClientApplicationID
            {
                get => (string)Get("ClientApplicationID");
                set => Set("ClientApplicationID", value);
            }
            /// <summary>The job is the WUA object itself, cast to the [ComImport] ISearchJob.</summary>
            public ISearchJob BeginSearch(string criteria, object onCompleted, object state) => (ISearchJob)Call("BeginSearch", criteria, onCompleted, state);
            public ISearchResult EndSearch(ISearchJob searchJob) => new SearchResult(Call("EndSearch", searchJob));
            public IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count) => new HistoryCollection(Call("QueryHistory", startIndex, count));
        }

        private sealed class SearchResult : ComWrapper, ISearchResult
        {
            public SearchResult(object com) : base(com) { }
            public UpdateCollection Updates => new UpdateCollection(Get("Updates"));
            public OperationResultCode ResultCode => (OperationResultCode)Convert.ToInt32(Get("ResultCode"));
            public IEnumerable Warnings
            {
                get
                {
                    object warnings = Get("Warnings");
                    int count = Convert.ToInt32(warnings.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, warnings, null));
                    var list = new List<IUpdateException>();
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(new UpdateException(warnings.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, warnings, new object[] { i })));
                    }
                    return list;
                }
            }
        }

        private sealed class UpdateException : ComWrapper, IUpdateException
        {
            public UpdateException(object com) : base(com) { }
            public string Message => (string)Get("Message");
            public int HResult => Convert.ToInt32(Get("HResult"));
            public UpdateExceptionContext Context => (UpdateExceptionContext)Convert.ToInt32(Get("Context"));
        }

        private sealed class HistoryCollection : ComWrapper, IUpdateHistoryEntryCollection
        {
            public HistoryCollection(object com) : base(com) { }
            public IUpdateHistoryEntry this[int index] => new HistoryEntry(Com.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, Com, new object[] { index }));
        }

        private sealed class HistoryEntry : ComWrapper, IUpdateHistoryEntry
        {
            public HistoryEntry(object com) : base(com) { }
            public OperationResultCode ResultCode => (OperationResultCode)Convert.ToInt32(Get("ResultCode"));
            public DateTime Date => Convert.ToDateTime(Get("Date"));
            public string Title => (string)Get("Title");
        }

        private sealed class DownloadResult : ComWrapper, IDownloadResult
        {
            public DownloadResult(object com) : base(com) { }
            public OperationResultCode ResultCode => (OperationResultCode)Convert.ToInt32(Get("ResultCode"));
            public int HResult => Convert.ToInt32(Get("HResult"));
        }

        private sealed class InstallationResult : ComWrapper, IInstallationResult
        {
            public InstallationResult(object com) : base(com) { }
            public OperationResultCode ResultCode => (OperationResultCode)Convert.ToInt32(Get("ResultCode"));
            public int HResult => Convert.ToInt32(Get("HResult"));
            public bool RebootRequired => Convert.ToBoolean(Get("RebootRequired"));
        }

        private sealed class Downloader : ComWrapper, UpdateDownloader
        {
            public Downloader(object com) : base(com) { }
            public UpdateCollection Updates
            {
                get => new UpdateCollection(Get("Updates"));
                set => Set("Updates", value.Com);
            }
            public IDownloadResult Download() => new DownloadResult(Call("Download"));
        }

        private sealed class Installer : ComWrapper, IUpdateInstaller4
        {
            public Installer(object com) : base(com) { }
            public UpdateCollection Updates
            {
                get => new UpdateCollection(Get("Updates"));
                set => Set("Updates", value.Com);
            }
            public bool AllowSourcePrompts
            {
                get => Convert.ToBoolean(Get("AllowSourcePrompts"));
                set => Set("AllowSourcePrompts", value);
            }
            public bool ForceQuiet
            {
                get => Convert.ToBoolean(Get("ForceQuiet"));
                set => Set("ForceQuiet", value);
            }
            public IInstallationResult Install() => new InstallationResult(Call("Install"));
            public void Commit(int dwFlags) => Call("Commit", dwFlags);
        }
    }

    /// <summary>Microsoft.Update.UpdateColl: a list of updates, enumerable as IUpdate.</summary>
    public class UpdateCollection : ComWrapper, IEnumerable
    {
        public UpdateCollection() : base(() => Create("Microsoft.Update.UpdateColl")) { }
        internal UpdateCollection(object com) : base(com) { }

        public int Count => Convert.ToInt32(Get("Count"));

        public int Add(IUpdate update) => Convert.ToInt32(Call("Add", ((ComWrapper)update).Com));

        public IEnumerator GetEnumerator()
        {
            int count = Count;
            for (int i = 0; i < count; i++)
            {
                yield return new Update(Get("Item", i));
            }
        }

        private object Get(string name, int index) => Com.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, Com, new object[] { index });

        private sealed class Update : ComWrapper, IUpdate3
        {
            public Update(object com) : base(com) { }
            public string Title => (string)Get("Title");
            public IUpdateIdentity Identity => new Identity(Get("Identity"));
            public string Description => (string)Get("Description");
            public UpdateType Type => (UpdateType)Convert.ToInt32(Get("Type"));
            public string SupportUrl => (string)Get("SupportUrl");
            public DateTime LastDeploymentChangeTime => Convert.ToDateTime(Get("LastDeploymentChangeTime"));
            public decimal RecommendedHardDiskSpace => Convert.ToDecimal(Get("RecommendedHardDiskSpace"));
            public bool IsInstalled => Convert.ToBoolean(Get("IsInstalled"));
            public bool IsHidden => Convert.ToBoolean(Get("IsHidden"));
            public bool RebootRequired => Convert.ToBoolean(Get("RebootRequired"));
            /// <summary>Missing before Windows 10 1511: the late-bound call then throws, as the cast to IUpdate3 does there.</summary>
            public bool BrowseOnly => Convert.ToBoolean(Get("BrowseOnly"));
            public IEnumerable KBArticleIDs
            {
                get
                {
                    object ids = Get("KBArticleIDs");
                    int count = Convert.ToInt32(ids.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, ids, null));
                    var list = new List<string>();
                    for (int i = 0; i < count; i++)
                    {
                        list.Add((string)ids.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, ids, new object[] { i }));
                    }
                    return list;
                }
            }
            public IEnumerable Categories
            {
                get
                {
                    object categories = Get("Categories");
                    int count = Convert.ToInt32(categories.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, categories, null));
                    var list = new List<ICategory>();
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(new Category(categories.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, categories, new object[] { i })));
                    }
                    return list;
                }
            }
        }

        private sealed class Category : ComWrapper, ICategory
        {
            public Category(object com) : base(com) { }
            public string CategoryID => (string)Get("CategoryID");
            public string Name => (string)Get("Name");
        }

        private sealed class Identity : ComWrapper, IUpdateIdentity
        {
            public Identity(object com) : base(com) { }
            public string UpdateID => (string)Get("UpdateID");
            public int RevisionNumber => Convert.ToInt32(Get("RevisionNumber"));
        }
    }

    /// <summary>
    /// Microsoft.Update.SystemInfo: 295 casts the COM object it creates by CLSID, 452 creates it with
    /// new. Where WUA is missing, creating it throws, which both callers report like any Windows
    /// Update failure.
    /// </summary>
    [ComImport]
    [Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISystemInformation
    {
        bool RebootRequired { get; }
    }

    [ComImport]
    [Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B")]
    [CoClass(typeof(SystemInformationClass))]
    public interface SystemInformation : ISystemInformation
    {
    }

    /// <summary>CLSID_SystemInformation.</summary>
    [ComImport]
    [Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SystemInformationClass
    {
    }

    [ComImport]
    [Guid("E7A4D634-7942-4DD9-A111-82228BA33901")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAutomaticUpdatesResults
    {
        /// <summary>A VARIANT: a UTC date, or empty when there was none.</summary>
        object LastSearchSuccessDate { get; }
        object LastInstallationSuccessDate { get; }
    }

    /// <summary>Microsoft.Update.AutoUpdate: 453 creates it by CLSID and casts it, 452 creates it with new.</summary>
    [ComImport]
    [Guid("4A2F5C31-CFD9-410E-B7FB-29A653973A0F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAutomaticUpdates2
    {
        IAutomaticUpdatesResults Results { get; }
    }

    [ComImport]
    [Guid("4A2F5C31-CFD9-410E-B7FB-29A653973A0F")]
    [CoClass(typeof(AutomaticUpdatesClass))]
    public interface AutomaticUpdates : IAutomaticUpdates2
    {
    }

    /// <summary>CLSID_AutomaticUpdates.</summary>
    [ComImport]
    [Guid("BFE18E9C-6D87-4450-B37C-E02F0B373803")]
    [ClassInterface(ClassInterfaceType.None)]
    public class AutomaticUpdatesClass
    {
    }
}
