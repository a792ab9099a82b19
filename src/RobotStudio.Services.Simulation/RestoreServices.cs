/*
 * Restores saved runtime state onto project objects from an XML document. RestoreStates reads an
 * optional flags attribute, resolves each child of ObjectStates by its objectId, drops the ones
 * that don't resolve, and processes the rest deepest-in-the-hierarchy first. StandardState
 * elements apply properties, signals, pose, joints, visibility and attachments. ControllerState
 * elements set controller IO and then persistent variables. ParseValue turns stored strings into
 * typed values, always with the invariant culture.
 */
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.Controller;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Globalization;

namespace RobotStudio.Services.Simulation
{
	public class SavedStateServices : IApiSavedStateServices
	{		
		public async Task RestoreStates(ProjectObject rootObj, XDocument doc)
		{
			// Without the attribute the flags stay None, so the attachment rebuild in
			// LoadStandardState is skipped.
			ObjectStates values = ObjectStates.None;
			if (doc.Root.Attribute("values")!=null)
				values = (ObjectStates)Convert.ToInt32(doc.Root.Attribute("values").Value);

			// Ordering by parent count descending handles an object with three parents before one
			// with one; each element is awaited in turn.
			var elems = from e in doc.Root.Element("ObjectStates").Elements() 
				select new {Obj = rootObj.ContainingProject.GetObjectFromUniqueId(e.Attribute("objectId").Value), Elem=e} into e 
				where e.Obj!=null orderby e.Obj.GetAllParents().Count() descending select e;

			foreach (var e in elems)
			{
				if (e.Elem.Name=="StandardState") LoadStandardState(e.Elem, e.Obj, values);
				else if (e.Elem.Name=="ControllerState") await LoadControllerState(e.Elem, e.Obj as RsIrc5Controller);               
			}
		}

		/// <summary>
		/// Each section is checked on its own, so one object may get several; a missing child
		/// element just skips its section.
		/// </summary>
		void LoadStandardState(XElement elem, ProjectObject obj, ObjectStates values)
		{
			if (obj is IHasDynamicProperties)
			{
				foreach (var prop in elem.Elements("DynamicProperty"))
				{
					var p = ((IHasDynamicProperties) obj).Properties[prop.Attribute("name").Value];
					if (p!=null) 
						p.TrySetValue(ParseValue(obj, prop.Attribute("value").Value, p.ValueType));
				}
			}
			
			if (obj is IHasIOSignals)
			{
				foreach (var sig in elem.Elements("IOSignal"))
				{
					var s = ((IHasIOSignals) obj).IOSignals[sig.Attribute("name").Value];
					// Analog signals take the value as double, all others as int.
					if (s!=null)
						s.TrySetValue(ParseValue(obj, sig.Attribute("value").Value, s.SignalType==IOSignalType.AnalogInput 
							|| s.SignalType==IOSignalType.AnalogOutput ? (typeof(double)) : (typeof(int))));
				}
			}

			// A Station is excluded here even if it has a transform.
			if (obj is IHasTransform && !(obj is Station))
			{
				var transElem = elem.Element("Transform");
				if (transElem!=null)
				{
					var matrix = new Matrix4();
					if (Matrix4.TryParse(transElem.Attribute("matrix").Value, out matrix))
					{
						// The flag is set only around the matrix assignment and cleared right
						// after.
						AttachmentHelper.IgnoreTransformChange = true;
						((IHasTransform) obj).Transform.Matrix = matrix;
						AttachmentHelper.IgnoreTransformChange = false;
					}
				}
			}

			if (obj is Mechanism)
			{
				var jointElem = elem.Element("JointValues");
				if (jointElem!=null) 
				{
					// Joint values are stored space separated, e.g. "0 30 -15" becomes {0, 30,
					// -15}.
					var jv = ParseValue(obj, jointElem.Attribute("values").Value, typeof(double[]))  as double[];
					((Mechanism)obj).SetJointValues(jv, true);
				}
			}

			if (obj is IGfxObject)
			{
				var visibleElem = elem.Element("Visible");
				if (visibleElem!=null)
				{
					GfxProperties.SetVisible((IGfxObject) obj, 0, (bool) ParseValue(obj, 
						visibleElem.Attribute("value").Value, typeof(bool)));
				}
			}

			if (obj is IAttachableChild)
			{
				var attachParentElem = elem.Element("AttachmentParent");
				if (attachParentElem!=null)
				{
					var station = obj.ContainingProject as Station;
					if (station!=null)
					{
						// Any current parent is detached first; an empty parentId, an unknown
						// parent or an unparsable matrix leaves the object detached.
						var attach = station.Attachments.FirstOrDefault(a => a.AttachmentChild==obj && 
							a.AttachmentParent is IAttachableParent);
						if (attach!=null)
							((IAttachableParent) attach.AttachmentParent).Detach((IAttachableChild) obj);
						var parentId = attachParentElem.Attribute("parentId").Value;
						var parent = string.IsNullOrEmpty(parentId) ? (IAttachableParent) null : 
							station.GetObjectFromUniqueId(parentId) as IAttachableParent;
						var matrix = new Matrix4();
						if (parent!=null && Matrix4.TryParse(attachParentElem.Attribute("matrix").Value, out matrix))
							parent.Attach((IAttachableChild) obj, true, matrix);
					}
				}
			}

			if (values.HasFlag(ObjectStates.Attachments))
			{
				var station = obj.ContainingProject as Station;
				if (station!=null)
				{
					// Attachments are copied to a list so detaching doesn't happen while
					// enumerating station.Attachments.
					var attachments = new List<Attachment>();
					foreach (var a in station.Attachments)
						if (a.AttachmentParent==obj) attachments.Add(a);
					foreach (var a in attachments)
					{
						var parent = a.AttachmentParent as IAttachableParent;
						var child = a.AttachmentChild as IAttachableChild;
						if (parent!=null && child!=null)
							parent.Detach(child);
					}
					// Children listed in the saved Attachment elements are reattached, only when
					// this object is an attachable parent.
					foreach (var a in elem.Elements("Attachment"))
					{
						var parent = obj as IAttachableParent;
						var child = station.GetObjectFromUniqueId(a.Attribute("childId").Value) as IAttachableChild;
						var matrix = new Matrix4();
						if (parent!=null && child!=null && Matrix4.TryParse(a.Attribute("matrix").Value, out matrix))
							parent.Attach(child, true, matrix);
					}
				}
			}
		}

		[ExcludeFromCodeCoverage]
		async Task LoadControllerState(XElement elem, RsIrc5Controller ctrl)
		{
			// IO signals are set before persistent variables.
			await LoadIOs(elem, ctrl);
			await LoadVariables(elem, ctrl);
		}

		#region Private helper methods

		/// <summary>
		/// Type names starting with the RobotStudio namespace are read as unique IDs of project
		/// objects. Arrays are split on spaces and each item converted. Vector3 and Matrix4 fall
		/// back to their default when parsing fails. Colors are ARGB integers, e.g. "-65536"
		/// (0xFFFF0000) is opaque red, and a bad value gives 0, transparent black.
		/// </summary>
		object ParseValue(ProjectObject prjObj, string value, Type type)
		{
			if (type.FullName.StartsWith("ABB.Robotics.RobotStudio"))
				return prjObj.ContainingProject.GetObjectFromUniqueId(value);

			if (type.IsArray)
			{
				var strArr = value.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				var arr = new ArrayList();
				foreach (var str in strArr) 
					arr.Add(Convert.ChangeType(str, type.GetElementType(), _format));
				return arr.ToArray(type.GetElementType());
			}
			
			if (type==typeof(Vector3))
			{
				Vector3 v;
				Vector3.TryParse(value, out v);
				return v;
			}
			if (type==typeof(Matrix4))
			{
				Matrix4 m;
				Matrix4.TryParse(value, out m);
				return m;
			}
			if (type==typeof(Color))
			{
				int col;
				int.TryParse(value, out col);
				return Color.FromArgb(col);
			}

			return Convert.ChangeType(value, type, _format);
		}

        [ExcludeFromCodeCoverage]
		async Task LoadIOs(XElement elem, RsIrc5Controller ctrl)
		{
			// Without config data no signal is set.
			var cfgData = VcManager.GetConfigData(ctrl);
			if (cfgData == null)
				return;

			foreach (var e in elem.Elements("IOSignal"))
			{
				var sigName = e.Attribute("name").Value;
				if (sigName == null)
					continue;

				var val = e.Attribute("value").Value;
				
				// Any failure on one signal skips just that signal.
				try
				{
					var signal = cfgData.IOConfiguration.GetSignal(sigName) as RobRetainedIOSignal;
					if (signal == null)
						continue;

					// Physical values are used for analog outputs and digital inputs and outputs,
					// but not for analog inputs.
					var asPhysical = signal.Type == RobIOSignalType.AnalogOutput || signal.Type == RobIOSignalType.DigitalInput 
						|| signal.Type == RobIOSignalType.DigitalOutput;
					
					if (signal.Type == RobIOSignalType.AnalogOutput || signal.Type == RobIOSignalType.AnalogInput)
						await ApiServices.Controller.SetIOValue(ctrl, sigName, Convert.ChangeType(val, typeof(double), _format), 
							asPhysical);
					else
						await ApiServices.Controller.SetIOValue(ctrl, sigName, Convert.ChangeType(val, typeof(int), _format), 
							asPhysical); 
				}
				catch (Exception)
				{
					// ignore..
				}
			}
		}

        [ExcludeFromCodeCoverage]
		async Task LoadVariables(XElement elem, RsIrc5Controller ctrl)
		{
			var conn = ctrl.GetControllerConnection();
			// All variables are written under one RwAccess mastership hold, and a failed write is
			// skipped.
			await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.RwAccess, async () =>
			{
				foreach (var e in elem.Elements("PersVariabel"))
				{
					try
					{
						var val = e.Attribute("value").Value;
						var symbolURL = e.Attribute("symbolURL").Value;
						await conn.RobData.SetValue(symbolURL, val);
					}
					catch (Exception)
					{
						// ignore..
					}
				}
			});
		}
		#endregion

		/// <summary>
		/// Invariant culture means "1.5" parses the same on every locale.
		/// </summary>
		static IFormatProvider _format = CultureInfo.InvariantCulture;
	}
}
