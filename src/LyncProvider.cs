using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PowerPhoneCti;
using System.Timers;
using Microsoft.Lync.Model;

// The following namespaces is necessary to interact with the Lync objects. 
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;

namespace LyncProvider 
{
    public class LyncProvider : ICtiProvider
    {
        private bool _isInitialized = false; //Used to hold if the CTI Provider has been initialized

        //Hold a single line object. Because we only have one line we can create this ahead
        //of time and don't need to update it at runtime
        private Line _activeLine = null;
        private LyncClient _activeLyncClient = null;
        private bool _isIncomingPhoneCall;
        private Automation automation;

        private int _ignoreCallCallIdLength = 7; //Change this if you only want to ignore calls with less than a length of this number
        private string _ignoreCallCallIdStartsWith = "";
        private List<string> _ignoreCallCallIdStartsWithList = new List<string>(); //Used to ignore calls with phone numbers starting with a specific number like an extension

        private List<Line> _availableLines = new List<Line>();

        //Lock object for each CTI provider so they process calls one at a time, so you avoid more than one 
        //thread calling the Core.Interface at a time
        private object _lockthis = new object();

        public LyncProvider()
        {
            //Initialize the CTI Provider
             Initialize();
        }

        //Implement the ICtiProvider.CallLog... Make sure this is accessible from the rest of the interface
        public event EventHandler<NewCallLogEventArgs> NewCallLog;

        protected void OnNewCallLog(CallLog callLog)
        {
            //Check to see if the event has been implemented and then create a new instance of 
            //NewCallLogEventArgs as well as invoke it
            if (NewCallLog != null)
                NewCallLog(this, new NewCallLogEventArgs(callLog));
        }
        //Implement the ICtiProvider.NewCallTrace... Make sure this is accessible from the rest of the interface
        public event EventHandler<NewCallTraceEventArgs> NewCallTrace;
		public event EventHandler<NewCallStateChangedEventArgs> NewCallStateChanged;

        protected void OnNewCallTrace(string text)
        {
            //Check to see if the event has been implemented and then create a new instance of 
            //NewCallTraceEventArgs as well as invoke it
            if (NewCallTrace != null)
                NewCallTrace(this, new NewCallTraceEventArgs(text));
        }

        protected void OnNewCallStateChanged(object sender, ModalityStateChangedEventArgs e, DateTime timeStamp)
        {
            // Direction is only decided on the first step out of Disconnected. Later transitions
            // keep the last value, so the flag describes the most recent call and is shared across
            // all conversations.
            if (e.OldState == ModalityState.Disconnected)
            {
                if (e.NewState == ModalityState.Notified)
                {
                    _isIncomingPhoneCall = true;
                }
                //If changing to connecting, the call was placed by this user and is not incoming.
                if (e.NewState == ModalityState.Connecting)
                {
                    _isIncomingPhoneCall = false;
                }

            }

            // Both edges of a call are reported; intermediate states such as Notified, Connecting
            // or OnHold produce no state-changed event here, only trace output.
            if (e.NewState == ModalityState.Connected || e.NewState == ModalityState.Disconnected)
            {
                Microsoft.Lync.Model.Conversation.Modality modality = (Microsoft.Lync.Model.Conversation.Modality)sender;
                string incomingPhoneNumber = null;
                // With several remote participants the last non-self one wins; with none, the
                // number stays null and IsValidCall drops the event.
                foreach (Participant participant in modality.Conversation.Participants)
                {
                    if (!participant.IsSelf)
                    {
                        incomingPhoneNumber = GetIncomingCallId(participant);
                    }
                }

                //change the call state. Because Lync has different states then PowerPhone we need to
                //figure out the gross version
                PhoneCallState callState = (e.NewState == ModalityState.Connected) ? PhoneCallState.Connected : PhoneCallState.Idle;

                // Invoke to the PowerPhone Event if we get valid information
                if (IsValidCall(incomingPhoneNumber))
                {
                    if (NewCallStateChanged != null)
                        NewCallStateChanged(this, new NewCallStateChangedEventArgs(incomingPhoneNumber, callState, _isIncomingPhoneCall, timeStamp));
                }
            }
        }

        /// <summary>
        /// Returns the digits part of a tel: URI for the remote participant, or null when no tel:
        /// form can be found.
        /// </summary>
        private static string GetIncomingCallId(Participant remotecaller)
        {
            string incomingPhoneNumber = null;

            // Example - tel:5551286;ext=3890        
            string contactUri = remotecaller.Contact.Uri;

            // Method one is to parse the contact URI.
            if (contactUri.StartsWith("tel:"))
            {
                // Takes the text after the first colon only, so "tel:5551286;ext=3890" yields
                // "5551286;ext=3890", extension suffix included. That whole string is what gets
                // length-checked and reported.
                incomingPhoneNumber = contactUri.Split(':')[1];
            }
            else
            {
                // The second method for retrieving the phone number is to get the endpoint settings. 
                // It often provides a much more accurate phone number (like E.164).
                ContactEndpoint endpoint = null;
                // Used only when the contact URI is not a tel: URI, such as a sip: contact. If the
                // setting is absent or its endpoint is not a tel: URI, the result stays null.
                if (remotecaller.Contact.Settings.ContainsKey(ContactSetting.EndpointClickedForContactCard))
                {
                    endpoint = (ContactEndpoint)remotecaller.Contact.Settings
                    [ContactSetting.EndpointClickedForContactCard];

                    if (endpoint != null)
                    {
                        string endpointUri = endpoint.Uri;
                        if (endpointUri.StartsWith("tel:"))
                        {
                            incomingPhoneNumber = endpointUri.Split(':')[1];
                        }
                    }
                }
            }
            return incomingPhoneNumber;
        }

        /// <summary>
        /// Make the actual phone call. Lync does not expose a TAPI or phone API, so instead we need to use the
        /// Lync APIs to launch the Lync UI and make the call manually. This can be done using the Automation class that
        /// is part of the Lync API.
        /// </summary>
        /// <param name="number">The number to call</param>
        public void MakeCall(string number)
        {
            //Make sure the active line belongs to the logged in Lync client
            string lineId = _activeLine.Name.Split(':')[1];
            // The call is only placed when the selected line still matches the signed-in user, so
            // a different sign-in since the line was chosen is rejected.
            if (_activeLyncClient != null && _activeLyncClient.Uri == ("sip:" + lineId.TrimStart(' ')))
            {
                AutomationModalities modalities = AutomationModalities.Audio;

                Dictionary<AutomationModalitySettings, object> modalitySettings = new Dictionary<AutomationModalitySettings, object>();

                automation = LyncClient.GetAutomation();
                if (automation != null)
                {
                    List<string> participants = new List<string>(1);
                    participants.Add(number);

                    try
                    {
                        // Asynchronous: the call is handed to the client UI and finished in
                        // StartConversationCallback, so this method returns before the call
                        // exists.
                        automation.BeginStartConversation(modalities, participants, modalitySettings, StartConversationCallback, null);
                    }
                    catch (LyncClientException ex)
                    {
                        throw new Exception("Error:" + ex);
                    }
                }
                else
                {
                    throw new Exception("Error while trying to make the call. Please restart Lync again.");
                }
            }
            else
            {
                throw new Exception("Error while trying to make the call. Please make sure you are logged into Lync and PowerPhone using the same login credentials.");
            }
        }

        /// <summary>
        /// Runs on the SDK callback thread, where nothing would catch an exception, so a failed start
        /// is sent to the trace instead.
        /// </summary>
        private void StartConversationCallback(IAsyncResult result)
        {
            //Finish the call
            try
            {
                // Uses the shared automation field, so a second MakeCall before this callback runs
                // replaces the instance that ends the conversation.
                automation.EndStartConversation(result);
            }
            catch (LyncClientException ex)
            {
                OnNewCallTrace("Error: " + ex);
            }
        }

        //Remove the line object
        public void ShutDown()
        {
            // Unsubscribes from the client and clears both the client and the active line.
            SetActiveLine(null);
            _availableLines = null;
        }

        /// <summary>
        /// Each new conversation gets its own handlers. The AudioVideo modality is indexed
        /// directly, so this assumes every added conversation exposes that entry.
        /// </summary>
        private void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            // Hook up the event handlers for the new modalities.
            e.Conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged  += new EventHandler<ModalityStateChangedEventArgs>(Conversation_AVModalityStateChanged);
            e.Conversation.ParticipantAdded += new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantAdded);
            e.Conversation.StateChanged += new EventHandler<ConversationStateChangedEventArgs>(Conversation_ConversationChangedEvent);
            
            DateTime now = DateTime.Now;

            // Runs after the handlers are attached, so state changes that follow are not missed;
            // the call log entry uses the time the conversation was added.
            ProcessCall(e.Conversation, now);
        }

        private void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e)
        {
            DateTime now = DateTime.Now;
            CallTraceCallParticipantChanged(sender, e, now);
        }

        private void Conversation_ConversationChangedEvent(object sender, ConversationStateChangedEventArgs e)
        {
            DateTime now = DateTime.Now;
            CallTraceCallStateChanged(sender, e, now);
        }

        /// <summary>
        /// State is reported before tracing and both share one timestamp, so log and trace entries
        /// for the same change match.
        /// </summary>
        private void Conversation_AVModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            DateTime now = DateTime.Now;
            OnNewCallStateChanged(sender, e, now);

            //Callback to show the Trace information on the GUI
            CallTraceCallModalityChanged(sender, e, now);
        }

        /// <summary>
        /// Initializes the CTI Provider, setting up the available lines and events.
        /// </summary>
        private void Initialize()
        {
            //Initialize can be dependent on TAPI or other drivers if you have them installed.
            //For Lync, we simply need to make sure the LyncUI is opened.
            try
            {
                //Get the current Lync UI Client.
                //this prevents any calls from going through if the user is not logged into lync and can be used
                //to check other exceptions like SessionInitHasNotRun
                LyncClient lyncClient = LyncClient.GetClient(false);
                // Set before the line is built, so it is already true if reading the URI fails
                // afterwards.
                _isInitialized = true;

                //Set up the single line in the system. Because we are going to expect the Tapi Manager to only return one line
                //and add it from TAPI itself, we need to set up the Line now, rather then trying to get it from TAPI
                string lineId = lyncClient.Uri.Split(':')[1];
                _availableLines.Add(new Line()
                {
                    Id = 0,
                    Name = "Lync User: " + lineId
                });
            }
            catch (ClientNotFoundException ex)
            {
                throw new Exception("Error: ", ex);
            }
            catch (NotStartedByUserException ex)
            {
                throw new Exception("Error: ", ex);
            }
            catch (LyncClientException ex)
            {
                throw new Exception("Error: ", ex);
            }
            catch (SystemException ex)
            {
                if (IsLyncException(ex))
                {
                    throw new Exception("Error: " + ex);
                }
                else
                {
                    throw;
                }
            }


        }

        /// <summary>
        /// Use this to determine what the ActiveLine for Lync has changed to.
        /// </summary>
        /// <param name="line">The new line to set as the active line</param>
        private void SetActiveLine(Line line)
        {
            // Unsubscribe to the old event handlers first
            if (_activeLyncClient != null)
            {
                _activeLyncClient.ConversationManager.ConversationAdded -= ConversationManager_ConversationAdded;
                _activeLyncClient = null;
            }
            //If the new line isn't null, we get the correct client.
            if (line != null)
            {
                // Null when the line name does not match the signed-in user. The line is still
                // stored below, but no events are subscribed.
                _activeLyncClient = GetLyncClient(line);
                
                if (_activeLyncClient != null)
                {
                    try
                    {
                        _activeLyncClient.ConversationManager.ConversationAdded += ConversationManager_ConversationAdded;
                    }
                    catch (Exception e)
                    {
                            _activeLine = null;
                            throw new Exception("Error while setting active line: ", e);
                    }
                }
            } 
            // A null line clears both the client and the active line. MakeCall then fails on the
            // null line.
            _activeLine = line;
        }

        /// <summary>
        /// Verifies the singleton Lync client is the same one as expected from PowerPhone. Makes sure we have a single client, just like
        /// we have a single phone (line).
        /// </summary>
        private LyncClient GetLyncClient(Line line)
        {
            // Fetches the client again so the check reflects who is signed in right now, not at
            // construction.
            LyncClient lyncClient = LyncClient.GetClient(false);
            string lineId = lyncClient.Uri.Split(':')[1];
            if (line.Name == ("Lync User: " + lineId))
            {
                return lyncClient;
            }
            return null;
        }

        //Dump the active TAPI line to the Trace object on the GUI
        private string DumpTapiConversation(Conversation conversation)
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("**********Conversation**********");
            str.AppendLine("Id             : " + conversation.Properties[ConversationProperty.Id].ToString());
            str.AppendLine("State         : " + conversation.State);
            str.AppendLine("**********Conversation**********");
            return str.ToString();
        }

        //Dump the active TAPI line to the Trace object on the GUI
        private string DumpTapiCallInfo(ModalityState state, Conversation conversation)
        {
            StringBuilder str = new StringBuilder();
            Participant caller = null;
            Participant called = null;
            IList<Participant> participants = conversation.Participants;
            // For an incoming call the remote side is the caller. Otherwise the local user is.
            // With no remote participant the appended lines below dereference null.
            if (state == ModalityState.Notified)
            {
                foreach (Participant participant in participants)
                {
                    if (participant.IsSelf)
                    {
                        called = participant;
                    }
                    else
                    {
                        caller = participant;
                    }
                }
            }
            else
            {
                foreach (Participant participant in participants)
                {
                    if (participant.IsSelf)
                    {
                        caller = participant;
                    }
                    else
                    {
                        called = participant;
                    }
                }

            }
            str.AppendLine("**********Call Info**********");
            if (state == ModalityState.Notified)
            {
                str.AppendLine("Call Type      : Incoming Call");
            }
            else
            {
                str.AppendLine("Call Type      : Outgoing Call");
            }
            str.AppendLine("Caller Name    : " + caller.Contact.GetContactInformation(ContactInformationType.DisplayName));
            str.AppendLine("Caller URI     : " + caller.Contact.Uri);
            str.AppendLine("Called Name    : " + called.Contact.GetContactInformation(ContactInformationType.DisplayName));
            str.AppendLine("Called URI     : " + called.Contact.Uri);
            str.AppendLine("**********Call Info**********");
            return str.ToString();
        }

        /// <summary>
        /// Creates a new CallLog object using the parameters. This is what PowerPhone uses to display call information
        /// </summary>
        /// <param name="callId">The ID of the incoming line which will be displayed in the username field</param>
        /// <param name="callName">The name of the person calling</param>
        /// <param name="type">Incoming or Outgoing which will be displayed in the call log</param>
        private CallLog CreateNewCallLog(string callId, string callName, CallType type, DateTime timeStamp)
        {
            return new CallLog() { CallId = callId, CallName = callName, TimeStamp = timeStamp, Type = type };
        }

        //Returns the trace data for the new Call Participant event
        private void CallTraceCallParticipantChanged(object sender, ParticipantCollectionChangedEventArgs e, DateTime timeStamp)
        {
            Conversation conversation = (Conversation)sender;
            string displayName = e.Participant.Contact.GetContactInformation(Microsoft.Lync.Model.ContactInformationType.DisplayName).ToString();
            StringBuilder str = new StringBuilder();

            str.AppendLine();
            str.AppendLine("CallParticipantChanged -- Start - " + timeStamp.ToString("MM-dd-yyyy hh:mm:ss:ffffff") + " --------------------------------------------------");
            str.AppendLine("**********Args**********");
            str.AppendLine("Change : Participant Added- " + displayName);
            str.AppendLine("**********Args**********");
            str.AppendLine();

            str.AppendLine(DumpTapiConversation(conversation));
            str.AppendLine("CallInfoChanged -- End --- " + timeStamp.ToString("MM-dd-yyyy hh:mm:ss:ffffff") + " --------------------------------------------------");
            //Send the trace message to PowerPhone
            OnNewCallTrace(str.ToString());
        }

        //Returns the Trace data for the new Call State event.
        private void CallTraceCallStateChanged(object sender, ConversationStateChangedEventArgs e, DateTime timeStamp)
        {
            Conversation conversation = (Conversation)sender;
            ConversationState state = e.NewState;
            ConversationState oldState = e.OldState;
            StringBuilder str = new StringBuilder();

            str.AppendLine();
            str.AppendLine("CallStateChanged - Start - " + timeStamp.ToString("MM-dd-yyyy hh:mm:ss:ffffff") + " --------------------------------------------------");
            str.AppendLine("**********Args**********");
            str.AppendLine("CallState    : " + state.ToString());
            str.AppendLine("OldCallState : " + oldState.ToString());
            str.AppendLine("**********Args**********");
            str.AppendLine();

            str.AppendLine(DumpTapiConversation(conversation));
            str.AppendLine("CallStateChanged - End --- " + timeStamp.ToString("MM-dd-yyyy hh:mm:ss:ffffff") + " --------------------------------------------------");
            //Send the trace message to PowerPhone
            OnNewCallTrace(str.ToString());
        }

        private void CallTraceCallModalityChanged(object sender, ModalityStateChangedEventArgs e, DateTime timeStamp)
        {
            Modality modality = (Modality)sender;
            ModalityState state = e.NewState;
            ModalityState oldState = e.OldState;
            Conversation conversation = modality.Conversation;
            StringBuilder str = new StringBuilder();

            str.AppendLine();
            str.AppendLine("CallModalityChanged - Start - " + timeStamp.ToString("MM-dd-yyyy hh:mm:ss:ffffff") + " --------------------------------------------------");
            str.AppendLine("**********Args**********");
            str.AppendLine("CallModalityState    : " + state.ToString());
            str.AppendLine("OldCallModalityState : " + oldState.ToString());
            str.AppendLine("**********Args**********");
            str.AppendLine();

            str.AppendLine(DumpTapiConversation(conversation));
            // Caller and called are only meaningful when a call starts, so the extra block is
            // limited to those two states.
            if (state == ModalityState.Notified || state == ModalityState.Connecting)
            {
                str.AppendLine(DumpTapiCallInfo(state, conversation));

            }
            str.AppendLine("CallModalityChanged - End --- " + timeStamp.ToString("MM-dd-yyyy hh:mm:ss:ffffff") + " --------------------------------------------------");
            //Send the trace message to PowerPhone
            OnNewCallTrace(str.ToString());
        }

        /// <summary>
        /// Only reports the conversation's start. Incoming calls come through Notified and get a
        /// caller id. Everything else is marked Outgoing with an empty id, so IsValidCall drops it
        /// and outgoing calls never reach the call log from here.
        /// </summary>
        private void ProcessCall(Conversation call, DateTime callTimeStamp)
        {
            bool isValidCall = false;

            string callerId = "";
            string callerName = "";
            CallType callType = CallType.Incoming; //default to incoming

            //Only process calls with Audio
            if (call.Modalities.ContainsKey(ModalityTypes.AudioVideo))
            {
                if (call.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Notified)
                {
                    Participant remotecaller = null;
                    //Assume we are pickup up the call ourselves and not routing notification back to the phone
                    foreach (Participant participant in call.Participants)
                    {
                        if (!participant.IsSelf)
                        {
                            remotecaller = participant;
                            string contactUri = remotecaller.Contact.Uri;
                            // Method one is to parse the contact URI.
                            if (contactUri.StartsWith("tel:"))
                            {
                                callerId = contactUri.Split(':')[1];
                            }
                            else
                            {
                                // The second method for retrieving the phone number is to get the endpoint settings.
                                // It often provides a much more accurate phone number (like E.164).
                                ContactEndpoint endpoint = null;
                                if (remotecaller.Contact.Settings.ContainsKey(ContactSetting.EndpointClickedForContactCard))
                                {
                                    endpoint = (ContactEndpoint)remotecaller.Contact.Settings
                                    [ContactSetting.EndpointClickedForContactCard];

                                    if (endpoint != null)
                                    {
                                        string endpointUri = endpoint.Uri;
                                        if (endpointUri.StartsWith("tel:"))
                                        {
                                            callerId = endpointUri.Split(':')[1];
                                        }
                                    }
                                }
                            }

                        }
                    }


                    //change the call type.
                    callType = CallType.Incoming;
                }
                else
                {
                    callType = CallType.Outgoing; 
                }
            }

            //Validate Call
            if (IsValidCall(callerId))
            {
                // The created object is not used further; validity alone decides logging.
                CallProcessed c = new CallProcessed(0,DateTime.Now);
                isValidCall = true;
            }

            //Log the call and display it on the CallLog and Trace if its valid
            // Invoke to the PowerPhone Event if we get valid information
            if (isValidCall)
            {
                OnNewCallLog(CreateNewCallLog(callerId, callerName, callType, callTimeStamp));
            }
        }

        private bool IsValidCall(string callId)
        {
            // Rejects null or blank ids, ids matching an ignored prefix, and ids shorter than the
            // limit after trimming. With the default 7, "5551286" (7 characters) passes and "3890"
            // is dropped.
            if (string.IsNullOrWhiteSpace(callId) || CheckCallIdStartsWith(callId) || callId.Trim().Length < _ignoreCallCallIdLength)
            {
                return false;
            }
            return true;
        }

        private bool CheckCallIdStartsWith(string callId)
        {
            bool returnValue = false;

            if (!string.IsNullOrWhiteSpace(callId))
            {
                foreach (string ignorestarts in _ignoreCallCallIdStartsWithList)
                {
                    // Only leading spaces of each prefix are removed, so "555, 123" ignores ids
                    // starting with "555" or "123". Trailing spaces in a prefix remain and must
                    // match.
                    if (callId.StartsWith(ignorestarts.TrimStart(' '), StringComparison.OrdinalIgnoreCase))
                    {
                        returnValue = true;
                        break;
                    }

                }
            }

            return returnValue;
        }

        private bool IsLyncException(System.SystemException ex)
        {
            return ex is System.NotImplementedException
                    || ex is System.ArgumentException
                    || ex is System.NullReferenceException
                    || ex is System.NotSupportedException
                    || ex is System.ArgumentOutOfRangeException
                    || ex is System.IndexOutOfRangeException
                    || ex is System.InvalidOperationException
                    || ex is System.TypeLoadException
                    || ex is System.TypeInitializationException
                    || ex is System.InvalidCastException;
        }

        //Property used to determine if Lync has been initialized
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }

        /// <summary>
        /// A value of 0 or less disables the length filter; only blank ids are still rejected.
        /// </summary>
        public int IgnoreCallCallIdLength
        {
            get { return _ignoreCallCallIdLength; }
            set { _ignoreCallCallIdLength = value; }
        }

        public string IgnoreCallCallIdStartsWith
        {
            get { return _ignoreCallCallIdStartsWith; }
            // Splits on commas and skips empty entries, so "12,,34" gives two prefixes. A blank
            // value clears all prefixes.
            set
            {
                _ignoreCallCallIdStartsWith = value;
                _ignoreCallCallIdStartsWithList.Clear(); //Remove any currently set values

                if (!string.IsNullOrWhiteSpace(_ignoreCallCallIdStartsWith))
                    _ignoreCallCallIdStartsWithList.AddRange(_ignoreCallCallIdStartsWith.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        public Line ActiveLine
        {
            get { return _activeLine; }
            set { SetActiveLine(value); }
        }

        public List<Line> AvailableLines
        {
            get { return _availableLines; }
        }

    }
}
