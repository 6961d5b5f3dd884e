using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using BelviRel.Grasshopper.Plugin.Mcp;
using BelviRel.Grasshopper.Plugin.Telemetry;

namespace BelviRel.Grasshopper.Plugin
{
    /// <summary>
    /// Grasshopper plugin entry point. Loaded by Grasshopper via the standard
    /// DLL-discovery mechanism: Grasshopper scans its user-objects and
    /// Components folders at startup, loads any DLL whose AssemblyInfo
    /// descriptor extends <see cref="GH_AssemblyInfo"/>, and surfaces the
    /// declared plugin name + icon in the toolbar.
    /// </summary>
    public class BelviRelGrasshopperPluginInfo : GH_AssemblyInfo
    {
        // Cache the loaded Bitmap so Grasshopper can dispose it without
        // invalidating our handle — multiple GH queries hit Icon side by
        // side during toolbar paint.
        private static Bitmap _cachedIcon;

        /// <summary>
        /// Plugin's display name in the Grasshopper toolbar.
        /// </summary>
        public override string Name => "BelviRel for Grasshopper";

        /// <summary>
        /// 24x24 PNG icon. Embedded as a resource so the DLL is self-contained.
        ///
        /// GH dispose-owns the returned Bitmap after it reads it once. Returning
        /// a freshly-constructed Bitmap on every invocation hands GH a handle
        /// it's about to dispose mid-paint = "object is currently in use
        /// elsewhere" GDI+ exception. Cache the Bitmap once on
        /// first access so GH's disposal doesn't kill our handle.
        /// </summary>
        public override Bitmap Icon
        {
            get
            {
                return _cachedIcon ?? (_cachedIcon = LoadIcon());
            }
        }

        /// <summary>
        /// Short tooltip describing the plugin's main capability.
        /// </summary>
        public override string Description => "BelviRel Grasshopper Plugin: parameter-reflection, " +
                                              "auto-generated Eto form UI, re-solve & bake loop, " +
                                              "ErrorDump and telemetry integration.";

        /// <summary>
        /// Stable GUID identifying this plugin. Grasshopper uses it to
        /// disambiguate two different plugins that happen to use the same
        /// display name. Generated once per plugin and never reused.
        /// </summary>
        public override Guid Id => new Guid("0f1b1128-6658-459a-870e-e510c23c3f8e");

        /// <summary>
        /// Constructor — Grasshopper invokes it once when the plugin is loaded.
        /// We log a usage event so analytics can see Grasshopper adoption.
        /// This is fire-and-forget; even if the endpoint is unreachable,
        /// the plugin loads normally.
        /// </summary>
        public BelviRelGrasshopperPluginInfo()
        {
            UsageLoggerClient.RecordUsage(
                functionName: "BelviRel.Grasshopper.PluginLoaded",
                result: "ok");

            // Try the localhost listener; it must never throw into the GH plugin-load path.
            try { GrasshopperMcpBridge.Start(21049); }
            catch { /* GrasshopperMcpBridge.Start already wraps; this is defence-in-depth. */ }
        }

        /// <inheritdoc />
        public override string AuthorName => "Sample Design Studio";

        /// <inheritdoc />
        public override string AuthorContact => "https://plugins.example/grasshopper-form";

        /// <summary>
        /// Loads the embedded plugin_icon.png. Returns null if no icon is
        /// embedded (Grasshopper handles null fine — uses a default).
        /// </summary>
        private static Bitmap LoadIcon()
        {
            try
            {
                Assembly assembly = typeof(BelviRelGrasshopperPluginInfo).Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(
                    "BelviRel.Grasshopper.Plugin.Resources.plugin_icon.png"))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
            }
            catch
            {
                // No icon = use Grasshopper's default. Never throw out of
                // the assembly-info class — a load failure here would block
                // the entire plugin from registering.
            }
            return null;
        }
    }
}
