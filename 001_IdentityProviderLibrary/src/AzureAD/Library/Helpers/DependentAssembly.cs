/*
 * Applies binding redirects at run time through AppDomain.AssemblyResolve. It acts only when the
 * running assembly file is AzureAD.Library.Fwk.dll. In that case it reads the .config file beside
 * that assembly, gathers the attributes of each dependentAssembly element, and registers one
 * resolve handler per element. Each handler answers a failed load of its short name by loading the
 * configured version, then unhooks itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AzureAD.Library.Helpers
{
    internal static class DependentAssembly
    {
        internal static void BindingRedirect()
        {
            var thisAssemblyName = Assembly.GetExecutingAssembly().Location;

            var fileName = Path.GetFileName(thisAssemblyName);

            // The file name is compared case-insensitively; any other file name registers nothing.
            if (fileName.Equals("AzureAD.Library.Fwk.dll", System.StringComparison.InvariantCultureIgnoreCase))
            {
                RedirectBasedAppConfig(thisAssemblyName);
            }
        }

        private static void RedirectBasedAppConfig(string assemblyLocation)
        {
            var configFilePath = assemblyLocation + ".config";

            // With no config file there are no redirects and no error.
            if (!File.Exists(configFilePath)) return;

            var xDoc = XElement.Load(configFilePath);

            var query = xDoc.Descendants().Where(e => e.Name.LocalName == "dependentAssembly");

            // The attributes of all descendants of one dependentAssembly element are merged into a
            // single dictionary keyed by local name, so a repeated attribute name inside one
            // element makes ToDictionary throw.
            var dependentAssemblyElements = query.Select(e => e.Descendants().Attributes().ToDictionary(d => d.Name.LocalName, d => (string)d)).ToList();

            // Each element must supply name, newVersion and publicKeyToken, and newVersion must
            // parse as a Version; otherwise this throws before the remaining handlers are
            // registered.
            dependentAssemblyElements.ForEach(dependentAssemblyElement => { RedirectAssembly(dependentAssemblyElement["name"], new Version(dependentAssemblyElement["newVersion"]), dependentAssemblyElement["publicKeyToken"]); });
        }

        private static void RedirectAssembly(string shortName, Version targetVersion,
            string publicKeyToken)
        {
            // The handler starts as null so the lambda can refer to itself when it unsubscribes.
            ResolveEventHandler resolveEventHandler = null;
            resolveEventHandler = (sender, args) =>
            {
                var requestedAssembly = new AssemblyName(args.Name);

                // Returning null leaves other names to the runtime and to other handlers.
                if (requestedAssembly.Name != shortName)
                    return null;

                requestedAssembly.Version = targetVersion;
                // The hex token string becomes bytes by parsing it inside a throwaway assembly
                // name.
                requestedAssembly.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + publicKeyToken)
                    .GetPublicKeyToken());
                requestedAssembly.CultureInfo = CultureInfo.InvariantCulture;

                // The handler is removed before Assembly.Load, so a second failure for the same
                // name cannot re-enter it.
                AppDomain.CurrentDomain.AssemblyResolve -= resolveEventHandler;

                return Assembly.Load(requestedAssembly);
            };

            AppDomain.CurrentDomain.AssemblyResolve += resolveEventHandler;
        }
    }
}
