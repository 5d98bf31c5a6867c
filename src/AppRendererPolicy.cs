/*
 * Chooses WPF's process-wide render mode at startup from a renderer attribute in scene.xml.
 * ConfigureStartup prefers the copy in the user's scene directory and falls back to the copy
 * beside the executable. ReadStartupRenderer takes whichever file exists first, and
 * ReadRootRenderer extracts the value. Any value other than cpu or gpu, and any read or parse
 * failure, gives auto. Apply chooses software rendering for cpu, or for auto when the backend is
 * slow.
 */
using System;
using System.Xml;

namespace DesktopFir
{
    internal static class AppRendererPolicy
    {
        internal static void ConfigureStartup()
        {
            var packaged = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scene.xml");
            var preferred = packaged;
            // If the user directory cannot be resolved, preferred stays the packaged path, so both
            // candidates name the same file.
            try
            {
                preferred = System.IO.Path.Combine(CustomerSceneStorage.CurrentUserDirectory, "scene.xml");
            }
            catch (System.IO.IOException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException) { }
            Apply(ReadStartupRenderer(preferred, packaged));
        }

        internal static string ReadStartupRenderer(string preferred, string fallback)
        {
            // Existence alone decides: an unreadable or malformed user file yields auto, and the
            // packaged file is then not consulted.
            if (!string.IsNullOrEmpty(preferred) && System.IO.File.Exists(preferred))
            {
                return ReadRootRenderer(preferred);
            }
            if (!string.IsNullOrEmpty(fallback) && System.IO.File.Exists(fallback))
            {
                return ReadRootRenderer(fallback);
            }
            return "auto";
        }

        internal static string ReadRootRenderer(string path)
        {
            try
            {
                // DTDs and external resolution are disabled and the input is capped at 1048576
                // characters; comments and processing instructions are skipped so MoveToContent
                // lands on the root element.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576, IgnoreComments = true, IgnoreProcessingInstructions = true };
                // The share flags allow other processes to keep the file open for writing or
                // deletion while it is read here.
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (var reader = XmlReader.Create(stream, settings))
                {
                    // Only the root element is examined; it must be fir with no namespace, and
                    // nothing below it is read.
                    if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != "fir" || reader.NamespaceURI != "")
                    {
                        return "auto";
                    }
                    var value = reader.GetAttribute("renderer");
                    // The comparison is case-sensitive, so "GPU" yields auto.
                    return value == "cpu" || value == "gpu" ? value : "auto";
                }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (XmlException) { }
            catch (ArgumentException) { }
            return "auto";
        }

        internal static bool UseSoftwareTree(string renderer, long memoryMiB, bool slowBackend = false)
        {
            return UseSoftwareTree(renderer, slowBackend);
        }

        internal static bool UseSoftwareTree(string renderer, bool slowBackend = false)
        {
            // gpu never selects software rendering; auto does so only when slowBackend is true.
            return renderer == "cpu" || (renderer == "auto" && slowBackend);
        }

        // WPF visuals share one process-wide RenderOptions value.
        internal static void Apply(string renderer, bool slowBackend = false)
        {
            var mode = UseSoftwareTree(renderer, slowBackend)
                ? System.Windows.Interop.RenderMode.SoftwareOnly
                : System.Windows.Interop.RenderMode.Default;
            // Assigns only when the mode differs from the current one.
            if (System.Windows.Media.RenderOptions.ProcessRenderMode != mode)
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode = mode;
            }
        }
    }
}
