using System;
using Microsoft.Deployment.WindowsInstaller;

namespace Example
{
    // Does the installer's part: the one argument is the action's CustomActionData, e.g.
    // "SourcePath=/tmp/inst/Setup.msi;AppDir=/tmp/app;AppName=My App".
    public static class Program
    {
        public static int Main(string[] args)
        {
            ActionResult result = CustomAction1.CustomActions.CustomAction1(new Session(args[0]));
            Console.WriteLine(result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
