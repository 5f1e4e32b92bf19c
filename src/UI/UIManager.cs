/*
 * Registers the plugin's dockable panel with Rhino, using an icon built at run time from a PNG
 * embedded in the assembly. Initialize calls RegisterPanels. That method reads the PNG resource,
 * wraps it in a single-image ICO stream, and passes the resulting Icon to Panels.RegisterPanel. If
 * the icon step fails, it logs the error and registers the panel with no icon. The
 * _panelRegistered flag makes further calls do nothing once registration has succeeded.
 */
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.UI;
using XPlanner.UI.Controls;

namespace XPlanner.UI
{
    /// <summary>
    /// Manages UI components and panel registration for XPlanner plugin.
    /// </summary>
    public class UIManager : IDisposable
    {
        private bool _disposed;
        private bool _panelRegistered;

        public UIManager()
        {
        }

        /// <summary>
        /// RegisterPanels catches its own exceptions, so this outer catch only matters if the call
        /// itself throws.
        /// </summary>
        public void Initialize()
        {
            try
            {
                RegisterPanels();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Register custom dockable panels with Rhino.
        /// </summary>
        private void RegisterPanels()
        {
            try
            {
                // Rhino should see the panel type only once. The flag turns later calls into
                // no-ops.
                if (_panelRegistered)
                {
                    return;
                }

                // Load plugin icon
                Icon panelIcon = null;
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    // If the resource name does not match, stream is null and panelIcon stays
                    // null. The panel is then registered without an icon.
                    using var stream = asm.GetManifestResourceStream("XPlanner.Icons.XPlanner.png");
                    if (stream != null)
                    {
                        using var bitmap = new System.Drawing.Bitmap(stream);
                        // Create icon from bitmap
                        using var icoStream = new System.IO.MemoryStream();
                        // Write ICO header
                        icoStream.Write(new byte[] { 0, 0, 1, 0, 1, 0 }, 0, 6);
                        // Each dimension is stored in a single byte. Sizes of 256 or more are
                        // written as 0. A 32×32 bitmap writes 32 and 32.
                        icoStream.WriteByte((byte)(bitmap.Width >= 256 ? 0 : bitmap.Width));
                        icoStream.WriteByte((byte)(bitmap.Height >= 256 ? 0 : bitmap.Height));
                        icoStream.WriteByte(0); // color count
                        icoStream.WriteByte(0); // reserved
                        icoStream.Write(new byte[] { 1, 0 }, 0, 2); // planes
                        icoStream.Write(new byte[] { 32, 0 }, 0, 2); // bits per pixel

                        // Write PNG data
                        using var pngStream = new System.IO.MemoryStream();
                        bitmap.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
                        var pngData = pngStream.ToArray();
                        var pngSize = BitConverter.GetBytes(pngData.Length);
                        icoStream.Write(pngSize, 0, 4);
                        // 22 is the 6-byte header plus the 16-byte directory entry written above
                        // (1+1+1+1+2+2+4+4). The PNG data therefore begins immediately after the
                        // entry.
                        icoStream.Write(BitConverter.GetBytes(22), 0, 4); // offset
                        icoStream.Write(pngData, 0, pngData.Length);
                        // Rewinds to the start so the Icon constructor reads the ICO from its
                        // header.
                        icoStream.Seek(0, System.IO.SeekOrigin.Begin);
                        panelIcon = new System.Drawing.Icon(icoStream);
                    }
                }
                catch (Exception iconEx)
                {
                    // An icon failure is only logged. Registration still goes ahead with a null
                    // icon.
                    RhinoApp.WriteLine($"[XPlanner] Failed to load panel icon: {iconEx.Message}");
                }

                Panels.RegisterPanel(
                    XPlannerPlugin.Instance,
                    typeof(XPDockablePanel),
                    "XPlanner",
                    panelIcon);
                // Set only after RegisterPanel returns. If an attempt throws, a later call can try
                // again.
                _panelRegistered = true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[XPlanner] Failed to register panel: {ex.Message}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the flag is set here; the class releases nothing else. Repeated calls make no
        /// further change.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                _disposed = true;
            }
        }
    }
}
