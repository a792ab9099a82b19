/*
 * Runs a stepped simulation as a state machine whose states are Closed, ReadyToRun, Running,
 * Paused, Stopping and Closing, with a single-slot semaphore guarding every transition and every
 * timer step. The control methods wait on the semaphore and act only in certain states. Each timer
 * tick also takes it and advances simulated time through InternalStepSimulation. A step picks the
 * next time on the resolution grid and lets each current actor narrow or widen it. It then runs
 * BeginSetSimTime and then EndSetSimTime over the actors in priority batches, each batch under a
 * timeout. The actor list is rebuilt when the active configuration changes or a
 * SimulationConfiguration object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Project;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.API.Core;

namespace RobotStudio.Services.Simulation
{
	public class SimulatorService : IApiSimulatorService, IDisposable
	{
		/// <summary>
		/// SemaphoreSlim is not reentrant, so code holding this lock must not await another method
		/// of this class that waits on it.
		/// </summary>
		private SemaphoreSlim _reentrancyLock = new SemaphoreSlim(1);
		private SimulationState _simulatorState;
		private double _simTime;
		/// <summary>
		/// Actors of ActorType are made for objects whose exact runtime type equals ObjectType,
		/// where a null ObjectType matches the null object, and only when IsNeeded returns true.
		/// </summary>
		private class SimActorTypeInfo
		{
			public Type ObjectType;
			public Type ActorType;
			public Predicate<ProjectObject> IsNeeded;
		}
		private List<SimActorTypeInfo> _actorTypes = new List<SimActorTypeInfo>();

		private class SimActorInfo
		{
			public ProjectObject Object;
			public ISimulationActor Actor;
		}
		/// <summary>
		/// Every actor made so far, kept so it can be reused across rebuilds; _currentActors is the
		/// subset taking part now, sorted by Priority.
		/// </summary>
		private List<SimActorInfo> _createdActors = new List<SimActorInfo>();
		private List<ISimulationActor> _currentActors = new List<ISimulationActor>();
		private HiResTimer _timer;
		/// <summary>
		/// Holds the requested time of the last step whose BeginSetSimTime calls succeeded;
		/// ResetSimulation sets it back to zero.
		/// </summary>
		private double _acceptedSimTime;

		/// <summary>
		/// Actor types are registered before the first UpdateSimActors call, so an already active
		/// configuration gets its actors at once.
		/// </summary>
		public SimulatorService()
		{
			_simulatorState = SimulationState.Closed;
			_timer = new HiResTimer();
			_timer.Tick += _timer_Tick;

			Simulator.ActiveConfigurationChanged += Simulator_ActiveConfigurationChanged;
			ProjectObject.ProjectObjectChanged += ProjectObject_ProjectObjectChanged;

			RegisterSimActorType(typeof(SmartComponent), typeof(SmartComponentSimActor));
			RegisterSimActorType(typeof(Conveyor), typeof(ConveyorSimActor));
			RegisterSimActorType(typeof(SimulationConfiguration), typeof(EventTableLogic));

			DataRecorderCollisionSource.Init();

			UpdateSimActors();
		}

		public void Dispose()
		{
			// The static events are removed so they no longer call into this instance.
			_timer.Stop();
			Simulator.ActiveConfigurationChanged -= Simulator_ActiveConfigurationChanged;
			ProjectObject.ProjectObjectChanged -= ProjectObject_ProjectObjectChanged;

			DataRecorderCollisionSource.Shutdown();
		}

		public double SimTime => _simTime;

		public SimulationState SimulatorState => _simulatorState;

		public async Task StartSimulation()
		{
			if (Simulator.ActiveConfiguration == null)
				throw new InvalidOperationException();
			// The actor list is rebuilt before the lock is taken.
			UpdateSimActors();
			try
			{
				await this._reentrancyLock.WaitAsync();
				// In any state other than ReadyToRun the call returns without doing anything.
				if (this._simulatorState == SimulationState.ReadyToRun)
				{
					if (Simulator.RecordingEnabled)
						SimRecorder.Start();
					// Loops over a copy so that actors whose BeforeStart returns false can be
					// dropped from this run; they stay in _createdActors.
					foreach (var actor in _currentActors.ToList())
					{
						if (!await actor.BeforeStart())
							_currentActors.Remove(actor);
					}
					// The undo step opened here is closed by EndUndoStep in StopSimulation.
					UndoContext.BeginUndoStep();
					SetState(SimulationState.Running);
					if (SimRecorder.IsRecording)
						SimRecorder.SetTime(_simTime);
					foreach (var actor in _currentActors)
						await actor.Start();
					// In full-speed synced mode the timer runs with interval 0 and each tick posts
					// the next one; otherwise it ticks periodically, for example Resolution 24 at
					// speed 0.5 gives an interval of 48.
					if (Simulator.FullSpeed && Simulator.ActiveConfiguration.VirtualTimeMode == VirtualTimeMode.VirtualTimeSyncedWithRealTime)
					{
						_timer.Interval = 0;
						_timer.Reset();
						_timer.PostTick();
					}
					else
					{
						double speedFactor = (Simulator.FullSpeed) ? 1.0 : Simulator.SimulationSpeed;
						_timer.Interval = (int)(Simulator.Resolution / speedFactor);
						_timer.Start();
					}
				}
			}
			finally
			{
				this._reentrancyLock.Release();
			}
		}

		public async Task StopSimulation()
		{
			// If the lock is not free within 500 ms, a background retry is started and this call
			// returns before the simulation has stopped.
			var acquired = await this._reentrancyLock.WaitAsync(500);
			if (!acquired)
			{
				// The reentrancy lock is held
				StopSimulationFireAndForget();

				// We don't reveal if we have taken the lock or not
				return;
			}

			try
			{
				if (this._simulatorState == SimulationState.Running ||
					this._simulatorState == SimulationState.Paused)
				{
					if (_timer.Enabled)
						_timer.Stop();
					// All actors stop at the same time here, unlike steps, which are batched by
					// priority.
					await Task.WhenAll(_currentActors.Select(actor => actor.Stop()));
					if (SimRecorder.IsRecording)
						SimRecorder.Stop();
					// The state ends as Stopping; only ResetSimulation brings it back to
					// ReadyToRun.
					SetState(SimulationState.Stopping);
					SimRecorder.Clear();
					UndoContext.EndUndoStep();
				}
			}
			finally
			{
				this._reentrancyLock.Release();
			}
		}

		/// <summary>
		/// Nothing awaits this async void method, so exceptions are logged here; it may start a
		/// further retry if the lock is still held.
		/// </summary>
		private async void StopSimulationFireAndForget()
		{
			try
			{
				await this.StopSimulation();
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
		}

		public async Task ResumeSimulation()
		{
			try
			{
				await this._reentrancyLock.WaitAsync();
				// Only Paused can resume; the timer restarts with the interval set by
				// StartSimulation.
				if (this._simulatorState == SimulationState.Paused)
				{
					SetState(SimulationState.Running);
					if (Simulator.FullSpeed && Simulator.ActiveConfiguration.VirtualTimeMode == VirtualTimeMode.VirtualTimeSyncedWithRealTime)
						_timer.PostTick();
					else
						_timer.Start();
				}
			}
			finally
			{
				this._reentrancyLock.Release();
			}
		}

		public async Task PauseSimulation()
		{
			// Uses the same 500 ms wait and background retry as StopSimulation.
			bool acquired = await this._reentrancyLock.WaitAsync(500);
			if (!acquired)
			{
				// The reentrancy lock is held
				PauseSimulationFireAndForget();

				// We don't reveal if we have taken the lock or not
				return;
			}

			try
			{
				if (this._simulatorState == SimulationState.Running)
				{
					if (_timer.Enabled)
						_timer.Stop();
					SetState(SimulationState.Paused);
				}
			}
			finally
			{
				this._reentrancyLock.Release();
			}
		}

		private async void PauseSimulationFireAndForget()
		{
			try
			{
				await this.PauseSimulation();
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
		}

		/// <summary>
		/// Asynchronously takes one simulation step
		/// </summary>
		/// <remarks>
		/// The simulation has to be paused for this call to take effect
		/// </remarks>
		public async Task StepSimulation()
		{
			try
			{
				await this._reentrancyLock.WaitAsync();
				// The state is switched to Running only because InternalStepSimulation requires
				// it, so listeners see Running and then Paused; the step's boolean result is
				// ignored.
				if (this._simulatorState == SimulationState.Paused)
				{
					SetState(SimulationState.Running);
					await this.InternalStepSimulation();
					SetState(SimulationState.Paused);
				}
			}
			finally
			{
				this._reentrancyLock.Release();
			}
		}

		public async Task ResetSimulation()
		{
			// Stop is awaited before the lock is taken, since StopSimulation takes the lock
			// itself. If the state is already ReadyToRun, the time is left unchanged.
			await this.StopSimulation();
			try
			{
				await this._reentrancyLock.WaitAsync();
				if (this._simulatorState != SimulationState.ReadyToRun)
				{
					_simTime = 0.0;
					_acceptedSimTime = 0.0;
					SetState(SimulationState.ReadyToRun);
				}
			}
			finally
			{
				this._reentrancyLock.Release();
			}
		}

		public void RegisterSimActorType(Type simObjectType, Type simActorType)
		{
			// The default predicate accepts every object.
			RegisterSimActorType(simObjectType, simActorType, _ => true);
		}

		public void RegisterSimActorType(Type simObjectType, Type simActorType, Predicate<ProjectObject> isNeeded)
		{
			_actorTypes.Add(new SimActorTypeInfo()
			{
				ObjectType = simObjectType,
				ActorType = simActorType,
				IsNeeded = isNeeded
			});
		}

		/// <summary>
		/// Nothing awaits this async void handler, so exceptions are logged. Losing the
		/// configuration stops and then sets Closing; a new configuration resets to ReadyToRun.
		/// </summary>
		private async void Simulator_ActiveConfigurationChanged(object sender, EventArgs e)
		{
			try
			{
				if (Simulator.ActiveConfiguration == null)
				{
					await StopSimulation();
					SetState(SimulationState.Closing);
				}
				else
					await ResetSimulation();
				UpdateSimActors();
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
		}

		private void ProjectObject_ProjectObjectChanged(object sender, ProjectObjectChangedEventArgs e)
		{
			// Changes to any other kind of object do not rebuild the actors.
			if (e.ChangedObject != null && e.ChangedObject is SimulationConfiguration)
				UpdateSimActors();
		}

		private void UpdateSimActors()
		{
			var simConfig = Simulator.ActiveConfiguration;
			_currentActors.Clear();
			if (simConfig != null)
			{
				var station = simConfig.Parent as Station;
				// Besides the simulated objects, the candidates are null, the parent station and
				// the configuration itself; Union drops duplicates, so a null station merges with
				// the null entry.
				foreach (var obj in simConfig.SimulatedObjects.Union(new ProjectObject[] { null, station, simConfig }))
				{
					// Types must match exactly, so a subclass of a registered type gets no actor.
					foreach (var actorType in _actorTypes.Where(t => (obj == null) ? t.ObjectType == null : obj.GetType() == t.ObjectType))
					{
						if (actorType.IsNeeded(obj))
						{
							// An existing actor for the same object and actor type is reused.
							// Otherwise one is made with the parameterless constructor, and a type
							// that is not an ISimulationActor is skipped without error.
							var actorInfo = _createdActors.FirstOrDefault(i => i.Object == obj && i.Actor.GetType() == actorType.ActorType);
							if (actorInfo == null)
							{
								var actor = Activator.CreateInstance(actorType.ActorType) as ISimulationActor;
								if (actor != null)
								{
									actor.Initialize(obj);
									actorInfo = new SimActorInfo() { Object = obj, Actor = actor };
									_createdActors.Add(actorInfo);
								}
							}
							if (actorInfo != null)
								_currentActors.Add(actorInfo.Actor);
						}
					}
				}
			}
			// Sort actors on priority
			_currentActors.Sort((lhs, rhs) => lhs.Priority.CompareTo(rhs.Priority));

			// Dispose created actors that are no longer current
			foreach (var actorInfo in _createdActors.Where(i => i.Object != null && !_currentActors.Contains(i.Actor)).ToList())
			{
				// Actors bound to the null object are never disposed here, because the filter
				// requires a non-null Object.
				if (actorInfo.Actor is IDisposable)
					((IDisposable)actorInfo.Actor).Dispose();
				_createdActors.Remove(actorInfo);
			}
		}

		/// <summary>
		/// Nothing is raised when the state does not change.
		/// </summary>
		private void SetState(SimulationState state)
		{
			if (_simulatorState == state)
				return;
			_simulatorState = state;
			StationsHelper.RaiseSimulatorStateChanged();
		}

		/// <summary>
		/// The wait on the lock is at most Interval ms, so in full-speed mode a busy lock means the
		/// step is skipped. A failed or throwing step stops the simulation only after the lock is
		/// released.
		/// </summary>
		private async void _timer_Tick(object sender, EventArgs e)
		{
			try
			{
				bool stopSimulation = false;
				if (await this._reentrancyLock.WaitAsync(_timer.Interval))
				{
					try
					{
						if (_simulatorState == SimulationState.Running)
						{
							if (!await InternalStepSimulation())
								stopSimulation = true;
						}
					}
					catch (Exception ex)
					{
						ApplicationLogger.LogException(ex);
						stopSimulation = true;
					}
					finally
					{
						this._reentrancyLock.Release();
					}
				}
				if (stopSimulation)
					await StopSimulation();
				else if (_simulatorState == SimulationState.Running && Simulator.FullSpeed && Simulator.ActiveConfiguration.VirtualTimeMode == VirtualTimeMode.VirtualTimeSyncedWithRealTime)
					_timer.PostTick();
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
		}

		/// <summary>
		/// False tells callers to end the run: no actor is active before or after the step, or the
		/// time update failed.
		/// </summary>
		private async Task<bool> InternalStepSimulation()
		{
			if (this._simulatorState != SimulationState.Running)
				throw new InvalidOperationException("Invalid simulator state");

			if (!AnyRunningActors())
				return false;

			double requestedSimTime = this.CalcSimTime(this._simTime);
			double acceptedSimTime = await QueryAndSetSimTime(requestedSimTime, this._simTime);
			
			if (acceptedSimTime < 0.0)
				return false;
			else
				this._simTime = acceptedSimTime;

			StationsHelper.RaiseSimulatorTick(_simTime);

			if (!AnyRunningActors())
				return false;

			ChangeNotificationManager.SendPendingChangeNotifications();

			return true;
		}

		/// <summary>
		/// Returns the next multiple of Resolution strictly above prevSimTime, and the epsilon
		/// absorbs floating-point error: with Resolution 24, prev 48 gives 72 and prev 50 also
		/// gives 72.
		/// </summary>
		private double CalcSimTime(double prevSimTime)
		{
			return (Math.Floor((prevSimTime + 1e-10) / Simulator.Resolution) + 1) * Simulator.Resolution;
		}

		private async Task<double> QueryAndSetSimTime(double reqSimTime, double prevSimTime)
		{
			if (_simulatorState != SimulationState.Running)
				throw new Exception();

			if (reqSimTime < prevSimTime + 1e-10)
				throw new Exception("QueryAndSetSimTime() called with non-positive time-increment");

			// The step is the smallest suggestion from any actor, raised to the largest minimum,
			// and that minimum is never below 1.0. Example: request 72 from 48 suggests 24, and an
			// actor suggesting 10 gives 58, while one suggesting 0.5 gives 1.0.
			double dMaxMinimumStepSize = 1.0;
			double dSuggestedStepSize = reqSimTime - prevSimTime;
			foreach (var a in _currentActors)
			{
				double dActorMinStepSize = 0.0;
				double dActorSuggestedStepSize = dSuggestedStepSize;
				a.QuerySimStep(prevSimTime, ref dActorSuggestedStepSize, ref dActorMinStepSize);
				if (dActorMinStepSize > dMaxMinimumStepSize)
					dMaxMinimumStepSize = dActorMinStepSize;
				if (dActorSuggestedStepSize < dSuggestedStepSize)
					dSuggestedStepSize = dActorSuggestedStepSize;
			}

			if (dSuggestedStepSize < dMaxMinimumStepSize)
				dSuggestedStepSize = dMaxMinimumStepSize;
			// The accepted time may fall off the grid; the next CalcSimTime snaps it back, so 58
			// is followed by 72.
			double dAccSimTime = prevSimTime + dSuggestedStepSize;

			if (SimRecorder.IsRecording)
				SimRecorder.SetTime(dAccSimTime);

			try
			{
				// A timeout or exception in either phase returns -1, which InternalStepSimulation
				// treats as the end of the run.
				if (!await CallActors(a => a.BeginSetSimTime(dAccSimTime, prevSimTime), Simulator.SimulationStepTimeout))
					throw new TimeoutException("Timeout in SimulatorService.BeginSetSimTime()");
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
				return -1.0;
			}
			// The requested time is stored here, not dAccSimTime.
			_acceptedSimTime = reqSimTime;

			try
			{
				if (!await CallActors(a => a.EndSetSimTime(dAccSimTime), Simulator.SimulationStepTimeout))
					throw new TimeoutException("Timeout in SimulatorService.EndSetSimTime()");
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex);
				return -1.0;
			}

			// Physics receives the accepted time divided by 1000.
			if (ApiServices.Physics != null)
				await ApiServices.Physics.OnSimulatorStep(dAccSimTime / 1000.0);

			return dAccSimTime;
		}

		/// <summary>
		/// Actors run in batches by ascending Priority, and a batch starts only after every task of
		/// the one before has finished. The timeout applies to each batch on its own, and null
		/// tasks are ignored. Priorities 0, 0, 1 run two actors together and then the third.
		/// </summary>
		private async Task<bool> CallActors(Func<ISimulationActor, Task> func, int timeout)
		{
			int priority = -1;
			var pendingTasks = new List<Task>();
			foreach (var actor in _currentActors.OrderBy(a => a.Priority))
			{
				if (actor.Priority > priority)
				{
					// Wait for all tasks of the current priority to complete
					if (pendingTasks.Count > 0)
					{
						if (!await Task.WhenAll(pendingTasks).WaitAsync(timeout))
							return false;
						pendingTasks.Clear();
					}
					priority = actor.Priority;
				}

				// Start tasks for the actors with the current priority
				var task = func(actor);
				if (task != null)
					pendingTasks.Add(task);
			}
			if (pendingTasks.Count > 0)
			{
				// Wait for all the tasks for the last priority level to complete
				if (!await Task.WhenAll(pendingTasks).WaitAsync(timeout))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The checks run in order: physics that can simulate wins, then any actor in Error stops
		/// the run, then any Running actor continues it, then a Ready actor continues it. With no
		/// actors and no physics the result is false.
		/// </summary>
		private bool AnyRunningActors()
		{
			// *** Special case ** for physics
			if (ApiServices.Physics != null && ApiServices.Physics.CanSimulate())
				return true;

			if (_currentActors.Any(act => act.GetSimulationActorState() == SimulationActorState.Error))
				// We don't want to run the simulation if any actor has stopped due to 
				// an error 
				return false;
			if (_currentActors.Any(act => act.GetSimulationActorState() == SimulationActorState.Running))
				return true;

			if (!_currentActors.Any(act => act.GetSimulationActorState() == SimulationActorState.Ready))
				// We don't want to run till end of time to the mock controller.
				return false;

			return true;
		}

		public double AcceptedSimTime()
		{
			return _acceptedSimTime;
		}
	}
}
