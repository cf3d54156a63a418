/*
 * Stand-in for the host program's plug-in contract. The host discovers plug-ins through MEF
 * exports of this interface, hands them a connection string, shows the view they return and
 * handles the events they raise. Only the members that the plug-in and example/ use are here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace InventoryPlusPlugIn
{
    public interface IVisualPlugin : INotifyPropertyChanged
    {
        string Name { get; set; }
        List<PluginType> Extention { get; }
        int Permission { get; }
        byte[] image { get; }
        string Connection { get; set; }

        event EventHandler<PluginEventArgs> RaisePluginEvent;

        void Func(dynamic paramIn);
        object GetView();
    }
}
