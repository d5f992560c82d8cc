namespace NoahServerLib
{
    /// <summary>
    /// A connection of the server host to the server's clients.
    /// </summary>
    public interface IServerConnector
    {
    }
}
