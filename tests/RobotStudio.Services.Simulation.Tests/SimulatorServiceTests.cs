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
				int undoSteps = UndoContext.OpenSteps;

				await sim.Service.StartSimulation();
				Assert.Equal(SimulationState.Running, sim.Service.SimulatorState);
				Assert.Equal(undoSteps + 1, UndoContext.OpenSteps);
				await Task.Delay(500);
				await sim.Service.PauseSimulation();
				double paused = sim.Service.SimTime;
				Assert.True(paused >= 5 * Simulator.Resolution, "time advances on timer ticks: " + paused);
				Assert.Equal(paused, ticks[ticks.Count - 1]);
				Assert.Equal(Simulator.Resolution * ticks.Count, paused);

				await Task.Delay(200);
				Assert.Equal(paused, sim.Service.SimTime);
				await sim.Service.StepSimulation();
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
				Assert.Equal(stopped, sim.Service.SimTime);

				await sim.Service.ResetSimulation();
				Assert.Equal(0.0, sim.Service.SimTime);
				Assert.Equal(SimulationState.ReadyToRun, sim.Service.SimulatorState);
				StationsHelper.SimulatorTick -= onTick;
			}
		});
	}
}
