/*
 * Opens a single modeless update window inside Revit and reads signed release information. The
 * command keeps one window in a static field and reactivates it on later runs. The window gets a
 * request callback that queues one action at a time through a Revit external event, so the action
 * later runs in Revit's API context. Release XML carries a base64 payload that must pass an
 * RSA-SHA256 signature check before its inner release element is read into a manifest, and every
 * required field is validated. A snapshot combines status, manifest, error text and a tools flag
 * into one UpdateAvailable answer.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.AccessControl;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Revit entry point for the update window: Execute runs each time the command is invoked, and
    /// Shutdown closes the window if one is still open.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ZalnetraUpdateCommand : IExternalCommand
    {
        /// <summary>
        /// Shared by every invocation, so a second run reuses the open window instead of creating
        /// another; the FormClosed handler sets it back to null.
        /// </summary>
        static ZalnetraUpdateCenterForm window;

        internal static void Shutdown()
        {
            if (window != null && !window.IsDisposed)
            {
                // Close raises FormClosed, whose handler clears this field and disposes the
                // request.
                window.Close();
            }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // An existing window is restored from minimized, shown and brought to front, and
                // no new request object is created.
                if (window != null && !window.IsDisposed)
                {
                    window.WindowState = FormWindowState.Normal;
                    window.Show();
                    window.Activate();
                    return Result.Succeeded;
                }

                // Each new window gets its own request object; creating it registers an external
                // event with Revit, so it must be disposed on every exit path.
                UpdateRequest request = new UpdateRequest();
                try
                {
                    window = new ZalnetraUpdateCenterForm(request.Request);
                    // Closing the window clears the static field, so the next run builds a fresh
                    // window, and releases the window's external event.
                    window.FormClosed += delegate { window = null; request.Dispose(); };
                    // The Revit main window is passed as owner, so the form stays in front of it.
                    window.Show(new WindowOwner(commandData.Application.MainWindowHandle));
                }
                catch
                {
                    // If construction or Show fails, the FormClosed handler may never run, so the
                    // request and any half-built window are released here before the exception
                    // reaches the outer handler.
                    request.Dispose();
                    if (window != null)
                    {
                        window.Dispose();
                    }
                    window = null;
                    throw;
                }

                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // With Result.Failed, Revit shows this message to the user.
                message = exception.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Wraps Revit's main window handle so WinForms accepts it as an owner.
        /// </summary>
        private sealed class WindowOwner : IWin32Window
        {
            public IntPtr Handle { get; private set; }

            internal WindowOwner(IntPtr handle)
            {
                Handle = handle;
            }
        }

        /// <summary>
        /// Bridges the window to Revit's API context: Request stores one action and raises the
        /// external event, and Revit later calls Execute, which runs that action.
        /// </summary>
        private sealed class UpdateRequest : IExternalEventHandler, IDisposable
        {
            ExternalEvent externalEvent;
            /// <summary>
            /// Holds at most one waiting action; a non-null value means a request is already
            /// queued.
            /// </summary>
            Action pending;

            internal UpdateRequest()
            {
                externalEvent = ExternalEvent.Create(this);
            }

            internal bool Request(Action action)
            {
                // Refused after Dispose or while an earlier action has not yet run; the caller
                // learns this only from the false result.
                if (externalEvent == null || pending != null)
                {
                    return false;
                }

                pending = action;
                try
                {
                    // Any result other than Accepted, or an exception from Raise, drops the stored
                    // action so it cannot block later requests.
                    if (externalEvent.Raise() == ExternalEventRequest.Accepted)
                    {
                        return true;
                    }
                    pending = null;
                    return false;
                }
                catch
                {
                    pending = null;
                    return false;
                }
            }

            public void Execute(UIApplication application)
            {
                // The slot is cleared before the action runs, so an exception thrown by the action
                // cannot leave it occupied, and the action itself may queue a new request.
                Action action = pending;
                pending = null;
                if (action != null)
                {
                    action();
                }
            }

            /// <summary>
            /// Name Revit reports for this external event handler.
            /// </summary>
            public string GetName()
            {
                return "ZENTANOR Update Center";
            }

            /// <summary>
            /// Drops any queued action and releases the external event; later Request calls return
            /// false because the event is null, and a second Dispose does nothing further.
            /// </summary>
            public void Dispose()
            {
                pending = null;
                if (externalEvent != null)
                {
                    externalEvent.Dispose();
                    externalEvent = null;
                }
            }
        }
    }

    /// <summary>
    /// Release information built by the parser from a verified payload; both lists start empty and
    /// are filled during parsing.
    /// </summary>
    internal sealed class ZalnetraUpdateManifest
    {
        internal NativeUpdateReleaseSession AccountRelease;

        public ZalnetraUpdateManifest()
        {
            ReleaseNotes = new List<string>();
            Tools = new List<ZalnetraUpdateTool>();
        }

        public string Product { get; set; }
        public string Channel { get; set; }
        public string Version { get; set; }
        public DateTime PublishedUtc { get; set; }
        public Uri DownloadUri { get; set; }
        public string Sha256 { get; set; }
        public long FileSize { get; set; }
        public int MinimumRevitVersion { get; set; }
        public int MaximumRevitVersion { get; set; }
        public IList<string> ReleaseNotes { get; private set; }
        public IList<ZalnetraUpdateTool> Tools { get; private set; }

        /// <summary>
        /// Example: a published 2.1.0 against an installed 2.0.9 compares as greater, so true;
        /// equal versions give false.
        /// </summary>
        public bool IsNewerThan(string installedVersion)
        {
            return CompareToInstalled(installedVersion) > 0;
        }

        /// <summary>
        /// Both strings must parse as System.Version or it throws rather than guess an order; the
        /// result follows Version.CompareTo, so 1.2 ranks below 1.2.0 because a missing component
        /// counts as lower.
        /// </summary>
        public int CompareToInstalled(string installedVersion)
        {
            System.Version available;
            System.Version installed;
            if (!System.Version.TryParse(Version, out available) || !System.Version.TryParse(installedVersion, out installed))
            {
                throw new InvalidOperationException("The installed or published version is invalid.");
            }
            return available.CompareTo(installed);
        }
    }

    /// <summary>
    /// One tool entry from the signed payload; each value comes from a required attribute.
    /// </summary>
    internal sealed class ZalnetraUpdateTool
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Turns raw update XML into a manifest only after the signature check succeeds; validation
    /// failures surface as InvalidOperationException with a readable message.
    /// </summary>
    internal static class ZalnetraUpdateManifestParser
    {
        /// <summary>
        /// Length cap of 1,048,576 characters, checked on the input string before any XML parsing.
        /// </summary>
        const int MaximumManifestCharacters = 1024 * 1024;

        public static ZalnetraUpdateManifest ParseAndVerify(string manifestXml)
        {
            if (string.IsNullOrWhiteSpace(manifestXml) || manifestXml.Length > MaximumManifestCharacters)
            {
                throw new InvalidOperationException("The update information is empty or too large.");
            }

            XDocument document = ParseXml(manifestXml);
            XElement root = document.Root;
            // Outer envelope: root element zalnetra-update with schemaVersion 1, holding a payload
            // element and a signature element.
            if (root == null || root.Name != "zalnetra-update" || RequiredAttribute(root, "schemaVersion") != "1")
            {
                throw new InvalidOperationException("The update information uses an unsupported format.");
            }

            XElement payloadElement = RequiredElement(root, "payload");
            XElement signatureElement = RequiredElement(root, "signature");
            if (!string.Equals(RequiredAttribute(payloadElement, "encoding"), "base64", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(RequiredAttribute(signatureElement, "algorithm"), "RSA-SHA256", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The update signature format is unsupported.");
            }

            byte[] payload;
            byte[] signature;
            try
            {
                // Surrounding whitespace is trimmed; text that is not valid base64 becomes the
                // generic signature data error.
                payload = Convert.FromBase64String(payloadElement.Value.Trim());
                signature = Convert.FromBase64String(signatureElement.Value.Trim());
            }
            catch (FormatException)
            {
                throw new InvalidOperationException("The update signature data is invalid.");
            }

            // The check runs over the raw decoded bytes before they are turned into text or
            // parsed, so no payload content is read unless the signature matches.
            if (!VerifySignature(payload, signature))
            {
                throw new InvalidOperationException("The update could not be verified as an official ZALNETRA release.");
            }

            // Strict UTF-8: throwOnInvalidBytes is true, so malformed byte sequences raise an
            // exception instead of being replaced.
            string payloadXml = new UTF8Encoding(false, true).GetString(payload);
            XDocument signedDocument = ParseXml(payloadXml);
            return ParsePayload(signedDocument);
        }

        static XDocument ParseXml(string xml)
        {
            // DTDs are refused and no resolver is set, so the reader neither expands entity
            // declarations nor fetches external resources; used for both the envelope and the
            // signed payload.
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (StringReader text = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(text, settings))
            {
                return XDocument.Load(reader, LoadOptions.None);
            }
        }

        /// <summary>
        /// Reads the release element of the signed payload; required child values are trimmed and
        /// must be non-empty.
        /// </summary>
        static ZalnetraUpdateManifest ParsePayload(XDocument document)
        {
            XElement release = document.Root;
            if (release == null || release.Name != "release")
            {
                throw new InvalidOperationException("The signed update payload is invalid.");
            }

            ZalnetraUpdateManifest manifest = new ZalnetraUpdateManifest();
            manifest.Product = RequiredValue(release, "product");
            manifest.Channel = ZalnetraProductInfo.NormalizeChannel(RequiredValue(release, "channel"));
            manifest.Version = RequiredValue(release, "version");
            manifest.PublishedUtc = ParseUtc(RequiredValue(release, "publishedUtc"));
            manifest.DownloadUri = new Uri(RequiredValue(release, "downloadUrl"), UriKind.Absolute);
            // Upper-cased so the hex check and any later comparison see one casing; a SHA-256
            // digest in hex is exactly 64 characters.
            manifest.Sha256 = RequiredValue(release, "sha256").ToUpperInvariant();
            manifest.FileSize = ParsePositiveLong(RequiredValue(release, "fileSize"), "file size");
            manifest.MinimumRevitVersion = ParsePositiveInt(RequiredValue(release, "minimumRevitVersion"), "minimum Revit version");
            manifest.MaximumRevitVersion = ParsePositiveInt(RequiredValue(release, "maximumRevitVersion"), "maximum Revit version");

            Version version;
            // Cross-field checks after each field parsed alone: for example, minimum 2024 with
            // maximum 2022 fails here even though both are positive integers.
            if (!string.Equals(manifest.Product, "ZALNETRA Revit Tools", StringComparison.Ordinal) ||
                !Version.TryParse(manifest.Version, out version) ||
                manifest.Sha256.Length != 64 || !IsHex(manifest.Sha256) ||
                manifest.MinimumRevitVersion > manifest.MaximumRevitVersion ||
                !ZalnetraProductInfo.IsTrustedUpdateUri(manifest.DownloadUri))
            {
                throw new InvalidOperationException("The signed update payload contains invalid release information.");
            }

            // Release notes are optional; blank items are skipped rather than rejected.
            XElement notes = release.Element("releaseNotes");
            if (notes != null)
            {
                foreach (XElement item in notes.Elements("item"))
                {
                    string value = item.Value.Trim();
                    if (value.Length > 0)
                    {
                        manifest.ReleaseNotes.Add(value);
                    }
                }
            }

            // The tools element is optional, but each tool present must carry id, name and
            // version, or the whole manifest is rejected.
            XElement tools = release.Element("tools");
            if (tools != null)
            {
                foreach (XElement tool in tools.Elements("tool"))
                {
                    manifest.Tools.Add(new ZalnetraUpdateTool()
                    {
                        Id = RequiredAttribute(tool, "id"),
                        Name = RequiredAttribute(tool, "name"),
                        Version = RequiredAttribute(tool, "version")
                    });
                }
            }

            return manifest;
        }

        /// <summary>
        /// Builds an RSA public key from the embedded modulus and exponent and returns whether the
        /// signature is a PKCS#1 v1.5 signature over the SHA-256 hash of the payload.
        /// </summary>
        static bool VerifySignature(byte[] payload, byte[] signature)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters()
                {
                    Modulus = Convert.FromBase64String("tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh"),
                    Exponent = Convert.FromBase64String("AQAB")
                });
                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Values without an offset are taken as UTC and values with one are converted, so 12:00 at
        /// offset +02:00 becomes 10:00 UTC.
        /// </summary>
        static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed))
            {
                throw new InvalidOperationException("The update publish date is invalid.");
            }
            return parsed;
        }

        static long ParsePositiveLong(string value, string fieldName)
        {
            long parsed;
            // Zero and negative numbers are rejected along with text that is not an integer or
            // overflows long.
            if (!long.TryParse(value, out parsed) || parsed <= 0)
            {
                throw new InvalidOperationException("The update " + fieldName + " is invalid.");
            }
            return parsed;
        }

        static int ParsePositiveInt(string value, string fieldName)
        {
            int parsed;
            // Same rule for int; a value above Int32.MaxValue fails to parse and is reported as
            // invalid.
            if (!int.TryParse(value, out parsed) || parsed <= 0)
            {
                throw new InvalidOperationException("The update " + fieldName + " is invalid.");
            }
            return parsed;
        }

        /// <summary>
        /// Accepts 0-9, a-f and A-F; an empty string returns true, which is why the caller checks
        /// length separately.
        /// </summary>
        static bool IsHex(string value)
        {
            foreach (char character in value)
            {
                if (!Uri.IsHexDigit(character))
                {
                    return false;
                }
            }
            return true;
        }

        static XElement RequiredElement(XElement parent, string name)
        {
            XElement element = parent.Element(name);
            if (element == null)
            {
                throw new InvalidOperationException("The update information is missing " + name + ".");
            }
            return element;
        }

        static string RequiredValue(XElement parent, string name)
        {
            // Value includes the text of all descendants; whitespace-only content counts as empty.
            string value = RequiredElement(parent, name).Value.Trim();
            if (value.Length == 0)
            {
                throw new InvalidOperationException("The update information contains an empty " + name + ".");
            }
            return value;
        }

        static string RequiredAttribute(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            // Missing and whitespace-only attributes give the same missing message; the returned
            // value is trimmed.
            if (attribute == null || string.IsNullOrWhiteSpace(attribute.Value))
            {
                throw new InvalidOperationException("The update information is missing " + name + ".");
            }
            return attribute.Value.Trim();
        }
    }

    /// <summary>
    /// State handed to the display layer, combining status, manifest, error text and the tools
    /// flag.
    /// </summary>
    internal sealed class ZalnetraUpdateSnapshot
    {
        public int Revision { get; set; }
        public ZalnetraUpdateStatus Status { get; set; }
        public ZalnetraUpdateManifest Manifest { get; set; }
        public string ErrorMessage { get; set; }
        public bool ToolsAvailable { get; set; }
        /// <summary>
        /// True when tools are flagged available, or when status is Available and a manifest is
        /// present; Available without a manifest is not enough.
        /// </summary>
        public bool UpdateAvailable { get { return ToolsAvailable || (Status == ZalnetraUpdateStatus.Available && Manifest != null); } }
    }
}
