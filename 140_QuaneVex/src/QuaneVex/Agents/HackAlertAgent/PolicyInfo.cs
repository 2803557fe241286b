using System;
using System.Runtime.InteropServices;
using System.Text;


namespace QuaneVex.Agents.HackAlertAgent
{
    class PolicyInfo
    {
	    private const int ERROR_INVALID_FLAGS = 0x3EC;
	    private const int ERROR_INSUFFICIENT_BUFFER = 0x7A;

	    [StructLayout(LayoutKind.Sequential)]
	    private struct LSA_OBJECT_ATTRIBUTES
	    {
		    public UInt32 Length;
		    public System.IntPtr RootDirectory;
		    public LSA_UNICODE_STRING ObjectName;
		    public UInt32 Attributes;
		    public System.IntPtr SecurityDescriptor;
		    public _SECURITY_QUALITY_OF_SERVICE SecurityQualityOfService;
	    }

	    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	    private struct LSA_UNICODE_STRING
    	{
		    public UInt16 Length;
		    public UInt16 MaximumLength;
		    public IntPtr Buffer;
	    }

	    [DllImport("advapi32.dll", SetLastError=true)]
	    private static extern UInt32 LsaFreeMemory(System.IntPtr pBuffer);
	    [DllImport("advapi32.dll", SetLastError=true)]
	    private static extern UInt32 LsaClose(System.IntPtr ObjectHandle);
	    [DllImport("advapi32.dll")]
	    private static extern UInt32 LsaNtStatusToWinError(UInt32 status);
	    [DllImport("kernel32.dll")]
 	    public static extern void CopyMemory(
   		    IntPtr dest,
   		    ref object src,
   		    UInt32 count
   	    );

	    public enum POLICY_AUDIT_EVENT_TYPE : int
	    {
		    AuditCategorySystem = 0,
		    AuditCategoryLogon,
		    AuditCategoryObjectAccess,
		    AuditCategoryPrivilegeUse,
		    AuditCategoryDetailedTracking,
		    AuditCategoryPolicyChange,
		    AuditCategoryAccountManagement,
		    AuditCategoryDirectoryServiceAccess,
		    AuditCategoryAccountLogon
	    }

	    public enum SECURITY_IMPERSONATION_LEVEL : int 
	    {
		    SecurityAnonymous,
		    SecurityIdentification,
		    SecurityImpersonation,
		    SecurityDelegation
	    }

        [DllImport("Advapi32.dll", SetLastError=true)]
	    private static extern UInt32 LsaQueryInformationPolicy(IntPtr PolicyHandle, UInt32 InformationClass, out IntPtr Buffer);

        [DllImport("Advapi32.dll", SetLastError=true)]
        private static extern NtStatus LsaSetInformationPolicy(IntPtr PolicyHandle, UInt32 InformationClass, IntPtr Buffer);

        [DllImport("advapi32.dll", SetLastError=true)]
	    private static extern UInt32 LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, 
		    UInt32 DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError=true)]
	    private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, 
		    [MarshalAs(UnmanagedType.LPArray)] byte[] Sid, ref uint cbSid, StringBuilder ReferencedDomainName, 
		    ref uint cchReferencedDomainName, out SID_NAME_USE peUse);


        public struct _SECURITY_QUALITY_OF_SERVICE 
        {
	        public UInt32 Length;
	        public SECURITY_IMPERSONATION_LEVEL ImpersonationLevel;
	        public UInt32 contextTrackingMode;
	        [MarshalAs(UnmanagedType.Bool)] public Boolean effectiveOnly;
        }

        /// <summary>
        /// Fills Policies with one row per audit category, in the order of POLICY_AUDIT_EVENT_TYPE;
        /// column 1 holds the current setting. When viewOnly is true, this also writes new logon
        /// and account logon options back to the local policy.
        /// </summary>
        public void CheckAuditPolicy(bool viewOnly, bool disable, ref string[,] Policies)
        {
            // Rows that are not filled in below keep an empty setting string.
            Policies = new string[9, 2] { { "System", "" }, { "Logon", "" }, { "Object Access", "" }, { "Privilige Use", "" }, { "Detailed Tracking", "" }, { "Policy Change", "" }, { "Account Management", "" }, { "Directory Service Access", "" }, { "Account Logon", "" } };

	        IntPtr PolicyHandle = System.IntPtr.Zero;
	        IntPtr Buffer = System.IntPtr.Zero;

            try
            {
		        // An empty system name makes LsaOpenPolicy open the policy of the local machine.
		        LSA_UNICODE_STRING SystemName = new LSA_UNICODE_STRING();
                SystemName.Buffer = Marshal.StringToHGlobalUni(String.Empty);
                SystemName.Length = (UInt16)(String.Empty.Length * 2);
                SystemName.MaximumLength = (UInt16)((String.Empty.Length + 1) * 2);

		        UInt32 DesiredAccess = 0x00001FFF;

                const UInt32 POLICY_AUDIT_EVENTS_INFORMATION = 2;
		        UInt32 InformationClass = POLICY_AUDIT_EVENTS_INFORMATION;
		        
		        _SECURITY_QUALITY_OF_SERVICE SQOS = new _SECURITY_QUALITY_OF_SERVICE();
		        SQOS.ImpersonationLevel = SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation;
		        SQOS.contextTrackingMode = 1;
		        // Length must hold the marshalled size of the struct itself, so it is set from
		        // SizeOf and not hard-coded.
		        SQOS.Length = (UInt32)Marshal.SizeOf(SQOS.GetType());
		        SQOS.effectiveOnly = false;
		
		        LSA_OBJECT_ATTRIBUTES ObjAttribs = new LSA_OBJECT_ATTRIBUTES();
                ObjAttribs.Length = 0;
                ObjAttribs.RootDirectory = IntPtr.Zero;
                ObjAttribs.Attributes = 0;
                ObjAttribs.SecurityDescriptor = IntPtr.Zero;
		        ObjAttribs.SecurityQualityOfService = SQOS;
		
		        LsaOpenPolicy(ref SystemName, ref ObjAttribs, DesiredAccess, out PolicyHandle);

		        LsaQueryInformationPolicy(PolicyHandle, InformationClass, out Buffer);

                // Buffer is allocated by LSA and is released with LsaFreeMemory in the finally
                // block.
                _POLICY_AUDIT_EVENTS_INFO EAI = (_POLICY_AUDIT_EVENTS_INFO)Marshal.PtrToStructure(Buffer, typeof(_POLICY_AUDIT_EVENTS_INFO));

		        // The copied array holds one option per category, indexed by
		        // POLICY_AUDIT_EVENT_TYPE.
		        int[] Options = new int[EAI.MaximumAuditEventCount];

		        Marshal.Copy(EAI.EventAuditingOptions, Options, 0, EAI.MaximumAuditEventCount);

		        int tPolicies;

		        tPolicies = Policies.GetLength(0);

		        // Only categories the system reports are read, so Options[i] below never goes past
		        // the LSA array.
		        if (tPolicies > EAI.MaximumAuditEventCount)
			        tPolicies = EAI.MaximumAuditEventCount;

                if (viewOnly)
                {
                    EAI.AuditingMode = true;

                    //Logon success/failure
                    if (disable)
                    {
                        // Index 1 is AuditCategoryLogon. A value of 4 is written when disabling,
                        // and 3 (success and failure) when enabling.
                        Options[1] = 4;
                        Options[(int)POLICY_AUDIT_EVENT_TYPE.AuditCategoryAccountLogon] = 4;
                    }
                    else
                    {
                        Options[1] = 3;
                        Options[(int)POLICY_AUDIT_EVENT_TYPE.AuditCategoryAccountLogon] = 3;
                    }


                    // The changed options are copied back into the LSA buffer, and the struct is
                    // written over it before LsaSetInformationPolicy runs, so the set call sees
                    // AuditingMode as well.
                    Marshal.Copy(Options, 0, EAI.EventAuditingOptions, EAI.MaximumAuditEventCount);
                    Marshal.StructureToPtr(EAI, Buffer, false);
                    LsaSetInformationPolicy(PolicyHandle, InformationClass, Buffer);
                }
			
                for (int i= 0; i < tPolicies; i++)
                {
                    // Only values 0 to 3 are mapped. Any other value leaves the row's setting
                    // empty.
                    switch (Options[i]) 
                    {                        
                        case 0:
                            Policies[i, 1] = "None";
                            break;
                        case 1:
                            Policies[i, 1] = "Success";
                            break;
                        case 2:
                            Policies[i, 1] = "Failure";
                            break;
                        case 3:
                            Policies[i, 1] = "Success/Failure";
                            break;
                    }                    
                }

                LsaClose(PolicyHandle);
            }
            catch (System.Exception e)
            {
                throw e;
            }
            finally
            {
                try
                {
                    LsaFreeMemory(Buffer);
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
