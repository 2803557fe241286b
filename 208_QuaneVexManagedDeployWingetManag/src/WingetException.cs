namespace QuaneVex.ManagedDeploy.WingetManagementService;

/// <summary>
/// An exception that is thrown when an error occurs while winget performs any of the supported operations (install, uninstall, search, etc.).
/// </summary>
/// <remarks>
/// Since winget operations are critical to the program running on the devices, all of those kinds of errors are wrapped by this exception type (or one of its subtypes).
/// </remarks>
public class WingetException : Exception
{
	/// <summary>
	/// If the exception occured during the execution of a winget process, contains the process's return/exit code.
	/// </summary>
	public int? ReturnCode { get; init; }

	/// <summary>
	/// ReturnCode stays null with this constructor, so a null code means the failure did not come
	/// from a winget process exit.
	/// </summary>
	public WingetException(string message) : base(message) {}
	public WingetException(string message, int returnCode) : base(message)
	{
		ReturnCode = returnCode;
	}
}

/// <summary>
/// Subtypes let callers catch one kind of winget failure while still catching the rest through
/// WingetException.
/// </summary>
public class UnknownWingetStateException : WingetException
{
	public UnknownWingetStateException(string message) : base(message) { }
	/// <summary>
	/// Each subtype keeps both constructors so a process exit code can be carried through
	/// unchanged.
	/// </summary>
	public UnknownWingetStateException(string message, int returnCode) : base(message, returnCode) { }
}

/// <summary>
/// Raised as its own type so a missing update can be told apart from a failed install or uninstall.
/// </summary>
public class NoWingetUpdateAvailableException : WingetException
{
	public NoWingetUpdateAvailableException(string message) : base(message) { }
	public NoWingetUpdateAvailableException(string message, int returnCode) : base(message, returnCode) { }
}

public class WingetInstallException : WingetException
{
	public WingetInstallException(string message) : base(message) { }
	public WingetInstallException(string message, int returnCode) : base(message, returnCode) { }
}

public class WingetUninstallException : WingetException
{
	public WingetUninstallException(string message) : base(message) { }
	public WingetUninstallException(string message, int returnCode) : base(message, returnCode) { }
}
