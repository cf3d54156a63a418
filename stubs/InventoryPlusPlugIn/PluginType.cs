/*
 * Stand-in for the host program's plug-in kinds: the places in the host where a plug-in can
 * appear. Only the values that the plug-in uses are here.
 */
namespace InventoryPlusPlugIn
{
    public enum PluginType
    {
        BusinessChartView,
        DashBoard
    }
}
