/*
 * Runs the custom action the way an install would, inside a fresh application domain whose
 * registry lives at a chosen path, and checks its log and message boxes. InNewDomain sets the
 * registry path before creating the domain and hands back a proxy, so Run executes over there. Run
 * sends console output, where Session.Log writes, to a buffer, and starts a timer that records and
 * closes each box so the action can continue. The first test installs twice against one registry;
 * the second puts the registry under an ordinary file and expects failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomAction1.Tests
{
    public class CustomActionTests
    {
        [Fact]
        public void FirstInstallStampsTheDateAndReinstallKeepsIt()
        {
            // A new unique directory means the first run never finds an earlier installation.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Installer installer = Installer.InNewDomain(Path.Combine(dir, "registry"));
            // The assertions expect short dates in the current culture: today, and three months
            // from now.
            string today = DateTime.Now.ToShortDateString(), expiry = DateTime.Now.AddMonths(3).ToShortDateString();
            string log, again;
            string[] boxes, againBoxes;

            Assert.Equal(ActionResult.Success, installer.Run(Data(dir), out log, out boxes));
            // Same Installer and registry path, so this run should see the date the first run
            // stored.
            Assert.Equal(ActionResult.Success, installer.Run(Data(dir), out again, out againBoxes));

            Assert.Contains("Installation date " + today + " saved in Registry", log);
            Assert.StartsWith("My App: Thank you for installing", Assert.Single(boxes));
            Assert.Contains("until " + expiry + ".", boxes[0]);
            Assert.Contains("Previous installation detected, dated " + today, again);
            Assert.Equal("My App: A previous installation was detected. The expiration date of " + expiry + " will not be changed.", Assert.Single(againBoxes));
        }

        [Fact]
        public void RegistryThatCannotBeWrittenFailsTheAction()
        {
            string plainFile = Path.GetTempFileName();
            string log;
            string[] boxes;

            // The registry path sits under an existing file rather than a directory.
            Assert.Equal(ActionResult.Failure, Installer.InNewDomain(Path.Combine(plainFile, "registry")).Run(Data(Path.GetTempPath()), out log, out boxes));
            Assert.Contains("CustomAction1 threw and exception: ", log);
            Assert.Empty(boxes);
        }

        private static string Data(string dir)
        {
            return "SourcePath=" + Path.Combine(dir, "Setup.msi") + ";AppDir=" + dir + ";AppName=My App";
        }
    }

    // Mono reads MONO_REGISTRY_PATH once per application domain, so each test installs in a new one.
    public class Installer : MarshalByRefObject
    {
        public static Installer InNewDomain(string registryPath)
        {
            // This must be set before the domain is created, since the new domain reads it once.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
            AppDomain domain = AppDomain.CreateDomain(registryPath, null, AppDomain.CurrentDomain.SetupInformation);
            // The return is a proxy, because Installer is a MarshalByRefObject; Run's out values
            // come back across the domain boundary.
            return (Installer)domain.CreateInstanceAndUnwrap(typeof(Installer).Assembly.FullName, typeof(Installer).FullName);
        }

        // Calls the action as the installer does, closing each message box as it opens; gives back
        // the log and each box as "caption: text".
        public ActionResult Run(string data, out string log, out string[] boxes)
        {
            var output = new StringWriter();
            var shown = new List<string>();
            Console.SetOut(output);
            // Ticks arrive through the message loop a modal box keeps running, so they fire while
            // the action waits on a box.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms)
                    {
                        // This relies on the box form having a private field named msgbox_text.
                        FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        shown.Add(box.Text + ": " + text.GetValue(box));
                        box.Close();
                        // Only one box is handled per tick, because closing it changes OpenForms
                        // during the loop.
                        break;
                    }
                };
                timer.Start();
                ActionResult result = CustomActions.CustomAction1(new Session(data));
                log = output.ToString();
                boxes = shown.ToArray();
                return result;
            }
        }
    }
}
