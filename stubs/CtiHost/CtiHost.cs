// Stand-in for the CTI host's interface assembly. The host program loads the provider plug-in and
// hands these types in; the host is not available here, so this holds only the members that the
// provider uses.
using System;
using System.Collections.Generic;

namespace PowerPhoneCti
{
    /// <summary>
    /// What a CTI provider plug-in offers its host.
    /// </summary>
    public interface ICtiProvider
    {
        event EventHandler<NewCallLogEventArgs> NewCallLog;
        event EventHandler<NewCallTraceEventArgs> NewCallTrace;
        event EventHandler<NewCallStateChangedEventArgs> NewCallStateChanged;

        void MakeCall(string number);
        void ShutDown();

        bool IsInitialized { get; }
        int IgnoreCallCallIdLength { get; set; }
        string IgnoreCallCallIdStartsWith { get; set; }
        Line ActiveLine { get; set; }
        List<Line> AvailableLines { get; }
    }

    public class Line
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public enum CallType
    {
        Incoming,
        Outgoing
    }

    public enum PhoneCallState
    {
        Idle,
        Connected
    }

    public class CallLog
    {
        public string CallId { get; set; }
        public string CallName { get; set; }
        public DateTime TimeStamp { get; set; }
        public CallType Type { get; set; }
    }

    public class CallProcessed
    {
        public CallProcessed(int id, DateTime timeStamp)
        {
        }
    }

    public class NewCallLogEventArgs : EventArgs
    {
        public NewCallLogEventArgs(CallLog callLog)
        {
            CallLog = callLog;
        }

        public CallLog CallLog { get; }
    }

    public class NewCallTraceEventArgs : EventArgs
    {
        public NewCallTraceEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class NewCallStateChangedEventArgs : EventArgs
    {
        public NewCallStateChangedEventArgs(string callId, PhoneCallState callState, bool isIncoming, DateTime timeStamp)
        {
            CallId = callId;
            CallState = callState;
            IsIncoming = isIncoming;
            TimeStamp = timeStamp;
        }

        public string CallId { get; }
        public PhoneCallState CallState { get; }
        public bool IsIncoming { get; }
        public DateTime TimeStamp { get; }
    }
}
