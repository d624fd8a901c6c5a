namespace Ralvivel {

    /// <summary>
    /// Where a catalogue client stands with its service: started, signed in (Available), or why not.
    /// </summary>
    public enum ERalvivelServiceState {
        NotStarted,
        Starting,
        Stopped,
        CredentialsWatcherStarted,
        SubscriptionError,
        NoCredentials,
        InvalidCredentials,
        Available,
    }
}
