// stubs/WUApiLib: replacement for the interop assembly that Visual Studio generates from the
// Windows Update Agent type library (wuapi.dll, "WUApiLib"). No package registry serves it, and
// tlbimp only runs on Windows. Only the members that the notifier (328, Logic.initializeUpgrade)
// calls are here, and those that ManagedDeploy's OSUpdateHandler (327) calls. They do the real work:
// each object wraps the real WUA automation object (ProgIDs Microsoft.Update.Session /
// Microsoft.Update.UpdateColl) and calls it late-bound through IDispatch by member name, the way
// scripts drive WUA. UpdateSession and UpdateCollection create their COM object on first use, so
// on a host without WUA (Linux, Mono) the first call throws, which the callers catch (a service
// that only holds a session, like ManagedDeploy's, still starts).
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
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface IUpdateSearcher
    {
        ISearchResult Search(string criteria);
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

        private sealed class Searcher : ComWrapper, IUpdateSearcher
        {
            public Searcher(object com) : base(com) { }
            public ISearchResult Search(string criteria) => new SearchResult(Call("Search", criteria));
        }

        private sealed class SearchResult : ComWrapper, ISearchResult
        {
            public SearchResult(object com) : base(com) { }
            public UpdateCollection Updates => new UpdateCollection(Get("Updates"));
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

        private sealed class Update : ComWrapper, IUpdate
        {
            public Update(object com) : base(com) { }
            public string Title => (string)Get("Title");
            public IUpdateIdentity Identity => new Identity(Get("Identity"));
            public string Description => (string)Get("Description");
            public UpdateType Type => (UpdateType)Convert.ToInt32(Get("Type"));
            public string SupportUrl => (string)Get("SupportUrl");
            public DateTime LastDeploymentChangeTime => Convert.ToDateTime(Get("LastDeploymentChangeTime"));
            public decimal RecommendedHardDiskSpace => Convert.ToDecimal(Get("RecommendedHardDiskSpace"));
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
    /// Microsoft.Update.SystemInfo as 295 casts it. Only the name and member are known here, not the
    /// type library's interface id, so a raw COM object does not implement it: the cast throws
    /// InvalidCastException, which the caller reports like any Windows Update failure.
    /// </summary>
    public interface SystemInformation
    {
        bool RebootRequired { get; }
    }
}
