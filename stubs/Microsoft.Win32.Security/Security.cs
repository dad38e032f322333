// Stand-in for the Windows security library that the installer calls: there are no Windows ACLs
// here. It keeps, for each path, the descriptor that was last set for it, and changes no file.
using System.Collections;

namespace Microsoft.Win32.Security
{
	public enum SECURITY_INFORMATION
	{
		OWNER_SECURITY_INFORMATION = 1,
		GROUP_SECURITY_INFORMATION = 2,
		DACL_SECURITY_INFORMATION = 4,
		SACL_SECURITY_INFORMATION = 8
	}

	public enum AccessType : uint
	{
	}

	public enum AceFlags : byte
	{
	}

	public class Sid
	{
		private string _accountName;

		public Sid(string accountName)
		{
			_accountName = accountName;
		}

		public string AccountName
		{
			get { return _accountName; }
		}
	}

	public class AceAccessAllowed
	{
		public readonly Sid Sid;
		public readonly AccessType AccessType;
		public readonly AceFlags Flags;

		public AceAccessAllowed(Sid sid, AccessType accessType, AceFlags flags)
		{
			Sid = sid;
			AccessType = accessType;
			Flags = flags;
		}
	}

	public class Dacl
	{
		public readonly ArrayList Aces = new ArrayList();

		public void AddAce(AceAccessAllowed ace)
		{
			Aces.Add(ace);
		}
	}

	public class SecurityDescriptor
	{
		private static Hashtable _descriptors = new Hashtable();
		private Dacl _dacl = new Dacl();

		public Dacl Dacl
		{
			get { return _dacl; }
		}

		public static SecurityDescriptor GetFileSecurity(string path, SECURITY_INFORMATION securityInfo)
		{
			SecurityDescriptor sd = (SecurityDescriptor)_descriptors[path];
			return sd != null ? sd : new SecurityDescriptor();
		}

		public void SetDacl(Dacl dacl)
		{
			_dacl = dacl;
		}

		public void SetFileSecurity(string path, SECURITY_INFORMATION securityInfo)
		{
			_descriptors[path] = this;
		}
	}
}
