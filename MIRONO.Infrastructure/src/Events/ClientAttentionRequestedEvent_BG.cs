/*
 * Carries requests for the client's attention through Prism events, such as a message to show with
 * an optional cancel button. The base args hold the request kind, the message texts and a test
 * flag. The derived args add a package, two button labels, and callbacks for the positive and
 * negative answers. Both kinds are published on event types whose payload is typed as the base
 * args.
 */
using MIRONO.Infrastructure.Interfaces;

using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
	public class ClientAttentionRequestedEventArgs
	{
		public ClientAttentionRequest ClientAttentionRequest { get; private set; }

		public string MessageText { get; private set; }
		public bool ShowCancel { get; private set; }
		public bool IsTestMessage { get; private set; }
		public string ExtraMessage { get; private set; }

		public ClientAttentionRequestedEventArgs(ClientAttentionRequest clientAttentionRequest)
			: this(clientAttentionRequest, string.Empty, false)
		{
		}

		/// <summary>
		/// A null messageText leaves MessageText empty, while a null extraMessage leaves
		/// ExtraMessage null. The single-argument constructor passes an empty text and no cancel
		/// button.
		/// </summary>
		public ClientAttentionRequestedEventArgs(ClientAttentionRequest clientAttentionRequest, string messageText, bool showCancel, bool isTestMessage = false, string extraMessage = null)
		{
			MessageText = string.Empty;
			ClientAttentionRequest = ClientAttentionRequest.None;

			ClientAttentionRequest = clientAttentionRequest;
			ShowCancel = showCancel;
			IsTestMessage = isTestMessage;

			if(messageText != null)
			{
				MessageText = messageText;
			}

			if(extraMessage != null)
			{
				ExtraMessage = extraMessage;
			}
		}
	}

	public class ClientAttentionRequestedEvent_BG : CompositePresentationEvent<ClientAttentionRequestedEventArgs>
	{
	}


	public class ClientAttentionToServiceRequestedEventArgs : ClientAttentionRequestedEventArgs
	{
        // Used to avoid calling Localization routines while in the
        // background thread
        public object Data { get; private set; }
        
        public delegate void StatefulCallback(object data);

        public StatefulCallback YesCommand { get; private set; }
        public StatefulCallback NoCommand  { get; private set; }

        public string PositiveButtonLabel { get; private set; }
        public string NegativeButtonLabel { get; private set; }

		public string ExtraTextLabel { get; private set; }

		/// <summary>
		/// Only the first three values go to the base, so IsTestMessage is false and ExtraMessage
		/// is null. Any label or callback not given stays null, and the package is kept as an
		/// untyped object.
		/// </summary>
		public ClientAttentionToServiceRequestedEventArgs(ClientAttentionRequest clientAttentionRequest, string messageText, bool showCancel,
			IPackageContent package, 
            string positiveButtonLabel = null, string negativeButtonLabel = null, StatefulCallback positiveCallback = null, StatefulCallback negativeCallback = null, 
            string extraTextLabel = null)
            : base(clientAttentionRequest, messageText, showCancel)
        {
            Data = package;
            YesCommand = positiveCallback;
            NoCommand = negativeCallback;
            PositiveButtonLabel = positiveButtonLabel;
            NegativeButtonLabel = negativeButtonLabel;
			ExtraTextLabel = extraTextLabel;
		}
	}

    /// <summary>
    /// Its payload is typed as the base args, so subscribers must downcast to reach the package,
    /// labels and callbacks.
    /// </summary>
    public class ClientAttentionToServiceRequestedEvent_BG : ClientAttentionRequestedEvent_BG { }
}
