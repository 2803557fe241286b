/*
 * Declares .NET views of Windows Update Agent COM interfaces. Through them, managed code can
 * search for updates, read update titles and categories, install a collection of updates, and
 * inspect download and installation outcomes. Each interface carries the Guid of its COM
 * counterpart plus TypeIdentifier, so the runtime treats it as equivalent to any other type with
 * the same identity. The members have no managed bodies: they are InternalCall stubs that the
 * runtime routes through COM, so their DispId and MarshalAs settings must match the COM
 * definitions. The signatures link the types: Search yields an ISearchResult, whose Updates
 * collection can be given to IUpdateInstaller4.Updates, and Install yields an IInstallationResult
 * whose ResultCode is an OperationResultCode.
 */
namespace WUApiLib
{
    /// <summary>
    /// Name has DispId 0, the standard default-value dispatch id, and is also marked with
    /// DefaultMember. Late-bound callers that read the object's value therefore get the category
    /// name.
    /// </summary>
    [global::System.Reflection.DefaultMember("Name")]
    [global::System.Runtime.InteropServices.Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface ICategory
    {
        [global::System.Runtime.InteropServices.DispId(0)]
        string Name
        {
            [global::System.Runtime.InteropServices.DispId(0)]
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Both properties are returned as BSTR and converted to managed strings by the marshaler.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743809)]
        string CategoryID
        {
            [global::System.Runtime.InteropServices.DispId(1610743809)]
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }


    [global::System.Reflection.DefaultMember("Item")]
    [global::System.Runtime.InteropServices.Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface ICategoryCollection : global::System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard id for a COM enumerator. The custom marshaler wraps the
        /// returned IEnumVARIANT as an IEnumerator so foreach can walk the collection. The new
        /// modifier makes this marshaled version the one used when GetEnumerator is called through
        /// this interface instead of plain IEnumerable.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [global::System.Runtime.InteropServices.DispId(-4)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        new global::System.Collections.IEnumerator GetEnumerator();
    }


    /// <summary>
    /// Holds the outcome of a download as two values: a raw status code and an OperationResultCode
    /// summary.
    /// </summary>
    [global::System.Runtime.InteropServices.Guid("DAA4FDD0-4727-4DBE-A1E7-745DCA317144")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface IDownloadResult
    {
        /// <summary>
        /// HResult is a signed int, so failure codes, which have the high bit set, read as negative
        /// numbers.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743809)]
        int HResult
        {
            [global::System.Runtime.InteropServices.DispId(1610743809)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        [global::System.Runtime.InteropServices.DispId(1610743810)]
        global::WUApiLib.OperationResultCode ResultCode
        {
            [global::System.Runtime.InteropServices.DispId(1610743810)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }


    /// <summary>
    /// Holds the outcome of an installation, with the same HResult and ResultCode pair as
    /// IDownloadResult plus a restart flag.
    /// </summary>
    [global::System.Runtime.InteropServices.Guid("A43C56D6-7451-48D4-AF96-B6CD2D0D9B7A")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface IInstallationResult
    {
        [global::System.Runtime.InteropServices.DispId(1610743809)]
        int HResult
        {
            [global::System.Runtime.InteropServices.DispId(1610743809)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// RebootRequired is a separate property from ResultCode, so check it even when the result
        /// code reports success.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743810)]
        bool RebootRequired
        {
            [global::System.Runtime.InteropServices.DispId(1610743810)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        [global::System.Runtime.InteropServices.DispId(1610743811)]
        global::WUApiLib.OperationResultCode ResultCode
        {
            [global::System.Runtime.InteropServices.DispId(1610743811)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }

    [global::System.Runtime.InteropServices.Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface ISearchResult
    {
        /// <summary>
        /// Marshaled as an interface pointer, so the UpdateCollection returned is the COM
        /// collection object itself.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743811)]
        global::WUApiLib.UpdateCollection Updates
        {
            [global::System.Runtime.InteropServices.DispId(1610743811)]
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }


    [global::System.Reflection.DefaultMember("Title")]
    [global::System.Runtime.InteropServices.Guid("6A92B07A-D821-4682-B423-5C805022CC4D")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface IUpdate
    {
        /// <summary>
        /// Title has DispId 0 and is the DefaultMember, in the same way Name is for ICategory.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(0)]
        string Title
        {
            [global::System.Runtime.InteropServices.DispId(0)]
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Returns the update's categories as an ICategoryCollection, which the marshaled
        /// GetEnumerator lets foreach walk.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743812)]
        global::WUApiLib.ICategoryCollection Categories
        {
            [global::System.Runtime.InteropServices.DispId(1610743812)]
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }


    [global::System.Runtime.InteropServices.Guid("EF8208EA-2304-492D-9109-23813B0958E1")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface IUpdateInstaller4 : global::WUApiLib.IUpdateInstaller3
    {
        /// <summary>
        /// Install takes no arguments, so the updates it acts on come from this property. Assign
        /// the collection through the setter before calling Install.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743813)]
        new global::WUApiLib.UpdateCollection Updates
        {
            [global::System.Runtime.InteropServices.DispId(1610743813)]
            [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [global::System.Runtime.InteropServices.DispId(1610743813)]
            [param: global::System.Runtime.InteropServices.In]
            [param: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Returns an IInstallationResult; read its ResultCode, HResult and RebootRequired after
        /// the call.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743818)]
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        new global::WUApiLib.IInstallationResult Install();

        /// <summary>
        /// AllowSourcePrompts and ForceQuiet are read-write installer flags whose setters take
        /// one-way [In] values. To affect an installation, they have to be set before calling
        /// Install.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743822)]
        bool AllowSourcePrompts
        {
            [global::System.Runtime.InteropServices.DispId(1610743822)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [global::System.Runtime.InteropServices.DispId(1610743822)]
            [param: global::System.Runtime.InteropServices.In]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }

        [global::System.Runtime.InteropServices.DispId(1610809345)]
        bool ForceQuiet
        {
            [global::System.Runtime.InteropServices.DispId(1610809345)]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [global::System.Runtime.InteropServices.DispId(1610809345)]
            [param: global::System.Runtime.InteropServices.In]
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
    }


    [global::System.Runtime.InteropServices.Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA")]
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeIdentifier]
    public interface IUpdateSearcher
    {
        /// <summary>
        /// The criteria string is passed to COM as a BSTR and uses the Windows Update query syntax,
        /// for example "IsInstalled=0". The returned ISearchResult exposes the matches through
        /// Updates.
        /// </summary>
        [global::System.Runtime.InteropServices.DispId(1610743817)]
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        global::WUApiLib.ISearchResult Search([global::System.Runtime.InteropServices.In][global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string criteria);
    }


    /// <summary>
    /// The members take implicit values 0 to 5 in declaration order, from orcNotStarted = 0 to
    /// orcAborted = 5. These must match the COM enum, so inserting or reordering members would
    /// misread every ResultCode.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B596CC9F-56E5-419E-A622-E01BB457431E", "WUApiLib.OperationResultCode")]
    public enum OperationResultCode
    {
        orcNotStarted,
        orcInProgress,
        /// <summary>
        /// A success check that compares only with orcSucceeded (2) counts orcSucceededWithErrors
        /// (3) as not succeeded.
        /// </summary>
        orcSucceeded,
        orcSucceededWithErrors,
        orcFailed,
        orcAborted
    }
}
