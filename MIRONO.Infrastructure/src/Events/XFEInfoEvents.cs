/*
 * Declares Prism events about assays, caches, kit barcodes and auditing. An updated assay is sent
 * whole and a completed save is sent by its Guid. Each cache or list refresh is sent with a
 * DateTime. Applying a kit barcode uses its own args.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

using System;
using Microsoft.Practices.Prism.Events;
using System.Net.Mime;

namespace MIRONO.Infrastructure.Events
{
	public class AssayUpdatedEvent : CompositePresentationEvent<IXfeAssay>
	{
	}

	public class AssaySaveCompletedEvent : CompositePresentationEvent<Guid>
	{
	}

	public class AssayCacheUpdatedEvent : CompositePresentationEvent<DateTime>
	{
	}
	
	public class AssayDirectoryCacheUpdatedEvent : CompositePresentationEvent<DateTime>
	{
	}

	public class EmailRecipientListUpdatedEvent : CompositePresentationEvent<DateTime>
	{
	}

	public class CartridgeBarcodeCacheUpdatedEvent : CompositePresentationEvent<DateTime>
	{
	}

    public class PlateBarcodeCacheUpdatedEvent : CompositePresentationEvent<DateTime>
    {
    }
   
	public class KitBarcodeCacheUpdatedEvent : CompositePresentationEvent<DateTime>
	{
	}

	public class KitBarcodeApplyArgs
	{
		public string AssayGuid { get; private set; }
		public string Barcode { get; private set; }
		public string SWID { get; private set; }
		public bool Validated { get; private set; }

		/// <summary>
		/// All four values are fixed here, and the assay identifier is kept as a string rather than
		/// a Guid.
		/// </summary>
		public KitBarcodeApplyArgs(string assayGuid, string barcode, string swid, bool validated)
		{
			AssayGuid = assayGuid;
			Barcode = barcode;
			SWID = swid;
			Validated = validated;
		}
	}
	public class KitBarcodeApplyEvent : CompositePresentationEvent<KitBarcodeApplyArgs>
	{
	}

    /// <summary>
    /// Publishes a whole audit log entry, while AuditDataFound sends only an EventType.
    /// </summary>
    public class AuditLogEvent : CompositePresentationEvent<MIRONO.Infrastructure.Diagnostics.AuditLogEntry>
    {
    }

	public class AuditDataFound : CompositePresentationEvent<EventType>
	{
	}
}
