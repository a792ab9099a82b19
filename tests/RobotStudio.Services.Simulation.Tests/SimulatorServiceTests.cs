/*
 * Drives the simulator service through its real timers rather than fixed steps. The lifecycle
 * covers start, pause, step, resume, stop, reset and loss of the active configuration, checking
 * state, simulation time and open undo steps at each stage. StationsHelper.SimulatorTick reports
 * each tick's time, so the test can match time to tick count. Further tests cover full-speed
 * real-time sync, the recorder spanning start to stop, and collision reports reaching the data
 * recorder only until the service is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Project;
using ABB.Robotics.RobotStudio.Stations;
using Xunit;

namespace RobotStudio.Services.Simulation.Tests
{
	public class SimulatorServiceTests
	{
		[Fact]
		public void StartTicksPauseStepResumeStopReset() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				var ticks = new List<double>();
				EventHandler<double> onTick = (s, t) => ticks.Add(t);
				StationsHelper.SimulatorTick += onTick;
				Simulator.ActiveConfiguration = sim.Config;
				Assert.Equal(SimulationState.ReadyToRun, sim.Service.SimulatorState);
				// Baseline count: starting opens one undo step, and stopping or closing must close
				// it again.
				int undoSteps = UndoContext.OpenSteps;

				await sim.Service.StartSimulation();
				Assert.Equal(SimulationState.Running, sim.Service.SimulatorState);
				Assert.Equal(undoSteps + 1, UndoContext.OpenSteps);
				await Task.Delay(500);
				await sim.Service.PauseSimulation();
				double paused = sim.Service.SimTime;
				// 500 ms of real ticks must move time by at least five resolutions.
				Assert.True(paused >= 5 * Simulator.Resolution, "time advances on timer ticks: " + paused);
				Assert.Equal(paused, ticks[ticks.Count - 1]);
				// Each tick advances one resolution and reports the new time, so the last tick
				// equals the paused time.
				Assert.Equal(Simulator.Resolution * ticks.Count, paused);

				await Task.Delay(200);
				// A paused simulation ignores real time.
				Assert.Equal(paused, sim.Service.SimTime);
				await sim.Service.StepSimulation();
				// A step adds exactly one resolution and stays paused.
				Assert.Equal(paused + Simulator.Resolution, sim.Service.SimTime);
				Assert.Equal(SimulationState.Paused, sim.Service.SimulatorState);

				await sim.Service.ResumeSimulation();
				await Task.Delay(200);
				await sim.Service.StopSimulation();
				double stopped = sim.Service.SimTime;
				Assert.True(stopped > paused + Simulator.Resolution);
				Assert.Equal(SimulationState.Stopping, sim.Service.SimulatorState);
				Assert.Equal(undoSteps, UndoContext.OpenSteps);
				await Task.Delay(200);
				// Stopping freezes time even while real time passes.
				Assert.Equal(stopped, sim.Service.SimTime);

				// Reset returns time to 0 and the state to ReadyToRun.
				await sim.Service.ResetSimulation();
				Assert.Equal(0.0, sim.Service.SimTime);
				Assert.Equal(SimulationState.ReadyToRun, sim.Service.SimulatorState);

				// a running simulation stops when its configuration goes away
				await sim.Service.StartSimulation();
				Simulator.ActiveConfiguration = null;
				await Task.Delay(100);
				// Clearing the active configuration moves a running simulation to Closing and
				// closes its undo step.
				Assert.Equal(SimulationState.Closing, sim.Service.SimulatorState);
				Assert.Equal(undoSteps, UndoContext.OpenSteps);
				// The event is static, so the handler is removed to keep later tests from
				// appending to this list.
				StationsHelper.SimulatorTick -= onTick;
			}
		});
	

		[Fact]
		public void FullSpeedSyncedWithRealTimeStepsOnPostedTicks() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				Simulator.FullSpeed = true;
				sim.Config.VirtualTimeMode = VirtualTimeMode.VirtualTimeSyncedWithRealTime;
				Simulator.ActiveConfiguration = sim.Config;
				await sim.Service.StartSimulation();
				await Task.Delay(300);
				await sim.Service.StopSimulation();
				// Reset before the assert, so a failure cannot leave full speed on for later
				// tests.
				Simulator.FullSpeed = false;
				// Over 600 ms of simulation in about 300 ms of real time means more than twice
				// real speed.
				Assert.True(sim.Service.SimTime > 600, "faster than real time: " + sim.Service.SimTime);
			}
		});

		[Fact]
		public void RecorderRecordsFromStartToStop() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				Simulator.RecordingEnabled = true;
				await sim.StartPaused();
				await sim.Steps(2);
				await sim.Service.StopSimulation();
				Simulator.RecordingEnabled = false;
				Assert.False(SimRecorder.IsRecording);
				// Start time 0 plus two 24 ms steps.
				Assert.Equal(new[] { 0.0, 24, 48 }, SimRecorder.LastRecording);
			}
		});

		[Fact]
		public void CollisionsReachTheDataRecorderUntilTheServiceIsDisposed() => Ui.Run(async () =>
		{
			using (var sim = new Sim())
			{
				var set = new CollisionSet { Name = "Set1" };
				await sim.StartPaused();
				await sim.Steps(2);
				// Reported before DataRecorder.Start, so it is not sampled.
				CollisionDetector.ReportCollision(set, CollisionEvent.NearMissBeginning);
				DataRecorder.Start();
				CollisionDetector.ReportCollision(set, CollisionEvent.CollisionBeginning);
				var sample = Assert.Single(DataRecorder.Samples);
				Assert.Equal(48.0, sample.Time);
				// Time is the 48 ms reached by the two steps; the values are the set name and the
				// event.
				Assert.Equal(new object[] { "Set1", CollisionEvent.CollisionBeginning }, sample.Values);

				// After the service is disposed, later reports no longer reach the recorder.
				sim.Service.Dispose();
				CollisionDetector.ReportCollision(set, CollisionEvent.CollisionEnding);
				DataRecorder.Stop();
				Assert.Single(DataRecorder.Samples);
			}
		});
	}
}
