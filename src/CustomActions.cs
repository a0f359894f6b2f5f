/*
 * Records the first install time in a machine-wide registry key and reads it back on later
 * installs. When no owner file sits beside the installer source, it shows a demonstration-period
 * notice. When that file is present, it copies the file into the application directory instead. It
 * reads SourcePath, AppDir and AppName from CustomActionData, so the installer must pass all three
 * keys. Whatever path the method takes, the registry key it opens is closed in the finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace CustomAction1
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult CustomAction1(Session session)
        {
            session.Log("Begin CustomAction1");

            // GetDirectoryName strips the file name, so a SourcePath such as C:\media\setup.msi
            // gives C:\media. It returns null for a root path, which the check below replaces with
            // C:\.
            string sourcePath = Path.GetDirectoryName(session.CustomActionData["SourcePath"]);
            string outDir = session.CustomActionData["AppDir"];
            string title = session.CustomActionData["AppName"];
            // On 64-bit Windows the path names the WOW6432Node view explicitly; 32-bit systems
            // have no such node, so the plain path is used.
            string regPath = @"SOFTWARE\WOW6432Node\CalsaBex, Inc.\PIT-S";
            if (!Environment.Is64BitOperatingSystem)
                regPath = @"SOFTWARE\CalsaBex, Inc.\PIT-S";
                
            if (sourcePath == null)
                sourcePath = @"C:\";

            string ownFile = Path.Combine(sourcePath, "PIT-S.Own");

            RegistryKey regKey = Registry.LocalMachine;
            // The presence of this file alone decides between the demonstration branch and the
            // full branch.
            bool fullV = File.Exists(ownFile);
            session.Log(String.Format("{0} found? {1}", ownFile, fullV));

            try
            {
                // CreateSubKey opens the key if it already exists, so a reinstall reads the
                // earlier value rather than starting fresh.
                regKey = regKey.CreateSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (regKey == null)
                    throw new Exception("Unable to create registry subkey");

                // The key's default value holds the install time as a file-time number. A missing
                // or unparsable value leaves installDate at DateTime's default, which the check
                // below treats as a first install.
                var instDateValue = regKey.GetValue("", String.Empty) as string;

                DateTime installDate = new DateTime();
                long lngInst;
                if (long.TryParse(instDateValue, out lngInst))
                    installDate = DateTime.FromFileTime(lngInst);

                StringBuilder instMessage = new StringBuilder();

                if (installDate == new DateTime())
                {
                    installDate = DateTime.Now;
                    // The value is stored as ToFileTime's long so the parse above can read it back
                    // with FromFileTime.
                    regKey.SetValue("", installDate.ToFileTime());
                    session.Log("Installation date " + installDate.ToShortDateString() + " saved in Registry");

                    if (!fullV)
                    {
                        instMessage.AppendLine("Thank you for installing the PIT-S Demonstration version.");
                        instMessage.Append("This program will run with practically full capabilities for three months, that is, ");
                        instMessage.AppendFormat("until {0}.", installDate.AddMonths(3).ToShortDateString());
                        instMessage.AppendLine();
                        instMessage.AppendLine("For upgrading to the FULL version please contact CalsaBex, Inc.");
                        MessageBox.Show(instMessage.ToString(), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    session.Log("Previous installation detected, dated " + installDate.ToShortDateString());
                    if (!fullV)
                    {
                        instMessage.Append("A previous installation was detected. ");
                        // The expiry is computed from the stored time, so reinstalling never
                        // extends the three-month period.
                        instMessage.AppendFormat("The expiration date of {0} will not be changed.", installDate.AddMonths(3).ToShortDateString());
                        MessageBox.Show(instMessage.ToString(), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                if (fullV)
                {
                    try
                    {
                        // Overwrite is true so a repeat install replaces an existing owner file. A
                        // copy failure only warns and still returns Success.
                        File.Copy(ownFile, Path.Combine(outDir, "PIT-S.Own"), true);
                        MessageBox.Show("FULL version license successfully registered", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        session.Log("Copy Owner File threw an Exception: " + ex.Message);
                        MessageBox.Show("Could not register as FULL version. Program will run in Demonstration mode. Please contact CalsaBex, Inc. for a License Number", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                session.Log("CustomAction1 threw and exception: " + e.Message);
                // Registry errors, including a null subkey, end here and report Failure to the
                // installer.
                return ActionResult.Failure;

            }
            finally
            {
                // regKey starts as the LocalMachine root, so something is closed even when
                // CreateSubKey throws.
                if (regKey != null)
                    regKey.Close();
            }
        }
    }
}
