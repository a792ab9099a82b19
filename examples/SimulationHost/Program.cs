/*
 * Builds a small station in code: a hidden box, a gripper smart component, a one-joint clamp, a
 * conveyor, and an IRC5 controller whose doClamp output is wired to the gripper. It then registers
 * the simulator and saved-state services, optionally restores a saved XML state and prints it,
 * runs the simulation for a wall-clock span, and prints the final values. Main gives the async
 * work a WinForms synchronization context and message loop, so every await in RunAsync resumes on
 * the STA thread, and RunAsync's completion ends that loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Simulation;

namespace SimulationHost
{
	/// <summary>
	/// Plays RobotStudio's part: puts a small station together from the stand-in, registers the real
	/// simulation services, optionally restores a saved state, and runs a simulation.
	/// Usage: SimulationHost [saved-state.xml] [milliseconds]
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			// Awaits in RunAsync post their continuations to this context, and Application.Run
			// below processes them; without it they would resume on pool threads.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			// The first argument that is not all digits is taken as the saved-state path, so
			// "state.xml 5000" gives state.xml and 5000.
			var stateFile = args.FirstOrDefault(a => !a.All(char.IsDigit));
			// The first all-digit argument sets the run length; with none, 2000 ms is used.
			var ms = args.Where(a => a.All(char.IsDigit)).Select(int.Parse).DefaultIfEmpty(2000).First();
			int exitCode = 1;
			// RunAsync starts at once, so its synchronous part runs before the message loop
			// exists. The continuation is queued on the same context, so exitCode is written and
			// the loop is ended on this thread.
			RunAsync(stateFile, ms).ContinueWith(t =>
			{
				// A faulted run, for example from XDocument.Load on a missing file, prints the
				// exception and leaves the exit code at 1.
				if (t.IsFaulted)
					Console.WriteLine(t.Exception);
				else
					exitCode = 0;
				Application.ExitThread();
			}, TaskScheduler.FromCurrentSynchronizationContext());
			// Blocks, pumping messages, until the continuation calls ExitThread; only then is
			// exitCode read.
			Application.Run();
			return exitCode;
		}

		static async Task RunAsync(string stateFile, int ms)
		{
			var station = new Station { Name = "Station", UniqueId = "station" };
			station.IOSignals.Add(new IOSignal("diStart", IOSignalType.DigitalInput));
			station.IOSignals.Add(new IOSignal("diClamped", IOSignalType.DigitalInput));
			var part = new Part { Name = "Box", UniqueId = "box", Visible = false };
			var gripper = new SmartComponent { Name = "Gripper", UniqueId = "gripper", CodeBehind = new PrintingCodeBehind() };
			gripper.IOSignals.Add(new IOSignal("diGrip", IOSignalType.DigitalInput));
			gripper.Properties.Add(new DynamicProperty("Force", typeof(double), 10.0));
			gripper.Properties.Add(new DynamicProperty("Target", typeof(Part), null));
			// One joint starting at 0, with named poses Open (0) and Closed (30) and a 0.3 s
			// Open-to-Closed transition that the Close event uses.
			var clamp = new Mechanism { Name = "Clamp", UniqueId = "clamp", HomePosition = new[] { 0.0 } };
			clamp.SetJointValues(new[] { 0.0 }, false);
			clamp.GetUserDefinedJointPositions().Add("Open", new[] { 0.0 });
			clamp.GetUserDefinedJointPositions().Add("Closed", new[] { 30.0 });
			clamp.GetTransitionTimes().Add(new[] { "Open", "Closed" }, 0.3);
			var conveyor = new Conveyor { Name = "Conveyor", UniqueId = "conveyor", Speed = 250 };
			foreach (var component in new GraphicComponent[] { part, gripper, clamp, conveyor })
				station.GraphicComponents.Add(component);
			var controller = new RsIrc5Controller { Name = "IRC5", UniqueId = "controller", SystemState = SystemState.Running };
			controller.IOConfiguration.Add("doClamp", RobIOSignalType.DigitalOutput);
			controller.IOConfiguration.Add("aoSpeed", RobIOSignalType.AnalogOutput);
			controller.RapidData["RAPID/T_ROB1/Module1/nCount"] = "0";
			station.Controllers.Add(controller);
			station.Connections.Add(new IOConnection { SourceObject = controller, SourceSignal = "doClamp", TargetObject = gripper, TargetSignal = "diGrip" });

			var config = new SimulationConfiguration { Name = "SimulationConfiguration" };
			station.SimulationConfigurations.Add(config);
			foreach (var component in new ProjectObject[] { gripper, conveyor, clamp, controller })
				config.SimulatedObjects.Add(component);
			// diStart = 1 shows the box and sets the controller's doClamp, which the connection forwards to the gripper
			var start = new EventTableEntry { Name = "Start", EventTableTrigger = new EventTableTriggerIO { Controller = station, Name = "diStart", Value = 1 } };
			start.EventTableActions.Add(new EventTableActionShow { Object = part, ShowObject = true });
			start.EventTableActions.Add(new EventTableActionIO { Controller = controller, Name = "doClamp", Value = 1 });
			config.EventTable.EventTableEntries.Add(start);
			// 0.5 s after diStart the clamp closes, then sets diClamped
			var close = new EventTableEntry
			{
				Name = "Close",
				EventTableTrigger = new EventTableTriggerLogic
				{
					Operator = EventLogicOperator.Timer,
					Delay = 0.5,
					Operand1 = new EventTableTriggerIO { Controller = station, Name = "diStart" }
				}
			};
			close.EventTableActions.Add(new EventTableActionMechanicalPose { Mechanism = clamp, ToPoseName = "Closed", VirtualSignal = "diClamped", VirtualSignalValue = 1 });
			config.EventTable.EventTableEntries.Add(close);

			// Stored in ApiServices, where other services read it (the collision source reads
			// ApiServices.Simulator.SimTime), so this is done before anything is started.
			var simulator = new SimulatorService();
			ApiServices.Simulator = simulator;
			ApiServices.SavedStates = new SavedStateServices();
			station.IOSignalValueChanged += (s, e) => Console.WriteLine($"  {simulator.SimTime,6} ms  station signal {e.Signal.Name} = {e.Signal.Value}");
			StationsHelper.SimulatorStateChanged += (s, e) => Console.WriteLine($"State: {simulator.SimulatorState}");
			// Set before StartSimulation and cleared again at the end, before the service is
			// disposed.
			Simulator.ActiveConfiguration = config;

			if (stateFile != null)
			{
				Console.WriteLine("Restoring " + stateFile);
				// Restores into the freshly built station before the simulation starts; the lines
				// after it show what the saved state changed.
				await ApiServices.SavedStates.RestoreStates(station, XDocument.Load(stateFile));
				Console.WriteLine($"  Gripper: Force = {gripper.Properties["Force"].Value}, Target = {gripper.Properties["Target"].Value}, diGrip = {gripper.IOSignals["diGrip"].Value}");
				Console.WriteLine($"  Box: position {Format(part.Transform.GlobalMatrix.Translation)}, visible {part.Visible}, attached to {station.Attachments.FirstOrDefault(a => a.AttachmentChild == part)?.AttachmentParent}");
				Console.WriteLine($"  Clamp: joints {string.Join(" ", clamp.GetJointValues())}");
				Console.WriteLine($"  IRC5: doClamp = {controller.IOConfiguration.GetSignal("doClamp").Value}, aoSpeed = {controller.IOConfiguration.GetSignal("aoSpeed").Value}, nCount = {controller.RapidData["RAPID/T_ROB1/Module1/nCount"]}");
			}

			await simulator.StartSimulation();
			// Raised only after StartSimulation has completed, so the Start entry's IO trigger
			// fires during a running simulation.
			station.IOSignals["diStart"].Value = 1;
			// ms is wall-clock waiting, so the simulated time reached is whatever the simulator
			// advanced during that span.
			await Task.Delay(ms);
			await simulator.StopSimulation();

			Console.WriteLine($"Simulation time: {simulator.SimTime} ms");
			// If the conveyor is advanced by ConveyorSimActor (Speed times elapsed ms / 1000),
			// 2000 ms of simulated time at 250 mm/s gives 500 mm.
			Console.WriteLine($"Conveyor position: {conveyor.Position} mm at {conveyor.Speed} mm/s");
			Console.WriteLine($"Box visible: {part.Visible}");
			Console.WriteLine($"IRC5 doClamp: {controller.IOConfiguration.GetSignal("doClamp").Value}, Gripper diGrip: {gripper.IOSignals["diGrip"].Value}");
			Console.WriteLine($"Clamp joints: {string.Join(" ", clamp.GetJointValues())}, station diClamped: {station.IOSignals["diClamped"].Value}");
			Simulator.ActiveConfiguration = null;
			simulator.Dispose();
		}

		/// <summary>
		/// Formats a vector as "(x, y, z)" for the restored box position.
		/// </summary>
		static string Format(Vector3 v)
		{
			return $"({v.x}, {v.y}, {v.z})";
		}

		/// <summary>
		/// Code-behind attached to the gripper, which logs its simulation start, every 20th step
		/// and its stop.
		/// </summary>
		class PrintingCodeBehind : SmartComponentCodeBehind
		{
			/// <summary>
			/// Counts steps for the life of this instance and is never reset at start.
			/// </summary>
			int _steps;

			public override void OnSimulationStart(SmartComponent component)
			{
				Console.WriteLine($"{component.Name}: simulation started");
			}

			public override void OnSimulationStep(SmartComponent component, double simulationTime, double previousTime)
			{
				// The post-increment tests the old count, so output appears on steps 1, 21, 41 and
				// so on, each printed with the already-incremented number.
				if (_steps++ % 20 == 0)
					Console.WriteLine($"{component.Name}: step {_steps} at {simulationTime} ms (diGrip = {component.IOSignals["diGrip"].Value})");
			}

			public override void OnSimulationStop(SmartComponent component)
			{
				Console.WriteLine($"{component.Name}: simulation stopped after {_steps} steps");
			}
		}
	}
}
