/*
 * Writes form values into a Grasshopper definition, recomputes it and bakes chosen outputs into
 * the active Rhino document. Execute runs three steps in a fixed order. First, UpdateParameters
 * writes each value into every canvas parameter whose nickname matches its key and expires that
 * parameter without solving. Next, one NewSolution call recomputes the definition. Last,
 * BakeOutputGeometry bakes every parameter whose nickname is classed as an output onto a layer
 * that EnsureLayer finds or creates. An error in a single parameter is reported and skipped, while
 * an error in the whole run is reported and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BelviRel.Grasshopper.Core.Convention;
using BelviRel.Grasshopper.Core.Rendering;
using BelviRel.Grasshopper.Plugin.Reflection;
using BelviRel.Grasshopper.Plugin.Telemetry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;

namespace BelviRel.Grasshopper.Plugin.Execution
{
    /// <summary>
    /// The result of executing a Grasshopper definition and baking output geometry.
    /// </summary>
    public class ExecutionResult
    {
        public int UpdatedParametersCount { get; }
        public int BakedObjectCount { get; }
        public IReadOnlyList<Guid> BakedIds { get; }

        public ExecutionResult(int updatedCount, int bakedCount, IReadOnlyList<Guid> bakedIds)
        {
            UpdatedParametersCount = updatedCount;
            BakedObjectCount = bakedCount;
            // A null id list becomes an empty array, so BakedIds is never null.
            BakedIds = bakedIds ?? Array.Empty<Guid>();
        }
    }

    /// <summary>
    /// Executes a parsed Grasshopper definition in-process and bakes output
    /// geometry directly into the active Rhino document.
    /// </summary>
    public static class GhDefinitionExecutor
    {
        /// <summary>
        /// Updates document parameters based on FormModel values, recomputes solution, and bakes geometry.
        /// </summary>
        /// <param name="document">The Grasshopper document to execute.</param>
        /// <param name="model">The user form inputs model with mapped control values.</param>
        /// <param name="bake">If true, bakes output geometry to the Rhino document.</param>
        /// <param name="layerName">Destination Rhino layer name.</param>
        /// <returns>Execution result containing update and bake counts.</returns>
        public static ExecutionResult Execute(
            GH_Document document,
            FormModel model,
            bool bake = true,
            string layerName = "BelviRel::Grasshopper")
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (model == null) throw new ArgumentNullException(nameof(model));

            // Any exception escaping the three steps is reported with the document name, the bake
            // flag and the layer, logged as an error usage event, and then rethrown unchanged so
            // the caller still sees it.
            try
            {
                // 1. Parameter Update
                int updatedCount = UpdateParameters(document, model);

                // 2. Recompute
                document.NewSolution(false);

                // 3. Bake
                int bakedCount = 0;
                // The solve above runs only once, after all values are in, because
                // UpdateParameters only expires parameters. Passing false leaves objects that were
                // not expired with their cached results. The list starts out empty so the result
                // stays valid when baking is skipped or Rhino has no active document.
                var bakedIds = new List<Guid>();
                if (bake && RhinoDoc.ActiveDoc != null)
                {
                    bakedIds = BakeOutputGeometry(document, layerName);
                    bakedCount = bakedIds.Count;
                }

                UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.Execute", "ok");

                return new ExecutionResult(updatedCount, bakedCount, bakedIds);
            }
            catch (Exception ex)
            {
                ErrorDumpClient.SendError(ex, "GhDefinitionExecutor.Execute", false, new Dictionary<string, object>
                {
                    { "document_name", document.DisplayName ?? "unnamed" },
                    { "bake_requested", bake },
                    { "layer_name", layerName }
                });
                UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.Execute", "error");
                throw;
            }
        }

        /// <summary>
        /// Updates document source parameters with the values provided in the FormModel.
        /// </summary>
        /// <param name="document">The Grasshopper document.</param>
        /// <param name="model">The FormModel with user inputs.</param>
        /// <returns>The count of parameters updated.</returns>
        public static int UpdateParameters(GH_Document document, FormModel model)
        {
            // Each canvas parameter looks up its nickname in this map. Keys with no matching
            // parameter are ignored, and a null value leaves its parameter untouched.
            var values = model.GetValues();
            var count = 0;

            // Only top-level canvas objects that are themselves parameters are visited, such as
            // sliders, toggles and panels. Parameters that share a nickname all receive the same
            // value.
            foreach (var obj in document.Objects)
            {
                if (!(obj is IGH_Param param))
                    continue;

                // Match parameter name with FormModel key
                if (values.TryGetValue(param.NickName, out var val) && val != null)
                {
                    // A failure on one parameter is reported as non-fatal and the loop continues,
                    // so the count includes only parameters that were applied.
                    try
                    {
                        if (ApplyValueToParam(param, val))
                        {
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorDumpClient.SendError(ex, "GhDefinitionExecutor.UpdateParameters", true, new Dictionary<string, object>
                        {
                            { "param_name", param.NickName },
                            { "param_type", param.GetType().Name }
                        });
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Returns true when the parameter has been expired for the next solve. Every branch
        /// expires with false, so nothing recomputes until Execute calls NewSolution.
        /// </summary>
        private static bool ApplyValueToParam(IGH_Param param, object value)
        {
            if (param is GH_NumberSlider slider)
            {
                // The value is parsed from its string form using the current culture, so "2.5"
                // becomes 2.5m; text that is not a number leaves the slider unchanged and returns
                // false.
                if (decimal.TryParse(value.ToString(), out var decVal))
                {
                    slider.SetSliderValue(decVal);
                    slider.ExpireSolution(false);
                    return true;
                }
            }
            else if (param is GH_BooleanToggle toggle)
            {
                // Accepts True or False in any letter case; values such as 1 or yes fail to parse
                // and return false.
                if (bool.TryParse(value.ToString(), out var boolVal))
                {
                    toggle.Value = boolVal;
                    toggle.ExpireSolution(false);
                    return true;
                }
            }
            else if (param is GH_Panel panel)
            {
                // Panels take any value as text, so this branch always succeeds.
                panel.UserText = value.ToString();
                panel.ExpireSolution(false);
                return true;
            }
            else
            {
                // Default parameter
                param.ExpireSolution(false);
                // Any other parameter type is expired without receiving the value and is still
                // counted as updated.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Bakes output geometry from the document to the active Rhino document, creating layers if needed.
        /// </summary>
        /// <param name="document">The Grasshopper document.</param>
        /// <param name="layerName">The destination Rhino layer path.</param>
        /// <returns>List of baked object Guids.</returns>
        public static List<Guid> BakeOutputGeometry(GH_Document document, string layerName)
        {
            var bakedIds = new List<Guid>();
            var doc = RhinoDoc.ActiveDoc;
            // Without an active Rhino document nothing is baked and an empty list is returned.
            if (doc == null)
                return bakedIds;

            // Ensure layer exists
            int layerIndex = EnsureLayer(doc, layerName, Color.FromArgb(0, 120, 215)); // BelviRel Electric Blue

            // One attributes object carries the layer index to every bake call below.
            var attributes = new ObjectAttributes
            {
                LayerIndex = layerIndex
            };

            // Find output parameter keys using naming conventions
            var parameters = GhDocumentParameterWalker.Walk(document);
            // Output nicknames are collected case-insensitively, so an output named Result also
            // matches a canvas parameter named RESULT.
            var outputNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parameters)
            {
                if (GHModifiersNamingConvention.Classify(p) == ParameterRole.Output || GHModifiersNamingConvention.IsGeometryPipeOutput(p))
                {
                    outputNames.Add(p.NickName);
                }
            }

            // Bake all bake-aware params with output names
            foreach (var obj in document.Objects)
            {
                // Canvas objects are matched to outputs by nickname alone, so every parameter that
                // shares an output nickname is baked.
                if (obj is IGH_Param param && outputNames.Contains(param.NickName))
                {
                    try
                    {
                        IGH_BakeAwareObject aware = param as IGH_BakeAwareObject;
                        // A parameter that can bake itself appends its own ids to bakedIds.
                        // Otherwise each non-null item in its current data tree is baked one at a
                        // time, and only items whose bake reports success add an id.
                        if (aware != null && aware.IsBakeCapable)
                        {
                            // Bake via object
                            aware.BakeGeometry(doc, attributes, bakedIds);
                        }
                        else
                        {
                            // Fallback to VolatileData
                            IGH_Structure structure = param.VolatileData;
                            if (structure == null || structure.DataCount == 0)
                                continue;

                            foreach (var goo in structure.AllData(true))
                            {
                                if (goo is IGH_BakeAwareData bakeData)
                                {
                                    if (bakeData.BakeGeometry(doc, attributes, out var guid))
                                    {
                                        bakedIds.Add(guid);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing parameter is reported as non-fatal and skipped, and ids baked
                        // before it stay in the list.
                        ErrorDumpClient.SendError(ex, "GhDefinitionExecutor.BakeOutputGeometry", true, new Dictionary<string, object>
                        {
                            { "param_name", param.NickName }
                        });
                    }
                }
            }

            if (bakedIds.Count > 0)
            {
                doc.Views.Redraw();
            }

            return bakedIds;
        }

        /// <summary>
        /// Looks the name up as a full layer path, passing -1 as the not-found result. Only when
        /// nothing is found is each missing level of the path (such as BelviRel, then Grasshopper
        /// under it) added, in the given colour if there is one, and the index of the last level
        /// is returned. The MCP bridge's bake uses it too.
        /// </summary>
        internal static int EnsureLayer(RhinoDoc doc, string layerName, Color? colour)
        {
            int index = doc.Layers.FindByFullPath(layerName, -1);
            if (index >= 0)
                return index;

            var path = "";
            foreach (var name in layerName.Split(new[] { "::" }, StringSplitOptions.None))
            {
                var parentId = index >= 0 ? doc.Layers[index].Id : Guid.Empty;
                path = path.Length == 0 ? name : path + "::" + name;
                index = doc.Layers.FindByFullPath(path, -1);
                if (index >= 0)
                    continue;

                var layer = new Layer
                {
                    Name = name,
                    ParentLayerId = parentId
                };
                if (colour.HasValue)
                    layer.Color = colour.Value;
                index = doc.Layers.Add(layer);
            }
            return index;
        }
    }
}
