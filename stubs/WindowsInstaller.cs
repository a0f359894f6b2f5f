// Stand-in for the Windows Installer managed API (Microsoft.Deployment.WindowsInstaller), whose
// real Session needs msi.dll and a running install: only the members the custom action calls.
// The Session is made from the CustomActionData string and logs to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult { Success, Failure }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute { }

    // The action's data as the installer hands it in: Key=Value;Key=Value
    public class CustomActionData
    {
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();

        public CustomActionData(string keyValueList)
        {
            foreach (string pair in keyValueList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                data[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
        }

        public string this[string key] { get { return data[key]; } }
    }

    public class Session
    {
        public Session(string customActionData)
        {
            CustomActionData = new CustomActionData(customActionData);
        }

        public CustomActionData CustomActionData { get; private set; }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
