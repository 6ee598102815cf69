namespace JetLoginTool.Engine
{
    /// <summary> Outcome of a login attempt or usage refresh by the JetEngine. </summary>
    public enum JetResponseCodes
    {
        None,
        Success,
        JetProcessing,
        BadUsernamePassword,
        JetBroken,
        UnknownError,
        NetworkError,
        UserRequestedStop,
        InternetOkNotLoggedIn,
        WaitingForNetwork
    }
}
