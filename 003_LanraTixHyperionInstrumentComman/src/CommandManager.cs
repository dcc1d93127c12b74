/*
 * Keeps a table of commands keyed by upper-cased name and routes each request to the matching
 * handler. The constructor registers two built-in commands. Each provider that connects adds the
 * commands that pass the exposure and feature filter. A server that connects gets ProcessRequest
 * as its handler. ProcessRequest looks up the request name without regard to case and invokes the
 * stored delegate. It turns an empty name, an unknown name or a thrown exception into an error
 * response. Registering a name that is already present replaces the earlier command, and
 * disconnecting removes by name whichever command currently holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Features = LanraTix.Hyperion.Features;


namespace LanraTix.Hyperion.Instrument.Commanding
{
    public class CommandManager : ICommandManager
    {
        /// <summary>
        /// Keyed by Name.ToUpper(), so "#help" and "#Help" share one slot and lookups ignore case.
        /// </summary>
        private Dictionary<string, Command> _commands;
        private Features _enabledFeatures;
        private bool _exposeNonUserCommands;

        public CommandManager(Features enabledFeatures, bool exposeNonUserCommands = false)
        {
            _commands = new Dictionary<string, Command>();
            _exposeNonUserCommands = exposeNonUserCommands;
            _enabledFeatures = enabledFeatures;
            RegisterMyCommands();
        }

        private void AddCommand(Command command)
        {
            // The indexer overwrites an existing entry. A provider command named "#HELP" would
            // replace the built-in help, and the last one registered wins.
            _commands[command.Name.ToUpper()] = command;
        }

        private void RemoveCommand(string name)
        {
            // Removes whatever command currently holds the name, even if a different provider or
            // the constructor put it there.
            _commands.Remove(name.ToUpper());
        }

        private void RegisterMyCommands()
        {
            // Built-ins are added directly and so skip the exposure and feature checks applied in
            // ConnectCommandProvider.
            AddCommand(new Command(name: "#Help", description: "Returns the list of the available commands. The list can be limited to a specific group using '#Help System'.", commandDelegate: GetHelp, group: "System", exposeToUser: true));
            AddCommand(new Command(name: "#GetCommandNames", description: "Get a list of command names that are available from a terminal (non-binary input/output).", commandDelegate: GetCommandNames, group: "System", exposeToUser: true));
        }

        CommandResponse GetHelp(CommandRequest request)
        {            
            var stringBuilder = new StringBuilder();
            var fields = request.Content.AsCommandFields();
            var detailed = false;
            // The GROUPS test runs only when there is at least one field. With no fields, detailed
            // stays false and every group is listed in full. With "GROUPS" in any case, detailed
            // becomes true and only group headers with counts are printed. Otherwise the fields
            // are taken as group names.
            if(fields.Length == 0 || (detailed = fields[0].ToUpper().Equals("GROUPS")))
            {
                fields = _commands.Values.Select(command => command.Group).Distinct().ToArray();
            }

            var fieldsRemaining = fields.Length;
            foreach (var group in fields)
            {
                // Group names match without regard to case. An unknown group prints a header with
                // count 0 and nothing else.
                var commands = _commands.Values.Where(command => command.Group.ToUpper() == group.ToUpper()).ToArray();
                stringBuilder.Append(string.Format("{0} ({1})\r\n", group.ToUpper(), commands.Length));
                if (!detailed && commands.Length > 0)
                {
                    // The underline matches the header: group + " (" + count + ")". For example,
                    // "SYSTEM (2)" is 6 + 1 + 3 = 10 dashes.
                    stringBuilder.Append(new string('-', group.Length + commands.Length.ToString().Length + 3) + "\r\n\r\n");
                    var maxLength = commands.Select(cmd => cmd.Name.Length).Max();
                    // Left-aligns names to the longest name, so with maxLength 16 the format is "
                    // {0,-16} - " and every description starts at the same column.
                    var format = " {0," + "-" + maxLength + "} - ";
                    foreach (var command in commands)
                    {
                        stringBuilder.Append(string.Format(format, command.Name));
                        var max = 107;
                        var length = 0;
                        for (var i = 0; i < command.Description.Length; i++)
                        {
                            // length counts characters since the last break. Once length plus
                            // maxLength passes 107, the next space is replaced by a line break
                            // plus maxLength + 4 spaces (the leading space and " - ").
                            // Continuation lines stay under the description column, and words are
                            // never split.
                            if (++length + maxLength > max && command.Description[i] == ' ')
                            {
                                stringBuilder.Append("\r\n" + new string(' ', maxLength + 4));
                                length = 0;
                            }
                            else
                            {
                                stringBuilder.Append(command.Description[i]);
                            }
                        }
                        stringBuilder.Append("\r\n");
                    }
                    // Adds a blank-line gap after a group listed in full unless the counter
                    // reaches zero, which keeps the gap off the end.
                    if (--fieldsRemaining != 0)
                    {
                        stringBuilder.AppendLine("\r\n");
                    }
                }
            }                

            return new CommandResponse(status: CommandExitStatus.Success, message: stringBuilder.ToString(), alternateLogMessage: "Help text returned.");
        }

        CommandResponse GetCommandNames(CommandRequest request)
        {
            // Lists every command that does not need binary transfer, with duplicate names removed
            // and the rest sorted, one name per line.
            var commandNames = _commands.Values.Where(cmd => !cmd.BinaryTransferRequired).Select(cmd => cmd.Name).Distinct().OrderBy(s => s).ToArray();
            var concatenatedString = string.Join("\r\n", commandNames);
            var logMessage = string.Format("{0} command names were returned.",commandNames.Length);
            return new CommandResponse(status: CommandExitStatus.Success, message: concatenatedString, alternateLogMessage:logMessage);
        }
        
        private static readonly string NoCommandSpecifiedMessage = "No command was specified. Use #HELP (or #HELP GROUPS) to see a list of available commands (groups).";
        private static readonly string CommandNotFoundMessage = "Invalid Command '{0}'. Use #HELP (or #HELP GROUPS) to see a list of available commands (groups).";

        public static readonly string InvalidNumberOfArgumentsMessage = "Invalid number of arguments.";
        public static readonly string InvalidArgumentMessage = "Argument is invalid.";
        public static readonly string AccessDeniedMessage = "Access Denied.";
        public static readonly string InvalidOperationMessage = "The current operation has generated an exception.";

        internal CommandResponse ProcessRequest(CommandRequest request)
        {
            CommandResponse response;
            Command command;
            
            // A null or empty name never reaches the table and gets the no-command message.
            if (!string.IsNullOrEmpty(request.Name))
            {
                try
                {
                    if (_commands.TryGetValue(request.Name.ToUpper(), out command))
                    {
                        // Any exception thrown by the handler is caught below and returned as an
                        // error response, so the server always receives a response.
                        response = command.Execute.Invoke(request);
                    }
                    else
                    {
                        response = new CommandResponse(status: CommandExitStatus.Error, message: string.Format(CommandNotFoundMessage, request.Name));
                    }

                }
                catch (Exception e)
                {
                    // The error text carries the stack trace but only the message of the first
                    // inner exception.
                    var exceptionString = "An unexpected error has occured: " + e.Message + "\r\n" + e.StackTrace;
                    if(e.InnerException != null)
                    {
                        exceptionString += " -- " + e.InnerException.Message;
                    }

                    response = new CommandResponse(status: CommandExitStatus.Error, message:exceptionString);
                }
            }
            else
            {
                response = new CommandResponse(status: CommandExitStatus.Error, message: NoCommandSpecifiedMessage);
            }

            return response;
        }

        public void ConnectCommandProvider(ICommandProvider commandProvider)
        {
            if (commandProvider == null) { return; }

            foreach (var command in commandProvider.Commands)
            {
                // The command is added if it is exposed (or all commands are) and every required
                // feature bit is enabled. For example, requiring A|B with only A enabled gives
                // (A|B)&A = A, which differs from A|B, so the command is skipped.
                if ((_exposeNonUserCommands || command.ExposeToUser) && (command.RequiredFeatures == Features.None || (command.RequiredFeatures & _enabledFeatures) == command.RequiredFeatures))
                {
                    AddCommand(command);
                }
            }
        }

        public void DisconnectCommandProvider(ICommandProvider commandProvider)
        {
            if (commandProvider == null) { return; }

            foreach (var command in commandProvider.Commands)
            {
                // Removes by name even for commands that were filtered out on connect, which also
                // drops any same-named command registered from elsewhere.
                RemoveCommand(command.Name);
            }
        }

        public void ConnectServer(ICommandServer commandServer)
        {
            if (commandServer == null) { return; }
            // Replaces any handler the server already had.
            commandServer.ProcessRequest = ProcessRequest;
        }

        public void DisconnectServer(ICommandServer commandServer)
        {
            if (commandServer == null) { return; }
            // Delegate equality compares target and method. The handler is cleared only if it is
            // still this manager's ProcessRequest, so a server since attached to another manager
            // keeps that manager's handler.
            if (commandServer.ProcessRequest == new Func<CommandRequest, CommandResponse>(ProcessRequest))
            {
                commandServer.ProcessRequest = null;
            }
        }
    }
}
