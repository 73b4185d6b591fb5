/*
 * Holds three compile-time string constants, two GUIDs and a dotted name, that identify the COM
 * class, its interface and its ProgID.
 */
namespace GARRILIX.SimPanel.COM
{
    static class SimPanelComInfo
    {
        public const string CLSID_SimPanelCom = "80C70C01-0DB8-40d4-B767-45D21FD3358D";
        public const string IID_ISimPanel = "C3481CB4-F6B5-408c-B37D-2012069F701E";
        public const string ProgId_SimPanelCom = "GARRILIX.SimPanel";
        
    }
}
