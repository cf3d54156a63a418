/*
 * Provides one process-wide database helper. Its ConnectionString override returns whatever the
 * public _ConnectionString field holds at the time, so that field must be assigned before any data
 * access reads it.
 */
using InventoryPlusPlugIn;
using System;

namespace OpticalPlugin.Helper
{
    /// <summary>
    /// Database helper for Optical Plugin.
    /// Extends InvPlusDBProvider.DBHelperInvPlus to provide shared connection and command infrastructure.
    /// </summary>
    public class DBHelper : InvPlusDBProvider.DBHelperInvPlus
    {
        /// <summary>Event fired when a child form needs to trigger a method on the parent presenter.</summary>
        public EventHandler<PluginEventArgs> EstimationTrigerParentMethodhandler;

        /// <summary>Shared connection string supplied by LanmeMex-POS at plugin start.</summary>
        public string _ConnectionString;

        /// <summary>Connection string exposed to all DAOs via Dapper.</summary>
        public override string ConnectionString => _ConnectionString;

        /// <summary>
        /// Created on the first read of Instance; every later read returns the same object, so one
        /// assignment of _ConnectionString is seen everywhere.
        /// </summary>
        private static DBHelper instance;

        /// <summary>
        /// The private constructor leaves Instance as the only way to get a helper.
        /// </summary>
        private DBHelper() { }

        /// <summary>Singleton — lazy-loaded on first access.</summary>
        public static DBHelper Instance
        {
            get
            {
                if (instance == null)
                    instance = new DBHelper();
                return instance;
            }
        }
    }
}
