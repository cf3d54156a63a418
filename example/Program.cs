/*
 * Does the host program's part for the optical plug-in: composes it through MEF, hands it the
 * company database, handles the events it raises and asks it for its view.
 * Usage: dotnet run --project example -- <company database path>
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using InventoryPlusPlugIn;
using OpticalPlugin;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Example <company database path>");
    return 1;
}

// An AssemblyCatalog over the plug-in fails here on its WPF types, so the exported type is
// catalogued alone.
using var container = new CompositionContainer(new TypeCatalog(typeof(OpticalService)));
IVisualPlugin plugin = container.GetExportedValue<IVisualPlugin>();

plugin.PropertyChanged += (s, e) => Console.WriteLine($"PropertyChanged: {e.PropertyName}");
plugin.RaisePluginEvent += (s, e) =>
{
    dynamic p = e.param;
    if (p.Action != "OpenSalesForEstimation") return;
    Console.WriteLine($"OpenSalesForEstimation: BillNo={p.BillNo} BillDate={p.BillDate} LocationId={p.LocationId} WaiterHint={p.WaiterHint}");
    // The host opens its sales screen here, and calls back when it closes.
    Action onClosed = p.OnClosed;
    onClosed?.Invoke();
};

plugin.Connection = $"Data Source={args[0]};Version=3;";

Console.WriteLine($"Name: {plugin.Name}");
Console.WriteLine($"Extention: {string.Join(", ", plugin.Extention)}");
Console.WriteLine($"Permission: {plugin.Permission}");
Console.WriteLine($"image: {plugin.image?.Length ?? 0} bytes");

dynamic refresh = new ExpandoObject();
refresh.Action = "RefreshJobs";
plugin.Func(refresh);

// The dashboard's Bill button makes this call for a lab job; the page itself needs Windows.
OpticalService.TriggerOpenSalesForEstimation("EST-1001", 1, "Dr. Rao", DateTime.Today,
    () => Console.WriteLine("OnClosed: the dashboard reloads its jobs"));

try
{
    Console.WriteLine($"View: {plugin.GetView().GetType().FullName}");
}
catch (Exception ex)
{
    Console.WriteLine($"View: {ex.GetType().Name}: {ex.Message}");
}
return 0;
