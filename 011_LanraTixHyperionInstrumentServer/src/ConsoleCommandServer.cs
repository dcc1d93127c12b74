/*
 * Runs a line-editing prompt on a background thread and sends each line that starts with '#' to
 * the ProcessRequest delegate, printing the reply message. Tab completion asks the same delegate
 * for "#GetCommandNames" and filters the newline-separated reply by a case-insensitive prefix.
 * Typing "q" or "exit" clears Enabled and signals the AutoResetEvent from the constructor, so a
 * waiting owner can wake. Stop instead aborts the thread. ProcessRequest must be assigned before
 * Start or before any completion is requested.
 */
using System;
using System.Threading;
using System.Linq;

using LanraTix.Hyperion.Instrument.Commanding;

using Mono.Terminal;

namespace LanraTix.Hyperion.Instrument.Server
{
    /// <summary>
    /// This type implements a service that reads from the Terminal (or Console) for desktop applications.  
    /// You can use this type to provide a CLI to the user.
    /// </summary>
    public class ConsoleCommandServer : ICommandServer, INetworkService
    {
        #region Private
        private Thread _thread;
        private AutoResetEvent _autoResetEvent;
        /// <summary>
        /// RemoveEmptyEntries drops the empty piece left between the '\r' and '\n' of each line
        /// break.
        /// </summary>
        private readonly char[] _commandNameDelimiters = { '\r', '\n' };
        #endregion

        #region Constructors Finalizer
        public ConsoleCommandServer(AutoResetEvent autoResetEvent)
        {
            // This event is set only by the input thread when the user quits normally.
            _autoResetEvent = autoResetEvent;
        }
        #endregion 

        #region ICommandService Members
        public LineEditor.Completion AutoComplete(string text, int pos)
        {
            // For example, with the names "#help" and "#hello", the text "#HE" keeps both, while
            // "#help" keeps only "#help".
            var options = ProcessRequest(CommandRequest.CreateFromString("#GetCommandNames", CommandOptions.MachineSerialize)).Message.Split(_commandNameDelimiters, StringSplitOptions.RemoveEmptyEntries).Where(s => s.ToLower().StartsWith(text.ToLower())).ToArray();
            // When exactly one name matches, it gets a trailing space so that the next typed
            // argument is already separated.
            if(options.Length == 1) 
                return new LineEditor.Completion(String.Empty, new[] { options[0] + " "});
            return new LineEditor.Completion(String.Empty, options);
        }

        #region Properties
        public bool Enabled { get; private set; }
        /// <summary>
        /// This function delegate gets called when this type receives a request.
        /// </summary>
        public Func<CommandRequest, CommandResponse> ProcessRequest { get; set; }
        #endregion

        #region Methods
        public bool Start()
        {
            Enabled = true;

            LineEditor le = new LineEditor("foo");
            le.AutoCompleteEvent = AutoComplete;
            _thread = new Thread(
                () =>
                {
                    try
                    {
                        string input;
                        while ((input = le.Edit("hyperion> ", String.Empty)) != "q" && input != "exit")
                        {
                            if (input.StartsWith("#"))
                            {
                                var response = ProcessRequest(CommandRequest.CreateFromString(input, CommandOptions.MachineSerialize));

                                Console.WriteLine();
                                // A null response prints "---" instead of a message.
                                Console.WriteLine(response?.Message ?? "---");
                                Console.WriteLine();
                            }
                            else if (input.Length > 0)
                            {
                                Console.WriteLine();
                                Console.WriteLine("----- Valid commands start with '#'. Enter '#help' to list available commands. -----");
                                Console.WriteLine();
                            }
                        }

                        // These two steps run only when the loop ends through "q" or "exit". An
                        // exception skips them, so the event stays unset.
                        Enabled = false;
                        _autoResetEvent.Set();
                    }
                    catch (Exception)
                    {
                    }
                }
                );
            // As a background thread, the prompt does not keep the process alive.
            _thread.IsBackground = true;
            _thread.Name = "Console Command Server";
            _thread.Start();

            return true;
        }
        public void Stop()
        {
            if (Enabled)
            {
                Enabled = false;
                // Aborting ends the thread through the exception path, so the AutoResetEvent is
                // not set on this route.
                _thread.Abort();
                // Waits at most 100 ms for the aborted thread before reporting a failure.
                if (!_thread.Join(100))
                    Console.WriteLine("Console failed to stop!!!");
                else
                    Console.WriteLine("Console exited.");
            }
            else
                Console.WriteLine("Console already stopped");
        }
        #endregion

        #endregion
    }
}
