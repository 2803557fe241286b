// stubs/CDOEXM: replacement for the interop assembly that Visual Studio generates from the
// type library of CDO for Exchange Management (cdoexm.dll, Exchange 2000/2003). No package
// registry serves it, and tlbimp only runs on Windows. Only the members that 105
// (ExchangeDBBackupAgent, Exchange 2003 stores) calls are here. Each object creates the real CDOEXM
// object by its ProgID and calls it late-bound through IDispatch by member name, the way scripts
// drive CDOEXM. Where CDOEXM is not registered (any host without Exchange 2003 tools, Linux, Mono)
// the constructors throw a COMException, which the callers catch.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CDOEXM
{
    /// <summary>Mount state of a store, as in the type library.</summary>
    public enum CDOEXMStoreDBStatus
    {
        cdoexmOnline = 0,
        cdoexmOffline = 1,
        cdoexmMounting = 2,
        cdoexmDismounting = 3
    }

    /// <summary>Base of the wrappers: holds the COM object and reads it by name.</summary>
    public abstract class ComObject
    {
        protected ComObject(string progId)
        {
            Type type = Type.GetTypeFromProgID(progId, false);
            if (type == null)
                throw new COMException("The CDOEXM class " + progId + " is not registered on this host.");
            Com = Activator.CreateInstance(type);
        }

        public object Com { get; }

        protected object Get(string name) => Com.GetType().InvokeMember(name, BindingFlags.GetProperty, null, Com, null);

        /// <summary>The object's IDataSource2, which binds it to a directory object.</summary>
        public DataSource DataSource => new DataSource(Get("DataSource"));

        public string Name => (string)Get("Name");
    }

    public sealed class DataSource
    {
        private readonly object com;

        internal DataSource(object com)
        {
            this.com = com;
        }

        public void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
        {
            com.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, com,
                new object[] { SourceURL, ActiveConnection, (int)Mode, (int)CreateOptions, (int)Options, UserName ?? "", Password ?? "" });
        }
    }

    public class ExchangeServerClass : ComObject
    {
        public ExchangeServerClass() : base("CDOEXM.ExchangeServer") { }

        /// <summary>URLs of the server's storage groups (a string array).</summary>
        public object StorageGroups => Get("StorageGroups");
    }

    public class StorageGroup : ComObject
    {
        protected StorageGroup(string progId) : base(progId) { }

        /// <summary>URLs of the group's mailbox stores (a string array).</summary>
        public object MailboxStoreDBs => Get("MailboxStoreDBs");

        /// <summary>URLs of the group's public stores (a string array).</summary>
        public object PublicStoreDBs => Get("PublicStoreDBs");
    }

    public class StorageGroupClass : StorageGroup
    {
        public StorageGroupClass() : base("CDOEXM.StorageGroup") { }
    }

    public abstract class StoreDB : ComObject
    {
        protected StoreDB(string progId) : base(progId) { }

        public CDOEXMStoreDBStatus Status => (CDOEXMStoreDBStatus)Convert.ToInt32(Get("Status"));

        /// <summary>A date, or null before the first backup.</summary>
        public object LastFullBackupTime => Get("LastFullBackupTime");

        public object LastIncrementalBackupTime => Get("LastIncrementalBackupTime");
    }

    public class MailboxStoreDBClass : StoreDB
    {
        public MailboxStoreDBClass() : base("CDOEXM.MailboxStoreDB") { }
    }

    public class PublicStoreDBClass : StoreDB
    {
        public PublicStoreDBClass() : base("CDOEXM.PublicStoreDB") { }
    }
}
