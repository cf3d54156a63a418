/*
 * Stand-in for the host program's plug-in event arguments: the kind of plug-in that raised the
 * event and a payload the host reads by member name.
 */
using System;

namespace InventoryPlusPlugIn
{
    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }
}
