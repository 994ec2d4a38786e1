/*
 * Loads plugin assemblies from the install folder's plugins directory and acts as a single
 * ElnoToPlugin that forwards every host event to each loaded plugin. LoadPlugins scans for
 * matching DLLs and passes each one to LoadPluginAssembly. That method creates every exported
 * ElnoToPlugin subclass, runs its setup sequence, loads its stored settings and adds it to the
 * shared list. The settings are kept in the server configuration as one escaped query string per
 * plugin Guid, written by SavePluginSettings and read by LoadPluginSettings. Most hooks wrap each
 * plugin call in its own catch, so one failing plugin does not block the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Reflection;
using elnoTo.Common.Plugins;
using elnoTo.Common;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Forms;
namespace elnoTo
{
    class PluginLoader : ElnoToPlugin
    {
        /// <summary>
        /// Plugins are held in load order, and every hook visits them in that order.
        /// </summary>
        List<ElnoToPlugin> plugins = new List<ElnoToPlugin>();
        /// <summary>
        /// A single service object is given to every plugin as its elnoToApplication.
        /// </summary>
        private WCF.HomeServerService homeServerService = new WCF.HomeServerService();
        public void LoadPluginAssembly(string file)
        {
            Logger.LogVerbose("Loading plugin file " + file + ".");

            ElnoToPlugin p = null;
            try
            {
                Assembly assembly = Assembly.LoadFrom(file);
                // Every exported subclass in the assembly is instantiated, so one file can add
                // several plugins.
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.IsSubclassOf(typeof(ElnoToPlugin)))
                    {
                        Logger.LogVerbose("Loading Type " + type.FullName);
                        // This needs a public parameterless constructor. If it throws, the catch
                        // below ends processing of the remaining types in this file.
                        p = (ElnoToPlugin)Activator.CreateInstance(type);

                        FileInfo fileInfo = new FileInfo(file);
                        // Only the file name is stored, not the directory.
                        p.Filename = fileInfo.Name;
                        p.Register();
                        

                        // The order is Register, Initialize, load settings, attach the service,
                        // set Enabled, then Start. Start runs even when Initialize returned false;
                        // that result is carried only in Enabled.
                        bool result = p.Initialize();

                        LoadPluginSettings(p);

                        Logger.LogVerbose("Name: " + p.Name);
                        Logger.LogVerbose("Support URL: " + p.SupportURL);
                        Logger.LogVerbose("Initizalize Result: " + result);
                        p.elnoToApplication = homeServerService;

                        p.Enabled = result;
                        
                        p.Start();

                        // A plugin joins the list only after Start returns. A throw anywhere
                        // earlier keeps it out.
                        this.plugins.Add(p);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error loading plugin file: " + e.ToString());
                // p is the last instance created, which may be an earlier type from this file that
                // is already in the list.
                if (p != null)
                    p.Enabled = false;

            }

        }

        public List<ElnoToPlugin> LoadedPlugins
        {
            get { return this.plugins; }
        }

        public void LoadPluginSettings(ElnoToPlugin p)
        {
            try
            {
                // The key is "PlugInSettings_" followed by the plugin's Guid, the same key
                // SavePluginSettings writes.
                string settingsString = ServerState.Config.GetParameter("PlugInSettings_" + p.Guid);

                // With nothing stored, the method returns early and leaves the plugin's existing
                // Settings untouched.
                while (settingsString == null)
                    return;

                //The settings are stored in a query string format (param=value&param2=value2&...), escaped
                string[] items = settingsString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

                // Cleared first so the stored string fully replaces the current settings.
                p.Settings.Clear();

                foreach (string item in items)
                {
                    // The split is limited to two parts, so only the first '=' separates key from
                    // value. An item with no '=' has no i[1], so it throws into the catch and
                    // keeps only the items added before it.
                    string[] i = item.Split(new[] { '=' }, 2);
                    // For example, "a%20b=x%3Dy" yields the key "a b" and the value "x=y".
                    p.Settings.Add(Uri.UnescapeDataString(i[0]), Uri.UnescapeDataString(i[1]));
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error loading settings for plugin " + p.Name + ": " + e.ToString());
            }
        } 

        public void SavePluginSettings(ElnoToPlugin p)
        {
            try
            {
                string settingsString = "";

                foreach (string key in p.Settings.Keys)
                {
                    // Both key and value are escaped, so '&' or '=' inside them cannot break the
                    // split on load. A null value is saved as empty and reloads as "".
                    settingsString = settingsString + (settingsString != "" ? "&" : "") + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(p.Settings[key] ?? "");
                }

                //The settings are stored in a query string format (param=value&param2=value2&...), escaped
                ServerState.Config.SetParameter("PlugInSettings_" + p.Guid, settingsString);
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error saving settings for plugin " + p.Name + ": " + e.ToString());
            }
        } 

        public void LoadPlugins()
        {
            Logger.LogVerbose("Attempting to load all plugins");
            try
            {
                // The folder is resolved under the service install folder, for example
                // <install>\plugins.
                DirectoryInfo pluginDirectory = new DirectoryInfo(Path.Combine(Common.Install.Checks.elnoToServiceInstallFolder.FullName, "plugins"));
                if (pluginDirectory.Exists)
                {
                    // iTunes Mod Plugins
                    foreach (FileInfo file in pluginDirectory.GetFiles("iTunesMod.*.dll"))
                    {
                        // Only files matching iTunesMod.*.dll are loaded. An exception that
                        // escapes here stops the scan of the remaining files.
                        LoadPluginAssembly(file.FullName);
                    }
                }
                else
                {
                    Logger.LogVerbose("Plugin directory does not exist.");
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("Error loading plugin assemblies: " + e.ToString());
            }
        }

        /// <summary>
        /// The hooks that follow call the same method on every plugin, log any exception with the
        /// plugin's name and Guid, and always return true whatever the plugins return.
        /// </summary>
        public override bool OniTunesStartPre()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OniTunesStartPre();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":"+ plugin.Guid +"]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OniTunesStartPost()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OniTunesStartPost();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OniTunesStopPre()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OniTunesStopPre();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OniTunesStopPost()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OniTunesStopPost();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OnFileIndexed(CachedFile cachedFile)
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OnFileIndexed(cachedFile);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OnLibraryUpdated(Common.Action action, CachedFile cachedFile)
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OnLibraryUpdated(action, cachedFile);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OnAboutToConvertFile(Conversion cf)
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                // This hook has no per-plugin catch, so an exception from one plugin ends the loop
                // and reaches the caller.
                plugin.OnAboutToConvertFile(cf);
            }
            return true;
        }

        public override bool OnFinishedConversion(Conversion conversion)
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OnFinishedConversion(conversion);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OnPlay(ulong persistentID)
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OnPlay(persistentID);
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool OnStop()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.OnStop();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }


        /// <summary>
        /// Each plugin's Start already ran once in LoadPluginAssembly, and this calls it again for
        /// every listed plugin.
        /// </summary>
        public override bool Start()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.Start();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

        public override bool Stop()
        {
            foreach (ElnoToPlugin plugin in this.plugins)
            {
                try
                {
                    plugin.Stop();
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Plugin Error: [" + plugin.Name + ":" + plugin.Guid + "]" + e.ToString());
                }
            }
            return true;
        }

    }
}
