/*
 * Returns an embedded resource stream for a bare file name, trying the "Files" resource namespace
 * first and then its "assets.Picturs" subfolder.
 */
using System.IO;
using System.Reflection;

namespace NHhttpShare.Libs
{
    public class AssemblyAccess
    {
        public static Stream getFile(string resourceName)
        {

            Assembly asm = Assembly.GetExecutingAssembly();
            string fileName = resourceName;
            //Read from installed
            resourceName = "NHNetworkSaver.Libs.Http.Files." + resourceName;
            
            Stream s = asm.GetManifestResourceStream(resourceName);
            // A null stream means no resource had the first name, so the second prefix is tried
            // with the original file name; the result is still null if neither matches.
            if (s == null)
            {
                //Read from compile
                resourceName = "NHNetworkSaver.Libs.Http.Files.assets.Picturs." + fileName;
                s = asm.GetManifestResourceStream(resourceName);
            }
            return s;

        }


    }
}
