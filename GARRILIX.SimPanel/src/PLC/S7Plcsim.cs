/*
 * Gathers valid signals as PLC items in a shared static list, which RuntimeStart passes to one
 * static driver; RuntimeStop disposes that driver and clears the list.
 */
using System.Collections;
using GARRILIX.Plcsim;

namespace GARRILIX.SimPanel.PLC
{
    static class S7Plcsim
    {
        public static void AddSignal(Signal signal)
        {
            PlcItem plcItem = new PlcItem(signal);
            // Items that are not valid are dropped without notice.
            if (plcItem.IsValid)
            {
                m_itemList.Add(plcItem);
            }
        }

        public static void RuntimeStart()
        {
            m_plcDriver.Initialize(m_itemList, 100, 200);
        }

        public static void RuntimeStop()
        {
            m_plcDriver.Dispose();
            m_itemList.Clear();
        }

        static ArrayList m_itemList = new ArrayList();
        static PlcDriver m_plcDriver = new PlcDriver();

    }
}
