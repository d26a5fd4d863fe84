namespace IStateBar {
    internal enum ProviderState {
        Ok,
        Loading,
        NotInstalled,
        NeedsLogin,
        Expired,
        RateLimited,
        Error,
        // Numbers from an earlier success, kept on screen while a newer reading is not to be had.
        Stale
    }
}
