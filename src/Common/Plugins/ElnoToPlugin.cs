using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using elnoTo.WCF;

namespace elnoTo.Common.Plugins
{
    /// <summary>
    /// The base of a plugin: PluginLoader (ServerState.Plugins) loads the subclasses it finds in the plugin folder
    /// (iTunesMod.*.dll), registers and initialises them, keeps their settings ("PlugInSettings_" + Guid) and calls the
    /// On* hooks as the server works. Clients list the plugins and talk to them over WCF (GetPlugins, Get/SetPluginSettings,
    /// SendPluginMessage). A plugin reaches the server through elnoToApplication.
    /// </summary>
    [DataContract]
    public class ElnoToPlugin
    {
        /// <summary>
        /// Not a data member, so the service object never goes to clients. It is made on first use
        /// of elnoToApplication unless one was set.
        /// </summary>
        private HomeServerService application = null;

        public ElnoToPlugin()
        {
            // Settings is never null after construction unless a caller sets it to null.
            Settings = new Dictionary<string, string>();
            // Starts false and stays so until something sets it.
            Enabled = false;
        }

        #region Identity and settings

        /// <summary>The plugin's id: its settings are stored under it and clients address it by it.</summary>
        [DataMember]
        public string Guid { get; protected set; }

        [DataMember]
        public string Name { get; protected set; }

        [DataMember]
        public string SupportURL { get; protected set; }

        /// <summary>The file the plugin was loaded from.</summary>
        [DataMember]
        public string Filename { get; set; }

        /// <summary>Whether the plugin initialised.</summary>
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public Dictionary<string, string> Settings { get; set; }

        /// <summary>The server the plugin works with (the WCF service, called in-process).</summary>
        internal HomeServerService elnoToApplication
        {
            get
            {
                if (application == null)
                    application = new HomeServerService();
                return application;
            }
            set { application = value; }
        }

        #endregion

        #region Life cycle

        /// <summary>
        /// Called first, once the plugin is created: a plugin that gave itself no Guid or Name gets its type's.
        /// </summary>
        public virtual void Register()
        {
            // Type.GUID gives the class's [Guid] value when it has one.
            if (string.IsNullOrEmpty(Guid))
                Guid = GetType().GUID.ToString();
            if (string.IsNullOrEmpty(Name))
                Name = GetType().Name;
            Logger.LogVerbose("Plugin registered: " + Name + " {" + Guid + "}");
        }

        /// <summary>Prepares the plugin; false disables it.</summary>
        public virtual bool Initialize()
        {
            // The defaults do nothing and return true, so a plugin that overrides nothing
            // initialises, starts and stops.
            return true;
        }

        public virtual bool Start()
        {
            return true;
        }

        public virtual bool Stop()
        {
            return true;
        }

        /// <summary>A message from a client (SendPluginMessage); the answer goes back to it.</summary>
        public virtual object[] OnMessage(ulong message, object[] parameters)
        {
            // null: no answer for the client.
            return null;
        }

        #endregion

        #region Hooks

        /// <summary>
        /// Every hook by default does nothing and returns true.
        /// </summary>
        public virtual bool OniTunesStartPre()
        {
            return true;
        }

        public virtual bool OniTunesStartPost()
        {
            return true;
        }

        public virtual bool OniTunesStopPre()
        {
            return true;
        }

        public virtual bool OniTunesStopPost()
        {
            return true;
        }

        public virtual bool OnFileIndexed(CachedFile cachedFile)
        {
            return true;
        }

        public virtual bool OnLibraryUpdated(Action action, CachedFile cachedFile)
        {
            return true;
        }

        public virtual bool OnAboutToConvertFile(Conversion conversion)
        {
            return true;
        }

        public virtual bool OnFinishedConversion(Conversion conversion)
        {
            return true;
        }

        public virtual bool OnPlay(ulong persistentID)
        {
            return true;
        }

        public virtual bool OnStop()
        {
            return true;
        }

        #endregion
    }
}
