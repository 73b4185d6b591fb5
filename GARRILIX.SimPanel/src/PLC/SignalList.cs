/*
 * Keeps the signals of one FormPlcControl: adding or removing a signal sets or clears its links to
 * the control and the list, then has the control refresh its illumination.
 */
using System.Collections.Generic;

using GARRILIX.SimPanel.GUI.Controls;

namespace GARRILIX.SimPanel.PLC
{
	internal class SignalList : List<Signal>
	{
		private FormPlcControl m_parentControl;

		public SignalList(FormPlcControl control) : this()
		{
			m_parentControl = control;
		}

		new public void Add(Signal item)
		{
			base.Add(item);
			item.ParentControl = m_parentControl;
			item.ParentList = this;
			m_parentControl.SetIllumination();
		}

		new public void Remove(Signal item)
		{
			item.ParentControl = null;
			item.ParentList = null;
			base.Remove(item);
			m_parentControl.SetIllumination();
		}

		/// <summary>
		/// Private, so every list is created with its control.
		/// </summary>
		private SignalList()
		{
		}
	}
}
