/*
 * Exercises OpticalService the way the host does: MEF composition, passing the connection string,
 * raising the open-sales event and calling Func. The service's Instance and the DB helper are
 * shared across the process, so a connection or subscriber set in one test can carry into the
 * next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using InventoryPlusPlugIn;
using OpticalPlugin;
using OpticalPlugin.Helper;
using Xunit;

// OpticalService.Instance and DBHelper.Instance are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpticalPlugin.Tests
{
    public class OpticalServiceTests
    {
        [Fact]
        public void Mef_composes_the_plugin_with_its_name_extension_points_and_icon()
        {
            // A TypeCatalog over the service alone is enough for MEF to find the IVisualPlugin
            // export.
            using var container = new CompositionContainer(new TypeCatalog(typeof(OpticalService)));
            var plugin = container.GetExportedValue<IVisualPlugin>();

            Assert.IsType<OpticalService>(plugin);
            Assert.Equal("Optical Shop", plugin.Name);
            Assert.Equal(new[] { PluginType.BusinessChartView, PluginType.DashBoard }, plugin.Extention);
            // Only the first four bytes, the start of the PNG signature, are compared to show the
            // icon is a PNG image.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, plugin.image[..4]);
        }

        [Fact]
        public void Connection_reaches_the_db_helper_with_its_path()
        {
            IVisualPlugin plugin = new OpticalService();
            // Setting Connection on a fresh service should reach the shared DBHelper. The helper
            // keeps the string and takes the database path from its Data Source.
            plugin.Connection = "Data Source=/data/shop.db;Version=3;";

            Assert.Equal("Data Source=/data/shop.db;Version=3;", DBHelper.Instance.ConnectionString);
            Assert.Equal("/data/shop.db", DBHelper.Instance.DBCompanyNamePath);
        }

        [Fact]
        public void Open_sales_for_estimation_raises_the_plugin_event_with_its_payload()
        {
            var service = new OpticalService();
            object sender = null;
            PluginEventArgs args = null;
            service.RaisePluginEvent += (s, e) => { sender = s; args = e; };
            bool closed = false;

            // The trigger is static, yet the sender is the service just created, so it goes
            // through the shared instance. The payload carries the bill number, the date, the
            // location as a long, the doctor as waiter hint and the close callback.
            OpticalService.TriggerOpenSalesForEstimation("EST-7", 4, "Dr. Rao", new DateTime(2026, 12, 1), () => closed = true);

            Assert.Same(service, sender);
            Assert.Equal(PluginType.BusinessChartView, args.pluginType);
            dynamic p = args.param;
            Assert.Equal("OpenSalesForEstimation", (string)p.Action);
            Assert.Equal("EST-7", (string)p.BillNo);
            Assert.Equal(new DateTime(2026, 12, 1), (DateTime?)p.BillDate);
            Assert.Equal(4L, (long)p.LocationId);
            Assert.Equal("Dr. Rao", (string)p.WaiterHint);
            ((Action)p.OnClosed)();
            Assert.True(closed);
        }

        [Fact]
        public void Open_sales_without_a_subscriber_goes_to_the_db_helper_handler()
        {
            // The handler is subscribed only while Connection is set and is removed before the
            // trigger, yet it still receives the bill number. Setting Connection is expected to
            // hand the handlers on to the DB helper, which serves the trigger when the service has
            // no subscriber.
            var service = new OpticalService();
            var raised = new List<string>();
            EventHandler<PluginEventArgs> handler = (s, e) => raised.Add((string)((dynamic)e.param).BillNo);
            service.RaisePluginEvent += handler;
            service.Connection = "Data Source=shop.db;Version=3;";
            service.RaisePluginEvent -= handler;

            OpticalService.TriggerOpenSalesForEstimation("EST-8", 1, null);

            Assert.Equal(new[] { "EST-8" }, raised);
        }

        [Fact]
        public void Func_refreshes_on_refresh_jobs_only()
        {
            IVisualPlugin plugin = new OpticalService();
            var changed = new List<string>();
            plugin.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            dynamic refresh = new ExpandoObject();
            // Action is matched in any case. Only the refresh raises a change, and it is raised
            // for Name.
            refresh.Action = "refreshjobs";
            plugin.Func(refresh);
            dynamic other = new ExpandoObject();
            other.Action = "Other";
            plugin.Func(other);
            // A payload without an Action member is only traced.
            plugin.Func(new ExpandoObject());

            Assert.Equal(new[] { "Name" }, changed);
        }
    }
}
