// Stand-in for the Lync client SDK. The SDK only talks to a running Lync desktop client, which is not
// available here, so this plays that client in-process: Lync runs while LYNC_SIGNIN_URI is set, and
// the stand-in calls ConversationManager.ReceiveCall and Modality.ChangeState let a caller play the
// Lync user. Events are raised at once, on the calling thread, with their owner as sender.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;

namespace Microsoft.Lync.Model
{
    public class LyncClient
    {
        private static LyncClient _client;
        private readonly Automation _automation;

        private LyncClient()
        {
            ConversationManager = new ConversationManager(this);
            _automation = new Automation(this);
        }

        /// <summary>
        /// The one client object while Lync runs, that is while LYNC_SIGNIN_URI is set.
        /// </summary>
        public static LyncClient GetClient(bool suppressUI)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LYNC_SIGNIN_URI")))
                throw new ClientNotFoundException("Lync is not running: LYNC_SIGNIN_URI is not set.");
            return _client ??= new LyncClient();
        }

        public static Automation GetAutomation()
        {
            try
            {
                return GetClient(false)._automation;
            }
            catch (ClientNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The user signed in right now.
        /// </summary>
        public string Uri
        {
            get { return Environment.GetEnvironmentVariable("LYNC_SIGNIN_URI"); }
        }

        public ConversationManager ConversationManager { get; }
    }

    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message)
        {
        }
    }

    public class ClientNotFoundException : LyncClientException
    {
        public ClientNotFoundException(string message) : base(message)
        {
        }
    }

    public class NotStartedByUserException : LyncClientException
    {
        public NotStartedByUserException(string message) : base(message)
        {
        }
    }

    public enum ContactInformationType
    {
        DisplayName
    }

    public enum ContactSetting
    {
        EndpointClickedForContactCard
    }

    public class Contact
    {
        private readonly string _displayName;

        internal Contact(string uri, string displayName)
        {
            Uri = uri;
            _displayName = displayName ?? uri;
        }

        public string Uri { get; }

        public IDictionary<ContactSetting, object> Settings { get; } = new Dictionary<ContactSetting, object>();

        /// <summary>
        /// The type argument is ignored. Every call returns the display name given to the contact,
        /// or its URI when none was given, while the Lync SDK returns the information of the
        /// requested type.
        /// </summary>
        public object GetContactInformation(ContactInformationType type)
        {
            return _displayName;
        }
    }

    public class ContactEndpoint
    {
        internal ContactEndpoint(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }
}

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityTypes
    {
        AudioVideo
    }

    public enum ModalityState
    {
        Disconnected,
        Notified,
        Connecting,
        Connected
    }

    public enum ConversationState
    {
        Active,
        Terminated
    }

    public enum ConversationProperty
    {
        Id
    }

    public class ConversationManager
    {
        private readonly LyncClient _client;

        internal ConversationManager(LyncClient client)
        {
            _client = client;
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        /// <summary>
        /// Stand-in call: a call comes in from callerUri (tel: or sip:). endpointUri, when given, is
        /// the caller's contact-card endpoint; displayName, when given, the caller's display name.
        /// The AudioVideo modality is already Notified when ConversationAdded is raised, and its
        /// change from Disconnected to Notified follows.
        /// </summary>
        public Conversation ReceiveCall(string callerUri, string endpointUri = null, string displayName = null)
        {
            Contact caller = new Contact(callerUri, displayName);
            if (endpointUri != null)
                caller.Settings[ContactSetting.EndpointClickedForContactCard] = new ContactEndpoint(endpointUri);

            Conversation conversation = new Conversation(_client.Uri);
            conversation.Participants.Add(new Participant(caller, false));
            Modality audio = conversation.Modalities[ModalityTypes.AudioVideo];
            audio.State = ModalityState.Notified;
            Add(conversation);
            audio.RaiseStateChanged(ModalityState.Disconnected, ModalityState.Notified);
            return conversation;
        }

        internal Conversation StartConversation()
        {
            return Add(new Conversation(_client.Uri));
        }

        private Conversation Add(Conversation conversation)
        {
            ConversationAdded?.Invoke(this, new ConversationManagerEventArgs(conversation));
            return conversation;
        }
    }

    public class Conversation
    {
        private static int _lastId;

        internal Conversation(string selfUri)
        {
            Properties[ConversationProperty.Id] = ++_lastId;
            Modalities[ModalityTypes.AudioVideo] = new Modality(this);
            Participants.Add(new Participant(new Contact(selfUri, null), true));
        }

        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;

        public ConversationState State { get; private set; } = ConversationState.Active;
        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();
        public IList<Participant> Participants { get; } = new List<Participant>();
        public IDictionary<ConversationProperty, object> Properties { get; } = new Dictionary<ConversationProperty, object>();

        internal void AddParticipant(Participant participant)
        {
            Participants.Add(participant);
            ParticipantAdded?.Invoke(this, new ParticipantCollectionChangedEventArgs(participant));
        }

        internal void End()
        {
            ConversationState oldState = State;
            State = ConversationState.Terminated;
            StateChanged?.Invoke(this, new ConversationStateChangedEventArgs(oldState, State));
        }
    }

    public class Modality
    {
        internal Modality(Conversation conversation)
        {
            Conversation = conversation;
        }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public Conversation Conversation { get; }
        public ModalityState State { get; internal set; } = ModalityState.Disconnected;

        /// <summary>
        /// Stand-in call: moves the modality to newState, as answering (Connected) or hanging up
        /// (Disconnected) does. Disconnected also ends the conversation.
        /// </summary>
        public void ChangeState(ModalityState newState)
        {
            ModalityState oldState = State;
            State = newState;
            RaiseStateChanged(oldState, newState);
            if (newState == ModalityState.Disconnected)
                Conversation.End();
        }

        internal void RaiseStateChanged(ModalityState oldState, ModalityState newState)
        {
            ModalityStateChanged?.Invoke(this, new ModalityStateChangedEventArgs(oldState, newState));
        }
    }

    public class Participant
    {
        internal Participant(Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
        }

        public Contact Contact { get; }
        public bool IsSelf { get; }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        internal ParticipantCollectionChangedEventArgs(Participant participant)
        {
            Participant = participant;
        }

        public Participant Participant { get; }
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        internal ConversationStateChangedEventArgs(ConversationState oldState, ConversationState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ConversationState OldState { get; }
        public ConversationState NewState { get; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        internal ModalityStateChangedEventArgs(ModalityState oldState, ModalityState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ModalityState OldState { get; }
        public ModalityState NewState { get; }
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    public enum AutomationModalities
    {
        Audio
    }

    public enum AutomationModalitySettings
    {
    }

    public class Automation
    {
        private readonly LyncClient _client;

        internal Automation(LyncClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Places an audio call to each participant (a number without a scheme is taken as tel:);
        /// the far end answers at once. A blank participant can't be called: the start then fails,
        /// and EndStartConversation throws LyncClientException. The callback runs with the completed
        /// result before this returns.
        /// </summary>
        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris,
            IDictionary<AutomationModalitySettings, object> modalitySettings, AsyncCallback userCallback, object state)
        {
            TaskCompletionSource<Conversation.Conversation> completion = new TaskCompletionSource<Conversation.Conversation>(state);
            if (participantUris.Any(string.IsNullOrWhiteSpace))
            {
                completion.SetException(new LyncClientException("The conversation could not be started: a participant is blank."));
            }
            else
            {
                Conversation.Conversation conversation = _client.ConversationManager.StartConversation();
                foreach (string uri in participantUris)
                    conversation.AddParticipant(new Participant(new Contact(uri.Contains(':') ? uri : "tel:" + uri, null), false));

                Modality audio = conversation.Modalities[ModalityTypes.AudioVideo];
                audio.ChangeState(ModalityState.Connecting);
                audio.ChangeState(ModalityState.Connected);

                completion.SetResult(conversation);
            }
            userCallback?.Invoke(completion.Task);
            return completion.Task;
        }

        public Conversation.Conversation EndStartConversation(IAsyncResult result)
        {
            return ((Task<Conversation.Conversation>)result).GetAwaiter().GetResult();
        }
    }
}
