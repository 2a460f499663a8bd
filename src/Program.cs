/*
 * Turns a built web project into files with a version stamp in their names. It reads a project
 * name, a source directory, a yes/no vehicle flag and an hour offset, either from exactly four
 * arguments or from console prompts. It then takes the last write time of the project DLL in bin,
 * shifted by the offset, as a tick value. Main appends that value to every minified JS and CSS
 * file it copies and to every script it pulls out of the base and plugin assemblies. Finally it
 * deletes .less files and empty folders, then waits for a key.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.ReflectionModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GenerateStaticFiles
{
    public class Program
    {
        /// <summary>
        /// The steps run in a fixed order: output folders are created before any copy or extract
        /// writes into them, and ticks is computed before any file is named.
        /// </summary>
        public static void Main(string[] args)
        {
            #region settings

            string projectName;
            string directory;
            string vehiculeonmap;
            string offset;

            // Any argument count other than four ignores the given arguments and prompts for all
            // four values.
            if (args.Length == 4)
            {
                projectName = args[0];
                directory = args[1];
                vehiculeonmap = args[2];
                offset = args[3];
            }
            else
            {
                projectName = GetInfo("Enter a name project");
                directory = GetInfo("Enter a directory source");
                vehiculeonmap = GetInfo("Display vehicule on site (yes or no)");
                // Only the offset has a default, so a blank answer here gives "0" instead of
                // prompting again.
                offset = GetInfo("Decalage horaire (defaut value 0)","0");
            }

            string directoryIn = directory + @"\bin";
            string directoryOut = directory + @"\Scripts\Plugins";
            string directoryOutFile = directory + @"\Scripts\Plugins\File";
            string directoryOutProject = directory + @"\Scripts\Project";
            string directoryOutCss = directory + @"\Content\css";
            string bundleName = "bundle.min.js";
            // A non-numeric offset makes Convert.ToInt32 throw here, before any file is written.
            int addHours = Convert.ToInt32(offset);

            CheckDirectory(directoryOut);
            CheckDirectory(directoryOutFile);
            CheckDirectory(directoryOutProject);
            CheckDirectory(directoryOutCss);

            string fileName = string.Format(@"{0}\Cityway.TSI.{1}.dll", directoryIn, projectName);
            DateTime dateTime = System.IO.File.GetLastWriteTime(fileName);
            // One tick is 100 ns, so an offset of 2 adds 72,000,000,000 to ticks and changes every
            // generated name.
            dateTime = dateTime.AddHours(addHours);
            long ticks = dateTime.Ticks;

            #endregion


            #region "Project"
            Console.WriteLine(String.Empty);
            Console.WriteLine("Get JS from project");
            // For example, Scripts\app.min.js is copied to Scripts\Project\app-<ticks>.js, and
            // subfolders keep their relative paths.
            CopyFiles(directory + @"\Scripts", ".min.js", "-" + ticks + ".js", directoryOutProject);
            #endregion

            #region "Base"
            Console.WriteLine(String.Empty);
            var baseAssembly = Assembly.LoadFrom(string.Format(@"{0}\Cityway.TSI.Base.dll", directoryIn));
            var resourceNames = baseAssembly.GetManifestResourceNames();


            // The base bundle goes to Scripts\Plugins, while the loop below skips it and writes
            // the other base scripts to Plugins\File.
            Extract(baseAssembly, @"Fendaza.TSI.Base.Scripts.bundle.min.js", directoryOut, "Base-" + ticks + ".js");

            foreach (var resourceName in resourceNames)
            {
                if (resourceName.StartsWith("Fendaza.TSI.Base.Scripts") && resourceName.EndsWith(".min.js") && resourceName != "Fendaza.TSI.Base.Scripts.bundle.min.js")
                {
                    // For a resource ending in ".Scripts.grid.min.js", this writes
                    // Base-grid-<ticks>.js and then Base-grid.js, so both a stamped copy and an
                    // unstamped copy exist.
                    var name = resourceName.Replace("Fendaza.TSI.Base.Scripts.", string.Empty).Replace(".min.js", "-" + ticks + ".js");
                    name = "Base-" + name;
                    Extract(baseAssembly, resourceName, directoryOutFile, name);

                    name = resourceName.Replace("Fendaza.TSI.Base.Scripts.", string.Empty).Replace(".min.js", ".js");
                    name = "Base-" + name;
                    Extract(baseAssembly, resourceName, directoryOutFile, name);
                }
            }
            #endregion


            #region "plugins"
            // Path.Combine returns directoryIn unchanged when it is rooted, so relative paths
            // resolve against the current directory, as they do elsewhere.
            string assemblyLocation = Path.Combine(Environment.CurrentDirectory, directoryIn);
            // The catalog loads the matching DLLs from bin and lists their MEF parts, so only
            // assemblies that export at least one part are processed.
            var moduleCatalog = new DirectoryCatalog(assemblyLocation, "Fendaza.TSI.Plugins*.dll");
            var assemblies = moduleCatalog.Parts
                .Select(part => ReflectionModelServices.GetPartType(part).Value.Assembly)
                .Distinct().ToList();
            Console.WriteLine("Get JS from plugin");
            foreach (var assembly in assemblies)
            {
                // The plugin name is the last dot-separated segment of the simple assembly name,
                // for example "Fendaza.TSI.Plugins.Map" gives "Map".
                var fullNameParts = assembly.FullName.Split(',');
                var nameSegments = fullNameParts[0].Split('.');
                var pluginName = nameSegments.Last();

                var resources = assembly.GetManifestResourceNames();

                // Takes the first resource whose name ends with bundle.min.js, or null if there is
                // none.
                var resName = resources.FirstOrDefault(f => f.EndsWith(bundleName));

                // For Map with "yes" in any letter case, the vehicle bundle replaces the default
                // one; if it is absent, resName becomes null and nothing is extracted for Map.
                if (pluginName == "Map" && vehiculeonmap.ToLower() == "yes")
                {
                    resName = resources.FirstOrDefault(f => f.EndsWith("bundle-vehicle.min.js"));
                }
                if (resName != null)
                {
                    Extract(assembly, resName, directoryOut, pluginName + "-" + ticks + ".js");
                }
                if (pluginName == "Map" && vehiculeonmap.ToLower() == "yes")
                {
                    // The log shows True or False for whether a bundle was found and written.
                    Console.WriteLine(pluginName + " ---> bundle vehicule " + (resName != null));
                }
                else
                {
                    Console.WriteLine(pluginName + " ---> bundle " + (resName != null));
                }
            }
            #endregion

            #region "Css"
            Console.WriteLine(String.Empty);
            Console.WriteLine("Get CSS from project");
            // Uses the same renaming as the scripts, for example site.min.css becomes
            // site-<ticks>.css.
            CopyFiles(directory + @"\Content\css", ".min.css", "-" + ticks + ".css", directoryOutCss);
            #endregion

            #region delete useless files
            Console.WriteLine(String.Empty);
            Console.WriteLine("Delete less files from project");
            // Removes every .less file under Content and all of its subfolders; the files are not
            // recoverable from here.
            DeleteFiles(directory + @"\Content\", ".less");

            Console.WriteLine(String.Empty);
            Console.WriteLine("Delete empty directory from project");
            // Runs over the whole source tree, so the source folder itself is deleted if it ends
            // up empty.
            DeleteEmptyDirectory(directory);
            #endregion

            Console.WriteLine(String.Empty);
            Console.WriteLine("Press any key to stop...");
            Console.ReadKey();
        }

        /// <summary>
        /// A blank answer with no default calls GetInfo again, adding one stack frame for each
        /// blank line.
        /// </summary>
        private static string GetInfo(string libelle, string defaultValue = null)
        {
            Console.Write(libelle + " : ");
            var val = Console.ReadLine();
            if (string.IsNullOrEmpty(val))
            {
                if(!string.IsNullOrEmpty(defaultValue))
                    return defaultValue;
                return GetInfo(libelle);
            }

            return val;
        }

        private static void CopyFiles(string directory, string extension, string newExtension, string directoryDest = null)
        {
            var directoryInfo = new DirectoryInfo(directory);
            var files = directoryInfo.GetFiles("*" + extension);
            if (string.IsNullOrEmpty(directoryDest))
            {
                directoryDest = directory;
            }
            foreach (var file in files)
            {
                // Replace removes every occurrence of the extension in the name, not just the
                // suffix, then appends the new one.
                string fileName = file.Name.Replace(extension, string.Empty) + newExtension;
                // Passing true overwrites earlier output that has the same name.
                File.Copy(directory + "\\" + file.Name, directoryDest + "\\" + fileName, true);
            }
            var directoryInfos = directoryInfo.GetDirectories();
            foreach (var info in directoryInfos)
            {
                // Folders named Plugins or Project are skipped at every depth, so the generated
                // output folders are not copied into themselves.
                if (info.Name != "Plugins" && info.Name != "Project")
                {
                    CheckDirectory(directoryDest + "\\" + info.Name);
                    CopyFiles(info.FullName, extension, newExtension, directoryDest + "\\" + info.Name);
                }
            }
        }

        private static void DeleteFiles(string directory, string extension)
        {
            var directoryInfo = new DirectoryInfo(directory);
            var files = directoryInfo.GetFiles("*" + extension);
            foreach (var file in files)
            {
                file.Delete();
            }
            var directoryInfos = directoryInfo.GetDirectories();
            foreach (var info in directoryInfos)
            {
                DeleteFiles(info.FullName, extension);
            }
        }

        private static void DeleteEmptyDirectory(string directory)
        {
            var directoryInfo = new DirectoryInfo(directory);
            var directoryInfos = directoryInfo.GetDirectories();
            foreach (var info in directoryInfos)
            {
                DeleteEmptyDirectory(info.FullName);
            }
            // The folder list is read again after recursion, so a folder whose children were all
            // removed is deleted too.
            if (directoryInfo.GetDirectories().Length == 0 && directoryInfo.GetFiles().Length == 0)
            {
                directoryInfo.Delete();
            }
        }

        private static void Extract(Assembly assembly, string resourceName, string outDirectory, string fileName)
        {

            // An unknown resource name gives a null stream, and the BinaryReader constructor then
            // throws.
            using (Stream resFilestream = assembly.GetManifestResourceStream(resourceName))
            {
                using (BinaryReader binaryReader = new BinaryReader(resFilestream))
                {
                    // FileMode.Create replaces an existing file of the same name.
                    using (var fs = new FileStream(outDirectory + @"\" + fileName, FileMode.Create))
                    {
                        using (BinaryWriter binaryWriter = new BinaryWriter(fs))
                        {
                            // Reads the whole resource in one call, using its length cast to int.
                            binaryWriter.Write(binaryReader.ReadBytes((int)resFilestream.Length));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders along the path.
        /// </summary>
        private static void CheckDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
