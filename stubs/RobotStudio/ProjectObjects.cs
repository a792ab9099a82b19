// Stand-in for RobotStudio: the project object model (objects, collections, signals, properties, transforms)
// and the logger. Only what the simulation services call, plus what a host needs to put a station together.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;

namespace ABB.Robotics.RobotStudio
{
	public enum ProjectObjectChangeType { PropertyChanged, Inserted, Removed }

	public class ProjectObjectChangedEventArgs : EventArgs
	{
		public ProjectObjectChangedEventArgs(ProjectObject changedObject, ProjectObjectChangeType changeType)
		{
			ChangedObject = changedObject;
			ChangeType = changeType;
		}

		public ProjectObject ChangedObject { get; }
		public ProjectObjectChangeType ChangeType { get; }
	}

	public class CollectionChangedEventArgs : EventArgs
	{
	}

	public class ProjectObject
	{
		internal readonly List<ProjectObject> Children = new List<ProjectObject>();

		public static event EventHandler<ProjectObjectChangedEventArgs> ProjectObjectChanged;

		public string UniqueId { get; set; } = Guid.NewGuid().ToString();

		public string Name { get; set; }

		public ProjectObject Parent { get; internal set; }

		/// <summary>The station at the root of this object's parents, or null.</summary>
		public Station ContainingProject
		{
			get { return (GetAllParents().LastOrDefault() ?? this) as Station; }
		}

		public IEnumerable<ProjectObject> GetAllParents()
		{
			for (var p = Parent; p != null; p = p.Parent)
				yield return p;
		}

		public T GetInternalParentOfType<T>() where T : ProjectObject
		{
			return GetAllParents().OfType<T>().FirstOrDefault();
		}

		internal T Adopt<T>(T child) where T : ProjectObject
		{
			child.Parent = this;
			Children.Add(child);
			return child;
		}

		internal ProjectObject Find(string uniqueId)
		{
			return UniqueId == uniqueId ? this : Children.Select(c => c.Find(uniqueId)).FirstOrDefault(o => o != null);
		}

		internal static void RaiseProjectObjectChanged(ProjectObject obj, ProjectObjectChangeType changeType)
		{
			ProjectObjectChanged?.Invoke(obj, new ProjectObjectChangedEventArgs(obj, changeType));
		}

		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>The objects that a project object holds: adding one makes its owner its parent.</summary>
	public class ProjectObjectCollection<T> : Collection<T> where T : ProjectObject
	{
		private readonly ProjectObject _owner;

		public ProjectObjectCollection(ProjectObject owner)
		{
			_owner = owner;
		}

		public event EventHandler<CollectionChangedEventArgs> Changed;

		public T this[string name] => this.FirstOrDefault(o => o.Name == name);

		public bool Contains(string name)
		{
			return this[name] != null;
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, _owner.Adopt(item));
			OnChanged(item, ProjectObjectChangeType.Inserted);
		}

		protected override void RemoveItem(int index)
		{
			var item = this[index];
			base.RemoveItem(index);
			item.Parent = null;
			_owner.Children.Remove(item);
			OnChanged(item, ProjectObjectChangeType.Removed);
		}

		private void OnChanged(T item, ProjectObjectChangeType changeType)
		{
			Changed?.Invoke(this, new CollectionChangedEventArgs());
			ProjectObject.RaiseProjectObjectChanged(item, changeType);
		}
	}

	public enum IOSignalType { DigitalInput, DigitalOutput, AnalogInput, AnalogOutput, GroupInput, GroupOutput }

	public class IOSignal : ProjectObject
	{
		private object _value;

		public IOSignal(string name, IOSignalType signalType)
		{
			Name = name;
			SignalType = signalType;
			_value = TypedValue(IsAnalog, 0);
		}

		public IOSignalType SignalType { get; }

		private bool IsAnalog => SignalType == IOSignalType.AnalogInput || SignalType == IOSignalType.AnalogOutput;

		/// <summary>An int for digital and group signals, a double for analog ones; a station raises its event on a change.</summary>
		public object Value
		{
			get { return _value; }
			set
			{
				var v = TypedValue(IsAnalog, value);
				if (Equals(v, _value))
					return;
				// Only a signal whose parent is a Station passes the change on; a signal owned by
				// a smart component changes silently here, while in RobotStudio the component's
				// code-behind is told of the change.
				_value = v;
				(Parent as Station)?.OnIOSignalValueChanged(this);
			}
		}

		/// <summary>A signal value as a double for analog signals, an int for the others.</summary>
		internal static object TypedValue(bool analog, object value)
		{
			return analog ? (object)Convert.ToDouble(value, CultureInfo.InvariantCulture) : Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		public bool TrySetValue(object value)
		{
			try
			{
				Value = value;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	public class IOSignalChangedEventArgs : EventArgs
	{
		public IOSignalChangedEventArgs(IOSignal signal)
		{
			Signal = signal;
		}

		public IOSignal Signal { get; }
	}

	public class DynamicProperty : ProjectObject
	{
		public DynamicProperty(string name, Type valueType, object value)
		{
			Name = name;
			ValueType = valueType;
			Value = value;
		}

		public Type ValueType { get; }

		public object Value { get; private set; }

		public bool TrySetValue(object value)
		{
			try
			{
				Value = value == null || ValueType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, ValueType, CultureInfo.InvariantCulture);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	public interface IHasIOSignals
	{
		ProjectObjectCollection<IOSignal> IOSignals { get; }
	}

	public interface IHasDynamicProperties
	{
		ProjectObjectCollection<DynamicProperty> Properties { get; }
	}

	public interface IHasTransform
	{
		Transform Transform { get; }
	}

	public interface IGfxObject
	{
		bool Visible { get; set; }
	}

	public interface IAttachableChild
	{
	}

	public interface IAttachableParent
	{
		bool Attach(IAttachableChild child, bool mount, Matrix4 offset);

		bool Detach(IAttachableChild child);
	}

	/// <summary>An object's placement: Matrix relative to its parent, GlobalMatrix in the station.</summary>
	public class Transform
	{
		private readonly ProjectObject _owner;

		internal Transform(ProjectObject owner)
		{
			_owner = owner;
		}

		public Matrix4 Matrix { get; set; }

		private Matrix4 ParentMatrix => (_owner.Parent as IHasTransform)?.Transform.GlobalMatrix ?? Matrix4.Identity;

		public Matrix4 GlobalMatrix
		{
			get { return ParentMatrix * Matrix; }
			set { Matrix = ParentMatrix.InverseRigid() * value; }
		}
	}

	public static class GfxProperties
	{
		public static void SetVisible(IGfxObject obj, int index, bool visible)
		{
			obj.Visible = visible;
		}
	}

	public enum LogMessageSeverity { Information, Warning, Error }

	public class LogMessage
	{
		public LogMessage(string text, LogMessageSeverity severity)
		{
			Text = text;
			Severity = severity;
		}

		public string Text { get; }
		public LogMessageSeverity Severity { get; }
	}

	/// <summary>RobotStudio's output window: writes to the console and keeps the messages.</summary>
	public static class Logger
	{
		public static List<LogMessage> Messages { get; } = new List<LogMessage>();

		public static void AddMessage(LogMessage message)
		{
			lock (Messages)
				Messages.Add(message);
			Console.WriteLine(message.Severity + ": " + message.Text);
		}
	}
}

namespace ABB.Robotics.RobotStudio.Diagnostics
{
	public static class ApplicationLogger
	{
		private static readonly HashSet<string> _loggedOnce = new HashSet<string>();

		public static void LogException(Exception ex)
		{
			Logger.AddMessage(new LogMessage(ex.ToString(), LogMessageSeverity.Error));
		}

		public static void LogExceptionOnce(string message, Exception ex, bool showInOutput)
		{
			if (_loggedOnce.Add(message + ex.Message))
				Logger.AddMessage(new LogMessage(message + ": " + ex, LogMessageSeverity.Error));
		}
	}
}

namespace ABB.Robotics.RobotStudio.Project
{
	/// <summary>The undo history: counts the undo steps that are open.</summary>
	public static class UndoContext
	{
		public static int OpenSteps { get; private set; }

		public static void BeginUndoStep()
		{
			OpenSteps++;
		}

		public static void EndUndoStep()
		{
			OpenSteps--;
		}
	}
}

namespace ABB.Robotics.RobotStudio.Environment
{
	public static class ChangeNotificationManager
	{
		/// <summary>The stand-in raises change notifications at once, so none are ever pending.</summary>
		public static void SendPendingChangeNotifications()
		{
		}
	}
}
