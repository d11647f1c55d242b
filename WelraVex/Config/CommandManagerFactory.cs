/*
 * Builds the add-in's CommandManager from the executing assembly, a menu definition read from the
 * embedded menu.xml resource, and an optional AddIn instance. GetConfig logs any failure and
 * returns null when the resource is absent or parsing throws, so the manager can receive a null
 * config.
 */
using EnvDTE;

using Framework;

using System;
using System.IO;
using System.Reflection;

namespace WelraVex.Config
{
    public static class CommandManagerFactory
    {
        public static CommandManager CreateCommandManager(AddIn addInInstance = null)
        {
            // Logger is set through the object initializer, so it is assigned only after the
            // constructor has run with the config.
            return new CommandManager(Assembly.GetExecutingAssembly(), GetConfig(), addInInstance)
            {
                Logger = new ExceptionHandlerILogger()
            };
        }

        static CommandConfig GetConfig()
        {
            try
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelraVex.Config.menu.xml");
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    string result = reader.ReadToEnd();

                    return XmlSerializerHelper.LoadObjectFromXmlString<CommandConfig>(result);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(GetConfig));
            }
            return null;
        }
    }
}
