/*
 * Runs the event table of a station's simulation configuration: it turns each entry's trigger into
 * lookup maps, queues the collision and I/O signal events that arrive through static and station
 * event handlers, and carries out the entries' actions. Processing happens in AfterTick, which is
 * driven either by the simulator through EndSetSimTime or, in Always mode, by a 100 ms Windows
 * Forms timer that supplies elapsed milliseconds. Change handlers only raise _updateNeeded, and
 * the maps are rebuilt by UpdateInternal at the start of the next tick, so handlers never rebuild
 * state in the middle of a pass. The constructor subscribes the static events, Initialize attaches
 * the configuration and its station, and Dispose detaches both and clears the queues. Within a
 * tick the order is fixed: queued collisions, group-signal polling, I/O events and logic timers,
 * mechanism pose interpolation, then custom triggers.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Simulation
{
    /// <summary>
    /// Simulation actor that evaluates event table triggers and executes their actions; all queues
    /// and maps are instance state shared by the tick path and the event handlers.
    /// </summary>
    internal class EventTableLogic : IDisposable, ISimulationActor
    {
        #region ISimulationActor implementation
        
        /// <summary>
        /// Must be called with the SimulationConfiguration whose parent is the station; both the
        /// event table and the station's signals and connections are read through it.
        /// </summary>
        public void Initialize(ProjectObject simulatedObject)
        {
            _simConfig = simulatedObject as SimulationConfiguration;
            // In Always mode Update only sets the rebuild flag and starts the timer, then returns
            // a completed task, so this Wait does not block.
            Update(EventActivationMode.Always).Wait();
            var stn = _simConfig.Parent as Station;
            // Station signal changes are queued with the station as source, matching triggers
            // whose Controller is the station itself.
            stn.IOSignalValueChanged +=
                stn_IOSignalValueChanged;
            stn.Connections.Changed +=
                Connections_Changed;
        }
        
        /// <summary>
        /// Constant priority reported to the simulator; any ordering among actors is decided there.
        /// </summary>
        public int Priority
        {
            get { return 3; }
        }

        /// <summary>
        /// Imposes no limit on the simulation step; event processing happens only after each step
        /// completes.
        /// </summary>
        public void QuerySimStep(double prevSimTime, 
                                    ref double suggestedStep, 
                                    ref double minStep)
        {
            // Nothing to do
        }

        /// <summary>
        /// Returns null rather than a task; this actor does no work before the time is set.
        /// </summary>
        public Task BeginSetSimTime(double simTime, 
                                    double prevSimTime)
        {
            return null;
        }

        /// <summary>
        /// The simulation time is cast to uint, dropping any fraction (2.7 becomes 2); AfterTick
        /// compares it with delays and transition times that this class computes by multiplying
        /// seconds by 1000.
        /// </summary>
        public Task EndSetSimTime(double simTime)
        {
            return AfterTick((uint)simTime);
        }
        /// <summary>
        /// Stops the timer and rebuilds the maps at once, so entries marked for the simulator are
        /// active from the first step.
        /// </summary>
        public async Task<bool> BeforeStart()
        {
            await Update(EventActivationMode.Simulator);
            return true;
        }

        /// <summary>
        /// Nothing is started here; the maps were prepared in BeforeStart.
        /// </summary>
        public Task Start()
        {
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Returning to Always mode schedules a rebuild and restarts the timer, so always-active
        /// entries keep working while the simulator is stopped.
        /// </summary>
        public async Task Stop()
        {
            await Update(EventActivationMode.Always);
        }

        /// <summary>
        /// Always reports Running, whatever the simulator state.
        /// </summary>
        public SimulationActorState GetSimulationActorState()
        {
            return SimulationActorState.Running;
        }

        #endregion ISimulationActor Implementation

        private Dictionary<ProjectObject, MultiMap<string, IOEntry>> mapObjectIOEntry = new Dictionary<ProjectObject, MultiMap<string, IOEntry>>();
        /// <summary>
        /// Collision set to the entries it triggers; each CollisionEntry carries its own begin/end
        /// counters.
        /// </summary>
        private MultiMap<CollisionSet, CollisionEntry> _mapTriggerCollisionEntry =
            new MultiMap<CollisionSet, CollisionEntry>();
        /// <summary>
        /// Source object (a controller or the station) to signal name to entries; it holds both
        /// trigger conditions and station I/O connections, told apart by ConnectionTarget.
        /// </summary>
        private Dictionary<ProjectObject, MultiMap<string, IOEntry>> _mapTriggerObjectIOEntry = new Dictionary
            <ProjectObject, MultiMap<string, IOEntry>>();
        /// <summary>
        /// Entries with custom triggers that have not fired yet; a fired entry is removed and comes
        /// back only after the next rebuild.
        /// </summary>
        private List<EventTableEntry> _listCustomTriggerEntry = new List<EventTableEntry>();
        /// <summary>
        /// Next action index for cyclic entries with more than one action; each firing runs one
        /// action and advances the counter.
        /// </summary>
        private Dictionary<EventTableEntry, int> _mapEntrySequenceNumber = new Dictionary<EventTableEntry, int>();

        /// <summary>
        /// Entries whose collision condition was met by CollisionDetector_Collision, run and
        /// cleared on the next tick.
        /// </summary>
        private List<EventTableEntry> _listCollisionEvents = new List<EventTableEntry>();
        /// <summary>
        /// Signal changes in arrival order; every event is handled and the list is cleared at the
        /// end of ExecuteTriggerIOs.
        /// </summary>
        private List<IOEvent> _listIOEvents = new List<IOEvent>();

        /// <summary>
        /// State for every Timer node found in a logic trigger tree, keyed by the node itself.
        /// </summary>
        private Dictionary<EventTableTriggerLogic, IOTimerData> _mapIOTimers = new Dictionary<EventTableTriggerLogic, IOTimerData>();

        /// <summary>
        /// Pose transitions in progress; ExecuteMechanismMove advances each one and removes it when
        /// it reaches its end position.
        /// </summary>
        private List<MechPose> _listMechanicalPoses = new List<MechPose>();

        /// <summary>
        /// Controllers that were not Running when they were needed; when one reaches Running, the
        /// state handler requests a rebuild.
        /// </summary>
        private List<RsIrc5Controller> _listPendingControllers = new List<RsIrc5Controller>();

        /// <summary>
        /// Counts the collisions and near misses that are currently open for a trigger, so that
        /// overlapping events fire only on the first begin and the last end.
        /// </summary>
        private class CollisionEntry
        {
            public int NumCollisions;
            public int NumNearMisses;
            public EventTableEntry Entry;
            public CollisionEntry(EventTableEntry e)
            {
                NumCollisions = 0;
                NumNearMisses = 0;
                Entry = e;
            }
        }

        /// <summary>
        /// A linear joint move from StartJointPosition to EndJointPosition over TransitionTime;
        /// StartTime 0 means the move starts on the next tick, and the signal is set when the move
        /// completes.
        /// </summary>
        private class MechPose
        {
            public Mechanism Mech;
            public double[] StartJointPosition;
            public double[] EndJointPosition;
            public uint TransitionTime;
            public uint StartTime;
            public string SignalName;
            public object SignalValue;
        }

        /// <summary>
        /// Two kinds of entry share this struct: a trigger condition uses TableEntry, varValue and
        /// Op, while a station connection uses ConnectionOwner, ConnectionTarget and TargetSignal;
        /// a non-null ConnectionTarget marks a connection.
        /// </summary>
        private struct IOEntry
        {
            public EventTableEntry TableEntry;
            public object varValue;
            public EventRelationalOperator Op;
            public ProjectObject ConnectionOwner;
            public ProjectObject ConnectionTarget;
            public string TargetSignal;
            public bool SourceIsGroupSignal;
        }

        private struct IOEvent
        {
            public ProjectObject Source;
            public string Name;
            public object Value;
        }

        /// <summary>
        /// Because this is a struct, a changed copy has to be written back into _mapIOTimers.
        /// CurInput and CurOutput start at -1, meaning no input seen and no output produced yet.
        /// </summary>
        private struct IOTimerData
        {
            public EventTableEntry Entry;
            public Queue<TimedIO> IOQueue;
            public int CurInput;
            public int CurOutput;
        }

        /// <summary>
        /// A delayed timer output: Value becomes the output once the tick time reaches Time.
        /// </summary>
        private struct TimedIO
        {
            public uint Time;
            public int Value;
        }

        #region API
        private SimulationConfiguration _simConfig;
        /// <summary>
        /// Set by change handlers and cleared at the start of AfterTick, when the rebuild is run.
        /// </summary>
        private bool _updateNeeded;
        /// <summary>
        /// Guards against reentry, since AfterTick awaits actions and a timer tick can arrive
        /// before the previous pass has finished.
        /// </summary>
        private bool _executingTick;
        private uint _simulationTime;
        /// <summary>
        /// A Windows Forms timer, so ticks run on the UI message loop.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Base for the elapsed time in Always mode; it is set only when the timer starts.
        /// </summary>
        private DateTime _timerStart;
        private EventActivationMode _activeMode;

        /// <summary>
        /// Identifier under which this class's signal subscriptions are registered with each
        /// controller.
        /// </summary>
        private static readonly string SIM_LOGIC_CID = "SIM_LOGIC_CID";

        /// <summary>
        /// The timer is created stopped and starts only when Update switches to Always mode. The
        /// static event subscriptions keep this instance reachable until Dispose.
        /// </summary>
        public EventTableLogic()
        {
            _updateNeeded = false;
            _executingTick = false;
            _timer = new Timer();
            _timer.Tick += _timer_Tick;
            _activeMode = EventActivationMode.Always;

            CollisionDetector.Collision += CollisionDetector_Collision;
            ControllerHelper.ControllerStateChanged += ControllerHelper_ControllerStateChanged;
            ControllerHelper.IOEvent += ControllerHelper_IOSignalChanged;
            ProjectObject.ProjectObjectChanged += ProjectObject_ProjectObjectChanged;
        }

        /// <summary>
        /// Undoes the subscriptions made in the constructor and in Initialize, disposes the timer
        /// and empties all queues and maps so no pending work remains.
        /// </summary>
        public void Dispose()
        {
            CollisionDetector.Collision -= CollisionDetector_Collision;
            ControllerHelper.ControllerStateChanged -= ControllerHelper_ControllerStateChanged;
            ControllerHelper.IOEvent -= ControllerHelper_IOSignalChanged;
            ProjectObject.ProjectObjectChanged -= ProjectObject_ProjectObjectChanged;
            Station stn = _simConfig.Parent as Station;
            if(stn != null)
            {
                stn.IOSignalValueChanged -=
                    stn_IOSignalValueChanged;
                stn.Connections.Changed -=
                    Connections_Changed;
            }
            _simConfig = null;
            _timer.Tick -= _timer_Tick;
            _timer.Dispose();

            _mapTriggerObjectIOEntry.Clear();
            _mapTriggerCollisionEntry.Clear();
            _listCustomTriggerEntry.Clear();
            _mapEntrySequenceNumber.Clear();
            _mapIOTimers.Clear();
            _listCollisionEvents.Clear();
            _listIOEvents.Clear();
            _listMechanicalPoses.Clear();
            _listPendingControllers.Clear();
        }

        /// <summary>
        /// Always mode defers the rebuild to the next timer tick and returns at once; any other
        /// mode stops the timer and rebuilds immediately, returning the task that completes when
        /// controller subscriptions are updated.
        /// </summary>
        public Task Update(EventActivationMode activationMode)
        {
            _activeMode = activationMode;

            if (activationMode == EventActivationMode.Always)
            {
                _updateNeeded = true;
                StartTimer();
                return Task.FromResult<object>(null);
            }

            StopTimer();
            return UpdateInternal();
        }

        /// <summary>
        /// A pending rebuild runs first, so the maps match the current event table before any
        /// queued event is matched against them.
        /// </summary>
        public async Task AfterTick(uint simTime)
        {
            if (_updateNeeded)
            {
                _updateNeeded = false;
                await UpdateInternal();
            }
            // A tick that overlaps an earlier pass still awaiting its actions is skipped; events
            // stay queued for the next pass.
            if (_executingTick)
            {
                return;
            }
            _executingTick = true;
            try
            {
                _simulationTime = simTime;

                // Collisions
                if (_listCollisionEvents.Count > 0)
                {
                    await ExecuteTriggerCollisions();
                }
                // Cleared even when nothing was queued, so each collision transition runs its
                // entry once.
                _listCollisionEvents.Clear();

                // IO Connections
                PollGroupSignals();
                if (_listIOEvents.Count > 0 || _mapIOTimers.Count > 0)
                {
                    await ExecuteTriggerIOs();
                }

                // Mechanical Poses
                if (_listMechanicalPoses.Count != 0)
                {
                    ExecuteMechanismMove();
                }

                // Custom triggers
                if (_listCustomTriggerEntry.Count > 0)
                {
                    // The list is copied because fired entries are removed while it is iterated.
                    foreach (var entry in _listCustomTriggerEntry.ToList())
                    {
                        // The custom trigger is evaluated outside this class with the current tick
                        // time; on true its actions run with no logical value.
                        if (StationsHelper.RaiseSimulatorEvaluateTrigger(entry.EventTableTrigger, simTime))
                        {
                            await ExecuteActions(entry, null);
                            _listCustomTriggerEntry.Remove(entry);
                        }
                    }
                }
            }
            finally
            {
                _executingTick = false;
            }
        }
        #endregion API

        #region 'Virtual' Callbacks
        /// <summary>
        /// Only marks the maps as stale; the rebuild waits for the next AfterTick, so it never runs
        /// in the middle of a pass.
        /// </summary>
        public void SetUpdateNeeded()
        {
            _updateNeeded = true;
        }
        #endregion

        #region Simulation related
        /// <summary>
        /// For controllers that fail IsValidRobotWareVersion with the arguments 5 and 11, every
        /// source signal used by a group connection is read and queued as an I/O event on each
        /// tick. Because GetIOValue prefers queued events, a signal that already has an event this
        /// tick is re-queued with that event's value. Any exception stops the polling for this tick
        /// without an error.
        /// </summary>
        private void PollGroupSignals()
        {
            try
            {
                foreach(var kv in _mapTriggerObjectIOEntry)
                {
                    var r = kv.Key as RsIrc5Controller;
                    if(r != null &&
                        !ApiServices.Controller.IsValidRobotWareVersion(r, 5, 11))
                        foreach (var sourceSignal in kv.Value.Keys)
                            foreach(var entry in kv.Value[sourceSignal].Where(g => g.SourceIsGroupSignal))
                            {
                                object varValue = null;
                                if(GetIOValue(r, sourceSignal, ref varValue))
                                {
                                    IOEvent evt;
                                    evt.Name = sourceSignal;
                                    evt.Source = r;
                                    evt.Value = varValue;
                                    _listIOEvents.Add(evt);
                                }
                            }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Does nothing if the timer is already running, so elapsed time keeps counting from the
        /// first start and is not reset.
        /// </summary>
        private void StartTimer()
        {
            if (_timer.Enabled)
            {
                return;
            }
            _timerStart = DateTime.Now;
            _timer.Interval = 100;
            _timer.Start();
        }

        private void StopTimer()
        {
            _timer.Stop();
        }
        
        /// <summary>
        /// For testing only
        /// </summary>
        internal void SimulateTick()
        {
            _timer_Tick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Runs every 100 ms in Always mode, with the time measured in milliseconds since the timer
        /// started; 2.5 s after start the tick time is 2500. Nothing happens once the configuration
        /// has no parent station, and exceptions are logged rather than escaping the async void
        /// handler.
        /// </summary>
        private async void _timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_simConfig == null || 
                    _simConfig.GetInternalParentOfType<Station>() == null)
                    return;

                uint simTime = (uint)(DateTime.Now - _timerStart).TotalMilliseconds;
                await AfterTick(simTime);
            }
            catch(Exception ex)
            {
                ApplicationLogger.LogExceptionOnce(
                    "Unhandled exception",
                    ex, 
                    true);
            }
        }

        /// <summary>
        /// Rebuilds the trigger and connection maps from the event table for the active mode. The
        /// rebuild is skipped while a tick is running, before Initialize, after Dispose, or while a
        /// station is loading. Queued I/O events are kept, and pose moves are dropped only when
        /// their mechanism is no longer in a project.
        /// </summary>
        private Task UpdateInternal()
        {
            if (_executingTick || _simConfig == null || Station.IsLoading)
            {
                return Task.FromResult<object>(null);
            }

            // Clear logical maps 
            var previousSubscriptions = _mapTriggerObjectIOEntry.Keys.OfType<RsIrc5Controller>().ToArray();
            _mapTriggerObjectIOEntry.Clear();
            _mapTriggerCollisionEntry.Clear();
            _listCustomTriggerEntry.Clear();
            _mapEntrySequenceNumber.Clear();
            _mapIOTimers.Clear();

            // Clear mechanical poses
            foreach (var pose in _listMechanicalPoses.ToList())
            {
                if (pose.Mech.ContainingProject == null)
                {
                    _listMechanicalPoses.Remove(pose);
                }
            }

            var eventTable = _simConfig.EventTable;

            // Build maps
            BuildTriggerMaps(eventTable, _activeMode);
            AddConnectionEntries();

            // Update IO event handlers for the current logical conditions
            var currentSubscriptions = _mapTriggerObjectIOEntry.Keys.OfType<RsIrc5Controller>().ToArray();
            // The union covers controllers that are still used, newly used, or dropped.
            var joinedSubscriptions = previousSubscriptions.Concat(currentSubscriptions).Distinct().ToArray();

            return UpdateIOSubscriptions(joinedSubscriptions);
        }

        /// <summary>
        /// Creates conditions from the trigger. Each set of conditions is gathered in a map, where the keys
        /// correspond to events that can trigger the entry. 
        /// </summary>
        /// <param name="eventTable">The event table to read the triggers from</param>
        /// <param name="mode">The activation mode of the entries to pick up, besides those that are always active</param>
        private void BuildTriggerMaps(EventTable eventTable, EventActivationMode mode)
        {
            foreach (var eventEntry in eventTable.EventTableEntries)
            {
                var eventMode = eventEntry.EventActivationMode;
                // Entries for another activation mode are left out; Always entries are included in
                // every mode.
                if (eventMode != mode && eventMode != EventActivationMode.Always)
                {
                    continue;
                }

                var eventTrigger = eventEntry.EventTableTrigger;

                if (eventTrigger is EventTableTriggerCollision)
                {
                    var collisionSet = (eventTrigger as EventTableTriggerCollision).CollisionSet;
                    var collEntry = new CollisionEntry(eventEntry);
                    _mapTriggerCollisionEntry.Add(collisionSet, collEntry);
                }
                else if (eventTrigger is EventTableTriggerIO)
                {
                    AddIOTriggerEntry(eventTrigger as EventTableTriggerIO, eventEntry);
                }
                else if (eventTrigger is EventTableTriggerLogic)
                {
                    // Walks the logic tree breadth first. Every I/O leaf is registered under its
                    // controller with the top-level entry, so a change on any leaf queues the
                    // whole entry for evaluation, and every Timer node gets one state record;
                    // TryGetValue keeps a single record if the same node is reached twice.
                    EventTableTriggerLogic logicTrigger = eventTrigger as EventTableTriggerLogic;
                    var q = new List<EventTableTrigger>();
                    q.Add(logicTrigger);
                    while (q.Count > 0)
                    {
                        var logicOperand = q[0] as EventTableTriggerLogic;
                        var ioOperand = q[0] as EventTableTriggerIO;
                        q.RemoveAt(0);
                        if (logicOperand != null)
                        {
                            eventTrigger = logicOperand.Operand1;
                            if (eventTrigger != null)
                            {
                                q.Add(eventTrigger);
                            }
                            eventTrigger = logicOperand.Operand2;
                            if (eventTrigger != null)
                            {
                                q.Add(eventTrigger);
                            }
                            if (logicOperand.Operator == EventLogicOperator.Timer)
                            {
                                IOTimerData d;
                                if (!_mapIOTimers.TryGetValue(logicOperand, out d))
                                {
                                    d = new IOTimerData();
                                    d.CurInput = -1;
                                    d.CurOutput = -1;
                                    _mapIOTimers.Add(logicOperand, d);
                                }
                                d.Entry = eventEntry;
                                _mapIOTimers[logicOperand] = d;
                            }
                        }
                        else if (ioOperand != null)
                        {
                            AddIOTriggerEntry(ioOperand, eventEntry);
                        }
                    }
                }
                else if (eventTrigger is EventTableTriggerCustom)
                {
                    _listCustomTriggerEntry.Add(eventEntry);
                }


                // A cyclic entry with a single action needs no counter, because running one action
                // and running all actions are the same.
                if (eventEntry.Cyclic && eventEntry.EventTableActions.Count > 1)
                {
                    _mapEntrySequenceNumber.Add(eventEntry, 0);
                }
            }
        }

        /// <summary>
        /// Registers a trigger condition under the object named by the trigger's Controller, which
        /// may be a controller or the station, and under the signal name; several entries may share
        /// one signal.
        /// </summary>
        private void AddIOTriggerEntry(EventTableTriggerIO triggerIO, EventTableEntry entry)
        {
            string varName = triggerIO.Name;
            IOEntry io = new IOEntry();
            io.varValue = triggerIO.Value;
            io.Op = triggerIO.Operator;
            io.TableEntry = entry;
            io.SourceIsGroupSignal = false;

            ProjectObject co = triggerIO.Controller;
            MultiMap<string, IOEntry> l;
            if (_mapTriggerObjectIOEntry.TryGetValue(co, out l))
            {
                _mapTriggerObjectIOEntry[co].Add(varName, io);
            }
            else
            {
                l = new MultiMap<string, IOEntry>();
                l.Add(varName, io);
                _mapTriggerObjectIOEntry.Add(co, l);
            }
        }

        /// <summary>
        /// Adds the station's connections whose source is a controller; connections from other
        /// sources are not added to these maps. A controller that is not Running is put on the
        /// pending list and its connections are added only after it is Running and a rebuild
        /// follows. Group inputs and outputs are marked for polling.
        /// </summary>
        private void AddConnectionEntries()
        {
            var stn = _simConfig.GetInternalParentOfType<Station>();
            foreach (var connection in stn.Connections)
            {
                var r = connection.SourceObject as RsIrc5Controller;
                if (r == null)
                    continue;

                if (r.SystemState != SystemState.Running)
                {
                    if (!_listPendingControllers.Contains(r))
                    {
                        _listPendingControllers.Add(r);
                    }

                    continue;
                }

                string ioType, ioDomainName;
                int[] idx;
                ApiServices.Controller.GetIOGroup(r, connection.SourceSignal, out ioType, out ioDomainName, out idx);
                IOEntry io = new IOEntry();
                io.ConnectionOwner = stn;
                io.ConnectionTarget = connection.TargetObject;
                io.TargetSignal = connection.TargetSignal;
                io.SourceIsGroupSignal = ioType == "GI" || ioType == "GO";
                MultiMap<string, IOEntry> l;
                if (_mapTriggerObjectIOEntry.TryGetValue(connection.SourceObject, out l))
                {
                    _mapTriggerObjectIOEntry[connection.SourceObject].Add(connection.SourceSignal, io);
                }
                else
                {
                    l = new MultiMap<string, IOEntry>();
                    l.Add(connection.SourceSignal, io);
                    _mapTriggerObjectIOEntry.Add(connection.SourceObject, l);
                }
            }
        }

        /// <summary>
        /// Sends each running controller the signal names it now needs, or an empty list when it
        /// needs none, under the same subscription id; controllers that are not Running become
        /// pending. The subscriptions run concurrently and the returned task completes when all of
        /// them have finished.
        /// </summary>
        private Task UpdateIOSubscriptions(RsIrc5Controller[] ctrls)
        {
            var tasks = new List<Task>();

            foreach (var ctrl in ctrls)
            {
                if (ctrl.SystemState != SystemState.Running)
                {
                    if (!_listPendingControllers.Contains(ctrl))
                    {
                        _listPendingControllers.Add(ctrl);
                    }

                    continue;
                }

                MultiMap<string, IOEntry> l;
                if (_mapTriggerObjectIOEntry.TryGetValue(ctrl, out l) && l.Count > 0)
                {
                    tasks.Add(ApiServices.Controller.SubscribeIOSignals(ctrl, SIM_LOGIC_CID, l.Keys.ToArray()));
                }
                else
                {
                    tasks.Add(ApiServices.Controller.SubscribeIOSignals(ctrl, SIM_LOGIC_CID, new string[0]));
                }
            }

            return Task.WhenAll(tasks);
        }

        // Add event from controller to event queue
        // There is no dequeue support because all activated events need to be processed in order
        // for consequtive actions to be performed
        private void OnSignalChanged(ProjectObject source, string name, object value)
        {
            // Events from the controllers and from the station share this one queue, told apart by
            // Source.
            _listIOEvents.Add(new IOEvent()
            {
                Source = source,
                Name = name,
                Value = value
            });
        }

        /// <summary>
        /// Runs the entries in the order their collision conditions were met.
        /// </summary>
        private async Task ExecuteTriggerCollisions()
        {
            foreach (var entry in _listCollisionEvents)
            {
                await ExecuteActions(entry, null);
            }
        }

        /// <summary>
        /// Handles each queued event against the maps: connections forward the value at once,
        /// simple conditions run their actions, and logic entries are collected and evaluated once
        /// at the end. The loop re-reads Count on every iteration, so events appended while actions
        /// are awaited are handled in the same pass.
        /// </summary>
        private async Task ExecuteTriggerIOs()
        {
            var setExecuteConnections = new HashSet<EventTableEntry>();
            int i = 0;
            while (i < _listIOEvents.Count)
            {
                var ioEvent = _listIOEvents[i++];
                if (!_mapTriggerObjectIOEntry.ContainsKey(ioEvent.Source))
                    continue;
                
                foreach (var ioEntry in _mapTriggerObjectIOEntry[ioEvent.Source][ioEvent.Name])
                {
                    // A connection passes the new value to its target signal through the smart
                    // component service, with a context label such as "source/name (value)" pushed
                    // for the duration of the call.
                    if (ioEntry.ConnectionTarget != null)
                    {
                        ApiServices.Modeling.SmartComponent.Context.Push(
                            ioEvent.Source + "/" + ioEvent.Name + " (" +  Convert.ToString(ioEvent.Value) + ")");
                        ApiServices.Modeling.SmartComponent.UpdateConnection(ioEntry.ConnectionOwner, ioEntry.ConnectionTarget, ioEntry.TargetSignal, ioEvent.Value, false);
                        ApiServices.Modeling.SmartComponent.Context.Pop();
                    }
                    else if (ioEntry.TableEntry != null)
                    {
                        // The set holds each logic entry once, even when several of its leaves
                        // changed in the same pass.
                        if (ioEntry.TableEntry.EventTableTrigger as EventTableTriggerLogic != null)
                        {
                            // Logic entries are evaluated as a whole below, not on a single operand
                            setExecuteConnections.Add(ioEntry.TableEntry);
                            continue;
                        }

                        bool doExecute = false;
                        int varValue = -1;
                        var varValueObject = ioEntry.varValue;
                        // Boolean and integer trigger values compare by equality only, and Op is
                        // not used: a trigger value of true becomes 1 and fires on an event value
                        // of 1, false becomes 0 and fires on 0.
                        if (varValueObject as bool? != null || varValueObject as int? != null || varValueObject as short? != null)
                        {
                            varValue = Convert.ToInt32(varValueObject);
                        }
                        if (varValue > -1 && varValue == (int)ioEvent.Value)
                        {
                            doExecute = true;
                        }
                        else if (varValueObject as float? != null || varValueObject as double? != null)
                        {
                            if (ioEvent.Value as float? != null || ioEvent.Value as double? != null)
                            {
                                double vf = Convert.ToDouble(ioEvent.Value);
                                double vd = Convert.ToDouble(varValueObject);
                                switch (ioEntry.Op)
                                {
                                    case EventRelationalOperator.Equal:
                                        doExecute = Math.Abs(vf - vd) <= 1e-10;
                                        break;
                                    case EventRelationalOperator.NotEqual:
                                        doExecute = Math.Abs(vf - vd) > 1e-10;
                                        break;
                                    case EventRelationalOperator.GreaterThan:
                                        doExecute = vf > vd;
                                        break;
                                    case EventRelationalOperator.GreaterThanOrEqual:
                                        doExecute = vf >= vd;
                                        break;
                                    case EventRelationalOperator.LessThan:
                                        doExecute = vf < vd;
                                        break;
                                    case EventRelationalOperator.LessThanOrEqual:
                                        doExecute = vf <= vd;
                                        break;
                                }
                            }
                        }
                        if (doExecute)
                        {
                            await ExecuteActions(ioEntry.TableEntry, null);
                        }
                    }
                }
            }

            // Check timer entries
            foreach (var data in _mapIOTimers.Values)
            {
                if (data.IOQueue != null && data.IOQueue.Count > 0 &&
                    _simulationTime >= data.IOQueue.First().Time)
                {
                    setExecuteConnections.Add(data.Entry);
                }
            }

            // Execute all pending connections
            foreach (var connectionEntry in setExecuteConnections)
            {
                await ExecuteTriggerConnection(connectionEntry);
            }

            // Cleared only after all matching has finished, which keeps GetIOValue seeing this
            // pass's values until then.
            _listIOEvents.Clear();
        }

        /// <summary>
        /// Evaluates the entry's whole logic tree and, when a value is available, runs the actions
        /// with that value, so an I/O action writes the logic result instead of its configured
        /// value. The actions run for a result of 0 as well as 1; with And over inputs at 1 and 0,
        /// an output action writes 0.
        /// </summary>
        private async Task<bool> ExecuteTriggerConnection(EventTableEntry entry)
        {
            int result = 0;
            if (!EvaluateTriggerLogic(entry.EventTableTrigger, _simulationTime, ref result))
            {
                return false;
            }

            return await ExecuteActions(entry, result);
        }

        /// <summary>
        /// Evaluates a trigger tree recursively into result; it returns false when any value is
        /// unavailable, which suppresses the entry. Not, Timer and True read only Operand1. Operand
        /// values convert to booleans as non-zero means true.
        /// </summary>
        private bool EvaluateTriggerLogic(EventTableTrigger trigger, uint time, ref int result)
        {
            var logicTrigger = trigger as EventTableTriggerLogic;
            var ioTrigger = trigger as EventTableTriggerIO;

            if (logicTrigger != null)
            {
                EventLogicOperator logicOperator = logicTrigger.Operator;
                int op1Result = -1;
                int op2Result = -1;
                EventTableTrigger operand = logicTrigger.Operand1;
                if (!EvaluateTriggerLogic(operand, time, ref op1Result))
                {
                    return false;
                }
                if (logicOperator != EventLogicOperator.Not &&
                    logicOperator != EventLogicOperator.Timer &&
                    logicOperator != EventLogicOperator.True)
                {
                    operand = logicTrigger.Operand2;
                    if (!EvaluateTriggerLogic(operand, time, ref op2Result))
                    {
                        return false;
                    }
                }
                switch(logicOperator)
                {
                    case EventLogicOperator.Not:
                        result = Convert.ToInt32(!Convert.ToBoolean(op1Result));
                        break;
                    case EventLogicOperator.And:
                        result = Convert.ToInt32(Convert.ToBoolean(op1Result) && Convert.ToBoolean(op2Result));
                        break;
                    case EventLogicOperator.Or:
                        result = Convert.ToInt32(Convert.ToBoolean(op1Result) || Convert.ToBoolean(op2Result));
                        break;
                    case EventLogicOperator.True:
                        result = op1Result;
                        break;
                    // Each change of input queues the value with a due time of now plus Delay
                    // seconds in milliseconds; the output is the newest due value. With Delay 0.5
                    // and the input changing to 1 at 1000, a tick at 1200 still has output -1 and
                    // returns false, and a tick at 1500 yields 1.
                    case EventLogicOperator.Timer:
                        IOTimerData timerData;
                        if (!_mapIOTimers.TryGetValue(logicTrigger, out timerData))
                        {
                            return false;
                        }
                        if (op1Result != timerData.CurInput)
                        {
                            uint delay = (uint)(1000.0 * logicTrigger.Delay);
                            TimedIO ioData;
                            ioData.Time = time + delay;
                            ioData.Value = op1Result;

                            if (timerData.IOQueue == null)
                            {
                                timerData.IOQueue = new Queue<TimedIO>();
                            }
                            timerData.IOQueue.Enqueue(ioData);
                            timerData.CurInput = op1Result;
                        }
                        result = timerData.CurOutput;
                        while(timerData.IOQueue.Count > 0 &&
                            time >= timerData.IOQueue.First().Time)
                        {
                            result = timerData.IOQueue.First().Value;
                            timerData.CurOutput = result;
                            timerData.IOQueue.Dequeue();
                        }
                        // The modified struct copy must be stored back, otherwise the queue
                        // position and current values would be lost.
                        _mapIOTimers[logicTrigger] = timerData;
                        if (result == -1)
                        {
                            // Still waiting for timer trigger
                            return false;
                        }
                        break;
                    default:
                        return false;
                }
                return true;
            }
            else if (ioTrigger != null)
            {
                // Get value of the IO tigger
                object varValueObj = null;
                if (!GetIOValue(ioTrigger.Controller, ioTrigger.Name, ref varValueObj))
                {
                    return false;
                }

                // Digital and integer signal values are returned as they are, with true as 1; the
                // trigger's operator and value are not used on this path.
                if (varValueObj is int || varValueObj is bool)
                {
                    // Check boolean or integer triggers
                    result = Convert.ToInt32(varValueObj);
                    return true;
                }

                // Check analog triggers
                object analogValue = ioTrigger.Value;
                EventRelationalOperator op = ioTrigger.Operator;

                // An analog comparison needs an operator and floating-point values on both sides;
                // otherwise the trigger gives no value.
                if (op == EventRelationalOperator.None ||
                    !(varValueObj is float || varValueObj is double) ||
                    !(analogValue is float || analogValue is double))
                {
                    return false;
                }

                double analogTriggerValue = Convert.ToDouble(varValueObj);
                double analogValueDouble = Convert.ToDouble(analogValue);

                switch (op)
                {
                    case EventRelationalOperator.Equal:
                        result = Convert.ToInt32(Math.Abs(analogTriggerValue - analogValueDouble) <= 1e-10);
                        break;
                    case EventRelationalOperator.NotEqual:
                        result = Convert.ToInt32(Math.Abs(analogTriggerValue - analogValueDouble) > 1e-10);
                        break;
                    case EventRelationalOperator.GreaterThan:
                        result = Convert.ToInt32(analogTriggerValue > analogValueDouble);
                        break;
                    case EventRelationalOperator.GreaterThanOrEqual:
                        result = Convert.ToInt32(analogTriggerValue >= analogValueDouble);
                        break;
                    case EventRelationalOperator.LessThan:
                        result = Convert.ToInt32(analogTriggerValue < analogValueDouble);
                        break;
                    case EventRelationalOperator.LessThanOrEqual:
                        result = Convert.ToInt32(analogTriggerValue <= analogValueDouble);
                        break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Advances every pose move by linear interpolation in joint space. A move whose StartTime
        /// is 0 starts at the current tick. For one joint from 0 to 90 with TransitionTime 1000, a
        /// tick 250 after the start sets 22.5. A finished move is set to its end values, sets its
        /// station signal and is removed.
        /// </summary>
        private void ExecuteMechanismMove()
        {
            for (int i = 0; i < _listMechanicalPoses.Count; i++)
            {
                var mechPose = _listMechanicalPoses[i];
                if (mechPose.StartTime == 0)
                {
                    mechPose.StartTime = _simulationTime;
                }

                if ((_simulationTime - mechPose.StartTime >= mechPose.TransitionTime) ||
                    mechPose.TransitionTime == 0) //TransitionTime == 0 means there was no specific transition time set on the point on teach pendant
                {
                    // Reached the end deg
                    mechPose.Mech.SetJointValues(mechPose.EndJointPosition, false);

                    // Set the virtual onput
                    if (mechPose.SignalName.Length > 0)
                    {
                        var stn = _simConfig.GetInternalParentOfType<Station>();
                        if (stn != null && stn.IOSignals[mechPose.SignalName] != null)
                            stn.IOSignals[mechPose.SignalName].Value = mechPose.SignalValue;
                    }

                    if (_listMechanicalPoses.Remove(mechPose))
                    {
                        // Removal shifts the next move into this index, so the index is stepped
                        // back to avoid skipping it.
                        i--;
                    }
                }
                else
                {
                    // Calculate intermediate positions
                    int AxNum = mechPose.Mech.GetActiveJoints().Length;
                    double[] Pos = new double[AxNum];
                    for (int iIndex = 0; iIndex < AxNum; iIndex++)
                        // First calculate the new pos
                        Pos[iIndex] = mechPose.StartJointPosition[iIndex] +
                                        (mechPose.EndJointPosition[iIndex] - mechPose.StartJointPosition[iIndex]) / mechPose.TransitionTime * (_simulationTime - mechPose.StartTime);
                    // Then set it
                    mechPose.Mech.SetJointValues(Pos, false);
                }
            }
        }
        #endregion

        #region Actions

        /// <summary>
        /// Returns current value for I/O signals
        /// </summary>
        private bool GetIOValue(ProjectObject obj, string signal, ref object val)
        {
            val = null;
            var evts = _listIOEvents.FindAll((ioe) =>
                {
                    return ioe.Name == signal && ioe.Source.Equals(obj);
                });

            if (evts.Count() > 0)
            {
                val = evts.Last().Value;
                return true;
            }

            if (obj is IHasIOSignals)
            {
                var ioh = obj as IHasIOSignals;
                if (ioh.IOSignals.Contains(signal))
                {
                    val = ioh.IOSignals[signal].Value;
                    return true;
                }
            }
            else if (obj is RsIrc5Controller)
            {
                var ctrl = ((RsIrc5Controller)obj).GetControllerConnection();

                RobIOSignalValue sigVal;
                try
                {
                    sigVal = ctrl.IO.GetIOSignalProperties(signal).Result.LogicalValue;
                }
                catch
                {
                    return false;
                }
                if (sigVal.IsDigital)
                {
                    val = (int)sigVal.DigitalValue;
                }
                else
                {
                    val = sigVal.AnalogValue;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// An entry without actions returns at once and its trigger timestamp is left unchanged. A
        /// cyclic entry runs one action per firing: with three actions and a counter of 4, action 1
        /// runs and the counter becomes 5. Other entries run every action in order, each one
        /// awaited. The result is true whatever the actions return.
        /// </summary>
        private async Task<bool> ExecuteActions(EventTableEntry entry, object logicalValue)
        {
            if (entry.EventTableActions.Count == 0)
            {
                return true;
            }

            // Update time stamp
            entry.EventTableTrigger.TimeStamp = DateTime.Now.ToOADate();

            // Check cyclic sequence
            int sequenceNumber = 0;
            if (_mapEntrySequenceNumber.TryGetValue(entry, out sequenceNumber))
            {
                var i = sequenceNumber % entry.EventTableActions.Count;
                var action = entry.EventTableActions[i];
                await ExecuteAction(action, logicalValue);

                _mapEntrySequenceNumber[entry] = ++sequenceNumber;
            }
            else
            {
                foreach (var action in entry.EventTableActions)
                {
                    await ExecuteAction(action, logicalValue);
                }
            }

            return true;
        }

        /// <summary>
        /// Dispatches on the action type; any other action type is passed to
        /// StationsHelper.RaiseSimulatorExecuteAction with the current tick time.
        /// </summary>
        private async Task<bool> ExecuteAction(EventTableAction action, object logicValue)
        {
            if (action as EventTableActionIO != null)
            {
                return await ExecuteIOAction(action as EventTableActionIO, logicValue);
            }

            if (action as EventTableActionAttach != null)
            {
                return ExecuteAttachAction(action as EventTableActionAttach);
            }

            if (action as EventTableActionDetach != null)
            {
                return ExecuteDetachAction(action as EventTableActionDetach);
            }

            if (action as EventTableActionMonitor != null)
            {
                return ExecuteMonitorAction(action as EventTableActionMonitor);
            }

            if (action as EventTableActionTimer != null)
            {
                return ExecuteTimerAction(action as EventTableActionTimer);
            }

            if (action as EventTableActionMove != null)
            {
                return ExecuteMoveAction(action as EventTableActionMove);
            }

            if (action as EventTableActionShow != null)
            {
                return ExecuteShowAction(action as EventTableActionShow);
            }

            if (action as EventTableActionMechanicalPose != null)
            {
                return ExecuteMechanicalPoseAction(action as EventTableActionMechanicalPose);
            }
            StationsHelper.RaiseSimulatorExecuteAction(action, _simulationTime);
            return true;
        }

        /// <summary>
        /// A logical value from a logic trigger replaces the configured value. Objects with their
        /// own signals are set directly. For a controller the signal's type is read from its
        /// retained I/O configuration, and the flag passed to SetIOValue is true for digital
        /// inputs, group inputs and digital outputs.
        /// </summary>
        private async Task<bool> ExecuteIOAction(EventTableActionIO actionIO, object logicValue)
        {
            object varValue = logicValue ?? actionIO.Value;
            if (actionIO.Controller is IHasIOSignals)
            {
                var controller = (IHasIOSignals)actionIO.Controller;
                if (!controller.IOSignals.Contains(actionIO.Name))
                {
                    return false;
                }
                controller.IOSignals[actionIO.Name].Value = varValue;
                return true;
            }
            else if (actionIO.Controller is RsIrc5Controller)
            {
                var ctrl = (RsIrc5Controller)actionIO.Controller;
                var cfg = await ctrl.GetControllerConnection().GetRetained().IOConfiguration;
                var type = cfg.GetSignal(actionIO.Name).Type;
                return await ApiServices.Controller.SetIOValue(ctrl, 
                    actionIO.Name, 
                    varValue, 
                    type == RobIOSignalType.DigitalInput || type == RobIOSignalType.GroupInput || type == RobIOSignalType.DigitalOutput,
                    false);
            }
            return false;
        }

        /// <summary>
        /// When the parent is a mechanism, the child is attached to the link that carries the
        /// selected flange or tool frame, the offset is prefixed by that frame, and the frame's
        /// global position becomes the origin for a nearest-object search. With FindNearest the
        /// configured child is replaced by the closest object, which may be none.
        /// </summary>
        private bool ExecuteAttachAction(EventTableActionAttach actionAttach)
        {
            var parent = actionAttach.AttachmentParent;
            var child = actionAttach.AttachmentChild;
            Matrix4 offset = actionAttach.Offset;

            var p = parent as IAttachableParent;
            Vector3? startPoint = null;
            if (parent is Mechanism)
            {
                GraphicComponent flange;
                Matrix4 toolMatrix;
                GetFlangeOrToolFrame((parent as Mechanism), actionAttach.FlangeIndex, out flange, out toolMatrix);
                if (flange == null)
                {
                    return false;
                }
                offset = toolMatrix * offset;
                p = flange as IAttachableParent;
                startPoint = (flange.Transform.GlobalMatrix * toolMatrix).Translation;
            }

            if (actionAttach.FindNearest)
            {
                ProjectObject parentObject;
                FindClosestObject(p as ProjectObject,
                                    startPoint,
                                    out parentObject);
                child = parentObject as IAttachableChild;
            }

            return p != null &&
                    child != null &&
                    p.Attach(child, actionAttach.MountObject, offset);
        }

        /// <summary>
        /// Scans the station's visible graphic components, excluding the start object and any that
        /// fail TestAttachment. Distance is measured from the point when one is given, otherwise
        /// between the two objects. Negative distances are skipped, and because the comparison is
        /// strict the first of equal candidates is kept.
        /// </summary>
        private void FindClosestObject(ProjectObject startObject,
                                        Vector3? startPoint,
                                        out ProjectObject foundObject)
        {
            foundObject = null;
            var stn = startObject.ContainingProject as Station;
            double distance;
            double minDistance = double.MaxValue;
            Vector3 startPos = new Vector3();
            Vector3 compPos = new Vector3();

            foreach (GraphicComponent obj in stn.GraphicComponents)
            {
                if (obj == null ||
                    !obj.Visible ||
                    obj == startObject ||
                    !(AttachmentModeler.TestAttachment(startObject as IAttachableParent, (IAttachableChild)obj)))
                {
                    continue;
                }

                if (startPoint.HasValue)
                {
                    Part part;
                    distance = CollisionDetector.PointDistance(startPoint.Value,
                                                                obj,
                                                                out startPos,
                                                                out part);
                }
                else
                {
                    distance = CollisionDetector.MinimumDistance(startObject,
                                                                    obj,
                                                                    ref startPos,
                                                                    ref compPos);
                }

                if ((distance < 0.0) || (distance >= minDistance))
                {
                    continue;
                }
                minDistance = distance;
                foundObject = obj;
            }
        }

        /// <summary>
        /// A mechanism parent always detaches from flange 0. With no child configured, every child
        /// attached to the parent is detached, and the array copy is needed because detaching
        /// changes the station's attachments during the loop.
        /// </summary>
        private bool ExecuteDetachAction(EventTableActionDetach actionDetach)
        {
            var stn = actionDetach.ContainingProject as Station;

            var parent = actionDetach.AttachmentParent;

            var child = actionDetach.AttachmentChild;

            var attachParent = parent as IAttachableParent;

            if (parent is Mechanism)
            {
                // Get Flange
                GraphicComponent flangeGC = null;
                Matrix4 toolMatrix;
                int flangeIdx = 0;
                GetFlangeOrToolFrame((parent as Mechanism), flangeIdx, out flangeGC, out toolMatrix);
                attachParent = flangeGC as IAttachableParent;
            }

            if (attachParent == null)
            {
                return false;
            }

            if (child == null)
            {
                // Detach all objects from parent
                foreach(var obj in stn.Attachments.Where(a => a.AttachmentParent == attachParent).
                    Select(a => a.AttachmentChild).ToArray())
                {
                    IAttachableChild attach = (IAttachableChild)obj;
                    DoDetach(attachParent, attach);
                }
                return true;
            }

            return DoDetach(attachParent, child);
        }

        /// <summary>
        /// Detaching changes how the child's transform is resolved, so its global matrix is saved
        /// first and restored afterwards to keep the object where it is in the world.
        /// </summary>
        private bool DoDetach(IAttachableParent parent, IAttachableChild child)
        {
            var ht = child as IHasTransform;
            
            var global = ht != null ? ht.Transform.GlobalMatrix : Matrix4.Identity;
            var result = parent.Detach(child);
            if (ht != null)
            {
                ht.Transform.GlobalMatrix = global;
            }
            return result;
        }

        private bool ExecuteMonitorAction(EventTableActionMonitor actionMonitor)
        {
            actionMonitor.Mechanism.TraceTCP = actionMonitor.MonitorEnabled;
            return true;
        }

        /// <summary>
        /// Only logs a warning; it returns true so the remaining actions still run.
        /// </summary>
        private bool ExecuteTimerAction(EventTableActionTimer actionTimer)
        {
            ABB.Robotics.RobotStudio.Logger.AddMessage(
                new LogMessage("Event Table: Process Timer action no longer supported", 
                                LogMessageSeverity.Warning));
            return true;
        }

        private bool ExecuteMoveAction(EventTableActionMove actionMove)
        {
            GraphicComponent gc = actionMove.Object;
            if (gc != null)
            {
                gc.Transform.GlobalMatrix = actionMove.GlobalTransform;
                return true;
            }
            return false;
        }


        private bool ExecuteShowAction(EventTableActionShow actionShow)
        {
            var gc = actionShow.Object as GraphicComponent;
            if (gc != null)
            {
                gc.Visible = actionShow.ShowObject;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a move from the mechanism's current joints to the named pose. The current joints
        /// must match a known pose while the simulator is stopped. A transition time that is not
        /// defined becomes 0, which makes the move jump to the end on the next tick. In Always mode
        /// the start time is taken at that tick; otherwise the simulator time is used.
        /// </summary>
        private bool ExecuteMechanicalPoseAction(EventTableActionMechanicalPose actionMechPose)
        {
            if (actionMechPose.Mechanism == null ||
                string.IsNullOrEmpty(actionMechPose.ToPoseName))
            {
                return false;
            }

            MechPose mechPose = new MechPose();
            mechPose.Mech = actionMechPose.Mechanism;
            mechPose.SignalName = actionMechPose.VirtualSignal;
            mechPose.SignalValue = actionMechPose.VirtualSignalValue;

            var simState = Simulator.State;
            mechPose.EndJointPosition = GetPoseJointValue(actionMechPose.Mechanism, actionMechPose.ToPoseName);
            mechPose.StartJointPosition = actionMechPose.Mechanism.GetJointValues();
            var fromPoseName = GetStartMechPose(actionMechPose.Mechanism, mechPose.StartJointPosition);
            if (string.IsNullOrEmpty(fromPoseName) && simState == SimulationState.Stopped)
            {
                // Only simulate mech pose if the starting position of the mechanism matches any defined poses
                return false;
            }
            var t = GetTransitionTime(actionMechPose.Mechanism, fromPoseName, actionMechPose.ToPoseName);
            mechPose.TransitionTime = t.HasValue ? t.Value : 0;

            if (_activeMode == EventActivationMode.Always)
            {
                mechPose.StartTime = 0;
            }
            else
            {
                mechPose.StartTime = (uint) ApiServices.Simulator.SimTime;
            }

            _listMechanicalPoses.Add(mechPose);
            return true;
        }

        /// <summary>
        /// User-defined poses are tried first, then the reserved names HomePosition and
        /// SyncPosition; any other name gives null. The array allocated here is overwritten by
        /// TryGetValue.
        /// </summary>
        private double[] GetPoseJointValue(Mechanism mech, string poseName)
        {
            var userPoses = mech.GetUserDefinedJointPositions();
            double[] j = new double[1];
            if (userPoses.TryGetValue(poseName, out j))
            {
                return j;
            }

            if (poseName == "HomePosition")
            {
                return mech.GetHomePosition();
            }

            if (poseName == "SyncPosition")
            {
                MechanismDef md = mech.GetDefinition() as MechanismDef;
                return md.HomePos;
            }
            return null;
        }

        /// <summary>
        /// Compares only the positions both arrays have, with a tolerance of 1e-6, so empty or
        /// shorter arrays count as equal over their common length.
        /// </summary>
        private bool IsEqual(double[] jv1, double[] jv2)
        {
            for (int i = 0; i < jv1.Length && i < jv2.Length; i++)
            {
                if (Math.Abs(jv1[i] - jv2[i]) > 0.000001)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Names the pose that matches the joints, trying user-defined poses, then home, then sync;
        /// it returns an empty string when none match. A missed FirstOrDefault yields a default
        /// pair whose Key is null.
        /// </summary>
        private string GetStartMechPose(Mechanism mech, double[] jointValues)
        {
            var userPose = mech.GetUserDefinedJointPositions().FirstOrDefault(sd => IsEqual(sd.Value, jointValues));
            if (!string.IsNullOrEmpty(userPose.Key))
            {
                return userPose.Key;
            }

            if (IsEqual(mech.GetHomePosition(), jointValues))
            {
                return "HomePosition";
            }

            MechanismDef md = mech.GetDefinition() as MechanismDef;
            if (md != null && IsEqual(md.HomePos, jointValues))
            {
                return "SyncPosition";
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds a transition whose key pair is the from pose and the to pose; the value is
        /// multiplied by 1000 and truncated, so 1.5 becomes 1500, on the same scale as the tick
        /// times. It returns null when no pair matches.
        /// </summary>
        private uint? GetTransitionTime(Mechanism mech, string fromPoseName, string toPoseName)
        {
            var transitions = mech.GetTransitionTimes().FirstOrDefault(sd => sd.Key.Length > 1 && sd.Key[0] == fromPoseName && sd.Key[1] == toPoseName);
            if (transitions.Key != null)
            {
                return (uint)(transitions.Value * 1000);
            }

            return null;
        }

        /// <summary>
        /// Chooses the flange at the given index when it exists; for robots with model tool data,
        /// the first tool data replaces it. link stays null and offset stays identity when neither
        /// gives a link.
        /// </summary>
        private void GetFlangeOrToolFrame(Mechanism mech, int nFlangeIndex, out GraphicComponent link, out Matrix4 offset)
        {
            link = null;
            offset = Matrix4.Identity;
            MechanismDef mechDef = mech.GetDefinition() as MechanismDef;
            if (mechDef == null)
            {
                return;
            }
            // find the rigid link the flange is attached to
            int linkIndex = -1;
            if (mechDef.Flanges.Length > nFlangeIndex)
            {
                linkIndex = mechDef.Flanges[nFlangeIndex].LinkIndex;
                offset = mechDef.Flanges[nFlangeIndex].OffsetTransform;
            }
            // for robots, we used model tool data before flanges were introduced
            if (mech.MechanismType == MechanismType.Robot && mechDef.ModelToolData.Length > 0)
            {
                linkIndex = mechDef.ModelToolData[0].LinkIndex;
                offset = mechDef.ModelToolData[0].OffsetTransform;
            }
            if (linkIndex >= 0)
            {
                link = (GraphicComponent)mech.GraphicComponents[linkIndex];
            }
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// Listens to a static event, so it sees changes from any project. Property changes on the
        /// table, its entries, triggers or actions, or on a station, and insertion or removal of
        /// entries, triggers or actions, all schedule a rebuild.
        /// </summary>
        void ProjectObject_ProjectObjectChanged(object sender, ProjectObjectChangedEventArgs e)
        {
            if (e.ChangeType == ProjectObjectChangeType.PropertyChanged)
            {
                if (e.ChangedObject is EventTable ||
                        e.ChangedObject is EventTableEntry ||
                        e.ChangedObject is EventTableTrigger ||
                        e.ChangedObject is EventTableAction ||
                        e.ChangedObject is Station)
                {
                    SetUpdateNeeded();
                }
            }
            if (e.ChangeType == ProjectObjectChangeType.Inserted ||
                e.ChangeType == ProjectObjectChangeType.Removed)
            {
                if (e.ChangedObject is EventTableEntry ||
                        e.ChangedObject is EventTableTrigger ||
                        e.ChangedObject is EventTableAction)
                {
                    SetUpdateNeeded();
                }
            }
        }

        /// <summary>
        /// Controller signal changes are queued with the controller as source.
        /// </summary>
        private void ControllerHelper_IOSignalChanged(IOEventArgs args)
        {
            OnSignalChanged(args.Ctrl, args.Signal, args.Value);
        }

        void stn_IOSignalValueChanged(object sender, IOSignalChangedEventArgs e)
        {
            OnSignalChanged(sender as Station, e.Signal.Name, e.Signal.Value);
        }

        /// <summary>
        /// Any change to the station's connections schedules a rebuild so the connection entries
        /// are recreated.
        /// </summary>
        void Connections_Changed(object sender, CollectionChangedEventArgs e)
        {
            SetUpdateNeeded();
        }

        /// <summary>
        /// Runs on every collision event, but only queues entries; their actions run on the next
        /// tick. The counters make overlapping events fire once: after two CollisionBeginning
        /// events and one CollisionEnding, a CollisionEnding trigger waits for the second end. When
        /// the set has a near-miss distance, a collision that starts or ends from zero also fires
        /// near-miss triggers.
        /// </summary>
        void CollisionDetector_Collision(object sender, CollisionEventArgs e)
        {
            if (_mapTriggerCollisionEntry.Count == 0)
            {
                return;
            }

            var triggers = _mapTriggerCollisionEntry.GetEnumerator(e.CollisionSet);
            while (triggers.MoveNext())
            {
                var ce = triggers.Current;
                var trigger = ce.Entry.EventTableTrigger as EventTableTriggerCollision;
                if (trigger != null)
                {
                    bool doExecute = false;
                    if (e.CollisionEvent == CollisionEvent.NearMissBeginning)
                    {
                        if (trigger.CollisionEventType == CollisionEvent.NearMissBeginning &&
                            ce.NumNearMisses == 0)
                        {
                            doExecute = true;
                        }
                        ce.NumNearMisses++;
                    }
                    else if (e.CollisionEvent == CollisionEvent.NearMissEnding)
                    {
                        if (ce.NumNearMisses > 0)
                        {
                            ce.NumNearMisses--;
                        }
                        if (trigger.CollisionEventType == CollisionEvent.NearMissEnding &&
                            ce.NumNearMisses == 0)
                        {
                            doExecute = true;
                        }
                    }
                    else if (e.CollisionEvent == CollisionEvent.CollisionBeginning)
                    {
                        if (ce.NumCollisions == 0)
                        {
                            if (trigger.CollisionEventType == CollisionEvent.CollisionBeginning)
                            {
                                doExecute = true;
                            }
                            if (e.CollisionSet.NearMissDistance > 0 && trigger.CollisionEventType == CollisionEvent.NearMissBeginning)
                            {
                                doExecute = true;
                            }
                        }
                        ce.NumCollisions++;
                    }
                    else if (e.CollisionEvent == CollisionEvent.CollisionEnding)
                    {
                        if (ce.NumCollisions > 0)
                        {
                            ce.NumCollisions--;
                        }
                        if (ce.NumCollisions == 0)
                        {
                            if (trigger.CollisionEventType == CollisionEvent.CollisionEnding)
                            {
                                doExecute = true;
                            }
                            if (e.CollisionSet.NearMissDistance > 0 && trigger.CollisionEventType == CollisionEvent.NearMissEnding)
                            {
                                doExecute = true;
                            }
                        }
                    }
                    if (doExecute)
                    {
                        _listCollisionEvents.Add(ce.Entry);
                    }
                }
            }

        }

        /// <summary>
        /// A pending controller that reaches Running schedules a rebuild so its connections and
        /// subscriptions are added. Any controller that leaves Running becomes pending, even if
        /// this event table does not use it.
        /// </summary>
        void ControllerHelper_ControllerStateChanged(object sender, EventArgs e)
        {
            var c = sender as RsIrc5Controller;
            if (c == null)
                return;

            var state = c.SystemState;

            if (_listPendingControllers.Contains(c) && state == SystemState.Running)
            {
                SetUpdateNeeded();
                _listPendingControllers.Remove(c);
            }

            if (state != SystemState.Running &&
                !_listPendingControllers.Contains(c))
            {
                _listPendingControllers.Add(c);
            }
        }
        #endregion
    }
}
