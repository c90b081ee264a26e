using System;
using System.Collections.Generic;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using PowerPhoneCti;
using Xunit;
using Provider = LyncProvider.LyncProvider;

// The tests share LYNC_SIGNIN_URI and the one Lync client object.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyncProviderTests
{
    public class LyncProviderTests
    {
        private const string Alice = "sip:alice@contoso.com";
        private const string CredentialsMessage = "using the same login credentials.";

        /// <summary>
        /// xUnit creates a new instance for each test, so these lists begin empty in every test.
        /// </summary>
        private readonly List<CallLog> _callLogs = new List<CallLog>();
        private readonly List<NewCallStateChangedEventArgs> _states = new List<NewCallStateChangedEventArgs>();
        private readonly List<string> _traces = new List<string>();

        public LyncProviderTests()
        {
            // Runs before each test, restoring the sign-in that other tests clear or change.
            Environment.SetEnvironmentVariable("LYNC_SIGNIN_URI", Alice);
        }

        private static ConversationManager Lync
        {
            get { return LyncClient.GetClient(false).ConversationManager; }
        }

        // Creates the provider and sets its own line active, as the host does.
        private ICtiProvider StartProvider()
        {
            ICtiProvider provider = new Provider();
            provider.NewCallLog += (sender, e) => _callLogs.Add(e.CallLog);
            provider.NewCallStateChanged += (sender, e) => _states.Add(e);
            provider.NewCallTrace += (sender, e) => _traces.Add(e.Text);
            provider.ActiveLine = provider.AvailableLines[0];
            return provider;
        }

        [Fact]
        public void StartUp_SignedIn_OffersOneLineForTheUser()
        {
            ICtiProvider provider = new Provider();

            Assert.True(provider.IsInitialized);
            Line line = Assert.Single(provider.AvailableLines);
            Assert.Equal(0, line.Id);
            // The line name is "Lync User: " followed by the sign-in URI with its sip: scheme
            // removed.
            Assert.Equal("Lync User: alice@contoso.com", line.Name);
        }

        [Fact]
        public void StartUp_LyncNotRunning_ThrowsWrappingClientNotFound()
        {
            Environment.SetEnvironmentVariable("LYNC_SIGNIN_URI", null);

            // Assert.Throws matches the exact type, so the provider must throw a plain Exception
            // whose InnerException is the Lync error.
            Exception ex = Assert.Throws<Exception>(() => new Provider());

            Assert.IsType<ClientNotFoundException>(ex.InnerException);
        }

        [Fact]
        public void ActiveLine_OnlyTheSignedInUsersLineReportsCalls()
        {
            ICtiProvider provider = StartProvider();
            Lync.ReceiveCall("tel:5551286");
            Assert.Single(_callLogs);

            Line otherUser = new Line { Id = 1, Name = "Lync User: bob@contoso.com" };
            // A line of another user is kept as set, but the call below is not logged, and neither
            // is the one with no line active, so one log remains at the end.
            provider.ActiveLine = otherUser;
            Lync.ReceiveCall("tel:5551286");
            Assert.Same(otherUser, provider.ActiveLine);

            provider.ActiveLine = provider.AvailableLines[0];
            provider.ActiveLine = null;
            Lync.ReceiveCall("tel:5551286");
            Assert.Null(provider.ActiveLine);
            Assert.Single(_callLogs);
        }

        [Fact]
        public void MakeCall_PlacesAudioCall_ReportsConnectedOutgoing()
        {
            ICtiProvider provider = StartProvider();

            provider.MakeCall("5551286");

            NewCallStateChangedEventArgs state = Assert.Single(_states);
            Assert.Equal("5551286", state.CallId);
            Assert.Equal(PhoneCallState.Connected, state.CallState);
            Assert.False(state.IsIncoming);
            Assert.Empty(_callLogs);

            // A start that fails is reported as trace text, not thrown on the callback thread.
            _traces.Clear();
            // A blank number makes the start fail, so EndStartConversation throws
            // LyncClientException. The provider turns that into one trace that starts with "Error:
            // " and the exception's type name.
            provider.MakeCall(" ");
            Assert.StartsWith("Error: Microsoft.Lync.Model.LyncClientException", Assert.Single(_traces));
        }

        [Fact]
        public void MakeCall_RefusedUnlessTheLineIsTheSignedInUsers()
        {
            ICtiProvider provider = StartProvider();
            provider.ActiveLine = new Line { Id = 1, Name = "Lync User: bob@contoso.com" };
            Exception otherLine = Assert.Throws<Exception>(() => provider.MakeCall("5551286"));
            Assert.EndsWith(CredentialsMessage, otherLine.Message);

            provider.ActiveLine = provider.AvailableLines[0];
            // Even on the user's own line, a sign-in by someone else refuses the call, and neither
            // refusal writes a trace.
            Environment.SetEnvironmentVariable("LYNC_SIGNIN_URI", "sip:bob@contoso.com");
            Exception otherSignIn = Assert.Throws<Exception>(() => provider.MakeCall("5551286"));
            Assert.EndsWith(CredentialsMessage, otherSignIn.Message);
            Assert.Empty(_traces);
        }

        /// <summary>
        /// A tel: caller gives its digits as caller ID, and a sip: caller gives the number of its
        /// contact-card endpoint; without an endpoint, no call is logged at all.
        /// </summary>
        [Theory]
        [InlineData("tel:5551286", null, "5551286")]
        [InlineData("sip:carol@contoso.com", "tel:+15551234567", "+15551234567")]
        [InlineData("sip:carol@contoso.com", null, null)]
        public void IncomingCall_LogsTheCallerId(string callerUri, string endpointUri, string expectedCallId)
        {
            StartProvider();

            Lync.ReceiveCall(callerUri, endpointUri);

            if (expectedCallId == null)
            {
                Assert.Empty(_callLogs);
                return;
            }
            CallLog callLog = Assert.Single(_callLogs);
            Assert.Equal(expectedCallId, callLog.CallId);
            Assert.Equal(CallType.Incoming, callLog.Type);
        }

        [Fact]
        public void Filters_KeepIgnoredCallsOutOfLogAndStateEvents()
        {
            ICtiProvider provider = StartProvider();
            // With the default filters this four-digit ID is ignored, so answering it yields no
            // state event and no log. Setting IgnoreCallCallIdLength to 0 below lets it through.
            Lync.ReceiveCall("tel:3890").Modalities[ModalityTypes.AudioVideo].ChangeState(ModalityState.Connected);
            Assert.Empty(_callLogs);
            Assert.Empty(_states);

            provider.IgnoreCallCallIdLength = 0;
            Lync.ReceiveCall("tel:3890");
            Assert.Equal("3890", Assert.Single(_callLogs).CallId);

            // Prefixes are split at commas and trimmed: " 123" still matches 1234567 and 5551286
            // matches 555, so of these three calls only 7771234 is logged.
            provider.IgnoreCallCallIdStartsWith = "555, 123";
            Lync.ReceiveCall("tel:5551286").Modalities[ModalityTypes.AudioVideo].ChangeState(ModalityState.Connected);
            Lync.ReceiveCall("tel:1234567");
            Lync.ReceiveCall("tel:7771234");
            Assert.Equal(new[] { "3890", "7771234" }, _callLogs.ConvertAll(log => log.CallId));
            Assert.Empty(_states);
        }

        [Theory]
        [InlineData("tel:5551286", null, "5551286")]
        [InlineData("sip:carol@contoso.com", "tel:+15551234567", "+15551234567")]
        public void IncomingCall_AnsweredThenHungUp_ReportsConnectedThenIdle(string callerUri, string endpointUri, string expectedCallId)
        {
            StartProvider();
            Modality audio = Lync.ReceiveCall(callerUri, endpointUri).Modalities[ModalityTypes.AudioVideo];

            audio.ChangeState(ModalityState.Connected);
            audio.ChangeState(ModalityState.Disconnected);

            // Only the answer and the hang-up are reported; the Notified change that ReceiveCall
            // raises produces no state event.
            Assert.Equal(new[] { PhoneCallState.Connected, PhoneCallState.Idle }, _states.ConvertAll(state => state.CallState));
            Assert.All(_states, state => Assert.Equal(expectedCallId, state.CallId));
            Assert.All(_states, state => Assert.True(state.IsIncoming));
        }

        [Fact]
        public void CallTrace_ReportsModalityParticipantAndConversationChanges()
        {
            ICtiProvider provider = StartProvider();

            // An incoming call that is then hung up gives three traces in this order: the call's
            // details, the modality change to Disconnected, and the conversation's end.
            Lync.ReceiveCall("tel:5551286", null, "Carol").Modalities[ModalityTypes.AudioVideo].ChangeState(ModalityState.Disconnected);
            Assert.Equal(3, _traces.Count);
            Assert.Contains("Call Type      : Incoming Call", _traces[0]);
            Assert.Contains("Caller Name    : Carol", _traces[0]);
            Assert.Contains("Caller URI     : tel:5551286", _traces[0]);
            Assert.Contains("Called URI     : " + Alice, _traces[0]);
            Assert.Contains("CallModalityState    : Disconnected", _traces[1]);
            Assert.Contains("CallState    : Terminated", _traces[2]);

            _traces.Clear();
            provider.MakeCall("5551286");
            Assert.Equal(3, _traces.Count);
            Assert.Contains("Change : Participant Added- tel:5551286", _traces[0]);
            Assert.Contains("Call Type      : Outgoing Call", _traces[1]);
            Assert.Contains("Caller URI     : " + Alice, _traces[1]);
            Assert.Contains("Called URI     : tel:5551286", _traces[1]);
            Assert.Contains("CallModalityState    : Connected", _traces[2]);
        }

        [Fact]
        public void ShutDown_LeavesNoLineToCallFrom()
        {
            ICtiProvider provider = StartProvider();

            provider.ShutDown();

            // ShutDown clears the line list, and MakeCall afterwards throws without writing any
            // trace.
            Assert.Null(provider.AvailableLines);
            Assert.ThrowsAny<Exception>(() => provider.MakeCall("5551286"));
            Assert.Empty(_traces);
        }
    }
}
