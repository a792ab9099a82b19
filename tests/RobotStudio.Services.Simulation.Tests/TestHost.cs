using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using Xunit;

// The simulator and its timers are process-wide, as in RobotStudio.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotStudio.Services.Simulation.Tests
{
	/// <summary>
	/// RobotStudio's UI thread: HiResTimer posts its ticks to the first SynchronizationContext it sees, so
	/// every test runs its body on this one thread with a WindowsFormsSynchronizationContext and its message loop.
	/// </summary>
	static class Ui
	{
		static readonly SynchronizationContext _context = StartThread();

		static SynchronizationContext StartThread()
		{
			SynchronizationContext context = null;
			var ready = new ManualResetEventSlim();
			var thread = new Thread(() =>
			{
				context = new WindowsFormsSynchronizationContext();
				SynchronizationContext.SetSynchronizationContext(context);
				ready.Set();
				// The message loop must keep running, or callbacks posted to the context would
				// never execute.
				Application.Run();
			});
			// A background thread lets the test process exit while this loop still runs.
			thread.IsBackground = true;
			thread.Start();
			// Wait until the thread has created the context; without this the static field could
			// be read as null.
			ready.Wait();
			return context;
		}

		public static void Run(Func<Task> body)
		{
			var done = new TaskCompletionSource<bool>();
			// The posted callback is async void, so every exception is caught and passed to the
			// completion source instead of escaping onto the UI thread.
			_context.Post(async _ =>
			{
				try
				{
					await body();
					done.SetResult(true);
				}
				catch (Exception ex)
				{
					done.SetException(ex);
				}
			}, null);
			// This blocks the test thread, never the UI thread, so ticks keep being pumped while
			// the body awaits.
			Assert.True(done.Task.Wait(60000), "test body timed out");
		}
	}

	/// <summary>A station with a simulation configuration, simulated by the real SimulatorService.</summary>
	class Sim : IDisposable
	{
		public readonly Station Station = new Station();
		public readonly SimulationConfiguration Config = new SimulationConfiguration();
		public readonly SimulatorService Service = new SimulatorService();

		public Sim()
		{
			Station.SimulationConfigurations.Add(Config);
			// This is process-wide, so only one Sim may exist at a time.
			ApiServices.Simulator = Service;
		}

		public T Add<T>(T component, bool simulated = true) where T : GraphicComponent
		{
			Station.GraphicComponents.Add(component);
			if (simulated)
				Config.SimulatedObjects.Add(component);
			return component;
		}

		/// <summary>Activates the configuration, starts and pauses at time 0.</summary>
		public async Task StartPaused()
		{
			Simulator.ActiveConfiguration = Config;
			await Service.StartSimulation();
			await Service.PauseSimulation();
		}

		public async Task Steps(int count)
		{
			for (int i = 0; i < count; i++)
				await Service.StepSimulation();
		}

		public void Signals(params string[] names)
		{
			foreach (var name in names)
				Station.IOSignals.Add(new IOSignal(name, IOSignalType.DigitalInput));
		}

		/// <summary>A station signal's value.</summary>
		public object this[string signal]
		{
			get { return Station.IOSignals[signal].Value; }
			set { Station.IOSignals[signal].Value = value; }
		}

		public EventTableTriggerIO IO(string signal, object value = null)
		{
			return new EventTableTriggerIO { Controller = Station, Name = signal, Value = value };
		}

		public EventTableActionIO SetIO(string signal, object value)
		{
			return new EventTableActionIO { Controller = Station, Name = signal, Value = value };
		}

		public EventTableEntry Entry(EventTableTrigger trigger, params EventTableAction[] actions)
		{
			var entry = new EventTableEntry { EventTableTrigger = trigger };
			foreach (var action in actions)
				entry.EventTableActions.Add(action);
			Config.EventTable.EventTableEntries.Add(entry);
			return entry;
		}

		public void Dispose()
		{
			// Clear the active configuration before disposing the service it refers to.
			Simulator.ActiveConfiguration = null;
			Service.Dispose();
			ApiServices.Simulator = null;
		}
	}
}
