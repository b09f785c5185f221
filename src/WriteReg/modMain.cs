using System;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Text;
using Microsoft.Win32;

namespace WriteReg
{
	[StandardModule()]
	sealed class modMain
	{
		static System.Resources.ResourceManager m_ResMgr = new global::System.Resources.ResourceManager("WriteReg.modMain", typeof(modMain).Module.Assembly);

		[STAThread]
		public static void Main()
		{
			string strProviderName;

			//Passed Arguments
			string strProductName;
			string[] aryArgs;
			RegistryKey objRegKey;
			
			//Registry Entries
			string strRegKeyName;
			string strRegKeyValue;
			
			//Make sure there are enough arguments (seems that weird shit happanes if we don't)
			aryArgs = Environment.GetCommandLineArgs();
			// Element 0 is the program path, so exactly two switch/value pairs are required.
			if (aryArgs.Length != 5)
			{
				return;
			}
			
			//Arguments are:  /T ProviderName /L ProductName

			//Get the provider name
			if ((aryArgs[1] != "/T"))
			{
				return;
			}
			strProviderName = aryArgs[2];
			
			//Get the product name
			if ((aryArgs[3] != "/L"))
			{
				return;
			}
			strProductName = aryArgs[4];
			
			//Need to get the key name and value to post from the .resx file
			strRegKeyName = m_ResMgr.GetString(strProductName + ".Key");
			strRegKeyValue = m_ResMgr.GetString(strProductName + ".Value");
			// Strings.Len returns 0 for null as well as empty, so a product with no entry in the
			// resources is caught here too. Both entries must be present and non-empty before
			// anything is written.
			if (((Strings.Len(strRegKeyName) == 0) || (Strings.Len(strRegKeyValue) == 0)))
			{
				return;
			}
			
			//Open the key for writing
			objRegKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + strProviderName, true);
			// Returns quietly when the vendor key doesn't exist (it is never created) or when
			// write access is refused.
			if (objRegKey == null)
			{
				return;
			}
			
			//Write the key/value if it doesn't already exist

			if (objRegKey.GetValue(strRegKeyName, "").ToString() == "") {
				objRegKey.SetValue(strRegKeyName, strRegKeyValue);
			}
		}
	}
}
