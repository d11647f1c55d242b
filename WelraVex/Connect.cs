/*
 * SSMS calls OnConnection first, which stores the DTE and add-in, runs the start-up tasks, builds
 * the command manager and registers two named commands. QueryStatus and Exec then recognise those
 * commands by their full name. OnBeginShutdown and OnDisconnection both lead to Shutdown, which a
 * flag limits to one run.
 */
using System;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using WelraVex.Config;
using WelraVex.Extensions;
using WelraVex.Forms;

namespace WelraVex
{
    /// <summary>
    /// The add-in class SSMS loads. It runs the start-up and shutdown tasks, keeps the command manager
    /// that puts the menu items on Object Explorer nodes, and adds the Tools menu commands for what has
    /// no other opener (global settings, licence).
    /// </summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        /// <summary>
        /// Set in OnConnection and null until SSMS connects the add-in.
        /// </summary>
        public static DTE2 _applicationObject;

        /// <summary>
        /// Short command names; SSMS reports them as the add-in's ProgID, a dot and this name,
        /// which IsCommand rebuilds.
        /// </summary>
        private const string SettingsCommand = "Settings";
        private const string LicenseCommand = "License";

        private AddIn _addInInstance;
        private Framework.CommandManager _commandManager;
        /// <summary>
        /// Set by the first Shutdown call so later calls return at once.
        /// </summary>
        private bool _shutDown;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            _applicationObject = (DTE2)application;
            _addInInstance = (AddIn)addInInst;

            // This runs outside the try below, so an exception here leaves OnConnection before the
            // commands are added.
            Startup.RunStartupTasks(_applicationObject);

            try
            {
                // A failure is only logged, leaving _commandManager null, and the Tools commands
                // below are still added.
                _commandManager = CommandManagerFactory.CreateCommandManager(_addInInstance);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Connect.OnConnection");
            }

            AddCommand(SettingsCommand, "WelraVex Settings", "Change WelraVex's global settings");
            AddCommand(LicenseCommand, "License", "Show the WelraVex licence or import a licence key");
        }

        private void AddCommand(string name, string buttonText, string tooltip)
        {
            try
            {
                // AddNamedCommand2 takes the context GUIDs by ref; an empty array passes none.
                object[] contextGuids = new object[] { };
                ((Commands2)_applicationObject.Commands).AddNamedCommand2(_addInInstance, name, buttonText, tooltip, true, 59, ref contextGuids,
                    (int)(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled),
                    (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Connect.AddCommand");
            }
        }

        /// <summary>
        /// Example: with ProgID "A.Connect", the Settings command matches only
        /// "A.Connect.Settings".
        /// </summary>
        private bool IsCommand(string commandName, string name) => commandName == _addInInstance.ProgID + "." + name;

        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Status is set only when no text is wanted and the name is one of these two commands;
            // otherwise it stays as passed in.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone
                && (IsCommand(commandName, SettingsCommand) || IsCommand(commandName, LicenseCommand)))
            {
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            // Stays false for commands this add-in does not own, and for any option other than
            // DoDefault.
            handled = false;
            if (executeOption != vsCommandExecOption.vsCommandExecOptionDoDefault)
                return;

            try
            {
                if (IsCommand(commandName, SettingsCommand))
                {
                    handled = true;
                    new GlobalSettingsForm().ShowDialogWithinSsms();
                }
                else if (IsCommand(commandName, LicenseCommand))
                {
                    handled = true;
                    new LicenseForm().ShowDialogWithinSsms();
                }
            }
            catch (Exception ex)
            {
                // A failure while showing either form is logged, not passed back to SSMS.
                ExceptionHandler.Log(ex, "Connect.Exec");
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            Shutdown();
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            Shutdown();
        }

        private void Shutdown()
        {
            // The first call runs the shutdown tasks; any later call does nothing.
            if (_shutDown)
                return;
            _shutDown = true;
            Startup.RunShutdownTasks();
        }
    }
}
