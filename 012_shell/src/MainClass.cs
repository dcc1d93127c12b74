/*
 * Runs a command shell that forwards each request to an instrument on the local machine and keeps
 * the process alive until it is told to stop. Each request goes through ProcessRequest, which
 * sends it over TCP and turns the instrument's reply into a CommandResponse. Main blocks on one
 * AutoResetEvent, which is set by a SIGTERM watcher and is also handed to the console server.
 */
using System;
using System.Threading;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Server;
using LanraTix.Hyperion.Communication;
using System.Net.Sockets;
using static Mono.Unix.Native.Signum;
using Mono.Unix;
using System.Threading.Tasks;
using CommandResponse = LanraTix.Hyperion.Instrument.Commanding.CommandResponse;
using Command = LanraTix.Hyperion.Communication.Command;

namespace shell
{
	class MainClass
	{
		const string HYPERION_IP_ADDRESS = "127.0.0.1";

		public static void Main(string[] args)
		{
			// Main returns as soon as any holder of this handle sets it.
			var waitHandle = new AutoResetEvent(false);

			var consoleCommandServer = new ConsoleCommandServer(waitHandle);
			// The handler is assigned before Start, so the server already has it when it begins.
			consoleCommandServer.ProcessRequest = ProcessRequest;
			consoleCommandServer.Start();

			_= Task.Run(() =>
			{
				UnixSignal[] signals = new UnixSignal[]
					{
						new UnixSignal(SIGTERM)
					};
				UnixSignal.WaitAny(signals, Timeout.Infinite);
				// Signals the main thread whatever WaitAny returned.
				waitHandle.Set();
			});

			waitHandle.WaitOne();
		}

		public static CommandResponse ProcessRequest(CommandRequest commandRequest )
		{
			try
			{
				// A new connection is opened for every request, and the using block closes it on
				// every exit path.
				using (var tcpClient= new TcpClient())
				{
					tcpClient.Connect(HYPERION_IP_ADDRESS, 51_971);
					var networkStream = tcpClient.GetStream();
					var instrumentResponse =Command.Execute(networkStream, CommandOptions.InstrumentTransaction,
						commandRequest.Name, commandRequest.Content);
					// Any instrument status other than Success maps to Failure.
					return new CommandResponse(instrumentResponse.Status== CommandStatus.Success?
						CommandExitStatus.Success : CommandExitStatus.Failure,
						instrumentResponse.Message, instrumentResponse.Content);
				}
			}
			catch (Exception e) when (e is SocketException || e is System.IO.IOException)
			{
				// The instrument cannot be reached: the failure is the answer, and the shell goes on.
				return new CommandResponse(CommandExitStatus.Failure, "The instrument did not answer: " + e.Message);
			}
		}
	}
}
