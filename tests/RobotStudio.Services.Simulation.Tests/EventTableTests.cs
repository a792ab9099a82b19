/*
 * Exercises the event table. Each test declares station signals, adds trigger-and-actions entries
 * with the Sim helpers, starts paused and advances one 24 ms step at a time, so every assertion
 * lands at a known simulation time. Triggers cover station and analog signals, logic operators
 * with a delay, collision sets and a custom trigger. Actions cover signal writes, show, attach,
 * detach, move, monitor, timer, mechanical pose and custom ones. Custom triggers and actions reach
 * the test through static StationsHelper events, which each test unsubscribes before it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using Xunit;

namespace RobotStudio.Services.Simulation.Tests
{
	public class EventTableTests
	{
		[Fact]
		public void StationSignalFiresEntryThatSetsSignalAndShowsObject() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("diStart", "doDone");
				var box = sim.Add(new Part { Visible = false }, false);
				// One entry holds several actions; both run when diStart becomes 1.
				sim.Entry(sim.IO("diStart", 1), sim.SetIO("doDone", 1), new EventTableActionShow { Object = box, ShowObject = true });
				await sim.StartPaused();
				await sim.Steps(1);
				// Without its trigger, the hidden box stays hidden through a step.
				Assert.False(box.Visible);
				sim["diStart"] = 1;
				await sim.Steps(1);
				Assert.Equal(1, sim["doDone"]);
				Assert.True(box.Visible);
			}
		});

		[Fact]
		public void LogicTriggersAndTimerDelayInSimulationTime() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("a", "b", "and", "or", "not", "delayed", "late");
				// Builds a logic trigger on a and b with a 0.1 s delay. The null-valued actions
				// below make each output follow its trigger's result both up and down, as the
				// expected strings show.
				Func<EventLogicOperator, EventTableTrigger> logic = op => new EventTableTriggerLogic { Operator = op, Operand1 = sim.IO("a"), Operand2 = sim.IO("b"), Delay = 0.1 };
				sim.Entry(logic(EventLogicOperator.And), sim.SetIO("and", null));
				sim.Entry(logic(EventLogicOperator.Or), sim.SetIO("or", null));
				sim.Entry(logic(EventLogicOperator.Not), sim.SetIO("not", null));
				sim.Entry(logic(EventLogicOperator.Timer), sim.SetIO("delayed", null));
				// an operand with a value still waits for the timer
				sim.Entry(new EventTableTriggerLogic { Operator = EventLogicOperator.Timer, Operand1 = sim.IO("a", 1), Delay = 0.1 }, sim.SetIO("late", 1));
				// Joins the four outputs in a fixed order; for example, "0 1 0 0" means only or is
				// 1.
				Func<string> outputs = () => string.Join(" ", new[] { "and", "or", "not", "delayed" }.Select(s => sim[s]));
				await sim.StartPaused();

				sim["a"] = 1;
				await sim.Steps(1);
				// At 24 ms a alone satisfies or, while and still needs b and not sees a as 1.
				Assert.Equal("0 1 0 0", outputs());
				Assert.Equal(0, sim["late"]);
				sim["b"] = 1;
				await sim.Steps(1);
				// At 48 ms both inputs are 1, so and turns on.
				Assert.Equal("1 1 0 0", outputs());
				sim["a"] = 0;
				await sim.Steps(2);
				Assert.Equal(96.0, sim.Service.SimTime);
				// At 96 ms a is 0: and falls, not rises, and the timer has not yet passed its
				// delay.
				Assert.Equal("0 1 1 0", outputs());
				// a rose at 24 ms and fell at 72 ms: the timer follows 100 ms later
				await sim.Steps(2);
				// 24 + 100 = 124 ms falls between steps, so delayed first shows 1 at the 144 ms
				// step.
				Assert.Equal("0 1 1 1", outputs());
				await sim.Steps(2);
				// The fall at 72 ms reaches the output at 172 ms, seen at the 192 ms step.
				Assert.Equal("0 1 1 0", outputs());
			}
		});

		[Fact]
		public void AnalogComparisonTrigger() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Station.IOSignals.Add(new IOSignal("level", IOSignalType.AnalogInput));
				sim.Signals("high");
				// An analog input compared against 5.0: 3.5 leaves high at 0, while 7.25 sets it.
				sim.Entry(new EventTableTriggerIO { Controller = sim.Station, Name = "level", Value = 5.0, Operator = EventRelationalOperator.GreaterThan }, sim.SetIO("high", 1));
				await sim.StartPaused();
				sim["level"] = 3.5;
				await sim.Steps(1);
				Assert.Equal(0, sim["high"]);
				sim["level"] = 7.25;
				await sim.Steps(1);
				Assert.Equal(1, sim["high"]);
			}
		});

		[Fact]
		public void CollisionTriggersCountNearMisses() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("collided", "near");
				var set = new CollisionSet { Name = "Set", NearMissDistance = 10 };
				Func<CollisionEvent, EventTableTrigger> on = e => new EventTableTriggerCollision { CollisionSet = set, CollisionEventType = e };
				var nearMissBeginnings = 0;
				// Counts the custom action's runs, one per firing of the near miss beginning
				// entry.
				Action<EventTableAction, uint> custom = (a, t) => nearMissBeginnings++;
				StationsHelper.SimulatorExecuteAction += custom;
				sim.Entry(on(CollisionEvent.CollisionBeginning), sim.SetIO("collided", 1));
				sim.Entry(on(CollisionEvent.NearMissBeginning), sim.SetIO("near", 1), new EventTableActionCustom());
				sim.Entry(on(CollisionEvent.NearMissEnding), sim.SetIO("near", 0));
				await sim.StartPaused();
				await sim.Steps(1);

				CollisionDetector.ReportCollision(set, CollisionEvent.NearMissBeginning);
				// Two beginnings before one step still fire the entry only once.
				CollisionDetector.ReportCollision(set, CollisionEvent.NearMissBeginning);
				await sim.Steps(1);
				Assert.Equal(1, nearMissBeginnings);
				// One ending after two beginnings is not enough: near stays 1 until the second
				// ending arrives.
				CollisionDetector.ReportCollision(set, CollisionEvent.NearMissEnding);
				await sim.Steps(1);
				Assert.Equal(1, sim["near"]);
				CollisionDetector.ReportCollision(set, CollisionEvent.NearMissEnding);
				await sim.Steps(1);
				Assert.Equal(0, sim["near"]);
				// with a near miss distance, a collision is a near miss too
				CollisionDetector.ReportCollision(new CollisionSet(), CollisionEvent.CollisionBeginning);
				CollisionDetector.ReportCollision(set, CollisionEvent.CollisionBeginning);
				await sim.Steps(1);
				Assert.Equal(1, sim["collided"]);
				// The set's collision also counted as a near miss beginning, giving the second
				// run.
				Assert.Equal(2, nearMissBeginnings);
				// The event is static, so the handler must be removed or later tests would keep
				// counting.
				StationsHelper.SimulatorExecuteAction -= custom;
			}
		});

		[Fact]
		public void CyclicEntryRunsOneActionPerFiringAndCustomTriggerFiresOnce() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("go");
				var ran = new List<string>();
				var customTrigger = new EventTableTriggerCustom();
				Action<EventTableAction, uint> log = (a, t) => ran.Add(a.Name);
				// Answers only for the custom trigger, and only from 48 ms on.
				Func<EventTableTrigger, uint, bool> evaluate = (trigger, t) => trigger == customTrigger && t >= 48;
				StationsHelper.SimulatorExecuteAction += log;
				StationsHelper.SimulatorEvaluateTrigger += evaluate;
				// Cyclic makes each firing run just the next action in turn.
				sim.Entry(sim.IO("go", 1), new EventTableActionCustom { Name = "first" }, new EventTableActionCustom { Name = "second" }).Cyclic = true;
				sim.Entry(customTrigger, new EventTableActionCustom { Name = "x" }, new EventTableActionCustom { Name = "y" });
				await sim.StartPaused();
				for (int i = 0; i < 3; i++)
				{
					sim["go"] = 1;
					await sim.Steps(1);
					sim["go"] = 0;
					await sim.Steps(1);
				}
				// go rises at 24, 72 and 120 ms, running first, second, then first again. The
				// custom trigger is true from 48 ms on, yet runs x and y only once, at 48 ms.
				Assert.Equal(new[] { "first", "x", "y", "second", "first" }, ran);
				StationsHelper.SimulatorExecuteAction -= log;
				StationsHelper.SimulatorEvaluateTrigger -= evaluate;
			}
		});

		[Fact]
		public void AttachNearestToFlangeThenDetachAll() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("grab", "release");
				var robot = sim.Add(new Mechanism(), false);
				// The robot base at x 1000 with the flange 100 up puts the flange at (1000, 0,
				// 100).
				robot.Transform.Matrix = new Matrix4(new Vector3(1000, 0, 0));
				var flange = new GraphicComponent();
				robot.GraphicComponents.Add(flange);
				robot.Definition.Flanges = new[] { new MechanismFrame { LinkIndex = 0, OffsetTransform = new Matrix4(new Vector3(0, 0, 100)) } };
				var near = sim.Add(new Part { Name = "near" }, false);
				// This is 50 from the flange, while far stays at the origin, so near is the
				// nearest part.
				near.Transform.Matrix = new Matrix4(new Vector3(1000, 0, 150));
				var far = sim.Add(new Part { Name = "far" }, false);
				sim.Entry(sim.IO("grab", 1),
					new EventTableActionAttach { AttachmentParent = robot, FindNearest = true, MountObject = true },
					new EventTableActionAttach { AttachmentParent = robot, AttachmentChild = far });
				sim.Entry(sim.IO("release", 1), new EventTableActionDetach { AttachmentParent = robot });
				await sim.StartPaused();

				sim["grab"] = 1;
				await sim.Steps(1);
				// Both children hang on the flange component, not on the mechanism, in action
				// order.
				Assert.Equal(new[] { "near", "far" }, sim.Station.Attachments.Where(a => a.AttachmentParent == flange).Select(a => a.AttachmentChild.Name));
				// MountObject moved near onto the flange.
				Assert.Equal(new Vector3(1000, 0, 100), near.Transform.GlobalMatrix.Translation);
				// The robot is moved before the release step, yet the detached near part ends
				// where the flange had placed it.
				robot.Transform.Matrix = Matrix4.Identity;
				sim["release"] = 1;
				await sim.Steps(1);
				Assert.Empty(sim.Station.Attachments);
				Assert.Equal(new Vector3(1000, 0, 100), near.Transform.GlobalMatrix.Translation);
			}
		});

		[Fact]
		public void MoveMonitorAndTimerActions() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("go");
				var robot = sim.Add(new Mechanism(), false);
				var box = sim.Add(new Part(), false);
				var target = new Matrix4(new Vector3(1, 2, 3));
				// One firing runs all three actions: move, monitor and the timer action.
				sim.Entry(sim.IO("go", 1), new EventTableActionMove { Object = box, GlobalTransform = target },
					new EventTableActionMonitor { Mechanism = robot, MonitorEnabled = true }, new EventTableActionTimer());
				await sim.StartPaused();
				sim["go"] = 1;
				await sim.Steps(1);
				Assert.Equal(target.Translation, box.Transform.GlobalMatrix.Translation);
				// Enabling the monitor turns on TCP tracing.
				Assert.True(robot.TraceTCP);
				// The timer action only logs that it is unsupported.
				Assert.Contains(Logger.Messages, m => m.Text == "Event Table: Process Timer action no longer supported");
			}
		});

		[Fact]
		public void MechanicalPoseInterpolatesThenSetsVirtualSignal() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("move", "moved");
				var clamp = sim.Add(new Mechanism(), false);
				clamp.SetJointValues(new[] { 0.0, 0.0 }, false);
				clamp.GetUserDefinedJointPositions().Add("Open", new[] { 0.0, 0.0 });
				clamp.GetUserDefinedJointPositions().Add("Closed", new[] { 100.0, 50.0 });
				// 96 ms, four steps, between Open and Closed.
				clamp.GetTransitionTimes().Add(new[] { "Open", "Closed" }, 0.096);
				sim.Entry(sim.IO("move", 1), new EventTableActionMechanicalPose { Mechanism = clamp, ToPoseName = "Closed", VirtualSignal = "moved", VirtualSignalValue = 1 });
				await sim.StartPaused();
				await sim.Steps(1);
				sim["move"] = 1;
				// fires at 48 ms, from the pose that held at 24 ms
				await sim.Steps(2);
				// At 72 ms, 48 of the 96 ms have passed since 24 ms, so each joint is halfway: 100
				// to 50 and 50 to 25.
				Assert.Equal(new[] { 50.0, 25.0 }, clamp.GetJointValues());
				// The virtual signal waits for the motion to finish.
				Assert.Equal(0, sim["moved"]);
				await sim.Steps(2);
				// At 120 ms the full 96 ms has passed, so the clamp is Closed and moved is set.
				Assert.Equal(new[] { 100.0, 50.0 }, clamp.GetJointValues());
				Assert.Equal(1, sim["moved"]);
			}
		});

		[Fact]
		public void ConnectionForwardsControllerOutputOnceControllerRuns() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("go");
				var controller = new RsIrc5Controller();
				controller.IOConfiguration.Add("doGrip", RobIOSignalType.DigitalOutput);
				sim.Station.Controllers.Add(controller);
				var gripper = sim.Add(new SmartComponent(), false);
				gripper.IOSignals.Add(new IOSignal("diGrip", IOSignalType.DigitalInput));
				// Wires the controller's doGrip to the gripper's diGrip.
				sim.Station.Connections.Add(new IOConnection { SourceObject = controller, SourceSignal = "doGrip", TargetObject = gripper, TargetSignal = "diGrip" });
				sim.Entry(sim.IO("go", 1), new EventTableActionIO { Controller = controller, Name = "doGrip", Value = 1 });
				await sim.StartPaused();
				await sim.Steps(1);
				// the controller's system starts during the simulation
				controller.SystemState = SystemState.Running;
				await sim.Steps(1);
				sim["go"] = 1;
				await sim.Steps(2);
				Assert.Equal(1, controller.IOConfiguration.GetSignal("doGrip").Value);
				// The written value is forwarded through the connection.
				Assert.Equal(1, gripper.IOSignals["diGrip"].Value);
			}
		});

		[Fact]
		public void FailedControllerWriteLeavesLaterTicksWorking() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("go");
				var controller = new RsIrc5Controller();
				// The controller is not in the station and has no doGrip yet, so the first write
				// fails.
				sim.Entry(sim.IO("go", 1), new EventTableActionIO { Controller = controller, Name = "doGrip", Value = 1 });
				await sim.StartPaused();
				sim["go"] = 1;
				await sim.Steps(1);
				// the write fails until the controller's I/O configuration holds the signal
				var signal = controller.IOConfiguration.Add("doGrip", RobIOSignalType.DigitalOutput);
				await sim.Steps(1);
				// Once the signal exists, the next step writes it without go changing again.
				Assert.Equal(1, signal.Value);
			}
		});

		[Fact]
		public void AlwaysEntriesFireOutsideSimulationOnTheTimer() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				sim.Signals("in", "always", "simulator");
				// Always entries are evaluated on the timer without a running simulation;
				// Simulator entries are not.
				sim.Entry(sim.IO("in", 1), sim.SetIO("always", 1)).EventActivationMode = EventActivationMode.Always;
				sim.Entry(sim.IO("in", 1), sim.SetIO("simulator", 1)).EventActivationMode = EventActivationMode.Simulator;
				Simulator.ActiveConfiguration = sim.Config;
				sim["in"] = 1;
				// Waits on real time, not on simulation steps, since no simulation is started.
				await Task.Delay(400);
				Assert.Equal(1, sim["always"]);
				Assert.Equal(0, sim["simulator"]);
			}
		});
	}
}
