// Stand-in for Chrome's installer (ChromeStandaloneSetup64.exe): it installs nothing, but registers
// the browser as the installer does, under HKEY_CLASSES_ROOT\ChromeHTML\shell\open\command, and
// exits. The browser registered is stubs/chrome/chrome, whose path is fixed when this is built.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ChromeSetup
{
    class Program
    {
        static void Main(string[] args)
        {
            string browserPath = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(attribute => attribute.Key == "BrowserPath").Value;
            Registry.SetValue(@"HKEY_CLASSES_ROOT\ChromeHTML\shell\open\command", "",
                "\"" + browserPath + "\" --single-argument %1");
            Console.WriteLine("Registered " + browserPath);
        }
    }
}
