/*
 * Publishes Grasshopper geometry to the ARVR viewer and returns a QR code, viewer URL, room ID and
 * status. A solve with no geometry only reports a waiting status. When Publish is true it picks a
 * room ID and meshes each Brep, surface or mesh input. It then serializes the meshes to GLB with
 * GlbMeshSerializer, starts a background POST of those bytes and fetches a QR image for the viewer
 * URL. The QR bitmap, URL, room ID and status live in instance fields, so solves with Publish
 * false keep outputting the last published values. One static HttpClient, with a 15 second
 * timeout, serves both the upload and the QR fetch.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelviRel.Grasshopper.Plugin.Export;
using BelviRel.Grasshopper.Plugin.Telemetry;

namespace BelviRel.Grasshopper.Plugin.Components
{
    /// <summary>
    /// The seamless Grasshopper Bridge to BelviRel-ARVR Mobile Viewer.
    /// Simply drag this component, plug in any Breps/Meshes, set Publish to True,
    /// and it pushes the mesh over the network, yielding a QR code that opens
    /// the model in mobile Safari / Chrome.
    /// </summary>
    public class SeldenexARVRPublishComponent : GH_Component
    {
        // Static shared HTTP client to prevent socket exhaustion during multiple solves
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// These fields carry results between solves. They change only when Publish is true or, for
        /// _status, when geometry is missing.
        /// </summary>
        private Bitmap _qrBitmap;
        private string _status = "Ready";
        private string _currentUrl = "";
        private string _lastRoomId = "";

        public SeldenexARVRPublishComponent()
            : base(
                "BelviRel ARVR Publish",
                "ARVR",
                "Uploads 3D geometry to BelviRel-ARVR mobile viewer and outputs a scannable QR code.",
                "BelviRel",
                "Cloud"
            )
        { }

        public override Guid ComponentGuid => new Guid("E0006151-6152-4A0E-9CF4-498000006160");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Geometry is the only required input; without it SolveInstance stops before reading
            // the others.
            pManager.AddGeometryParameter("Geometry", "G", "Breps, Surfaces, or Meshes to view in Augmented Reality.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Publish", "Pub", "Set to true to push geometry to BelviRel-ARVR.", GH_ParamAccess.item, false);
            pManager.AddTextParameter("Room ID", "Room", "Optional custom room/session identifier. Generated if empty.", GH_ParamAccess.item, "");
            pManager.AddColourParameter("Color", "Col", "Optional default preview color for model materials.", GH_ParamAccess.item, Color.FromArgb(220, 220, 225));

            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("QR Code", "QR", "Scannable QR code bitmap to open the model on mobile phone.", GH_ParamAccess.item);
            pManager.AddTextParameter("Viewer URL", "URL", "Direct URL for mobile Safari / Chrome AR QuickLook.", GH_ParamAccess.item);
            pManager.AddTextParameter("Room ID", "Room", "Assigned session room ID.", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Stat", "Transmission and upload status.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var geometryGoo = new List<IGH_GeometricGoo>();
            bool publish = false;
            string roomIdInput = "";
            Color defaultColor = Color.FromArgb(220, 220, 225);

            // Only Status is set here; the other outputs stay empty for this solve even if an
            // earlier publish filled the fields.
            if (!DA.GetDataList(0, geometryGoo) || geometryGoo.Count == 0)
            {
                _status = "Waiting for geometry";
                DA.SetData(3, _status);
                return;
            }

            DA.GetData(1, ref publish);
            DA.GetData(2, ref roomIdInput);
            DA.GetData(3, ref defaultColor);

            if (publish)
            {
                // A blank input gets "et-" plus the first 6 hex digits of a new GUID, so each such
                // publish uses a new room. A given ID is trimmed and lower-cased, so " Studio A "
                // becomes "studio a", which is escaped to "studio%20a" in the URL.
                string roomId = string.IsNullOrWhiteSpace(roomIdInput) 
                    ? "et-" + Guid.NewGuid().ToString("N").Substring(0, 6)
                    : roomIdInput.Trim().ToLowerInvariant();
                
                // These are set before the try, so URL and Room ID change even if meshing or
                // serialization then throws.
                _lastRoomId = roomId;
                _currentUrl = ServiceAddress.Resolve("https://arvr-viewer.example/view/" + Uri.EscapeDataString(roomId));

                try
                {
                    // 1. Convert all Grasshopper goo to Rhino Meshes
                    var meshes = ExtractMeshes(geometryGoo);
                    // Inputs that yield no mesh, such as curves, points or Breps whose meshing
                    // returns null, leave the list empty. That gives a warning rather than an
                    // error and keeps the previous QR code.
                    if (meshes.Count == 0)
                    {
                        _status = "Error: Could not extract valid mesh from inputs";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _status);
                    }
                    else
                    {
                        // 2. Serialize into Binary GLB
                        var glbBytes = GlbMeshSerializer.Serialize(meshes, defaultColor);
                        
                        // 3. Upload via background task to avoid blocking Grasshopper UI thread
                        _status = $"Uploading ({glbBytes.Length / 1024} KB)...";
                        // UploadGlb returns at once, so the status written after it neither waits
                        // for nor reflects the POST, whose failures go only to ErrorDumpClient.
                        // Sizes use integer division: 1,536 bytes show as 1 KB and anything under
                        // 1,024 bytes as 0 KB.
                        UploadGlb(roomId, glbBytes);
                        
                        // 4. Generate QR Code
                        _qrBitmap = GenerateQrCode(_currentUrl);
                        _status = $"Published {glbBytes.Length / 1024} KB to room '{roomId}'";
                        
                        UsageLoggerClient.RecordUsage("BelviRel.Grasshopper.ARVRPublish", "ok");
                    }
                }
                catch (Exception ex)
                {
                    _status = $"Upload error: {ex.Message}";
                    ErrorDumpClient.SendError(ex, "SeldenexARVRPublishComponent.SolveInstance", false);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                }
            }

            // After a failed first publish _qrBitmap is still null, so the QR output is left
            // empty.
            if (_qrBitmap != null)
            {
                DA.SetData(0, _qrBitmap);
            }
            DA.SetData(1, _currentUrl);
            DA.SetData(2, _lastRoomId);
            DA.SetData(3, _status);
        }

        /// <summary>
        /// Meshes are added as they are, while Breps and surfaces are meshed with FastRenderMesh
        /// settings. CreateFromBrep returns an array that may hold several meshes, or null, which
        /// is skipped. Any other goo type adds nothing.
        /// </summary>
        private static List<Mesh> ExtractMeshes(List<IGH_GeometricGoo> items)
        {
            var meshes = new List<Mesh>();
            var meshingPar = Rhino.Geometry.MeshingParameters.FastRenderMesh;

            foreach (var item in items)
            {
                if (item is GH_Mesh ghMesh && ghMesh.Value != null)
                {
                    meshes.Add(ghMesh.Value);
                }
                else if (item is GH_Brep ghBrep && ghBrep.Value != null)
                {
                    var brepMeshes = Rhino.Geometry.Mesh.CreateFromBrep(ghBrep.Value, meshingPar);
                    if (brepMeshes != null)
                    {
                        meshes.AddRange(brepMeshes);
                    }
                }
                else if (item is GH_Surface ghSurf && ghSurf.Value != null)
                {
                    // GH_Surface holds its surface as a Brep, so the same Brep meshing applies.
                    var brepMeshes = Rhino.Geometry.Mesh.CreateFromBrep(ghSurf.Value, meshingPar);
                    if (brepMeshes != null)
                    {
                        meshes.AddRange(brepMeshes);
                    }
                }
            }
            return meshes;
        }

        /// <summary>
        /// The task is neither awaited nor returned, so the caller cannot observe its completion.
        /// Exceptions, including the client's 15 second timeout, are sent to ErrorDumpClient.
        /// </summary>
        private static void UploadGlb(string roomId, byte[] glbBytes)
        {
            // Fire & Forget via background task to keep Grasshopper UI completely responsive
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var url = ServiceAddress.Resolve($"https://arvr-viewer.example/api/room/{Uri.EscapeDataString(roomId)}");
                    var content = new ByteArrayContent(glbBytes);
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/gltf-binary");
                    await HttpClient.PostAsync(url, content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ErrorDumpClient.SendError(ex, "SeldenexARVRPublishComponent.UploadGlb", false);
                }
            });
        }

        /// <summary>
        /// This runs synchronously on the solve's thread and blocks on the HTTP request for up to
        /// the client's timeout. Any network or decode failure yields a white 200x200 bitmap that
        /// prints the URL instead of a code.
        /// </summary>
        private static Bitmap GenerateQrCode(string url)
        {
            // Fetches the QR code image from a public QR service
            try
            {
                var qrApiUrl = ServiceAddress.Resolve($"https://api.qrserver.com/v1/create-qr-code/?size=200x200&data={Uri.EscapeDataString(url)}");
                using (var stream = new MemoryStream(HttpClient.GetByteArrayAsync(qrApiUrl).GetAwaiter().GetResult()))
                using (var image = new Bitmap(stream))
                {
                    // A copy, as a bitmap read from a stream needs that stream for its whole life
                    return new Bitmap(image);
                }
            }
            catch
            {
                // Fallback text bitmap
                var bmp = new Bitmap(200, 200);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawRectangle(Pens.Black, 10, 10, 180, 180);
                    using (var font = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular))
                    {
                        g.DrawString("Scan to View AR:\n" + url, font, Brushes.Black, 15, 80);
                    }
                }
                return bmp;
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Unlike the form component's icon, this one is redrawn on every access rather than
        /// cached.
        /// </summary>
        protected override Bitmap Icon => CreateIcon();

        private static Bitmap CreateIcon()
        {
            var bmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(15, 23, 42));
                using (var pen = new Pen(Color.FromArgb(56, 189, 248), 2f))
                {
                    g.DrawEllipse(pen, 2, 7, 8, 8);
                    g.DrawEllipse(pen, 14, 7, 8, 8);
                    g.DrawLine(pen, 10, 11, 14, 11);
                    
                    using (var p2 = new Pen(Color.FromArgb(74, 222, 128), 1f))
                    {
                        g.DrawLine(p2, 6, 17, 18, 17);
                        g.DrawLine(p2, 4, 20, 20, 20);
                    }
                }
            }
            return bmp;
        }
    }
}
