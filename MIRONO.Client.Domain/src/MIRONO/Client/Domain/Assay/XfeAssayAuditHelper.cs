/*
 * Compares two versions of an XfeAssay and appends a readable AuditTrailEntry to the new assay's
 * trail for each difference it finds. Audit is the entry point. It walks injection strategies,
 * pretreatments, media, cell types, groups, plate layout, protocol and top-level properties in a
 * fixed order, and every comparison sends its entries through AddAuditTrailEntryToAssay, which
 * adds user, host, software and instrument details. Strategy and group comparisons follow one
 * pattern: copy the new list, match old items by Id, report removals, renames and field changes,
 * strike matched items from the copy, and report whatever remains as added. SetVersion then stamps
 * entries that have no version with the assay's CurrentVersion. CreateAuditTrail starts a fresh
 * trail for a newly recorded assay, and all calls share the lazily resolved user manager and
 * service proxy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using CommonServiceLocator;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Assay
{
    /// <summary>
    /// Every member is static, so the class keeps no per-instance state. The only shared state is
    /// the two cached service references and the row-letter table at the end.
    /// </summary>
    public class XfeAssayAuditHelper
    {
        /// <summary>
        /// Filled on the first read of UserManager through a ServiceLocator lookup, or by its
        /// setter. Every call in the process shares it.
        /// </summary>
        private static IUserManager _userManager;
        private static IXFEServiceProxy _serviceProxy;
        /// <summary>
        /// Returns the cached user manager if there is one. Otherwise it resolves one from
        /// ServiceLocator.Current and keeps it. Assigning through the setter replaces the instance,
        /// and assigning null makes the next read look it up again.
        /// </summary>
        [Import]
        private static IUserManager UserManager
        {
            get
            {
                return _userManager ??
                       (_userManager = ServiceLocator.Current.GetInstance<IUserManager>());
            }
            set { _userManager = value; }
        }

        /// <summary>
        /// Same lazy resolve-and-cache pattern as UserManager, but protected, so derived types can
        /// read or replace the instrument service proxy.
        /// </summary>
        [Import]
        protected static IXFEServiceProxy ServiceProxy
        {
            get
            {
                return _serviceProxy ??
                       (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            }
            set { _serviceProxy = value; }
        }

        /// <summary>
        /// Entries land in newAssay.AuditTrail in the order of these calls, so the trail lists
        /// injection-strategy changes first and property changes last. oldAssay is only read. Both
        /// assays need their strategies, plate, groups and protocol populated, because each step
        /// dereferences them without null checks.
        /// </summary>
        public static void Audit(XfeAssay oldAssay, XfeAssay newAssay)
        {
            AuditInjectionStrategies(oldAssay, newAssay);
            AuditPretreatments(oldAssay, newAssay);
            AuditAssayMedia(oldAssay, newAssay);
            AuditBioMaterial(oldAssay, newAssay);
            AuditGroups(oldAssay, newAssay);
            AuditPlate(oldAssay, newAssay);
            AuditProtocol(oldAssay, newAssay);
            AuditProperties(oldAssay, newAssay);
            // Runs after every comparison so that entries just added, if they still carry an
            // EntityVersion below 1, receive the new assay's CurrentVersion.
            SetVersion(newAssay);
        }

        /// <summary>
        /// Changes only entries whose EntityVersion is below 1, so entries from earlier saves keep
        /// their numbers. Example: entries at versions 1, 2 and 0 with CurrentVersion 3 end up at
        /// 1, 2 and 3. AuditTrail must not be null.
        /// </summary>
        public static void SetVersion(XfeAssay assay)
        {
            foreach (var auditTrailEntry in assay.AuditTrail.Where(x => x.EntityVersion < 1))
            {
                auditTrailEntry.EntityVersion = assay.CurrentVersion;
            }
        }

        /// <summary>
        /// Discards any existing trail and starts a new list holding a single "General" entry. The
        /// entry helper reads Plate.ColumnCount, so the assay's plate must be set before this is
        /// called.
        /// </summary>
        public static void CreateAuditTrail(XfeAssay assay)
        {
            assay.AuditTrail = new List<AuditTrailEntry>();
            AddAuditTrailEntryToAssay(assay, "General", "Assay data recorded");
        }

        /// <summary>
        /// Builds one entry from the current user, the local host name, and the product name and
        /// version from AssayHelper.VersionInfo. It marks the entry as new, unreviewed and of type
        /// DataCollect, then appends it to newAssay.AuditTrail. Every audit method here goes
        /// through this helper, so the fields common to all entries are set in this one place.
        /// </summary>
        private static void AddAuditTrailEntryToAssay(XfeAssay newAssay, string category, string message)
        {
            var user = UserManager.CurrentUser;
            var auditTrailEntry = new AuditTrailEntry
            {
                TimeStamp = DateTime.Now,
                Category = category,
                Description = message,
                UserId = user,
                AuditTrailType = EventType.DataCollect,
                HostName = Dns.GetHostName(),
                SwName = AssayHelper.VersionInfo.ProductName,
                SwVersion = AssayHelper.VersionInfo.ProductVersion,
                IsNew = true,
                Reviewed = false
            };

            // Reading ServiceProxy may trigger the lazy lookup. When the result is null, the local
            // host name is recorded as the instrument name; otherwise the proxy's InstrumentSerial
            // is used.
            if (ServiceProxy == null)
            {
                auditTrailEntry.InstrumentName = auditTrailEntry.HostName;
            }
            else
            {
                auditTrailEntry.InstrumentName = ServiceProxy.InstrumentSerial;
            }

            // The instrument type depends only on the plate's column count: exactly 12 columns
            // gives "XFe96P", and any other count gives "XFe24P".
            if (newAssay.Plate.ColumnCount == 12)
            {
                auditTrailEntry.InstrumentType = "XFe96P";
            }
            else
            {
                auditTrailEntry.InstrumentType = "XFe24P";
            }

            // Each entry gets a fresh GUID string as its ID. The entry is appended directly to the
            // list, so readers see entries in creation order.
            auditTrailEntry.ID = Guid.NewGuid().ToString();
            newAssay.AuditTrail.Add(auditTrailEntry);
        }

        /// <summary>
        /// Diffs injection conditions. Old and new conditions are matched by Id. Within a matched
        /// pair, each old port injection is paired with the new one at the same PortLocation, and
        /// their compounds are paired by ReagentName. Removed, renamed, modified and added items
        /// each get their own entry.
        /// </summary>
        private static void AuditInjectionStrategies(XfeAssay oldAssay, XfeAssay newAssay)
        {
            // Working copy of the new conditions. Matched conditions are removed below, so what
            // remains after the loop is reported as added. The cast assumes every condition in
            // this strategy is an InjectionCondition.
            var newConditions = newAssay.AssayStrategies.InjectionStrategy.Conditions.ConvertAll(x => (InjectionCondition)x);
            foreach (InjectionCondition oldCondition in oldAssay.AssayStrategies.InjectionStrategy.Conditions)
            {
                var newCondition = newConditions.FirstOrDefault(i => i.Id == oldCondition.Id);
                // No new condition with this Id means it was deleted. Only its name is logged, and
                // none of its ports or compounds are compared.
                if (newCondition == null)
                {
                    var message = $"Injection Strategy \"{oldCondition.ConditionName}\" removed.";
                    AddAuditTrailEntryToAssay(newAssay, "Injection Strategy", message);
                }
                else
                {
                    // A rename gets its own entry, separate from any compound entries that follow
                    // for the same condition.
                    if (oldCondition.ConditionName != newCondition.ConditionName)
                    {
                        var message =
                            $"Injection Strategy \"{oldCondition.ConditionName}\" renamed to: \"{newCondition.ConditionName}\".";
                        AddAuditTrailEntryToAssay(newAssay, "Injection Strategy", message);
                    }

                    foreach (var oldPortInjection in oldCondition.Injections)
                    {
                        // First throws InvalidOperationException when the new condition has no
                        // injection at this port location, so both versions are expected to carry
                        // the same ports. Only ports that exist in the old condition are visited.
                        var newPortInjection = newCondition.Injections.First(pi => pi.Port.PortLocation == oldPortInjection.Port.PortLocation);
                        // Copy of this port's new compounds. Matched compounds are struck out, so
                        // the leftovers are logged as added once all old compounds are processed.
                        var newPortContents = new List<PortContent>(newPortInjection.PortContents);
                        foreach (var oldPortContent in oldPortInjection.PortContents)
                        {
                            // Compounds match by reagent name. If names repeat, the first
                            // remaining match is taken and then removed, so a second old compound
                            // with the same name pairs with the next one.
                            var newPortContent = newPortContents.FirstOrDefault(pc => pc.ReagentName == oldPortContent.ReagentName);
                            if (newPortContent == null)
                            {
                                var message = $"Injection Strategy: \"{newCondition.ConditionName}\", Port: \"{newPortInjection.Port.PortLocation}\". Compound containing Reagent \"{oldPortContent.ReagentName}\" removed.";
                                AddAuditTrailEntryToAssay(newAssay, "Injection Strategy", message);
                            }
                            else
                            {
                                var modified = false;
                                // Fields that differ are appended after this prefix as "Field: old
                                // -> new" pairs joined by ", ". Example: concentration 10 to 20
                                // plus solvent A to B gives "... modified. Port Concentration: 10
                                // -> 20, Solvent: A -> B".
                                var message = $"Injection Strategy: \"{newCondition.ConditionName}\", Port: \"{newPortInjection.Port.PortLocation}\". Compound containing Reagent \"{oldPortContent.ReagentName}\" modified. ";
                                if (oldPortContent.PortConcentration != newPortContent.PortConcentration)
                                {
                                    message += $"Port Concentration: {oldPortContent.PortConcentration} -> {newPortContent.PortConcentration}";
                                    modified = true;
                                }

                                if (oldPortContent.PortConcentrationUnit != newPortContent.PortConcentrationUnit)
                                {
                                    // The separator is added only after an earlier field has been
                                    // written, so the first difference has no leading comma.
                                    var appender = modified ? ", " : string.Empty;
                                    message += $"{appender}Port Concentration Unit: {oldPortContent.PortConcentrationUnit} -> {newPortContent.PortConcentrationUnit}";
                                    modified = true;
                                }

                                if (oldPortContent.Solvent != newPortContent.Solvent)
                                {
                                    var appender = modified ? ", " : string.Empty;
                                    message += $"{appender}Solvent: {oldPortContent.Solvent} -> {newPortContent.Solvent}";
                                    modified = true;
                                }

                                if (oldPortContent.SolventPercentage != newPortContent.SolventPercentage)
                                {
                                    var appender = modified ? ", " : string.Empty;
                                    message += $"{appender}Solvent Percentage: {oldPortContent.SolventPercentage} -> {newPortContent.SolventPercentage}";
                                    modified = true;
                                }

                                // An entry is written only when at least one of the four fields
                                // differed, so an unchanged compound leaves no trace.
                                if (modified)
                                {
                                    AddAuditTrailEntryToAssay(newAssay, "Injection Strategy", message);
                                }

                                // The match is removed whether or not it changed, so an unchanged
                                // compound is not later logged as added.
                                newPortContents.Remove(newPortContent);
                            }
                        }

                        // Compounds still in the copy had no old counterpart at this port. Each
                        // one is logged with all five of its fields.
                        foreach (var newPortContent in newPortContents)
                        {
                            var message =
                                $"Injection Strategy: \"{newCondition.ConditionName}\", Port: \"{newPortInjection.Port.PortLocation}\". New Compound added. Reagent Name: {newPortContent.ReagentName}, Port Concentration: {newPortContent.PortConcentration}, Port Concentration Unit: {newPortContent.PortConcentrationUnit}, Solvent: {newPortContent.Solvent}, Solvent Percentage: {newPortContent.SolventPercentage}.";
                            AddAuditTrailEntryToAssay(newAssay, "Injection Strategy", message);
                        }
                    }

                    // Striking the matched condition keeps it out of the added list below.
                    newConditions.Remove(newCondition);
                }
            }

            // Leftover conditions had no old Id match. Only their name is logged, not their ports.
            foreach (var newCondition in newConditions)
            {
                var message = $"Injection Strategy \"{newCondition.ConditionName}\" added.";
                AddAuditTrailEntryToAssay(newAssay, "Injection Strategy", message);
            }
        }

        /// <summary>
        /// Same Id-based diff as for injection strategies. A pretreatment is compared only by name
        /// and Details, and a Details change logs the new text rather than an old-to-new pair.
        /// </summary>
        private static void AuditPretreatments(XfeAssay oldAssay, XfeAssay newAssay)
        {
            // The cast assumes every condition in the pretreatment strategy is a
            // PretreatmentCondition.
            var newConditions = newAssay.AssayStrategies.PretreatmentStrategy.Conditions.ConvertAll(x => (PretreatmentCondition)x);
            foreach (PretreatmentCondition oldCondition in oldAssay.AssayStrategies.PretreatmentStrategy.Conditions)
            {
                var newCondition = newConditions.FirstOrDefault(i => i.Id == oldCondition.Id);
                if (newCondition == null)
                {
                    var message = $"Pretreatment \"{oldCondition.ConditionName}\" removed.";
                    AddAuditTrailEntryToAssay(newAssay, "Pretreatment", message);
                }
                else
                {
                    if (oldCondition.ConditionName != newCondition.ConditionName)
                    {
                        var message =
                            $"Pretreatment \"{oldCondition.ConditionName}\" renamed to: \"{newCondition.ConditionName}\".";
                        AddAuditTrailEntryToAssay(newAssay, "Pretreatment", message);
                    }

                    // When Details differ, only the new value appears in the message. The previous
                    // text is not recorded.
                    if (oldCondition.Pretreatment.Details != newCondition.Pretreatment.Details)
                    {
                        var message = $"Pretreatment \"{newCondition.ConditionName}\" modified. Details: \"{newCondition.Pretreatment.Details}\".";
                        AddAuditTrailEntryToAssay(newAssay, "Pretreatment", message);
                    }

                    newConditions.Remove(newCondition);
                }
            }

            // Added pretreatments are logged with their name and Details.
            foreach (var newCondition in newConditions)
            {
                var message = $"Pretreatment \"{newCondition.ConditionName}\" added. Details: \"{newCondition.Pretreatment.Details}\".";
                AddAuditTrailEntryToAssay(newAssay, "Pretreatment", message);
            }
        }

        /// <summary>
        /// Background-well buffer factors are audited first, so those entries come before the media
        /// ones. Media conditions are then diffed by Id, and for each match the first RunningMedia
        /// element is compared field by field into one combined entry.
        /// </summary>
        private static void AuditAssayMedia(XfeAssay oldAssay, XfeAssay newAssay)
        {
            AuditBackgroundBufferFactor(oldAssay, newAssay);

            // The cast assumes every condition in the running-media strategy is a
            // RunningMediaCondition.
            var newConditions = newAssay.AssayStrategies.RunningMediaStrategy.Conditions.ConvertAll(x => (RunningMediaCondition)x);
            foreach (RunningMediaCondition oldCondition in oldAssay.AssayStrategies.RunningMediaStrategy.Conditions)
            {
                var newCondition = newConditions.FirstOrDefault(i => i.Id == oldCondition.Id);
                if (newCondition == null)
                {
                    var message = $"Assay Media \"{oldCondition.ConditionName}\" removed.";
                    AddAuditTrailEntryToAssay(newAssay, "Assay Media", message);
                }
                else
                {
                    if (oldCondition.ConditionName != newCondition.ConditionName)
                    {
                        var message =
                            $"Assay Media \"{oldCondition.ConditionName}\" renamed to: \"{newCondition.ConditionName}\".";
                        AddAuditTrailEntryToAssay(newAssay, "Assay Media", message);
                    }

                    // Only RunningMedia[0] is compared here and in the added message. Each
                    // condition must therefore hold at least one media element, or the indexing
                    // throws, and later elements are not inspected.
                    var messageAppender = $"Assay Media: \"{newCondition.ConditionName}\" modified. ";
                    var modified = false;
                    if (oldCondition.RunningMedia[0].Name != newCondition.RunningMedia[0].Name)
                    {
                        messageAppender += $"Type: {oldCondition.RunningMedia[0].Name} -> {newCondition.RunningMedia[0].Name}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].Source != newCondition.RunningMedia[0].Source)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Source: {oldCondition.RunningMedia[0].Source} -> {newCondition.RunningMedia[0].Source}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].LotNumber != newCondition.RunningMedia[0].LotNumber)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Lot Number: {oldCondition.RunningMedia[0].LotNumber} -> {newCondition.RunningMedia[0].LotNumber}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].PreparedBy != newCondition.RunningMedia[0].PreparedBy)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Prepared By: {oldCondition.RunningMedia[0].PreparedBy} -> {newCondition.RunningMedia[0].PreparedBy}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].PreparationDate != newCondition.RunningMedia[0].PreparationDate)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Preparation Date: {oldCondition.RunningMedia[0].PreparationDate} -> {newCondition.RunningMedia[0].PreparationDate}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].Supplements != newCondition.RunningMedia[0].Supplements)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Supplements: {oldCondition.RunningMedia[0].Supplements} -> {newCondition.RunningMedia[0].Supplements}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].PH != newCondition.RunningMedia[0].PH)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Ph: {oldCondition.RunningMedia[0].PH} -> {newCondition.RunningMedia[0].PH}";
                        modified = true;
                    }

                    if (oldCondition.RunningMedia[0].BufferFactor != newCondition.RunningMedia[0].BufferFactor)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Buffer Factor: {oldCondition.RunningMedia[0].BufferFactor} -> {newCondition.RunningMedia[0].BufferFactor}";
                        modified = true;
                    }

                    // One entry covers every changed media field. Nothing is written when none of
                    // the eight fields differ.
                    if (modified)
                    {
                        AddAuditTrailEntryToAssay(newAssay, "Assay Media", messageAppender);
                    }
                    
                    // The match is removed even when nothing changed, so it is not logged again as
                    // added.
                    newConditions.Remove(newCondition);
                }
            }

            // Added media are logged with every field of their first RunningMedia element.
            foreach (var newCondition in newConditions)
            {
                var message = $"Assay Media \"{newCondition.ConditionName}\" added. Type: {newCondition.RunningMedia[0].Name}, Source: {newCondition.RunningMedia[0].Source}, Lot Number {newCondition.RunningMedia[0].LotNumber}, Prepared By: {newCondition.RunningMedia[0].PreparedBy}, Preparation Date: {newCondition.RunningMedia[0].PreparationDate}, Supplements: {newCondition.RunningMedia[0].Supplements}, Ph: {newCondition.RunningMedia[0].PH}, Buffer Factor: {newCondition.RunningMedia[0].BufferFactor}";
                AddAuditTrailEntryToAssay(newAssay, "Assay Media", message);
            }

        }

        /// <summary>
        /// Walks the new plate. For each background well, it compares BufferFactor with the well at
        /// the same row and column on the old plate. First throws if the old plate lacks that
        /// position, so both plates need the same layout.
        /// </summary>
        private static void AuditBackgroundBufferFactor(XfeAssay oldAssay, XfeAssay newAssay)
        {
            foreach (var newWell in newAssay.Plate.Wells)
            {
                if (newWell.IsBackground)
                {
                    var oldWell = oldAssay.Plate.Wells.First(w => w.ColumnIndex == newWell.ColumnIndex && w.RowIndex == newWell.RowIndex);

                    if (oldWell.BufferFactor != newWell.BufferFactor)
                    {
                        // Maps the value for display: null shows as "0", -1 as "Default", and
                        // anything else as its own string. Example: old null and new -1 log "0 ->
                        // Default".
                        var oldWellBufferFactor = oldWell.BufferFactor == null ? "0" : oldWell.BufferFactor == -1 ? "Default" : oldWell.BufferFactor.ToString();
                        var newWellBufferFactor = newWell.BufferFactor == null ? "0" : newWell.BufferFactor == -1 ? "Default" : newWell.BufferFactor.ToString();

                        // The well label is the row letter plus the 1-based column, so RowIndex 2
                        // with ColumnIndex 4 gives "C5".
                        var message = $"Background Well {rowCharacterMapping[newWell.RowIndex]}{newWell.ColumnIndex + 1} Buffer factor changed. {oldWellBufferFactor} -> {newWellBufferFactor}";
                        AddAuditTrailEntryToAssay(newAssay, "Background Buffer Factor", message);
                    }
                }
            }
        }

        /// <summary>
        /// Cell types are diffed by Id in the same way as media. Eight CellLine fields are
        /// compared, and all changes for one condition go into a single combined entry.
        /// </summary>
        private static void AuditBioMaterial(XfeAssay oldAssay, XfeAssay newAssay)
        {
            // The cast assumes every condition in the bio-material strategy is a
            // BioMaterialCondition.
            var newConditions = newAssay.AssayStrategies.BioMaterialStrategy.Conditions.ConvertAll(x => (BioMaterialCondition)x);
            foreach (BioMaterialCondition oldCondition in oldAssay.AssayStrategies.BioMaterialStrategy.Conditions)
            {
                var newCondition = newConditions.FirstOrDefault(i => i.Id == oldCondition.Id);
                if (newCondition == null)
                {
                    var message = $"Cell Type \"{oldCondition.ConditionName}\" removed.";
                    AddAuditTrailEntryToAssay(newAssay, "Cell Type", message);
                }
                else
                {
                    if (oldCondition.ConditionName != newCondition.ConditionName)
                    {
                        var message =
                            $"Cell Type \"{oldCondition.ConditionName}\" renamed to: \"{newCondition.ConditionName}\".";
                        AddAuditTrailEntryToAssay(newAssay, "Cell Type", message);
                    }

                    // Prefix for the combined entry. Differing fields are appended as "Field: old
                    // -> new", joined by ", ".
                    var messageAppender = $"Cell Type: \"{newCondition.ConditionName}\" modified. ";
                    var modified = false;
                    if (oldCondition.CellLine.CellLineName != newCondition.CellLine.CellLineName)
                    {
                        messageAppender += $"Cell Line Name: {oldCondition.CellLine.CellLineName} -> {newCondition.CellLine.CellLineName}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.SeedingDensity != newCondition.CellLine.SeedingDensity)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Seeding Density: {oldCondition.CellLine.SeedingDensity} -> {newCondition.CellLine.SeedingDensity}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.Lot != newCondition.CellLine.Lot)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Lot: {oldCondition.CellLine.Lot} -> {newCondition.CellLine.Lot}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.Source != newCondition.CellLine.Source)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Source: {oldCondition.CellLine.Source} -> {newCondition.CellLine.Source}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.PreparedBy != newCondition.CellLine.PreparedBy)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Prepared By: {oldCondition.CellLine.PreparedBy} -> {newCondition.CellLine.PreparedBy}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.PreparedOn != newCondition.CellLine.PreparedOn)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Prepared On: {oldCondition.CellLine.PreparedOn} -> {newCondition.CellLine.PreparedOn}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.Passage != newCondition.CellLine.Passage)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Passage: {oldCondition.CellLine.Passage} -> {newCondition.CellLine.Passage}";
                        modified = true;
                    }

                    if (oldCondition.CellLine.Thawed != newCondition.CellLine.Thawed)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Thawed: {oldCondition.CellLine.Thawed} -> {newCondition.CellLine.Thawed}";
                        modified = true;
                    }

                    // Written only when at least one CellLine field differed.
                    if (modified)
                    {
                        AddAuditTrailEntryToAssay(newAssay, "Cell Type", messageAppender);
                    }

                    // The match is removed even when unchanged, so only truly new cell types
                    // remain for the added loop.
                    newConditions.Remove(newCondition);
                }
            }

            // New cell types are logged with all eight CellLine fields. Each needs a non-null
            // CellLine.
            foreach (var newCondition in newConditions)
            {
                var message = $"Cell Type \"{newCondition.ConditionName}\" added. Cell Line Name: {newCondition.CellLine.CellLineName}, Seeding Density: {newCondition.CellLine.SeedingDensity}, Lot {newCondition.CellLine.Lot}, Source: {newCondition.CellLine.Source}, Prepared By: {newCondition.CellLine.PreparedBy}, Prepared On: {newCondition.CellLine.PreparedOn}, Passage: {newCondition.CellLine.Passage}, Thawed: {newCondition.CellLine.Thawed}";
                AddAuditTrailEntryToAssay(newAssay, "Cell Type", message);
            }
        }

        /// <summary>
        /// Diffs well groups by Id. A matched group that is background in the new assay is skipped:
        /// it gets no rename or modify entry and is not reported as added. Other matched groups are
        /// compared by name, color and the names of their four assigned conditions.
        /// </summary>
        private static void AuditGroups(XfeAssay oldAssay, XfeAssay newAssay)
        {
            // Working copy of the new groups. Matched groups are removed, so the leftovers count
            // as added. The lookup below searches newAssay.Groups itself, so these removals do not
            // affect matching.
            var newConditions = new List<WellGroup>(newAssay.Groups);

            foreach (var oldGroup in oldAssay.Groups)
            {
                var newGroup = newAssay.Groups.FirstOrDefault(g => g.Id == oldGroup.Id);
                if (newGroup == null)
                {
                    var message = $"Group \"{oldGroup.GroupName}\" removed.";
                    AddAuditTrailEntryToAssay(newAssay, "Groups", message);
                }
                else if (newGroup.IsBackground)
                {
                    // Removing the group here keeps it out of the added list, and continue skips
                    // every field comparison for it.
                    newConditions.Remove(newGroup);
                    continue;
                }
                else
                {
                    if (oldGroup.GroupName != newGroup.GroupName)
                    {
                        var message =
                            $"Group \"{oldGroup.GroupName}\" renamed to: \"{newGroup.GroupName}\".";
                        AddAuditTrailEntryToAssay(newAssay, "Groups", message);
                    }

                    var messageAppender = $"Group: \"{newGroup.GroupName}\" modified. ";
                    var modified = false;
                    // Colors are compared through their string form from
                    // ColorHelper.ByteArrayToString, and logged with a "0x" prefix.
                    var oldColor = ColorHelper.ByteArrayToString(oldGroup.GroupColor);
                    var newColor = ColorHelper.ByteArrayToString(newGroup.GroupColor);
                    if (oldColor != newColor)
                    {
                        messageAppender += $"Group Color: 0x{oldColor} -> 0x{newColor}";
                        modified = true;
                    }

                    // Condition assignments are compared by ConditionName, not Id. Only a change
                    // of name registers here, and renaming an assigned condition also shows up in
                    // this entry. All four condition references must be non-null on both groups.
                    if (oldGroup.InjectionCondition.ConditionName != newGroup.InjectionCondition.ConditionName)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Injection Strategy: {oldGroup.InjectionCondition.ConditionName} -> {newGroup.InjectionCondition.ConditionName}";
                        modified = true;
                    }

                    if (oldGroup.PretreatmentCondition.ConditionName != newGroup.PretreatmentCondition.ConditionName)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Pretreatment: {oldGroup.PretreatmentCondition.ConditionName} -> {newGroup.PretreatmentCondition.ConditionName}";
                        modified = true;
                    }

                    if (oldGroup.RunningMediaCondition.ConditionName != newGroup.RunningMediaCondition.ConditionName)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Assay Media: {oldGroup.RunningMediaCondition.ConditionName} -> {newGroup.RunningMediaCondition.ConditionName}";
                        modified = true;
                    }

                    if (oldGroup.BioMaterialCondition.ConditionName != newGroup.BioMaterialCondition.ConditionName)
                    {
                        var appender = modified ? ", " : string.Empty;
                        messageAppender += $"{appender}Cell Type: {oldGroup.BioMaterialCondition.ConditionName} -> {newGroup.BioMaterialCondition.ConditionName}";
                        modified = true;
                    }

                    if (modified)
                    {
                        AddAuditTrailEntryToAssay(newAssay, "Groups", messageAppender);
                    }

                    // Removed after comparison so the group is not also reported as added.
                    newConditions.Remove(newGroup);
                }
            }


            // Groups left in the copy had no old Id match, including new background groups,
            // because the background skip applies only to matched groups.
            foreach (var newGroup in newConditions)
            {
                var newGroupColor = ColorHelper.ByteArrayToString(newGroup.GroupColor);
                var message = $"Group \"{newGroup.GroupName}\" added. Group Color: 0x{newGroupColor}, Injection Strategy: {newGroup.InjectionCondition.ConditionName}, Pretreatment: {newGroup.PretreatmentCondition.ConditionName}, Assay Media: {newGroup.RunningMediaCondition.ConditionName}, Cell Type: {newGroup.BioMaterialCondition.ConditionName}";
                AddAuditTrailEntryToAssay(newAssay, "Groups", message);
            }
        }

        /// <summary>
        /// Rebuilds the new plate's complete well-to-group layout while checking whether any well
        /// changed group or became background. If any did, a single entry lists the whole layout,
        /// not just the wells that moved.
        /// </summary>
        private static void AuditPlate(XfeAssay oldAssay, XfeAssay newAssay)
        {
            var unassignedWells = new List<Well>();
            // Holds one list per group Id in the new assay. groupOrder keeps the order of
            // newAssay.Groups so the message lists groups in that order.
            var groupWells = new Dictionary<Guid, List<Well>>();
            var groupOrder = new List<Guid>();
            foreach (var group in newAssay.Groups)
            {
                groupWells.Add(group.Id, new List<Well>());
                groupOrder.Add(group.Id);
            }

            // Set as soon as any well's assignment differs. The layout is gathered either way but
            // logged only when this flag is set.
            var different = false;

            foreach (var oldWell in oldAssay.Plate.Wells)
            {
                // Wells pair by row and column. First throws if the new plate lacks a position
                // found on the old one.
                var newWell = newAssay.Plate.Wells.First(w => w.ColumnIndex == oldWell.ColumnIndex && w.RowIndex == oldWell.RowIndex);

                // Background wells are filed under their parent group, which must exist and belong
                // to the new assay or the dictionary lookup throws. For these wells, only a change
                // of the background flag counts as a difference, not a change of group.
                if (newWell.IsBackground)
                {
                    groupWells[newWell.ParentGroup.Id].Add(newWell);
                    // newWell is background here, so this is true only when the old well was not.
                    if (oldWell.IsBackground != newWell.IsBackground)
                    {
                        different = true;
                    }
                }
                else
                {
                    // A well with no parent group is unassigned. It counts as a change only if it
                    // previously had a group.
                    if (newWell.ParentGroup == null)
                    {
                        unassignedWells.Add(newWell);
                        if (oldWell.ParentGroup != null)
                        {
                            different = true;
                        }
                    }
                    else
                    {
                        groupWells[newWell.ParentGroup.Id].Add(newWell);
                        // Counts as a change when the well was previously unassigned or sat in a
                        // group with a different Id.
                        if (oldWell.ParentGroup == null || oldWell.ParentGroup.Id != newWell.ParentGroup.Id)
                        {
                            different = true;
                        }
                    }
                }
            }

            if (different)
            {
                var message = "Well group assignments changed.";
                // Each label is followed by ", ", and the last two characters are then cut, so
                // wells A1 and A2 give " Unassigned: A1, A2".
                if (unassignedWells.Count > 0)
                {
                    message += " Unassigned: ";
                    foreach (var unassignedWell in unassignedWells)
                    {
                        message += $"{rowCharacterMapping[unassignedWell.RowIndex]}{unassignedWell.ColumnIndex + 1}, ";
                    }

                    message = message.Remove(message.Length - 2);
                }

                // Groups with no wells are left out. Each remaining group adds " Name: B1, B2",
                // giving for example "Well group assignments changed. Unassigned: A1, A2 Control:
                // B1, B2".
                foreach (var groupId in groupOrder)
                {
                    var wells = groupWells[groupId];
                    if (wells.Count == 0)
                    {
                        continue;
                    }

                    // Looks the group up again by Id to get its name. The Id came from
                    // newAssay.Groups, so a match exists.
                    var group = newAssay.Groups.First(g => g.Id == groupId);
                    message += $" {group.GroupName}: ";
                    foreach (var well in wells)
                    {
                        message += $"{rowCharacterMapping[well.RowIndex]}{well.ColumnIndex + 1}, ";
                    }

                    message = message.Remove(message.Length - 2);
                }

                AddAuditTrailEntryToAssay(newAssay, "Well Group Assignments", message);
            }
        }

        /// <summary>
        /// Decides whether the protocol changed. It compares instruction counts, then each new
        /// instruction against the old one at the same Position, checking settings specific to each
        /// instruction type. Any change produces one entry that describes the entire new protocol
        /// rather than the individual differences.
        /// </summary>
        private static void AuditProtocol(XfeAssay oldAssay, XfeAssay newAssay)
        {
            var modified = false;
            // A count difference settles the outcome on its own; the loop below then exits on its
            // first check.
            if (oldAssay.Protocol.Instructions.Count != newAssay.Protocol.Instructions.Count)
            {
                modified = true;
            }

            foreach (var instruction in newAssay.Protocol.Instructions)
            {
                // The flag is checked at the top of each pass, so the instruction being compared
                // when a difference is found still finishes, and the rest are skipped.
                if (modified)
                {
                    break;
                }

                // Instructions pair by Position. A new position with no old counterpart marks the
                // protocol as modified and stops the loop.
                var oldInstruction = oldAssay.Protocol.Instructions.FirstOrDefault(i => i.Position == instruction.Position);
                if (oldInstruction == null)
                {
                    modified = true;
                    break;
                }

                if (instruction.InstructionName != oldInstruction.InstructionName)
                {
                    modified = true;
                }

                // Settings are compared only when both instructions have the same type. Mismatched
                // types fall through to the final else and count as modified.
                if (instruction is CalibrationInstruction && oldInstruction is CalibrationInstruction)
                {
                    var newInstruction = instruction as CalibrationInstruction;
                    var oldCalInstruction = oldInstruction as CalibrationInstruction;
                    if (newInstruction.EqualibrateAfterCalibrate != oldCalInstruction.EqualibrateAfterCalibrate)
                    {
                        modified = true;
                    }
                }
                else if (instruction is MeasurementInstruction && oldInstruction is MeasurementInstruction)
                {
                    var newInstruction = instruction as MeasurementInstruction;
                    var oldMeasInstruction = oldInstruction as MeasurementInstruction;
                    if (newInstruction.LoopCount != oldMeasInstruction.LoopCount ||
                        newInstruction.MixTime != oldMeasInstruction.MixTime ||
                        newInstruction.WaitTime != oldMeasInstruction.WaitTime ||
                        newInstruction.MeasureTime != oldMeasInstruction.MeasureTime)
                    {
                        modified = true;
                    }
                }
                else if (instruction is InjectionInstruction && oldInstruction is InjectionInstruction)
                {
                    var newInstruction = instruction as InjectionInstruction;
                    var oldInjInstruction = oldInstruction as InjectionInstruction;
                    if (newInstruction.MeasureAfterInjection != oldInjInstruction.MeasureAfterInjection ||
                        newInstruction.LoopCount != oldInjInstruction.LoopCount ||
                        newInstruction.MixTime != oldInjInstruction.MixTime ||
                        newInstruction.WaitTime != oldInjInstruction.WaitTime ||
                        newInstruction.MeasureTime != oldInjInstruction.MeasureTime)
                    {
                        modified = true;
                    }

                    // Ports are compared as a count plus a membership check, so order does not
                    // matter. The same two ports listed in reverse order count as unchanged.
                    if (newInstruction.AssociatedPorts.Count != oldInjInstruction.AssociatedPorts.Count)
                    {
                        modified = true;
                    }
                    else
                    {
                        foreach (var portLocation in newInstruction.AssociatedPorts)
                        {
                            if (!oldInjInstruction.AssociatedPorts.Contains(portLocation))
                            {
                                modified = true;
                            }
                        }
                    }
                }
                else if (instruction is CustomCycleInstruction && oldInstruction is CustomCycleInstruction)
                {
                    var newInstruction = instruction as CustomCycleInstruction;
                    var oldCCInstruction = oldInstruction as CustomCycleInstruction;
                    if (newInstruction.InstrumentCommands.Count != oldCCInstruction.InstrumentCommands.Count)
                    {
                        modified = true;
                    }
                    else
                    {
                        // Commands pair by IndexPosition. A mix or wait command matched with one
                        // of the same kind is compared only by Duration. Any other command counts
                        // as changed when the old one is missing or has a different type.
                        foreach (var command in newInstruction.InstrumentCommands)
                        {
                            var oldInstrumentCommand = oldCCInstruction.InstrumentCommands.Find(x => x.IndexPosition == command.IndexPosition);
                            if (command is MixCommand && oldInstrumentCommand is MixCommand ||
                                command is WaitCommand && oldInstrumentCommand is WaitCommand)
                            {
                                if (command.Duration != oldInstrumentCommand.Duration)
                                {
                                    modified = true;
                                }
                            }
                            else
                            {
                                if (oldInstrumentCommand == null || command.GetType() != oldInstrumentCommand.GetType())
                                {
                                    modified = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Instructions whose types differ, or whose type is none of the four handled
                    // above, count as a modification.
                    modified = true;
                }
            }


            if (modified)
            {
                // Describes each new instruction in order after this prefix. Example: "Protocol
                // modified. Instruction 1: Type: Calibration, Equilibrate After Calibration:
                // True".
                var message = "Protocol modified.";
                foreach (var instruction in newAssay.Protocol.Instructions)
                {
                    if (instruction is CalibrationInstruction)
                    {
                        var calibrationInstruction = instruction as CalibrationInstruction;
                        message +=
                            $" Instruction {instruction.Position}: Type: Calibration, Equilibrate After Calibration: {calibrationInstruction.EqualibrateAfterCalibrate}";
                    }
                    else if (instruction is MeasurementInstruction)
                    {
                        var measureInstruction = instruction as MeasurementInstruction;
                        message +=
                            $" Instruction {instruction.Position}: Type: Measure, Name: {instruction.InstructionName}, Cycles: {measureInstruction.LoopCount}, Mix: {measureInstruction.MixTime}, Wait: {measureInstruction.WaitTime}, Measure: {measureInstruction.MeasureTime}";
                    }
                    else if (instruction is InjectionInstruction)
                    {
                        var injectionInstruction = instruction as InjectionInstruction;
                        // Builds "[p1, p2]" by appending each port with ", " and trimming the
                        // final two characters. An empty port list gives "[]".
                        var ports = "[";
                        if (injectionInstruction.AssociatedPorts.Count > 0)
                        {
                            foreach (var port in injectionInstruction.AssociatedPorts)
                            {
                                ports += port.ToString() + ", ";
                            }

                            ports = ports.Remove(ports.Length - 2);
                        }

                        ports += "]";
                        // Cycles, mix, wait and measure times are listed only when the injection
                        // is followed by a measurement.
                        if (injectionInstruction.MeasureAfterInjection)
                        {
                            message +=
                                $" Instruction {instruction.Position}: Type: Injection, Name: {instruction.InstructionName}, Ports: {ports}, Measure After Injection: {injectionInstruction.MeasureAfterInjection}, Cycles: {injectionInstruction.LoopCount}, Mix: {injectionInstruction.MixTime}, Wait: {injectionInstruction.WaitTime}, Measure: {injectionInstruction.MeasureTime}";
                        }
                        else
                        {
                            message +=
                                $" Instruction {instruction.Position}: Type: Injection, Name: {instruction.InstructionName}, Ports: {ports}, Measure After Injection: {injectionInstruction.MeasureAfterInjection}";
                        }
                    }
                    else if (instruction is CustomCycleInstruction)
                    {
                        var customCycleInstruction = instruction as CustomCycleInstruction;
                        // Commands follow "Commands: ", each prefixed with two spaces. Interrupt
                        // commands appear as Pause, and any other unrecognised type as Unknown.
                        message += $" Instruction {instruction.Position}: Type: Custom, Name: {instruction.InstructionName}, Commands: ";
                        foreach (var command in customCycleInstruction.InstrumentCommands)
                        {
                            if (command is MixCommand)
                            {
                                message += $"  Command {command.IndexPosition}: Type: Mix, Duration: {command.Duration}";
                            }
                            else if (command is WaitCommand)
                            {
                                message += $"  Command {command.IndexPosition}: Type: Wait, Duration: {command.Duration}";
                            }
                            else if (command is InterruptCommand)
                            {
                                message += $"  Command {command.IndexPosition}: Type: Pause";
                            }
                            else
                            {
                                message += $"  Command {command.IndexPosition}: Type: Unknown";
                            }
                        }
                    }
                }

                // All instructions go into one "Protocol" entry, however many differed.
                AddAuditTrailEntryToAssay(newAssay, "Protocol", message);
            }
        }

        /// <summary>
        /// Each changed top-level property gets its own entry in its own category, recording only
        /// the new value. Each comparison uses !=, so the result follows that property type's
        /// equality.
        /// </summary>
        private static void AuditProperties(XfeAssay oldAssay, XfeAssay newAssay)
        {
            if (oldAssay.ProjectName != newAssay.ProjectName)
            {
                var message = $"Project Name changed: {newAssay.ProjectName}";
                AddAuditTrailEntryToAssay(newAssay, "Project Name", message);
            }

            if (oldAssay.ProjectNumber != newAssay.ProjectNumber)
            {
                var message = $"Project Number changed: {newAssay.ProjectNumber}";
                AddAuditTrailEntryToAssay(newAssay, "Project Number", message);
            }

            if (oldAssay.PrincipalInvestigator != newAssay.PrincipalInvestigator)
            {
                var message = $"Principal Investigator changed: {newAssay.PrincipalInvestigator}";
                AddAuditTrailEntryToAssay(newAssay, "Principal Investigator", message);
            }

            if (oldAssay.WellVolume != newAssay.WellVolume)
            {
                var message = $"Well Volume changed: {newAssay.WellVolume}";
                AddAuditTrailEntryToAssay(newAssay, "Well Volume", message);
            }

            if (oldAssay.PlatedBy != newAssay.PlatedBy)
            {
                var message = $"Plated By changed: {newAssay.PlatedBy}";
                AddAuditTrailEntryToAssay(newAssay, "Plated By", message);
            }

            if (oldAssay.PlatedOn != newAssay.PlatedOn)
            {
                var message = $"Plated On changed: {newAssay.PlatedOn}";
                AddAuditTrailEntryToAssay(newAssay, "Plated On", message);
            }

            if (oldAssay.Notes != newAssay.Notes)
            {
                var message = $"Notes changed: {newAssay.Notes}";
                AddAuditTrailEntryToAssay(newAssay, "Notes", message);
            }

            if (oldAssay.NotificationList != newAssay.NotificationList)
            {
                var message = $"Notification List changed: {newAssay.NotificationList}";
                AddAuditTrailEntryToAssay(newAssay, "Notification List", message);
            }
        }

        /// <summary>
        /// Maps a zero-based RowIndex to the plate row letter used in well labels. It covers
        /// RowIndex 0 to 7 only.
        /// </summary>
        private static string[] rowCharacterMapping = new string[] { "A", "B", "C", "D", "E", "F", "G", "H" };

    }
}
