/*
 * Checks how the simulator service drives simulation actors, smart component code-behind and a
 * conveyor. LogActor writes every callback it receives into one static Log. Its static State,
 * SuggestedStep and StepTask fields steer all its instances at once, so each test that changes
 * them sets them back before it ends. Each test body runs through Ui.Run on a Sim fixture. Time
 * advances either by starting paused and stepping, or by waiting on real timer ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using Xunit;

namespace RobotStudio.Services.Simulation.Tests
{
	class LogActor : ISimulationActor, IDisposable
	{
		/// <summary>
		/// Shared by every LogActor and FirstActor instance, so its entries show the order in which
		/// the service called all actors.
		/// </summary>
		public static readonly List<string> Log = new List<string>();
		public static SimulationActorState State = SimulationActorState.Ready;
		public static double SuggestedStep;
		public static Task StepTask;

		ProjectObject _object;

		public virtual int Priority => 5;

		/// <summary>
		/// Entries read "&lt;event&gt; &lt;priority&gt;&lt;object name&gt;". Priority 5 on object
		/// "a" gives "init 5a". An actor with no object has a null name, which the concatenation
		/// turns into nothing, giving "init 0".
		/// </summary>
		void Add(string what) => Log.Add(what + " " + Priority + _object?.Name);

		public void Initialize(ProjectObject simulatedObject)
		{
			_object = simulatedObject;
			Add("init");
		}

		public void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep)
		{
			// Only a positive SuggestedStep replaces the proposed step, so zero leaves it
			// untouched; with 10 the log shows "step 10".
			if (SuggestedStep > 0)
				suggestedStep = SuggestedStep;
		}

		public Task BeginSetSimTime(double simTime, double prevSimTime)
		{
			Add("step " + simTime);
			// Normally null; a task that never completes keeps the step pending until the step
			// timeout.
			return StepTask;
		}

		public Task EndSetSimTime(double simTime) => null;

		public Task<bool> BeforeStart()
		{
			Add("before");
			return Task.FromResult(true);
		}

		public Task Start()
		{
			Add("start");
			return Task.FromResult(0);
		}

		public Task Stop() => Task.FromResult(0);

		public SimulationActorState GetSimulationActorState() => State;

		public void Dispose() => Add("dispose");
	}

	class FirstActor : LogActor
	{
		/// <summary>
		/// Priority 0 puts this actor ahead of the priority 5 actors in the before, start and step
		/// calls.
		/// </summary>
		public override int Priority => 0;
	}

	public class ActorTests
	{
		[Fact]
		public void RegisteredActorsAreCreatedWhereNeededCalledInPriorityOrderAndDisposed() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				LogActor.Log.Clear();
				LogActor.SuggestedStep = 10;
				// The predicate drops "skipped", and "notSimulated" is added without being
				// simulated, so only "a" gets a LogActor. The expected log holds a single "init
				// 5a" despite the second registration for GraphicComponent.
				sim.Service.RegisterSimActorType(typeof(Part), typeof(LogActor), o => o.Name != "skipped");
				sim.Service.RegisterSimActorType(typeof(GraphicComponent), typeof(LogActor));
				// A null type gives an actor bound to no object, hence "init 0" with no name.
				sim.Service.RegisterSimActorType(null, typeof(FirstActor));
				var a = sim.Add(new Part { Name = "a" });
				sim.Add(new Part { Name = "skipped" });
				sim.Add(new Part { Name = "notSimulated" }, false);
				await sim.StartPaused();
				await sim.Steps(1);
				// Init lists 5a before 0, while before, start and step run priority 0 first.
				Assert.Equal(new[] { "init 5a", "init 0", "before 0", "before 5a", "start 0", "start 5a", "step 10 0", "step 10 5a" }, LogActor.Log);

				// Removing an object from the simulated set disposes its actor at once.
				sim.Config.SimulatedObjects.Remove(a);
				Assert.Equal("dispose 5a", LogActor.Log.Last());
				LogActor.SuggestedStep = 0;
			}
		});

		[Fact]
		public void SimulationStopsOnActorErrorAndOnStepTimeout() => Ui.Run(async () =>
		{
			foreach (var fault in new[] { "error", "timeout" })
			{
				using (var sim = new Sim())
				{
					sim.Service.RegisterSimActorType(typeof(Part), typeof(LogActor));
					sim.Add(new Part());
					// A 100 ms step timeout lets the never-completing StepTask trip well inside
					// the 500 ms wait.
					Simulator.SimulationStepTimeout = 100;
					LogActor.State = fault == "error" ? SimulationActorState.Error : SimulationActorState.Running;
					LogActor.StepTask = fault == "timeout" ? new TaskCompletionSource<bool>().Task : null;
					Simulator.ActiveConfiguration = sim.Config;
					await sim.Service.StartSimulation();
					await Task.Delay(500);
					Assert.Equal(SimulationState.Stopping, sim.Service.SimulatorState);
					// Either fault stops the run before the first step completes, so time never
					// leaves 0.
					Assert.Equal(0.0, sim.Service.SimTime);
					LogActor.State = SimulationActorState.Ready;
					LogActor.StepTask = null;
					Simulator.SimulationStepTimeout = 5000;
				}
			}
			// The timeout case must have logged which call timed out.
			Assert.Contains(Logger.Messages, m => m.Text.Contains("Timeout in SimulatorService.BeginSetSimTime()"));
		});

		class Behaviour : SmartComponentCodeBehind
		{
			public readonly List<string> Seen = new List<string>();

			public override void OnSimulationStart(SmartComponent component) => Seen.Add("start");

			/// <summary>
			/// Records "previous-current", so each 24 ms step appears as "0-24", "24-48".
			/// </summary>
			public override void OnSimulationStep(SmartComponent component, double simulationTime, double previousTime) => Seen.Add(previousTime + "-" + simulationTime);

			public override void OnSimulationStop(SmartComponent component) => Seen.Add("stop");
		}

		[Fact]
		public void SmartComponentCodeBehindSeesStartStepsAndStop() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				var behaviour = new Behaviour();
				sim.Add(new SmartComponent { CodeBehind = behaviour });
				await sim.StartPaused();
				await sim.Steps(2);
				await sim.Service.StopSimulation();
				Assert.Equal(new[] { "start", "0-24", "24-48", "stop" }, behaviour.Seen);
			}
		});

		[Fact]
		public void ConveyorMovesAtItsSpeedAndStandsStillWhilePaused() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				var conveyor = sim.Add(new Conveyor { Speed = 500 });
				Simulator.ActiveConfiguration = sim.Config;
				await sim.Service.StartSimulation();
				await Task.Delay(300);
				await sim.Service.PauseSimulation();
				Assert.True(sim.Service.SimTime > 0);
				// Speed is per second and SimTime is in milliseconds: at 240 ms, 500 × 240 / 1000
				// gives 120, compared to six decimal places.
				Assert.Equal(500 * sim.Service.SimTime / 1000, conveyor.Position, 6);
				var position = conveyor.Position;
				await Task.Delay(100);
				// While paused, 100 ms of real time must not move the conveyor.
				Assert.Equal(position, conveyor.Position);
			}
		});
	}
}
