/*
 * Returns the whole text of a resource embedded in this assembly, looked up by its full manifest
 * resource name.
 */
using CefSharp;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Effects;

namespace pelnerix.Utilities
{
    public static class GetResources
    {
        /// <summary>
        /// Reads an embedded resource as text.
        /// </summary>
        public static string ReadResource(string path)
        {
            string content = "";
            // GetExecutingAssembly is the assembly holding this code, so only its own resources
            // are reachable.
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(path))
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    // StreamReader detects the encoding from a byte order mark and otherwise reads
                    // UTF-8.
                    content = reader.ReadToEnd();
                }
            }
            return content;
        }
    }
}
