/*
 * Holds the PlcRange blocks that together cover all added items and hands them out one at a time
 * in a repeating cycle. AddItem puts each item into the first range that accepts it, or starts a
 * new range, and then restarts the cycle, because an ArrayList enumerator cannot continue after
 * the list changes.
 */
using System;
using System.Collections;

namespace GARRILIX.Plcsim
{
	public class PlcImage : IDisposable
	{
		public ArrayList RangeList { get { return m_rangeList; } }
		private ArrayList m_rangeList = new ArrayList();
		IEnumerator m_enumerator;

		#region Class management
		public PlcImage()
		{
			Reset();
		}

		public void Dispose()
		{
			lock(this)
			{
				foreach(PlcRange item in m_rangeList)
				{
					item.Dispose();
				}
				m_rangeList.RemoveRange(0, m_rangeList.Count);
			}
		}
		#endregion
		
		#region Range management
		public bool AddItem(PlcItem item)
		{
			foreach (PlcRange range in m_rangeList)
			{
				if (range.AddItem(item))
				{
					Reset();
					return true;
				}
			}
			m_rangeList.Add(new PlcRange(item));
			Reset();
			return true;
		}
	
		public bool RangeNext(out PlcRange range)
		{
			lock(this)
			{
				range = null;
				bool status = m_enumerator.MoveNext();
				if (status)
				{
					range = (PlcRange)(m_enumerator.Current);
				}
				else
				{
					// At the end of the list the cycle restarts from the first range, so false
					// comes back only when there are no ranges.
					Reset();
					status = m_enumerator.MoveNext();
					if (status)
					{
						range = (PlcRange)(m_enumerator.Current);
					}
				}
				return status;
			}
		}

		public bool RangeCurrent(out PlcRange range)
		{
			range = null;
			try
			{
				// Current throws before the first RangeNext and after the end of the list, which
				// is reported as false.
				range = (PlcRange)(m_enumerator.Current);
				return true;
			}
			catch
			{
				return (false);
			}
		}
		#endregion

		#region Private methods
		private void Reset()
		{
			lock(this)
			{
				m_enumerator = m_rangeList.GetEnumerator();
			}
		}
		#endregion
	}
}
