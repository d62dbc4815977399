using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace Fuzor_Civil3D 
{
    /// <summary>
    /// Ribbon command bound to one fixed command name; it acts only when invoked with the clicked
    /// ribbon button as the parameter.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private readonly string _commandName;

        public CommandHandler(string commandName)
        {
            _commandName = commandName;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // Any other parameter, including null, makes Execute a no-op.
            if (parameter is RibbonButton)
            {
                // Send the command to the AutoCAD command line.
                var command = _commandName;
                command = command.TrimEnd() + " "; // Append space to emulate Enter key
                // The command is queued and runs on the active document once control returns to
                // the command loop, not inside this call.
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute(command, true, false, true);
            }
        }
    }

    /// <summary>
    /// Takes the command text from the clicked button, so the button's CommandParameter must hold a
    /// string.
    /// </summary>
    public class AdskCommandHandler : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter is RibbonButton ribbonButton)
            {
                string command = (string)ribbonButton.CommandParameter;
                command = command.TrimEnd() + " "; // Append space to emulate Enter key
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute(command, true, false, true);
            }
        }
    }
}
