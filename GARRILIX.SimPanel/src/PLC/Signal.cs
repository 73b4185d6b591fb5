using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using GARRILIX.Plcsim;
using GARRILIX.SimPanel.GUI.Controls;
using GARRILIX.SimPanel.GUI.Controls.Base;

namespace GARRILIX.SimPanel.PLC
{
	class Signal : DeviceItemUpdater, IControlSerializable
	{
		const string XML_NODE_NAME_LAMP      = "Lamp";
		const string XML_NODE_NAME_SWITCH    = "Switch";

		const string XML_ATTR_PLC      = "plc";
		const string XML_ATTR_ADDRESS  = "address";
		const string XML_ATTR_TYPE     = "type";

		int m_plcInstance;
		bool m_inversed;
		ISignalUpdater m_parentControl;
		bool m_value;
		SignalList m_parentList;
		string m_plcPath = "";
		ActiveStateList m_selectorActiveStates = new ActiveStateList();
		PlcQuality m_quality = PlcQuality.Good;

		/// <summary>
		/// Instance 1 with an empty address, so the signal is neither input nor output and Type
		/// reads "None".
		/// </summary>
		public Signal()
			: this(1, "", "")
		{
		}

		public Signal(int plcInstance, string plcPath, string switchType, 
						ArrayList selectorActiveStates)
			: this(plcInstance, plcPath, switchType)
		{
			// Every element of the list must be a boxed int.
			foreach (int state in selectorActiveStates)
				m_selectorActiveStates.Add(new ActiveState(state));
		}

		Signal(int plcInstance, string plcPath, string switchType)
		{
			m_plcInstance = plcInstance;
			// Uppercasing lets IsInput and IsOutput find lowercase addresses; only the exact text
			// "NC" sets inversion.
			m_plcPath   = plcPath.ToUpper();

			// Initialize value
			if (switchType.Equals("NC"))
				m_inversed = true;
		}

		// Signal parameters
		[Browsable(true)]
		public int Index
		{
			// The position is 1-based, and 0 both when no list is set and when the list does not
			// contain the signal, since IndexOf gives -1.
			get {
				if (m_parentList != null)
					return m_parentList.IndexOf(this) + 1;
				else
					return 0;
			}
		}

		[Browsable(true)]
		public string Type
		{
			get
			{
				if (IsInput)
				{
					if (m_inversed == false)
						return "NO Switch";
					else
						return "NC Switch";
				}
				else if (IsOutput)
				{
					return XML_NODE_NAME_LAMP;
				}
				else
				{
					return "None";
				}
			}
			// "None" clears the address and leaves the inversion flag as it was; NO and NC are
			// applied only to inputs, and any other text is ignored.
			set
			{
				if (value.CompareTo("None") == 0)
				{
					m_plcPath = "";
				}
				else if (IsInput && value.CompareTo("NO Switch") == 0)
				{
					m_inversed = false;
				}
				else if (IsInput && value.CompareTo("NC Switch") == 0)
				{
					m_inversed = true;
				}
			}
		}

		[Browsable(true)]
		public string PLCSIM
		{
			get
			{
				return m_plcInstance.ToString();
			}
			set
			{
				try
				{
					// Unparsable text keeps the previous instance number.
					m_plcInstance = Int32.Parse(value);
				}
				catch
				{
				}
			}
		}

		[Browsable(true)]
		public string Address
		{
			get
			{
				return m_plcPath;
			}
			set
			{
				// Spaces are removed, so "i 0.1" becomes "I0.1"; the parent control must be a
				// FormPlcControl, because the cast below runs on every set.
				m_plcPath = value.ToUpper().Replace(" ", "");
				((FormPlcControl)m_parentControl).SetIllumination();
			}
		}

		[Browsable(true)]
		public string ActiveStates
		{
			get
			{
				// States are joined with ", ", e.g. 1 and 3 give "1, 3".
				string states = "";
				for (int i = 0; i < m_selectorActiveStates.Count; i++)
				{
					states += m_selectorActiveStates[i].State;
					if (i < m_selectorActiveStates.Count - 1)
						states += ", ";
				}
				return states;
			}
			set
			{
				m_selectorActiveStates.RemoveRange(0, m_selectorActiveStates.Count);

				// Only numbers at the start separated by spaces or commas are taken, so "1, 3;5"
				// yields 1 and 3; numbers too large for Int32 are skipped.
				Regex re = new Regex(@"^((?<value>[0-9]+)[ ,]*)*",
										RegexOptions.IgnoreCase);
				Match ma = re.Match(value);
				if (ma.Success && ma.Groups["value"].Success)
				{	
					foreach (Capture capture in ma.Groups["value"].Captures)
					{
						try
						{
							m_selectorActiveStates.Add(new ActiveState(Int32.Parse(capture.Value)));
						}
						catch
						{
						}
					}
				}
			}
		}

		public bool IsStartElementOfType(XmlReader reader)
		{
			return (reader.IsStartElement(XML_NODE_NAME_LAMP)
					|| reader.IsStartElement(XML_NODE_NAME_SWITCH));
		}

		[Browsable(false)]
		public string XmlNodeName
		{
			get
			{
				if (IsInput)
					return XML_NODE_NAME_SWITCH;
				else if (IsOutput)
					return XML_NODE_NAME_LAMP;
				else
					return "Signal";
			}
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlNodeName);

			if (IsInput)
			{
				// Only inputs carry the NO/NC type attribute.
				writer.WriteAttributeString(XML_ATTR_TYPE, 
											m_inversed == true ? "NC" : "NO");
			}
			writer.WriteAttributeString(XML_ATTR_PLC,
					m_plcInstance.ToString());
			writer.WriteAttributeString(XML_ATTR_ADDRESS, m_plcPath);

			foreach (ActiveState activeState in m_selectorActiveStates)
				activeState.WriteXml(writer);

			writer.WriteEndElement();
		}

		public void ReadXml(XmlReader reader)
		{
			if (IsStartElementOfType(reader))
			{
				bool isEmptyElement = reader.IsEmptyElement;

				// Missing attributes keep their current values; any type other than "NC" means NO.
				// The address is stored as read, without uppercasing or space removal, and states
				// are appended to the existing list.
				if (reader.MoveToAttribute(XML_ATTR_TYPE))
				{
					m_inversed = reader.Value.CompareTo("NC") == 0;
				}
				if (reader.MoveToAttribute(XML_ATTR_PLC))
				{
					try
					{
						m_plcInstance = Int32.Parse(reader.Value);
					}
					catch
					{
					}
				}
				if (reader.MoveToAttribute(XML_ATTR_ADDRESS))
				{
					m_plcPath = reader.Value;
				}
				
				reader.ReadStartElement();
				if (!isEmptyElement)
				{
					while (reader.IsStartElement())
					{
						if (new ActiveState().IsStartElementOfType(reader))
						{
							ActiveState activeState = new ActiveState();
							activeState.ReadXml(reader);
							m_selectorActiveStates.Add(activeState);
						}
						else
						{
							reader.Skip();
						}
					}
					reader.ReadEndElement();
				}
			}
		}

		public override void GetParameters(out Int32 plcInstance, 
											out string plcPath, out object value)
		{
			plcInstance = m_plcInstance;
			plcPath = m_plcPath;

			// The value is reported as false here.
			value = false;
		}

		/// <summary>
		/// Any quality other than Good turns the output off; a Good value must be a boxed bool.
		/// </summary>
		public override void ServerToClient(PlcQuality quality, object value)
		{
			// set output only if PLC connection is good
			if (quality.Equals(PlcQuality.Good))
				m_parentControl.SetOutput((bool)value);
			else 
				m_parentControl.SetOutput(false);

				// communication should be up, switch quality back to "Good"
			if (quality.Equals(PlcQuality.Bad_CommFailure))
				m_quality = PlcQuality.Good;
		}

		public override void ServerFromClient(out PlcQuality quality,
												out object value)
		{
			// Shares the lock with SetInput, so the value and quality are read and reset together.
			lock (this)
			{
				value = m_value;
				quality = m_quality;
				m_quality = PlcQuality.Bad;
			}
		}

		[Browsable(false)]
		public ISignalUpdater ParentControl
		{
			set
			{
				m_parentControl = value;
			}
		}

		[Browsable(false)]
		public SignalList ParentList
		{
			set {
				m_parentList = value;
			}
		}

		[Browsable(false)]
		public bool IsInput
		{
			get
			{
				// The address is uppercased when set through the constructor or Address, so "I0.0"
				// is an input, "Q4.1" an output and an empty address neither.
				return (m_plcPath.Contains("I") == true);
			}
		}

		[Browsable(false)]
		public bool IsOutput
		{
			get
			{
				return (m_plcPath.Contains("Q") == true);
			}
		}

		public void AddActiveState(int state)
		{
			m_selectorActiveStates.Add(new ActiveState(state));
		}

		public void SetInput(object value, bool force)
		{
			lock (this)
			{
				// Value types other than bool and int leave the value unchanged.
				bool newValue = m_value;

				if (typeof(Boolean).IsInstanceOfType(value))
				{
					// An NC switch inverts: a pressed value true is stored as false.
					newValue = (bool)value ^ m_inversed;
				}
				else if (typeof(Int32).IsInstanceOfType(value))
				{
					// Check switch active states
					bool found = false;
					// An int is a selector position: with states 1 and 3, a value of 3 is found,
					// giving true for NO and false for NC.
					foreach (ActiveState state in m_selectorActiveStates)
						if (state.State == (int)value)
						{
							found = true;
							break;
						}
					newValue = (found ^ m_inversed);
				}

				// force republishes an unchanged value; setting quality Good makes the value
				// pending for ServerFromClient.
				if (force || m_value != newValue)
				{
					m_value = newValue;
					m_quality = PlcQuality.Good;
				}
			}
		}
	}

	class ActiveStateList : List<ActiveState> 
	{
	}

	class ActiveState : IControlSerializable
	{
		const string XML_NODE_NAME = "Active";
		const string XML_ATTR_STATE = "state";

		/// <summary>
		/// Stays -1 until a state is passed in or read from XML.
		/// </summary>
		int m_state = -1;

		public ActiveState()
		{
		}

		public ActiveState(int state)
		{
			m_state = state;
		}

		public bool IsStartElementOfType(XmlReader reader)
		{
			return reader.IsStartElement(XML_NODE_NAME);
		}

		public string XmlNodeName
		{
			get
			{
				return XML_NODE_NAME;
			}
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlNodeName);

			writer.WriteAttributeString(XML_ATTR_STATE,
					m_state.ToString());

			writer.WriteEndElement();
		}

		public void ReadXml(XmlReader reader)
		{
			if (IsStartElementOfType(reader))
			{
				bool isEmptyElement = reader.IsEmptyElement;

				if (reader.MoveToAttribute(XML_ATTR_STATE))
				{
					try
					{
						m_state = Int32.Parse(reader.Value);
					}
					catch
					{
					}
				}

				// Child elements of an Active element are skipped.
				reader.ReadStartElement();
				if (!isEmptyElement)
				{
					while (reader.IsStartElement())
						reader.Skip();
					reader.ReadEndElement();
				}
			}
		}

		public int State
		{
			get { return m_state; }
			set { m_state = value; }
		}
	}
}
