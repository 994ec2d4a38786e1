/*
 * Loads and caches the auto-response configuration from an XML file, and reads the file again only
 * when its last write time is newer than the cached one. The file is looked for first in the
 * user-specific directory and otherwise in the service install folder. Callers read
 * AutoResponseConfig, which runs this check on every access and returns the last configuration
 * that loaded, or null if none has loaded yet.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace elnoTo
{
	class ITunesDialogAutoResponseLoader
	{
		static string ResponseConfigPath
		{
			get 
			{
				string client = Path.Combine(elnoTo.Common.ConfigurationStatic.UserSpecificDirectory, EmbeddedResourceLoader.GetCachedString(42036));
				if (File.Exists(client))
				{
					return client;
				}
				else
					return Path.Combine(elnoTo.Common.Install.Checks.elnoToServiceInstallFolder.FullName, EmbeddedResourceLoader.GetCachedString(42036));
			}
		}

		private static DateTime _CachedResponseConfigFileModifiedAt = DateTime.MinValue;
		static elnoTo.Common.iTunesDialogAutoResponseConfig _CachedResponseConfig = null;
		
		public static elnoTo.Common.iTunesDialogAutoResponseConfig AutoResponseConfig
		{ 
			get 
			{
				LoadAutoResponses(); 
				return _CachedResponseConfig; 
			}
		}

		public static void LoadAutoResponses()
		{
			try
			{
				string responsepath = ResponseConfigPath;
				if (File.Exists(responsepath))
				{
					FileInfo fi = new FileInfo(responsepath);
					// The timestamp is stored before deserializing. A file that fails to parse is
					// therefore not tried again until it is written again, and the previous
					// configuration stays in use.
					if (fi.LastWriteTime > _CachedResponseConfigFileModifiedAt)
					{
						Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41912));

						_CachedResponseConfigFileModifiedAt = fi.LastWriteTime;
						Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41754) + fi.FullName + EmbeddedResourceLoader.GetCachedString(21911));
						var reader = new StreamReader(responsepath);
						var deserializer = new System.Xml.Serialization.XmlSerializer(typeof(elnoTo.Common.iTunesDialogAutoResponseConfig));
						var newconfig = (elnoTo.Common.iTunesDialogAutoResponseConfig)deserializer.Deserialize(reader);						
						Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41815));
						foreach (var item in newconfig.AutoResponses)
						{
							Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41624) + item.ToString());
						}
						_CachedResponseConfig = newconfig;
						Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41629));
					}
				}
				else
				{
					Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(42070));
				}
			}
			catch(Exception ex)
			{
				// Every error, including a missing folder or bad XML, is only logged, and nothing
				// is thrown to the caller.
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41689) + ex.ToString());
			}
		}
	}
}
