/*
 * Loads a signed, line-based native module catalog and turns it into module authorizations, ribbon
 * items and external command entries. File callers go through path checks and size caps before
 * their bytes join the in-memory snapshot path, and both end in the private LoadSnapshot. That
 * method checks the caller's context, the framing and header fields, and the freshness window,
 * then verifies the RSA-SHA256 envelope against the SHA-256 of the exact payload bytes before it
 * parses any record. The header line selects format 1 to 5, and each later format also sets the
 * flags of all earlier ones, which decide field counts and the record kinds allowed. The installed
 * flag drops the expiry check and looks up the signing key as of the catalog's issue time rather
 * than the current time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    internal static class ZentanorNativeCatalogStore
    {
        /// <summary>
        /// Lowercase ids: a letter, then segments joined by a single '.' or '-', so
        /// "door-window-views" matches but "a--b" and a trailing "-" do not.
        /// </summary>
        private static readonly Regex Id = new Regex(@"^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A letter followed by at most 127 letters, digits, '_', '.' or '-', so control ids are at
        /// most 128 characters.
        /// </summary>
        private static readonly Regex Control = new Regex(@"^[A-Za-z][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 uppercase hex digits. Lowercase digests are rejected, which matches the
        /// uppercase text that HashBytes produces.
        /// </summary>
        private static readonly Regex Hash = new Regex(@"^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Payload cap of 1048576 bytes (1 MiB). The envelope has its own cap of 2048 bytes,
        /// written inline wherever it applies.
        /// </summary>
        private const int MaximumBytes = 1048576;

        /// <summary>
        /// Loads a catalog for normal use: the catalog must be unexpired, and the key is looked up
        /// as of utcNow.
        /// </summary>
        public static ZentanorNativeCatalog Load(string path, string packageRoot,
            string expectedChannel, int expectedYear, IZentanorModuleSigningTrustV1 trust, DateTime utcNow)
        {
            return LoadFile(path, packageRoot, expectedChannel, expectedYear,
                trust, utcNow, false);
        }

        /// <summary>
        /// Loads an already installed catalog: expiry is not enforced, and the key is looked up as
        /// of the catalog's issue time.
        /// </summary>
        internal static ZentanorNativeCatalog LoadInstalled(string path, string packageRoot,
            string expectedChannel, int expectedYear, IZentanorModuleSigningTrustV1 trust, DateTime utcNow)
        {
            return LoadFile(path, packageRoot, expectedChannel, expectedYear,
                trust, utcNow, true);
        }

        private static ZentanorNativeCatalog LoadFile(string path, string packageRoot,
            string expectedChannel, int expectedYear,
            IZentanorModuleSigningTrustV1 trust, DateTime utcNow, bool installed)
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            // The root passed here is the file's own directory, so each check covers that
            // directory's attributes and the single file beneath it, for the catalog and for its
            // ".envelope" sibling.
            RequireOrdinaryPath(dir, full);
            RequireOrdinaryPath(dir, full + ".envelope");
            // Both reads apply the same byte bounds that LoadSnapshot checks again, so an
            // oversized file fails before it is fully loaded.
            return LoadSnapshot(Read(full, MaximumBytes), Read(full + ".envelope", 2048),
                full, packageRoot, expectedChannel, expectedYear, trust, utcNow, installed);
        }

        /// <summary>
        /// Entry point for bytes already in memory. sourcePath is used only to locate the directory
        /// that holds "resources".
        /// </summary>
        internal static ZentanorNativeCatalog LoadSnapshot(byte[] payload, byte[] envelope,
            string sourcePath, string packageRoot, string expectedChannel,
            int expectedYear, IZentanorModuleSigningTrustV1 trust, DateTime utcNow)
        {
            return LoadSnapshot(payload, envelope, sourcePath, packageRoot,
                expectedChannel, expectedYear, trust, utcNow, false);
        }

        internal static ZentanorNativeCatalog LoadInstalledSnapshot(byte[] payload,
            byte[] envelope, string sourcePath, string packageRoot, string expectedChannel,
            int expectedYear, IZentanorModuleSigningTrustV1 trust, DateTime utcNow)
        {
            return LoadSnapshot(payload, envelope, sourcePath, packageRoot,
                expectedChannel, expectedYear, trust, utcNow, true);
        }

        private static ZentanorNativeCatalog LoadSnapshot(byte[] payload, byte[] envelope,
            string sourcePath, string packageRoot, string expectedChannel, int expectedYear,
            IZentanorModuleSigningTrustV1 trust, DateTime utcNow, bool installed)
        {
            // The context is checked before the payload. The two channels, the 2019–2026 year
            // range and a UTC clock are the only accepted values.
            if (trust == null || (expectedChannel != "Review" && expectedChannel != "Production")
                || expectedYear < 2019 || expectedYear > 2026
                || utcNow.Kind != DateTimeKind.Utc)
                throw new InvalidDataException("Native catalog context is invalid.");
            if (payload == null || payload.Length < 1 || payload.Length > MaximumBytes
                || envelope == null || envelope.Length < 1 || envelope.Length > 2048)
                throw new InvalidDataException("Native catalog snapshot exceeds bounds.");
            // The rest of the method uses private copies, so the hash, the signature check and the
            // parsed text all come from the same bytes, even if the caller later changes its
            // arrays.
            byte[] rawCopy = (byte[])payload.Clone();
            byte[] envelopeCopy = (byte[])envelope.Clone();
            string dir = Path.GetDirectoryName(Path.GetFullPath(sourcePath));
            string hash = HashBytes(rawCopy);
            // Strict UTF-8 decoding throws on invalid bytes, and that exception comes from the
            // decoder rather than being an InvalidDataException. A leading byte-order mark stays
            // in the text, so it fails the header comparison below.
            string text = new UTF8Encoding(false, true).GetString(rawCopy);
            // Canonical form means '\n' line endings only, ending with a final newline, so Split
            // always yields a trailing empty element.
            if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                throw new InvalidDataException("Native catalog is not canonical.");
            string[] lines = text.Split('\n');
            bool version5 = lines.Length > 0 && lines[0] == "ZENTANOR-NATIVE-CATALOG/5";
            bool version4 = version5 || (lines.Length > 0 && lines[0] == "ZENTANOR-NATIVE-CATALOG/4");
            bool version3 = version4 || (lines.Length > 0 && lines[0] == "ZENTANOR-NATIVE-CATALOG/3");
            bool version2 = version3 || (lines.Length > 0 && lines[0] == "ZENTANOR-NATIVE-CATALOG/2");
            // Nine elements is the minimum: header, five header fields, at least one record,
            // "end", and the empty string after the last newline. Records therefore run from index
            // 6 up to Length - 3.
            if (lines.Length < 9 || (!version2 && lines[0] != "ZENTANOR-NATIVE-CATALOG/1")
                || lines[lines.Length - 2] != "end" || lines[lines.Length - 1] != "")
                throw new InvalidDataException("Native catalog framing is invalid.");
            string channel = Field(lines[1], "channel");
            int year = ParseInt(Field(lines[2], "revitYear"), 2019, 2026);
            string catalogId = Field(lines[3], "catalogId");
            DateTime issued = Utc(Field(lines[4], "issuedAtUtc"));
            DateTime expires = Utc(Field(lines[5], "expiresAtUtc"));
            // Only installed loads can skip the not-yet-valid check, and only when the trust
            // object passes that replay test.
            bool freshReplay = installed && ZentanorPermanentOfficeCatalogTrust
                .AllowsClockIndependentReplay(trust);
            // The issue time allows five minutes of clock skew. With issuedAtUtc at 10:00:00, a
            // clock reading 09:56 passes while 09:54 fails. Expiry is checked only for
            // non-installed loads.
            if (channel != "Review" && channel != "Production" || channel != expectedChannel
                || year != expectedYear || !Control.IsMatch(catalogId) || expires <= issued
                || (!freshReplay && utcNow < issued.AddMinutes(-5)) || (!installed && utcNow > expires))
                throw new InvalidDataException("Native catalog identity, channel, or freshness is invalid.");
            // The signature is verified before any record is parsed, so unsigned record text never
            // reaches the field parsers.
            VerifyEnvelope(envelopeCopy, rawCopy, hash, trust, installed ? issued : utcNow);
            var modules = new List<ZentanorNativeModuleEntry>();
            var items = new List<ZentanorRibbonItemV1>();
            var externals = new List<ZentanorExternalCommandEntry>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            bool graphic = false, openingPresent = false;
            // The full package path is the root that ModuleEntry must not leave when it builds
            // manifest paths.
            string packageFull = Path.GetFullPath(packageRoot);
            string resourceRoot = Path.Combine(dir, "resources");
            for (int i = 6; i < lines.Length - 2; i++)
            {
                string line = lines[i];
                if (line.StartsWith("module=", StringComparison.Ordinal)
                    || (version5 && line.StartsWith("custom=", StringComparison.Ordinal)))
                {
                    bool custom = line.StartsWith("custom=", StringComparison.Ordinal);
                    // "module=" and "custom=" are both seven characters, so one Substring strips
                    // either prefix.
                    string[] p = line.Substring(7).Split('|');
                    // Field counts by record kind: custom (format 5 only) 24, format 3 and later
                    // 23, format 2 has 22, format 1 has 14. Custom records keep the format 3
                    // layout and add the account id at index 23.
                    if (p.Length != (custom ? 24 : version3 ? 23 : version2 ? 22 : 14))
                        throw new InvalidDataException("Native catalog module record is invalid.");
                    // The managed Publish id may appear only through its own "publish=" record,
                    // never as an ordinary module.
                    if (p[0] == "pdc-revit-exporter")
                        throw new InvalidDataException("Managed Publish requires its dedicated signed ribbon record.");
                    var entry = ModuleEntry(p[0], p[1], p[2], p[3], packageFull, year);
                    if (custom)
                    {
                        // A custom record must use a "cpt-" module id and a custom panel; its
                        // account id is either "-", allowed only for cpt-brivoto-browser, or "cpt."
                        // followed by a lowercase name of up to 64 characters.
                        if (!entry.ModuleId.StartsWith("cpt-", StringComparison.Ordinal)
                            || !ZentanorRibbonSurface.IsCustomPanel(p[4])
                            || (p[23] == "-"
                                ? entry.ModuleId != "cpt-brivoto-browser"
                                : !Regex.IsMatch(p[23], @"^cpt[.][a-z][a-z0-9-]{0,63}$",
                                    RegexOptions.CultureInvariant)))
                            throw new InvalidDataException("Custom tool panel or account identity is invalid.");
                        entry.AccountId = p[23];
                    }
                    // A repeated id is accepted only for a custom record that matches the first
                    // entry's release, manifest hash, key, account and panel. It adds another
                    // ribbon item but no second module entry.
                    if (!ids.Add(entry.ModuleId))
                    {
                        var existing = modules.Find(value => value.ModuleId == entry.ModuleId);
                        var existingItem = items.Find(value => value.ModuleId == entry.ModuleId);
                        if (!custom || existing == null || existingItem == null
                            || existingItem.PanelId != p[4] || existing.Release != entry.Release
                            || existing.ManifestSha256 != entry.ManifestSha256
                            || existing.SigningKeyId != entry.SigningKeyId
                            || existing.AccountId != entry.AccountId)
                            throw new InvalidDataException("Native catalog contains an inconsistent duplicate module.");
                    }
                    else modules.Add(entry);
                    if (version2)
                    {
                        // Format 3 inserts a long description at index 9, shifting every later
                        // field by one. For example, the command id sits at p[19] in format 2 and
                        // at p[20] in format 3.
                        int commandIndex = version3 ? 1 : 0;
                        ValidateRuntimeCommand(entry.ModuleId, p[19 + commandIndex]);
                        // Custom records keep the panel already checked by IsCustomPanel; the
                        // others must name "tools" or "experimental".
                        items.Add(new ZentanorRibbonItemV1
                        {
                            ModuleId = entry.ModuleId, PanelId = custom ? p[4] : Panel(p[4]),
                            Order = ParseInt(p[5], 0, int.MaxValue), ControlKind = "push", ControlId = SafeControl(p[6]),
                            Text = Decode(p[7], 80), ToolTip = Decode(p[8], 512),
                            LongDescription = version3 ? Decode(p[9], 1200) : string.Empty,
                            Enabled = Bool(p[9 + commandIndex]),
                            Visible = Bool(p[10 + commandIndex]),
                            LargeIcon = SafeResource(p[11 + commandIndex]),
                            LargeIconSha256 = SafeHash(p[12 + commandIndex]), LargeIconDark = SafeResource(p[13 + commandIndex]),
                            LargeIconDarkSha256 = SafeHash(p[14 + commandIndex]), SmallIcon = SafeResource(p[15 + commandIndex]),
                            SmallIconSha256 = SafeHash(p[16 + commandIndex]), SmallIconDark = SafeResource(p[17 + commandIndex]),
                            SmallIconDarkSha256 = SafeHash(p[18 + commandIndex]),
                            Commands = new[] { new ZentanorRibbonCommandV1 {
                                CommandId = SafeId(p[19 + commandIndex]), EntryType = SafeEntry(p[20 + commandIndex]) } },
                            Origin = Origin(p[21 + commandIndex], false)
                        });
                    }
                    else items.Add(new ZentanorRibbonItemV1 {
                        ModuleId = entry.ModuleId, PanelId = Panel(p[4]), Order = ParseInt(p[5], 0, 100000), ControlKind = "push",
                        ControlId = SafeControl(p[6]), Text = Decode(p[7], 80), ToolTip = string.Empty,
                        LongDescription = string.Empty,
                        LargeIcon = SafeResource(p[8]), LargeIconSha256 = SafeHash(p[9]), LargeIconDark = SafeResource(p[8]), LargeIconDarkSha256 = SafeHash(p[9]),
                        SmallIcon = SafeResource(p[10]), SmallIconSha256 = SafeHash(p[11]), SmallIconDark = SafeResource(p[10]), SmallIconDarkSha256 = SafeHash(p[11]),
                        Enabled = true, Visible = true,
                        Commands = new[] { new ZentanorRibbonCommandV1 {
                            CommandId = SafeId(p[12]), EntryType = SafeEntry(p[13]) } },
                        Origin = "built-in"
                    });
                }
                else if (line.StartsWith("publish=", StringComparison.Ordinal))
                {
                    // Format 5, the 2024 year and the Review channel only. Adding the id to the
                    // set both blocks a second publish record and reserves the id.
                    if (!version5 || year != 2024 || channel != "Review" || !ids.Add("pdc-revit-exporter"))
                        throw new InvalidDataException("Managed Publish catalog scope or duplicate record is invalid.");
                    string[] p = line.Substring(8).Split('|');
                    // Twelve fields, and the fourth must equal this fixed 64-hex constant; no
                    // other value passes.
                    if (p.Length != 12 || p[3] !=
                        "1F3CAE3E6DFCD6CAC4ADC34E6AC406FBEDBE726AF81B9C18DC3C7646D8A36417")
                        throw new InvalidDataException("Managed Publish record requires its exact reviewed surface.");
                    // Fields 0 to 2 carry the release, manifest hash and key id, just as in module
                    // records.
                    var entry = ModuleEntry("pdc-revit-exporter", p[0], p[1], p[2], packageFull, year);
                    entry.AccountId = "-";
                    modules.Add(entry);
                    // The split button, its text and its two commands are fixed here; only the
                    // icons come from the record.
                    items.Add(new ZentanorRibbonItemV1 {
                        ModuleId = "pdc-revit-exporter", PanelId = "integration", Order = 0,
                        ControlKind = "fixed-publish-split", ControlId = "ZENTANOR_PDC_IntegrationPublish",
                        Text = "PDC", ToolTip = "Open PDC Publish or adjust its settings.",
                        Enabled = true, Visible = true, Origin = "built-in",
                        LargeIcon = SafeResource(p[4]), LargeIconSha256 = SafeHash(p[5]),
                        LargeIconDark = SafeResource(p[6]), LargeIconDarkSha256 = SafeHash(p[7]),
                        SmallIcon = SafeResource(p[8]), SmallIconSha256 = SafeHash(p[9]),
                        SmallIconDark = SafeResource(p[10]), SmallIconDarkSha256 = SafeHash(p[11]),
                        Commands = new[] {
                            new ZentanorRibbonCommandV1 { CommandId = "pdc-model-sync", ControlId = "ZENTANOR_PDC_PublishWindow",
                                EntryType = "Pdc.Revit.SyncCommand", Text = "Publish" },
                            new ZentanorRibbonCommandV1 { CommandId = "pdc-publish-settings", ControlId = "ZENTANOR_PDC_PublishSettings",
                                EntryType = "Pdc.Revit.PublishSettingsCommand", Text = "Publish Settings" }
                        }
                    });
                }
                else if (line.StartsWith("graphic=", StringComparison.Ordinal))
                {
                    // A second graphic record is rejected through the flag, because the result of
                    // ids.Add below is not checked.
                    if (graphic) throw new InvalidDataException("Native catalog contains duplicate Graphic Properties.");
                    graphic = true;
                    string[] p = line.Substring(8).Split('|');
                    // Field counts: format 4 and later 26, format 3 has 18, format 2 has 17,
                    // format 1 has 9. Format 4 appends eight fields for the second command's own
                    // icons.
                    if (p.Length != (version4 ? 26 : version3 ? 18 : version2 ? 17 : 9))
                        throw new InvalidDataException("Graphic Properties record is invalid.");
                    var entry = ModuleEntry("graphic-properties", p[0], p[1], p[2], packageFull, year);
                    modules.Add(entry);
                    ids.Add(entry.ModuleId);
                    var item = GraphicItem(entry, p, version2, version3);
                    // Indices 18 to 25 give the save command its own light and dark, large and
                    // small icons, each with its hash.
                    if (version4) item.Commands[1].Icons = new ZentanorRibbonIconsV1 {
                        LargeIcon = SafeResource(p[18]), LargeIconSha256 = SafeHash(p[19]),
                        LargeIconDark = SafeResource(p[20]), LargeIconDarkSha256 = SafeHash(p[21]),
                        SmallIcon = SafeResource(p[22]), SmallIconSha256 = SafeHash(p[23]),
                        SmallIconDark = SafeResource(p[24]), SmallIconDarkSha256 = SafeHash(p[25])
                    };
                    items.Add(item);
                }
                else if ((!version2 && string.Equals(line, "opening=door-window-views|0.3.1|2020", StringComparison.Ordinal))
                    || (version2 && line.StartsWith("opening=", StringComparison.Ordinal)))
                {
                    if (openingPresent) throw new InvalidDataException("Opening descriptor is duplicated.");
                    openingPresent = true;
                    // The descriptor is required in every catalog, but only a 2020 catalog gets a
                    // ribbon item, and only format 2 and later gets an external command.
                    if (year == 2020)
                    {
                        if (version2)
                        {
                            ZentanorExternalCommandEntry external;
                            var opening = OpeningItem(line.Substring(8).Split('|'), version3, out external);
                            // The assembly path is addressed by content: the external folder, then
                            // the first 32 hex digits of the assembly hash, then the file name.
                            external.AddressedAssemblyPath = Path.Combine(packageFull, "external",
                                external.AssemblySha256.Substring(0, 32), external.AssemblyFile);
                            items.Add(opening); externals.Add(external);
                        }
                        else items.Add(LegacyOpeningItem());
                    }
                }
                else throw new InvalidDataException("Native catalog contains an unknown record.");
            }
            // The opening descriptor is mandatory, and the module count must be 1–240 for format 5
            // or 1–48 otherwise. The count includes publish and graphic entries.
            if (!openingPresent || modules.Count < 1 || modules.Count > (version5 ? 240 : 48))
                throw new InvalidDataException("Native catalog is incomplete.");
            var ribbon = new ZentanorRibbonCatalogV1
            {
                Contract = "zentanor-ribbon-catalog/v1", Channel = channel,
                SupportsJalveLio = version5,
                RevitYear = year, ReservedSlotsPerPanel = 24, CatalogSha256 = hash, Items = items.ToArray(),
                ExternalFrozenPackages = externals.ConvertAll(entry => new ZentanorExternalRibbonPackageV1
                    { ModuleId = entry.ModuleId, Release = entry.Release, RevitYears = new[] { entry.RevitYear } }).ToArray()
            };
            // The catalog hash here is the digest of the exact signed bytes, the same value that
            // VerifyEnvelope compared with the envelope.
            return new ZentanorNativeCatalog { Channel = channel, RevitYear = year, CatalogSha256 = hash,
                IssuedUtc = issued, Ribbon = ribbon, Modules = modules, ExternalCommands = externals, ResourceRoot = resourceRoot };
        }

        /// <summary>
        /// Builds the fixed graphic split button from the record's tip, flags, icons and entry
        /// types. Format 3 example: tip p[3], long text p[4], enabled p[5], visible p[6], icons
        /// p[7]–p[14], load and save entry types p[15] and p[16], origin p[17]. Format 1 has no tip
        /// or flags, its icons are at p[3]–p[6] with dark copies of the light ones, and its entry
        /// types are at p[7] and p[8].
        /// </summary>
        private static ZentanorRibbonItemV1 GraphicItem(ZentanorNativeModuleEntry entry, string[] p, bool version2, bool version3)
        {
            string tip = version2 ? Decode(p[3], 512) : string.Empty;
            string longText = version3 ? Decode(p[4], 1200) : string.Empty;
            int extra = version3 ? 1 : 0;
            int ix = version2 ? 6 + extra : 3;
            string largeLight = SafeResource(p[ix]);
            string largeLightHash = SafeHash(p[ix + 1]);
            string largeDark = version2 ? SafeResource(p[ix + 2]) : largeLight;
            string largeDarkHash = version2 ? SafeHash(p[ix + 3]) : largeLightHash;
            string smallLight = SafeResource(p[ix + (version2 ? 4 : 2)]);
            string smallLightHash = SafeHash(p[ix + (version2 ? 5 : 3)]);
            string smallDark = version2 ? SafeResource(p[ix + 6]) : smallLight;
            string smallDarkHash = version2 ? SafeHash(p[ix + 7]) : smallLightHash;
            int px = version2 ? 14 + extra : 7;
            return new ZentanorRibbonItemV1 {
                ModuleId = entry.ModuleId, PanelId = "experimental", Order = 1000,
                ControlKind = "split-with-choice", ControlId = "ZENTANOR_GraphicProperties_Split",
                Text = "Graphic Properties", ToolTip = tip, LongDescription = longText,
                LargeIcon = largeLight, LargeIconSha256 = largeLightHash,
                LargeIconDark = largeDark, LargeIconDarkSha256 = largeDarkHash,
                SmallIcon = smallLight, SmallIconSha256 = smallLightHash,
                SmallIconDark = smallDark, SmallIconDarkSha256 = smallDarkHash,
                Enabled = version2 ? Bool(p[4 + extra]) : true,
                Visible = version2 ? Bool(p[5 + extra]) : true,
                Origin = version2 ? Origin(p[16 + extra], false) : "built-in",
                Commands = new[] {
                    new ZentanorRibbonCommandV1 { CommandId = "graphic-properties-load", EntryType = SafeEntry(p[px]),
                        ControlId = "ZENTANOR_GraphicProperties_Load", Text = "Load Graphic\nProperties" },
                    new ZentanorRibbonCommandV1 { CommandId = "graphic-properties-save", EntryType = SafeEntry(p[px + 1]),
                        ControlId = "ZENTANOR_GraphicProperties_Save", Text = "Save Graphic\nProperties" }
                },
                Choice = new ZentanorRibbonChoiceV1 { ControlId = "ZENTANOR_GraphicProperties_Strength",
                    DefaultChoiceId = "GraphicStrengthMedium",
                    ChoiceIds = new[] { "GraphicStrengthLow", "GraphicStrengthMedium",
                        "GraphicStrengthHigh" } }
            };
        }

        /// <summary>
        /// Fixed format 1 opening button. Its dark icons repeat the light file names and hashes.
        /// </summary>
        private static ZentanorRibbonItemV1 LegacyOpeningItem()
        {
            return Opening("experimental", 90, "ZENTANOR_DoorWindowViews", "Create Openings\nViews", "Create plan, section, and elevation views for selected door and window types.", true, true,
                "ViewLocatorLarge.png", "5D84160C2ECC07E39BE33075F7F0C33ECD2136D270BF4C4BCE2931FDDF72FF17",
                "ViewLocatorLarge.png", "5D84160C2ECC07E39BE33075F7F0C33ECD2136D270BF4C4BCE2931FDDF72FF17",
                "ViewLocatorSmall.png", "0AF63B904A553D948C27CA85DD7DEBD13DF456D59B6859B39B65FA39CCF85F88",
                "ViewLocatorSmall.png", "0AF63B904A553D948C27CA85DD7DEBD13DF456D59B6859B39B65FA39CCF85F88");
        }

        /// <summary>
        /// Parses a format 2+ opening record into a ribbon item and an external command entry. The
        /// year must be 2020, the version must have four parts, and the origin must be
        /// "frozen-package". In format 3, p[14] holds the long description, so enabled through
        /// origin move one index later.
        /// </summary>
        private static ZentanorRibbonItemV1 OpeningItem(string[] p, bool version3, out ZentanorExternalCommandEntry external)
        {
            int x = version3 ? 1 : 0;
            if (p.Length != (version3 ? 26 : 25))
                throw new InvalidDataException("External command package record is invalid.");
            string module = SafeId(p[0]);
            string release = p[1];
            int year = ParseInt(p[2], 2019, 2026);
            if (!Version(release) || year != 2020 || !SafeAssemblyFile(p[3])
                || !SafeAssemblyIdentity(p[4], p[3], p[5])
                || !Version4(p[5]) || Origin(p[24 + x], true) != "frozen-package")
                throw new InvalidDataException("External command package metadata is invalid.");
            // Assembly length must be between 1 and 536870912 bytes (512 MiB).
            long length = ParseLong(p[6], 1, 536870912L);
            string hash = SafeHash(p[7]);
            string entryType = SafeEntry(p[8]);
            external = new ZentanorExternalCommandEntry {
                ModuleId = module, CommandId = module, Release = release, RevitYear = year,
                AssemblyFile = p[3], AssemblyIdentity = p[4], AssemblyVersion = p[5],
                AssemblyLength = length, AssemblySha256 = hash, EntryType = entryType
            };
            // Panel, order, control id, text and tip keep fixed positions p[9]–p[13] in both
            // layouts; only later fields use the offset.
            var item = Opening(Panel(p[9]), ParseInt(p[10], 0, int.MaxValue), SafeControl(p[11]),
                Decode(p[12], 80), Decode(p[13], 512), Bool(p[14 + x]),
                Bool(p[15 + x]), SafeResource(p[16 + x]), SafeHash(p[17 + x]),
                SafeResource(p[18 + x]), SafeHash(p[19 + x]), SafeResource(p[20 + x]),
                SafeHash(p[21 + x]), SafeResource(p[22 + x]), SafeHash(p[23 + x]));
            // Opening supplies defaults for the frozen package. These lines replace its module id,
            // command id and entry type with the record's values.
            item.ModuleId = module; item.Commands[0].CommandId = module;
            item.Commands[0].EntryType = entryType;
            item.LongDescription = version3 ? Decode(p[14], 1200) : string.Empty;
            return item;
        }

        /// <summary>
        /// Shared builder for opening push buttons. Origin is always "frozen-package", and the
        /// defaults are overwritten by OpeningItem for catalog records.
        /// </summary>
        private static ZentanorRibbonItemV1 Opening(string panel, int order, string control,
            string text, string tip, bool enabled, bool visible, string large, string largeHash,
            string largeDark, string largeDarkHash, string small, string smallHash,
            string smallDark, string smallDarkHash)
        {
            return new ZentanorRibbonItemV1 { ModuleId = "door-window-views", PanelId = panel, Order = order,
                ControlKind = "push", ControlId = control, Text = text, ToolTip = tip,
                LargeIcon = large, LargeIconSha256 = largeHash, LargeIconDark = largeDark, LargeIconDarkSha256 = largeDarkHash,
                SmallIcon = small, SmallIconSha256 = smallHash, SmallIconDark = smallDark, SmallIconDarkSha256 = smallDarkHash,
                Enabled = enabled, Visible = visible, Origin = "frozen-package",
                Commands = new[] { new ZentanorRibbonCommandV1 { CommandId = "door-window-views",
                    EntryType = "Zalnetra.DoorWindowSchedules.ViewCreator.DoorWindowViewCreatorCommand" } } };
        }

        /// <summary>
        /// Checks the id, key id, three-part release and 64-hex manifest hash, then picks the
        /// manifest path. The by-hash folder (first 32 hex digits) is used when it exists;
        /// otherwise the year/id/release install folder is used.
        /// </summary>
        private static ZentanorNativeModuleEntry ModuleEntry(string id, string release,
            string manifestHash, string keyId, string root, int year)
        {
            id = SafeId(id);
            keyId = SafeId(keyId);
            if (!Version(release) || !Hash.IsMatch(manifestHash ?? ""))
                throw new InvalidDataException("Module authorization record is invalid.");
            string installed = Path.GetFullPath(Path.Combine(root, "Revit" +
                year.ToString(CultureInfo.InvariantCulture), id, release, "package-content.v1.json"));
            string content = Path.GetFullPath(Path.Combine(root, "by-hash",
                manifestHash.Substring(0, 32), "package-content.v1.json"));
            string path = Directory.Exists(Path.GetDirectoryName(content)) ? content : installed;
            // The chosen path must stay under the package root. The separator suffix stops a
            // sibling such as "root2" from passing as "root".
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Module manifest escapes the package root.");
            return new ZentanorNativeModuleEntry { ModuleId = id, Release = release,
                ManifestSha256 = manifestHash, SigningKeyId = keyId, ManifestPath = path };
        }

        /// <summary>
        /// Envelope: five '\n'-terminated lines giving format, algorithm, key id, payload SHA-256
        /// and a base64 signature. The digest must equal the computed payload hash before the key
        /// is even fetched.
        /// </summary>
        private static void VerifyEnvelope(byte[] envelope, byte[] content, string hash,
            IZentanorModuleSigningTrustV1 trust, DateTime utcNow)
        {
            string text = new UTF8Encoding(false, true).GetString(envelope);
            string[] l = text.Split('\n');
            if (l.Length != 6 || l[0] != "ZENTANOR-MODULE-ENVELOPE/1"
                || l[1] != "algorithm=RSA-SHA256" || l[5] != "")
                throw new InvalidDataException("Catalog envelope is invalid.");
            string keyId = Field(l[2], "keyId"), env = Field(l[3], "manifestSha256"), sig = Field(l[4], "signature");
            if (env != hash || !Id.IsMatch(keyId)) throw new InvalidDataException("Catalog envelope identity is invalid.");
            byte[] signature;
            try { signature = Convert.FromBase64String(sig); }
            catch { throw new InvalidDataException("Catalog signature encoding is invalid."); }
            RSAParameters key;
            // The time passed in is the issue time for installed loads and the current time
            // otherwise, so key validity is judged at that moment.
            if (!trust.TryGetPublicKey(keyId, utcNow, out key))
                throw new InvalidDataException("Catalog signing key is not trusted.");
            // RSA PKCS#1 v1.5 verification over the raw payload bytes with SHA-256. Any mismatch
            // throws.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key);
                var oid = CryptoConfig.MapNameToOID("SHA256");
                if (!rsa.VerifyData(content, oid, signature))
                    throw new InvalidDataException("Catalog signature is invalid.");
            }
        }

        /// <summary>
        /// Checks the envelope's structure and returns the payload digest it claims. The signature
        /// itself is not verified here.
        /// </summary>
        internal static string ReadEnvelopePayloadHash(byte[] envelope)
        {
            if (envelope == null || envelope.Length < 1 || envelope.Length > 2048)
                throw new InvalidDataException("Catalog envelope exceeds bounds.");
            string text = new UTF8Encoding(false, true).GetString(envelope);
            string[] l = text.Split('\n');
            if (text.IndexOf('\r') >= 0 || l.Length != 6 || l[0] != "ZENTANOR-MODULE-ENVELOPE/1"
                || l[1] != "algorithm=RSA-SHA256" || l[5] != "")
                throw new InvalidDataException("Catalog envelope is invalid.");
            // These calls only validate the key id and signature fields; their results are
            // discarded.
            SafeId(Field(l[2], "keyId"));
            Field(l[4], "signature");
            return SafeHash(Field(l[3], "manifestSha256"));
        }

        /// <summary>
        /// Opens the file for reading while still allowing other readers. It rejects empty or
        /// oversized files and loops because Read may return fewer bytes than requested.
        /// </summary>
        private static byte[] Read(string path, int max)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 1 || stream.Length > max) throw new InvalidDataException("Catalog file exceeds bounds.");
                var data = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    // A zero-byte read before the buffer is full means the file shrank after its
                    // length was taken.
                    if (read == 0) throw new InvalidDataException("Catalog file is truncated.");
                    offset += read;
                }
                return data;
            }
        }

        /// <summary>
        /// BitConverter output has dashes, as in "AB-CD-…"; removing them gives 64 uppercase hex
        /// digits, the form the Hash regex expects.
        /// </summary>
        private static string HashBytes(byte[] value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
        }
        /// <summary>
        /// Requires the exact "name=" prefix and a non-empty value; the value returned is
        /// everything after the '='.
        /// </summary>
        private static string Field(string line, string name)
        {
            string prefix = name + "=";
            if (!line.StartsWith(prefix, StringComparison.Ordinal) || line.Length == prefix.Length)
                throw new InvalidDataException("Catalog field is missing.");
            return line.Substring(prefix.Length);
        }
        /// <summary>
        /// NumberStyles.None rejects signs and whitespace, and the round-trip comparison rejects
        /// leading zeros. "7" passes, while "007" parses to 7 but fails the comparison.
        /// </summary>
        private static int ParseInt(string value, int min, int max)
        {
            int n;
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n)
                || n < min || n > max || n.ToString(CultureInfo.InvariantCulture) != value)
                throw new InvalidDataException("Catalog integer is invalid.");
            return n;
        }
        private static long ParseLong(string value, long min, long max)
        {
            long n;
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n)
                || n < min || n > max || n.ToString(CultureInfo.InvariantCulture) != value)
                throw new InvalidDataException("Catalog integer is invalid.");
            return n;
        }
        /// <summary>
        /// Only "yyyy-MM-ddTHH:mm:ssZ" is accepted. The round-trip rejects any variant spelling,
        /// and the styles return a UTC-kind value.
        /// </summary>
        private static DateTime Utc(string value)
        {
            DateTime n;
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out n)
                || n.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) != value)
                throw new InvalidDataException("Catalog timestamp is invalid.");
            return n;
        }
        /// <summary>
        /// Decodes base64 and then strict UTF-8, and limits the length in UTF-16 characters. The
        /// re-encode comparison rejects base64 that decodes but is not in canonical form, such as
        /// text with embedded whitespace.
        /// </summary>
        private static string Decode(string value, int max)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(value); }
            catch { throw new InvalidDataException("Catalog text encoding is invalid."); }
            string text = new UTF8Encoding(false, true).GetString(bytes);
            if (text.Length > max || Convert.ToBase64String(bytes) != value)
                throw new InvalidDataException("Catalog text is noncanonical.");
            return text;
        }
        /// <summary>
        /// Non-custom records may only use these two panels.
        /// </summary>
        private static string Panel(string value)
        {
            if (value != "tools" && value != "experimental")
                throw new InvalidDataException("Catalog panel is invalid.");
            return value;
        }
        /// <summary>
        /// Empty or null input fails the regex before the length check, so value.Length is never
        /// read on null. Ids are limited to 80 characters.
        /// </summary>
        private static string SafeId(string value)
        {
            if (!Id.IsMatch(value ?? "") || value.Length > 80) throw new InvalidDataException("Catalog id is invalid.");
            return value;
        }
        private static string SafeControl(string value)
        {
            if (!Control.IsMatch(value ?? "")) throw new InvalidDataException("Catalog control id is invalid.");
            return value;
        }
        /// <summary>
        /// Entry types are free-form text: non-blank, at most 300 characters, and free of the '|'
        /// field separator.
        /// </summary>
        private static string SafeEntry(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 300 || value.IndexOf('|') >= 0)
                throw new InvalidDataException("Catalog entry type is invalid.");
            return value;
        }
        private static string SafeHash(string value)
        {
            if (!Hash.IsMatch(value ?? "")) throw new InvalidDataException("Catalog hash is invalid.");
            return value;
        }
        private static string SafeResource(string value)
        {
            if (!SafeRelative(value)) throw new InvalidDataException("Catalog resource path is invalid.");
            return value;
        }
        /// <summary>
        /// Only the literal strings "1" and "0" are accepted.
        /// </summary>
        private static bool Bool(string value)
        {
            if (value == "1") return true;
            if (value == "0") return false;
            throw new InvalidDataException("Catalog Boolean is invalid.");
        }
        /// <summary>
        /// "frozen-package" is accepted only where the caller allows it, which here means opening
        /// records.
        /// </summary>
        private static string Origin(string value, bool frozen)
        {
            if (value == "built-in" || value == "custom-override"
                || (frozen && value == "frozen-package"))
                return value;
            throw new InvalidDataException("Catalog origin is invalid.");
        }

        /// <summary>
        /// The command id must be a valid id, and neither it nor the module id may equal
        /// "co-cursor" or start with "co-cursor.".
        /// </summary>
        private static void ValidateRuntimeCommand(string moduleId, string commandId)
        {
            SafeId(commandId);
            if (moduleId == "co-cursor" || commandId == "co-cursor"
                || moduleId.StartsWith("co-cursor.", StringComparison.Ordinal)
                || commandId.StartsWith("co-cursor.", StringComparison.Ordinal))
                throw new InvalidDataException("The suspended component is not permitted in a native catalog.");
        }

        /// <summary>
        /// Accepts only relative '/'-separated paths of up to 180 characters. Backslashes and
        /// colons are rejected, and so are segments that are empty, "." or "..", that end in '.' or
        /// a space, or that hold invalid file name characters. "icons/a.png" passes, while
        /// "icons//a.png" and "../a.png" fail.
        /// </summary>
        internal static bool SafeRelative(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 180 || Path.IsPathRooted(value)
                || value.IndexOf('\\') >= 0 || value.IndexOf(':') >= 0) return false;
            foreach (string part in value.Split('/'))
                if (part.Length == 0 || part == "." || part == ".." || part[part.Length - 1] == '.'
                    || part[part.Length - 1] == ' ' || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;
            return true;
        }
        /// <summary>
        /// Requires exactly three dotted numbers, each from 0 to 65535 and without leading zeros,
        /// so "1.2.3" passes and "1.02.3" fails.
        /// </summary>
        private static bool Version(string value)
        {
            string[] parts = (value ?? "").Split('.');
            if (parts.Length != 3) return false;
            foreach (string part in parts)
            {
                int n;
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 0 || n > 65535 || n.ToString(CultureInfo.InvariantCulture) != part)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same rule as Version, but with four parts, as used for assembly versions.
        /// </summary>
        private static bool Version4(string value)
        {
            string[] parts = (value ?? "").Split('.');
            if (parts.Length != 4) return false;
            foreach (string part in parts)
            {
                int n;
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 0
                    || n > 65535 || n.ToString(CultureInfo.InvariantCulture) != part)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// A single file name ending in ".dll", with no folder segments.
        /// </summary>
        private static bool SafeAssemblyFile(string value)
        {
            return !string.IsNullOrEmpty(value) && value.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && SafeRelative(value) && value.IndexOf('/') < 0;
        }
        /// <summary>
        /// The parsed name plus ".dll" must equal the file name exactly, and the version must
        /// match. AssemblyName's own full name must also reproduce the input, so only that
        /// canonical spelling passes. Parse errors return false.
        /// </summary>
        private static bool SafeAssemblyIdentity(string identity, string file, string version)
        {
            try
            {
                var name = new AssemblyName(identity);
                return name.Name + ".dll" == file && name.Version != null && name.Version.ToString() == version
                    && name.FullName == identity;
            }
            catch { return false; }
        }

        /// <summary>
        /// The root must be a real directory, not a reparse point. Every component from the root
        /// down to the path is then checked: no reparse points, directories in between, and a
        /// non-directory at the end. A missing component makes File.GetAttributes throw.
        /// </summary>
        internal static void RequireOrdinaryPath(string root, string path)
        {
            string rootFull = Path.GetFullPath(root);
            FileAttributes rootAttr = File.GetAttributes(rootFull);
            if ((rootAttr & FileAttributes.Directory) == 0 || (rootAttr & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Catalog root is unsafe.");
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Catalog path escapes root.");
            // Skips the root and the separator after it, leaving the components below the root to
            // walk one by one.
            string relative = full.Substring(rootFull.Length + 1);
            string current = rootFull;
            string[] parts = relative.Split(Path.DirectorySeparatorChar);
            for (int i = 0; i < parts.Length; i++)
            {
                current = Path.Combine(current, parts[i]);
                FileAttributes attr = File.GetAttributes(current);
                bool final = i == parts.Length - 1;
                if ((attr & FileAttributes.ReparsePoint) != 0 || (final
                        ? (attr & FileAttributes.Directory) != 0 : (attr & FileAttributes.Directory) == 0))
                    throw new InvalidDataException("Catalog path is unsafe.");
            }
        }
    }
}
