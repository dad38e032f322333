/*
 * An installer that runs during setup. Install reads the TARGETVDIR parameter and searches each
 * IIS site under W3SVC for a ROOT virtual directory with that name. From that site root's Path it
 * builds a data folder path. SetSecurity then grants two accounts access on that folder and on
 * each file directly inside it. If no site matches, the install ends without changing any
 * permissions.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.DirectoryServices;
using System.IO;
using Microsoft.Win32.Security;

namespace OpenApplication
{
	[RunInstallerAttribute(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components = null;

		public Installer()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		private void DisplayEntry(DirectoryEntry entry)
		{
			foreach(object propertyName in entry.Properties.PropertyNames )
			{
				Console.WriteLine("{0} = {1}", propertyName.ToString(), entry.Properties[propertyName.ToString()].Value.ToString());
			}
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install (stateSaver);

			string vDir = this.Context.Parameters["TARGETVDIR"];

			// A missing or empty parameter aborts the install before IIS is queried.
			if(vDir == null || vDir == "")
			{
				// Exception
				throw new InstallException("Virtual Directory argument on specified");
			}

			string path = null;
			DirectoryEntry root = new DirectoryEntry("IIS://localhost/W3SVC");
			foreach(DirectoryEntry vroot in root.Children)
			{
				DirectoryEntry itemEntry = new DirectoryEntry(vroot.Path + "/ROOT/" + vDir);
				try
				{
					// Reading Properties throws when the virtual directory does not exist in this
					// site; the catch moves on to the next site.
					if(itemEntry.Properties.Count > 0)
					{
						string sPath = itemEntry.Parent.Properties["Path"].Value.ToString();

						// For example, a site path of C:\site and a vDir of app give
						// C:\site\app\data.
						path = string.Format("{0}\\{1}\\data", sPath, vDir);
						
						// The first matching site wins, and the finally block still disposes both
						// entries.
						break;
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
				}
				finally
				{
					itemEntry.Dispose();
					vroot.Dispose();
				}
			}
			root.Dispose();

			if(path == null)
			{
				return;
			}

			SetSecurity(path);

			// Get files in folder
			foreach(string strFilename in Directory.GetFiles(path))
			{
				SetSecurity(strFilename);
			}
		}

		private void SetSecurity(string path)
		{	
			// Only the DACL is read and written back; other parts of the descriptor stay as they
			// are.
			SECURITY_INFORMATION securityInfo = SECURITY_INFORMATION.DACL_SECURITY_INFORMATION;		
			SecurityDescriptor sd = SecurityDescriptor.GetFileSecurity(path, securityInfo);

			Dacl dacl = sd.Dacl;
			Sid sid = new Sid(@"ASPNET");

			// GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE | DELETE, OBJECT_INHERIT | CONTAINER_INHERIT
			dacl.AddAce(new AceAccessAllowed(sid, unchecked((AccessType)(-536805376)), (AceFlags) 0x003));

			sid = new Sid(@"NETWORK SERVICE");

			// GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE | DELETE, OBJECT_INHERIT | CONTAINER_INHERIT
			dacl.AddAce(new AceAccessAllowed(sid, unchecked((AccessType)(-536805376)), (AceFlags) 0x003));
			
			// SetDacl changes the descriptor in memory, and SetFileSecurity then writes it to the
			// path.
			sd.SetDacl(dacl);
			sd.SetFileSecurity(path, securityInfo);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
				
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
